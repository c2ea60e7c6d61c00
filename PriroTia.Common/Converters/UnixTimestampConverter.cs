/*
 * Maps DateTimeOffset to and from whole Unix seconds: writing drops sub-second precision, and
 * reading returns a DateTime token as it is, a null as the epoch, or any value convertible to long
 * as seconds.
 */
using System;
using Newtonsoft.Json;

namespace PriroTia.Common.Converters {
    public class UnixTimestampConverter : JsonConverter<DateTimeOffset> {
        public override void WriteJson(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer)
            => writer.WriteValue(value.ToUnixTimeSeconds());

        public override DateTimeOffset ReadJson(JsonReader reader, Type objectType, DateTimeOffset existingValue, bool hasExistingValue, JsonSerializer serializer) {
            if(reader.Value is DateTime dt) return dt;
            long ut = reader.Value == null ? 0 : Convert.ToInt64(reader.Value);
            return DateTimeOffset.FromUnixTimeSeconds(ut);
        }
    }
}
