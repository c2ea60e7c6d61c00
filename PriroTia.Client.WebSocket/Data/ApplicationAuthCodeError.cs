/*
 * Payload of an application-auth-code-error server message: a message text plus an optional time.
 */
using System;
using PriroTia.Common.Converters;
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class ApplicationAuthCodeError
    {
        [JsonProperty("message")]      public string    Message   { get; }
        [JsonProperty("timestamp")]    [JsonConverter(typeof(UnixTimestampConverter))] public DateTimeOffset? Timestamp { get; }
        [JsonConstructor]
        public ApplicationAuthCodeError(string message, [JsonConverter(typeof(UnixTimestampConverter))] DateTimeOffset? timestamp = null)
        {
            Message = message;
            Timestamp = timestamp;
        }
    }
}
