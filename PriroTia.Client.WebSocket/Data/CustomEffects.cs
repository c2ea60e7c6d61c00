/*
 * Describes custom effects for one game pack as a list of operations, each with a mode and a map
 * of effect names to raw JSON objects. The mode enum travels as kebab-case strings through a
 * private converter attached to the enum itself, so every OperationMode field uses it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.WebSocket.Data
{
    public class CustomEffects
    {
        [JsonProperty("gamePackID")]            public string       GamePackID      { get; set; }
        
        [JsonProperty("operations")]            public Operation[]  Operations      { get; set; }

        [JsonConverter(typeof(OperationModeConverter))]
        public enum OperationMode
        {
            Merge,
            ReplaceAll,
            ReplacePartial
        };

        public class Operation
        {
            [JsonProperty("mode")]              public OperationMode                    Mode        { get; set; }
            /// <summary>
            /// Effect bodies stay as unparsed JObject values; this type does not interpret them.
            /// </summary>
            [JsonProperty("effects")]           public System.Collections.Generic.Dictionary<string, JObject>    Effects     { get; set; }
        }

        private class OperationModeConverter : JsonConverter<OperationMode>
        {
            public override OperationMode ReadJson(JsonReader reader, System.Type objectType, OperationMode existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // A non-string token, such as a number, gives null here and falls to the throwing
                // default arm.
                var mode = reader.Value as string;
                return mode switch
                {
                    "merge"             => OperationMode.Merge,
                    "replace-all"       => OperationMode.ReplaceAll,
                    "replace-partial"   => OperationMode.ReplacePartial,
                    _ => throw new JsonSerializationException($"Invalid operation mode: {mode}")
                };
            }

            public override void WriteJson(JsonWriter writer, OperationMode value, JsonSerializer serializer)
            {
                // Only the three defined members map to text; an integer cast to OperationMode
                // outside them throws.
                var str = value switch
                {
                    OperationMode.Merge             => "merge",
                    OperationMode.ReplaceAll        => "replace-all",
                    OperationMode.ReplacePartial    => "replace-partial",
                    _ => throw new JsonSerializationException($"Invalid operation mode: {value}")
                };

                writer.WriteValue(str);
            }
        }
    }
}
