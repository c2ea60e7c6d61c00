/*
 * Payload of an application-auth-code-redeemed server message, carrying only the code that was
 * redeemed.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class ApplicationAuthCodeRedeemed
    {
        [JsonProperty("code")]      public string Code { get; }
        [JsonConstructor]
        public ApplicationAuthCodeRedeemed(string code)
        {
            Code = code;
        }
    }
}
