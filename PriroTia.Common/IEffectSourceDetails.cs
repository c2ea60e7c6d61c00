using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
    /// <summary>
    /// Where a request came from, read from its "sourceDetails" object.
    /// </summary>
    public interface IEffectSourceDetails
    {
        /// <summary>
        /// Picks the details class by the object's "type"; an unknown type gives null.
        /// </summary>
        public class Converter : JsonConverter<IEffectSourceDetails>
        {
            public static readonly Converter Instance = new Converter();

            public override bool CanWrite => false;

            public override IEffectSourceDetails ReadJson(JsonReader reader, Type objectType, IEffectSourceDetails existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.None) reader.Read();
                if (reader.TokenType == JsonToken.Null) return null;

                var obj = JObject.Load(reader);
                return obj.Value<string>("type") switch
                {
                    "tiktok" => new TikTokSourceDetails(),
                    _ => null
                };
            }

            public override void WriteJson(JsonWriter writer, IEffectSourceDetails value, JsonSerializer serializer) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A request sent through TikTok.
    /// </summary>
    public class TikTokSourceDetails : IEffectSourceDetails { }
}
