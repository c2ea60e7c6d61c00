/*
 * Payload of a game-session-stop server message, naming the session being stopped; ServerMessage's
 * converter builds it.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class GameSessionStop
    {
        [JsonProperty("gameSessionID")]             public string GameSessionID { get; }
        [JsonConstructor]
        public GameSessionStop(string gameSessionID)
        {
            GameSessionID = gameSessionID;
        }
    }
}
