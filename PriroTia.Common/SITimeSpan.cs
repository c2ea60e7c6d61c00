using System;
using Newtonsoft.Json;

namespace PriroTia.Common
{
    /// <summary>
    /// A span of time in seconds. In JSON it is a plain number of seconds.
    /// </summary>
    [Serializable, JsonConverter(typeof(Converter))]
    public readonly struct SITimeSpan : IComparable<SITimeSpan>
    {
        public static readonly SITimeSpan Zero = new SITimeSpan(0);

        /// <summary>
        /// No range check: negative, NaN and infinite values are accepted and kept.
        /// </summary>
        public readonly double TotalSeconds;
        public double TotalMinutes => TotalSeconds / 60;

        public SITimeSpan(double seconds) => TotalSeconds = seconds;

        public static SITimeSpan FromMinutes(double minutes) => new SITimeSpan(minutes * 60);

        /// <summary>
        /// double.CompareTo sorts NaN below every number, while the comparison operators below
        /// return false for any NaN.
        /// </summary>
        public int CompareTo(SITimeSpan other) => TotalSeconds.CompareTo(other.TotalSeconds);

        public static bool operator >(SITimeSpan a, SITimeSpan b) => a.TotalSeconds > b.TotalSeconds;
        public static bool operator <(SITimeSpan a, SITimeSpan b) => a.TotalSeconds < b.TotalSeconds;
        public static bool operator >=(SITimeSpan a, SITimeSpan b) => a.TotalSeconds >= b.TotalSeconds;
        public static bool operator <=(SITimeSpan a, SITimeSpan b) => a.TotalSeconds <= b.TotalSeconds;
        public static SITimeSpan operator -(SITimeSpan a, SITimeSpan b) => new SITimeSpan(a.TotalSeconds - b.TotalSeconds);

        public static implicit operator SITimeSpan(double seconds) => new SITimeSpan(seconds);
        /// <summary>
        /// TimeSpan.FromSeconds throws OverflowException for values outside TimeSpan's range and
        /// ArgumentException for NaN.
        /// </summary>
        public static implicit operator TimeSpan(SITimeSpan value) => TimeSpan.FromSeconds(value.TotalSeconds);

        private class Converter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(SITimeSpan) || objectType == typeof(SITimeSpan?);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((SITimeSpan)value).TotalSeconds);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // JSON null reads as Zero for the struct, and as null only when the target is
                // SITimeSpan?.
                if (reader.TokenType == JsonToken.Null) return objectType == typeof(SITimeSpan) ? Zero : null;
                // Integer, float and numeric string tokens are accepted. Strings are parsed with
                // the current culture, and non-numeric text throws FormatException.
                return new SITimeSpan(Convert.ToDouble(reader.Value));
            }
        }
    }
}
