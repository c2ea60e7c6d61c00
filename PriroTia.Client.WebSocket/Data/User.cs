/*
 * Public fields filled from a user record by JSON deserialization, with app details nested in App.
 */
using System;
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class User
    {
        public string type;
        public string jti;
        public string ccUID;
        public string originID;
        public string profileType;
        public string name;
        public string[] roles;
        public App app;
        public class App
        {
            public string appID;
            public string[] scopes;
            public string[] packs;
        }
        /// <summary>
        /// Binds the JSON key exp and converts its Unix timestamp into a DateTimeOffset.
        /// </summary>
        [JsonProperty("exp")]
        [JsonConverter(typeof(global::PriroTia.Common.Converters.UnixTimestampConverter))]
        public DateTimeOffset exp;
        public string ver;
    }
}
