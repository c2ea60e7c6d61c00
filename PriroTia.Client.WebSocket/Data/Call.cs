/*
 * Describes one remote call, serialized inside an RpcMessage as type, id, method and args.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class Call
    {
        [JsonProperty("type")]      public string                   Type    { get; } = "call";
        /// <summary>
        /// Each Call instance gets a fresh GUID, so two calls to the same method still carry
        /// distinct ids.
        /// </summary>
        [JsonProperty("id")]        public string                   Id      { get; } = Guid.NewGuid().ToString();
        [JsonProperty("method")]    public string                   Method  { get; }
        [JsonProperty("args")]      public IEnumerable<object>      Args    { get; }
        public Call(string method, object[] args)
        {
            Method  = method;
            // Null args become an empty array, so the JSON carries [] instead of null.
            Args    = args ?? Array.Empty<string>();
        }
        public Call(string method, IEnumerable<object> args)
        {
            Method = method;
            Args = args ?? Array.Empty<string>();
        }
    }
}
