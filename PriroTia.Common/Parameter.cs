/*
 * Defines Json.NET-serializable parameter descriptions. Parameter is an id and name pair with an
 * optional priority. ParameterBase is the abstract base for typed parameters, tagging each with a
 * ParameterType that its nested converter reads from strings or integers and writes back as
 * strings.
 */
using Newtonsoft.Json;

using System;

namespace PriroTia.Common
{
    [Serializable]
    public class Parameter
    {
        [JsonProperty(PropertyName = "id")]
        public string ID;
        [JsonProperty(PropertyName = "name")]
        public string Name;
        /// <summary>
        /// Zero is omitted when writing, and a missing value reads back as zero.
        /// </summary>
        [JsonProperty(PropertyName = "priority", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Priority;

        /// <summary>
        /// Json.NET matches the "name" and "id" JSON names to these parameters, then sets priority
        /// on the field.
        /// </summary>
        [JsonConstructor]
        public Parameter(string name, string id)
        {
            Name = name;
            ID = id;
        }

        [Obsolete("Bid wars are not supported in PriroTia 2.0. This constructor may be removed in the future.")]
        public Parameter(string name, string id, int priority)
            : this(name, id)
        {
            Priority = priority;
        }

        /// <summary>
        /// Returns Name, which can be null.
        /// </summary>
        public override string ToString()
            => Name;
    }

    public abstract class ParameterBase
    {
        [JsonProperty(PropertyName = "id")]
        public string ID;
        /// <summary>
        /// Name is written under "title" here, while Parameter writes it under "name".
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        public string Name;
        [JsonProperty(PropertyName = "type")]
        public ParameterType Type;

        protected ParameterBase(string name, string id, ParameterType type)
        {
            ID = id;
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Because the converter sits on the enum, it applies wherever a ParameterType is
        /// serialized.
        /// </summary>
        [JsonConverter(typeof(ParameterTypeConverter))]
        public enum ParameterType
        {
            Options,
            HexColor
        }

        private class ParameterTypeConverter : JsonConverter<ParameterType>
        {
            public override ParameterType ReadJson(JsonReader reader, Type objectType, ParameterType existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.String:
                        {
                            // Matching is exact and case-sensitive, so "Options" or "hexColor"
                            // throws.
                            string value = (string)reader.Value;

                            return value switch
                            {
                                "options" => ParameterType.Options,
                                "hex-color" => ParameterType.HexColor,
                                _ => throw new JsonSerializationException("Invalid parameter type: " + value),
                            };
                        }
                    case JsonToken.Integer:
                        {
                            // Integers are accepted only if defined: 0 reads as Options, 1 as
                            // HexColor, and 2 throws.
                            int value = Convert.ToInt32(reader.Value);
                            if(Enum.IsDefined(typeof(ParameterType), value))
                                return (ParameterType)value;
                            else
                                throw new JsonSerializationException($"Invalid parameter type value: {value}");
                        }
                    default:
                        // A JSON null, boolean or any other token also throws.
                        throw new JsonSerializationException($"Unexpected token type: {reader.TokenType}");
                }
            }

            /// <summary>
            /// Writes the string forms that ReadJson accepts: "options" and "hex-color".
            /// </summary>
            public override void WriteJson(JsonWriter writer, ParameterType value, JsonSerializer serializer)
                => writer.WriteValue(value == ParameterType.HexColor ? "hex-color" : value.ToCamelCase());
        }
    }
}
