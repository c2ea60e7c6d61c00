using System;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace PriroTia.Common.Converters {
    /// <summary>
    /// Writes enum values as their camel-case names and reads them back.
    /// </summary>
    public class CamelCaseStringEnumConverter : StringEnumConverter {
        public CamelCaseStringEnumConverter() : base(new CamelCaseNamingStrategy()) { }
    }

    /// <summary>
    /// The same, for one enum type.
    /// </summary>
    public class CamelCaseStringEnumConverter<T> : CamelCaseStringEnumConverter where T : struct, Enum {
        public override bool CanConvert(Type objectType) => objectType == typeof(T) || objectType == typeof(T?);
    }
}
