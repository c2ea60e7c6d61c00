/*
 * Server reply listing which topics subscribed successfully and which failed.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class SubscriptionResult
    {
        [JsonProperty("success")]      public string[] Success { get; }
        [JsonProperty("failure")]      public string[] Failure { get; }
        [JsonConstructor]
        public SubscriptionResult(string[] success, string[] failure)
        {
            // Null or missing lists become empty arrays, so callers can iterate without null
            // checks.
            Success = success ?? [];
            Failure = failure ?? [];
        }
    }
}
