/*
 * Describes a HexColor-typed parameter holding a System.Drawing.Color, which is serialized under
 * "value" through HexColorConverter. Its id, name, type and value also appear through explicit
 * IParameterValue members. JSON reads go through the string constructor, which parses the hex code
 * and throws ArgumentException if parsing fails.
 */
using System;
using System.Drawing;

using PriroTia.Common.Converters;
using Newtonsoft.Json;

namespace PriroTia.Common
{
    public class ParameterColor : ParameterBase, IParameterValue
    {
        [JsonProperty(PropertyName = "value"), JsonConverter(typeof(HexColorConverter))]
        public Color Value;

        [JsonIgnore]
        string IParameterValue.ID => ID;
        [JsonIgnore]
        string IParameterValue.Name => Name;
        [JsonIgnore]
        ParameterBase.ParameterType IParameterValue.Type => Type;
        /// <summary>
        /// Each read boxes the Color struct into a new object.
        /// </summary>
        [JsonIgnore]
        object IParameterValue.Value => Value;

        public ParameterColor(string name, string id, Color value)
            : base(name, id, ParameterType.HexColor)
            => Value = value;

        /// <summary>
        /// The JsonProperty on the parameter makes Json.NET pass the "value" string here.
        /// </summary>
        [JsonConstructor]
        public ParameterColor(string name, string id, [JsonProperty("value")] string hexColor)
            : base(name, id, ParameterType.HexColor)
        {
            // TryParse writes straight into the Value field.
            if(!HexColorConverter.TryParse(hexColor, out Value))
                throw new ArgumentException("Unknown color code.", nameof(hexColor));
        }
    }
}
