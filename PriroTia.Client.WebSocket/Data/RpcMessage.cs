/*
 * Outgoing rpc request pairing a token with a Call, so its JSON reads action rpc with data holding
 * token and call.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class RpcMessage : MessageData
    {
        [JsonProperty("token")]      public string Token { get; }
        [JsonProperty("call")]       public Call Call { get; }

        public RpcMessage(string token, Call call)
        {
            Token = token;
            Call = call;
        }

        public override LocalMessage Wrap() => new LocalMessage("rpc", this);
    }
}
