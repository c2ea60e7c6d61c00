/*
 * Outgoing envelope of an action name and its data; Newtonsoft writes Data by its runtime type, so
 * subclass fields appear under data.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class LocalMessage
    {
        [JsonProperty("action")]    public string       Action      { get; }
        [JsonProperty("data")]      public MessageData  Data        { get; }

        public LocalMessage(string action, MessageData data)
        {
            Action  = action;
            Data    = data;
        }
    }
}
