using System;
using System.Drawing;
using System.Globalization;
using Newtonsoft.Json;

namespace PriroTia.Common.Converters {
    /// <summary>
    /// Writes a colour as "#RRGGBB" and reads it back.
    /// </summary>
    public class HexColorConverter : JsonConverter<Color> {
        /// <summary>
        /// Alpha is not written, so a translucent colour comes back fully opaque.
        /// </summary>
        public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
            => writer.WriteValue($"#{value.R:X2}{value.G:X2}{value.B:X2}");

        /// <summary>
        /// A token that is not a string gives null here, which TryParse rejects.
        /// </summary>
        public override Color ReadJson(JsonReader reader, Type objectType, Color existingValue, bool hasExistingValue, JsonSerializer serializer)
            => TryParse(reader.Value as string, out var color) ? color : throw new JsonSerializationException($"Invalid hex color: {reader.Value}");

        /// <summary>
        /// Accepts "#RRGGBB", with or without the '#'.
        /// </summary>
        public static bool TryParse(string hex, out Color color) {
            color = default;
            hex = hex?.Trim().TrimStart('#');
            // Exactly six hex digits are required, so the short "#FFF" form is rejected.
            if (hex == null || hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return false;
            // For example "#1A2B3C" gives R 26, G 43, B 60, with alpha 255.
            color = Color.FromArgb(rgb >> 16, (rgb >> 8) & 0xff, rgb & 0xff);
            return true;
        }
    }
}
