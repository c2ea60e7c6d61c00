/*
 * Combines an Orderliness value and a Morality value into one immutable alignment. The
 * constructors and implicit conversions that take a single axis fill the other axis with Neutral.
 * The + operators swap out one axis and keep the other. The nested converter writes each axis as
 * its enum integer divided by 100, through FloatValue. It reads each axis back by multiplying by
 * 100 and rounding, and hands tokens that are not numbers to the serializer's own enum handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace PriroTia.Common
{
    [Serializable, JsonConverter(typeof(Converter))]
    public readonly struct Alignment
    {
        public readonly Orderliness Orderliness;
        public readonly Morality Morality;

        /// <summary>
        /// A single-axis alignment always pairs with Neutral on the other axis, so Alignment(x)
        /// equals Alignment(x, Morality.Neutral).
        /// </summary>
        public Alignment(Orderliness orderliness) : this(orderliness, Morality.Neutral) { }
        public Alignment(Morality morality) : this(Orderliness.Neutral, morality) { }
        public Alignment(Orderliness orderliness, Morality morality)
        {
            Orderliness = orderliness;
            Morality = morality;
        }

        public void Deconstruct(out Orderliness orderliness, out Morality morality)
        {
            orderliness = Orderliness;
            morality = Morality;
        }

        /// <summary>
        /// + replaces the axis instead of adding to it: an alignment (A, M) plus Orderliness B
        /// gives (B, M).
        /// </summary>
        public static Alignment operator +(Alignment alignment, Orderliness orderliness) => new Alignment(orderliness, alignment.Morality);
        public static Alignment operator +(Alignment alignment, Morality morality) => new Alignment(alignment.Orderliness, morality);

        public static implicit operator Alignment(Orderliness orderliness) => new Alignment(orderliness);
        public static implicit operator Alignment(Morality morality) => new Alignment(morality);

        private class Converter : JsonConverter<Alignment>
        {
            public override void WriteJson(JsonWriter writer, Alignment value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("orderliness");
                // Each axis is written as a float, not as an enum name: an axis whose integer
                // value is 50 is written as 0.5.
                serializer.Serialize(writer, value.Orderliness.FloatValue());
                writer.WritePropertyName("morality");
                serializer.Serialize(writer, value.Morality.FloatValue());
                writer.WriteEndObject();
            }

            public override Alignment ReadJson(JsonReader reader, Type objectType, Alignment existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var jObject = JObject.Load(reader);
                // A missing property becomes Neutral. A number is the written float, scaled back up
                // by 100; anything else is read through the serializer's enum handling.
                var order = ReadAxis(jObject["orderliness"], serializer, Orderliness.Neutral);
                var moral = ReadAxis(jObject["morality"], serializer, Morality.Neutral);
                return new Alignment(order, moral);
            }

            /// <summary>
            /// Rounding undoes float error from the write: a stored 0.29f times 100 can give
            /// 28.99…, and Math.Round brings it back to 29 before it is cast into the enum.
            /// </summary>
            private static T ReadAxis<T>(JToken token, JsonSerializer serializer, T neutral) where T : struct, Enum => token?.Type switch
            {
                null => neutral,
                JTokenType.Float or JTokenType.Integer => (T)Enum.ToObject(typeof(T), (int)Math.Round(token.Value<float>() * 100)),
                _ => token.ToObject<T>(serializer)
            };
        }
    }
}
