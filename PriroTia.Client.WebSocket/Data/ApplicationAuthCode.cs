/*
 * Payload of an application-auth-code server message, built by Newtonsoft through the JSON
 * constructor; qrCode is optional and stays null when the payload omits it.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class ApplicationAuthCode
    {
        [JsonProperty("code")]      public string Code { get; }
        [JsonProperty("url")]       public string Url  { get; }
        [JsonProperty("qrCode")]    public string QRCode  { get; }
        [JsonConstructor]
        public ApplicationAuthCode(string code, string url, string qrCode = null)
        {
            Code = code;
            Url  = url;
            QRCode = qrCode;
        }
    }
}
