using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common;

/// <summary>
/// Represents a range of values between which a quantity of an item can be selected through the range slider.
/// </summary>
[JsonConverter(typeof(Converter))]
public readonly struct QuantityRange : IEnumerable<uint>
{
    /// <summary>
    /// default(QuantityRange) leaves both fields at 0, so it is 0..0 rather than 1..1.
    /// </summary>
    public readonly uint Minimum;
    public readonly uint Maximum;

    /// <summary>
    /// The quantity can only be one.
    /// </summary>
    public bool IsOne
        => Minimum == 1 && Maximum == 1;

    /// <summary>
    /// The range of quantities that can be selected.
    /// </summary>
    /// <param name="maximum">The maximum quantity that can be selected.</param>
    /// <exception cref="ArgumentException">The <paramref name="maximum"/> is zero.</exception>
    public QuantityRange(uint maximum) : this(1, maximum) { }

    /// <summary>
    /// The range of quantities that can be selected.
    /// </summary>
    /// <param name="minimum">The minimum quantity that can be selected.</param>
    /// <param name="maximum">The maximum quantity that can be selected.</param>
    /// <exception cref="ArgumentException">The <paramref name="minimum"/> is greater than <paramref name="maximum"/>.</exception>
    public QuantityRange(uint minimum, uint maximum)
    {
        // Equal bounds are allowed: (2,2) is valid, but (3,2) throws.
        if (minimum > maximum)
            throw new ArgumentException($"The {nameof(minimum)} value cannot be greater than the {nameof(maximum)} value.");

        Minimum = minimum;
        Maximum = maximum;
    }

    /// <summary>
    /// Deconstructs a <see cref="QuantityRange"/> object.
    /// </summary>
    /// <param name="minimum">The minimum quantity that can be selected.</param>
    /// <param name="maximum">The maximum quantity that can be selected.</param>
    public void Deconstruct(out uint minimum, out uint maximum)
    {
        minimum = Minimum;
        maximum = Maximum;
    }

    public static implicit operator (uint, uint)(QuantityRange quantityRange)
        => (quantityRange.Minimum, quantityRange.Maximum);

    public static implicit operator QuantityRange((uint, uint) value)
        => new(value.Item1, value.Item2);

    public static implicit operator QuantityRange(uint maximum) =>
        new(maximum);

    /// <summary>
    /// A negative count throws OverflowException instead of wrapping to a huge maximum.
    /// </summary>
    public static implicit operator QuantityRange(int maximum) =>
        new(checked((uint)maximum));

    public static implicit operator QuantityRange(Range value) =>
        new(checked((uint)value.Start.Value), checked((uint)value.End.Value));

    /// <summary>
    /// Throws OverflowException when a bound exceeds int.MaxValue.
    /// </summary>
    public static implicit operator Range(QuantityRange value) =>
        checked((int)value.Minimum..(int)value.Maximum);

    IEnumerator IEnumerable.GetEnumerator()
        => GetEnumerator();

    /// <summary>
    /// Yields exactly two values, minimum then maximum, not every count in between.
    /// </summary>
    public IEnumerator<uint> GetEnumerator()
    {
        yield return Minimum;
        yield return Maximum;
    }

    /// <summary>
    /// Items past the second are ignored, and an empty span gives 1..1.
    /// </summary>
    public static QuantityRange Create(ReadOnlySpan<uint> items) => items.Length switch
    {
        >= 2 => new(items[0], items[1]),
        1 => new(items[0]),
        _ => new(1, 1)
    };

    private class Converter : JsonConverter<QuantityRange>
    {
        public override void WriteJson(JsonWriter writer, QuantityRange value, JsonSerializer serializer)
        {
            // Always writes the array form, e.g. [2,5]. The object, number and null forms are only
            // read.
            writer.WriteStartArray();
            writer.WriteValue(value.Minimum);
            writer.WriteValue(value.Maximum);
            writer.WriteEndArray();
        }

        public override QuantityRange ReadJson(JsonReader reader, Type objectType, QuantityRange existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartArray:
                    try
                    {
                        reader.Read();
                        var minimum = ReadQuantity(reader.Value);

                        reader.Read();
                        var maximum = ReadQuantity(reader.Value);

                        return new QuantityRange(minimum, maximum);
                    }
                    finally
                    {
                        // Moves the reader from the second element onto the closing bracket, where
                        // Json.NET expects a converter to leave it. It runs even when the
                        // constructor throws.
                        reader.Read();
                    }
                case JsonToken.StartObject:
                {
                    var obj = JObject.Load(reader);
                    // A missing key counts as 1, and "min" wins over "minimum" when both are
                    // present.
                    var minimum = (obj["min"] ?? obj["minimum"] ?? 1).Value<uint>();
                    var maximum = (obj["max"] ?? obj["maximum"] ?? 1).Value<uint>();

                    return new QuantityRange(minimum, maximum);
                }
                case JsonToken.Integer:
                    return new QuantityRange(ReadQuantity(reader.Value));
                case JsonToken.Null:
                    return new QuantityRange(1);
                default:
                    throw new JsonSerializationException();
            }
        }

        /// <summary>
        /// Json.NET reports integers as long. Negative or too large numbers, and any non-integer
        /// token such as null or a string, become 1.
        /// </summary>
        private static uint ReadQuantity(object value) => value switch
        {
            long number when number >= 0 && number <= uint.MaxValue => (uint)number,
            uint number => number,
            _ => 1
        };
    }
}
