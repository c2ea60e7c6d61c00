/*
 * Mutable data holder for a game pack's ID, name and platform, mapped to the JSON fields
 * gamePackID, name and platform.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class GamePack
    {
        [JsonProperty("gamePackID")]        public string       GamePackID      { get; set; }
        [JsonProperty("name")]              public string       Name            { get; set; }
        [JsonProperty("platform")]          public string       Platform        { get; set; }
    }
}
