/*
 * Outgoing subscribe request carrying a token and topic names, sent with action subscribe.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class Subscribe : MessageData
    {
        [JsonProperty("token")]         public string       Token   { get; }
        [JsonProperty("topics")]        public string[]     Topics  { get; }

        public Subscribe(string token, IEnumerable<string> topics = null)
        {
            Token = token;
            // Topics are copied to an array; null becomes empty, so the JSON carries [] and not
            // null.
            Topics = topics?.ToArray() ?? [];
        }

        public override LocalMessage Wrap() => new LocalMessage("subscribe", this);
    }
}
