/*
 * Describes one effect as read from JSON. The data covers its ID and names, duration and quantity,
 * texts, grouping lists, queue limits, cooldowns, price, parameters, retry settings, alignment,
 * scaling and type. DisplayName adds a normalised duration in parentheses after stripping any
 * duration already written in the name. SanitizeID turns free text into a camel-case identifier.
 * Equality and hashing depend only on the ID, compared case-insensitively. The nested converter is
 * read-only. It maps a legacy effectID onto id and parses type leniently into EffectType. It then
 * populates the remaining fields, and if that fails it keeps at least the ID.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PriroTia.Common
{
    [Serializable, JsonConverter(typeof(Converter))]
    public class Effect : IEquatable<Effect>
    {
        /// <summary>
        /// Matches a parenthesised number and unit, such as "(30 seconds)", "( 5 min )" or "(2m)".
        /// </summary>
        private const string DURATION_S = @"\(\s*(\d+)\s*(seconds?|minutes?|secs?|mins?|m|s)\s*\)";
        public static readonly Regex DURATION = new Regex(DURATION_S);
        /// <summary>
        /// Same pattern as DURATION but case-insensitive, so "(5 MIN)" is also stripped from names.
        /// </summary>
        private static readonly Regex SANITIZE = new Regex("(?i)" + DURATION_S);
        private static readonly SITimeSpan ONE_MINUTE = SITimeSpan.FromMinutes(1);

        [JsonProperty(PropertyName = "id")]
        public string ID;
        [JsonProperty(PropertyName = "name")]
        public string Name;
        [JsonProperty(PropertyName = "sortName")]
        public string SortName;

        /// <summary>
        /// True unless the quantity range is exactly one; the default quantity is a range cast from
        /// 1.
        /// </summary>
        [JsonIgnore]
        public bool HasQuantity => !Quantity.IsOne;
        /// <summary>
        /// Not serialized, so it is 0 on any effect read from JSON.
        /// </summary>
        [JsonIgnore]
        public uint DefaultQuantity;
        [JsonIgnore]
        private string m_displayName;

        [JsonProperty(PropertyName = "duration")]
        public SITimeSpan? Duration;
        [JsonProperty(PropertyName = "quantity")]
        public QuantityRange Quantity = (QuantityRange)1;
        [JsonProperty(PropertyName = "description")]
        public string Description;
        [JsonProperty(PropertyName = "note")]
        public string Note;
        [JsonProperty(PropertyName = "startMessage")]
        public string StartMessage;
        [JsonProperty(PropertyName = "endMessage")]
        public string EndMessage;

        [JsonProperty(PropertyName = "category")]
        public List<string> Category;
        [JsonProperty(PropertyName = "group")]
        public List<string> Group;
        [JsonProperty(PropertyName = "tags")]
        public List<string> Tags;
        [JsonProperty(PropertyName = "metadata")]
        public List<string> Metadata;
        [JsonProperty(PropertyName = "image")]
        public string Image;

        [JsonProperty(PropertyName = "queueWarning")]
        public uint? QueueWarning;
        [JsonProperty(PropertyName = "queueMax")]
        public uint? QueueMax;
        [JsonProperty(PropertyName = "viewerCooldown")]
        public SITimeSpan? ViewerCooldown;
        [JsonProperty(PropertyName = "sessionCooldown")]
        public SITimeSpan? SessionCooldown;

        [JsonProperty(PropertyName = "isDurationEditable")]
        public bool IsDurationEditable = true;
        [JsonIgnore]
        public string DisplayName
        {
            // An explicitly set value wins. Otherwise the name is rebuilt on each read from the
            // current Name and Duration. Setting it to null goes back to the computed form.
            get => m_displayName ?? GetDisplayName(Name, Duration);
            set => m_displayName = value;
        }
        [JsonProperty(PropertyName = "price")]
        public uint Price;
        [JsonProperty(PropertyName = "parameters")]
        public ParameterList Parameters;
        [JsonProperty(PropertyName = "responseTimeout")]
        public SITimeSpan? ResponseTimeout;
        [JsonProperty(PropertyName = "retryMaxAttempts")]
        public uint? RetryMaxAttempts;
        [JsonProperty(PropertyName = "retryMaxTime")]
        public SITimeSpan? RetryMaxTime;
        [JsonProperty(PropertyName = "retryInterval")]
        public SITimeSpanRange RetryInterval;

        [JsonProperty(PropertyName = "errorOverride")]
        public string ErrorOverride;

        [JsonProperty(PropertyName = "inactive")]
        public bool Inactive;
        /// <summary>
        /// The JSON property "hidden" fills this field.
        /// </summary>
        [JsonProperty(PropertyName = "hidden")]
        public bool Disabled;

        [JsonProperty(PropertyName = "alignment")]
        public Alignment? Alignment;
        [JsonProperty(PropertyName = "noPooling")]
        public bool? NoPooling;
        [JsonProperty(PropertyName = "scaleGroups")]
        public List<string> ScaleGroups;
        [JsonProperty(PropertyName = "scaleFactor")]
        public float ScaleFactor { get; set; }
        [JsonProperty(PropertyName = "scaleDecayTime")]
        public SITimeSpan ScaleDecayTime { get; set; }

        [JsonProperty(PropertyName = "type")]
        public EffectType EffectType;

        /// <summary>
        /// For example, a name followed by " [range]" when the quantity is not one, and the bare
        /// name when it is one.
        /// </summary>
        public override string ToString() => Name + (Quantity.IsOne ? string.Empty : $" [{Quantity}]");
        /// <summary>
        /// Parameter names are joined with '/', such as "Name (Red/Large)". With no parameters the
        /// result is the name followed by a single space.
        /// </summary>
        public string ResolveName(IEnumerable<IParameterValue> parameters) => Name + " " + (parameters.Any() ? $"({string.Join('/', parameters.Select(p => p.Name))})" : string.Empty);

        /// <summary>
        /// Worked cases: 90 s gives "(1.5 minutes)", 60 s gives "(1 minute)" and 45 s gives "(45
        /// seconds)". A zero or negative duration only strips an existing suffix, and a null
        /// duration returns the name untouched. A name "Boost (30s)" with a 2-minute duration
        /// becomes "Boost (2 minutes)".
        /// </summary>
        public static string GetDisplayName(string name, SITimeSpan? duration)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            if (duration == null)
                return name;

            if (duration >= ONE_MINUTE)
            {
                // F1 always gives one decimal, so removing ".0" turns "1.0" into "1" and "10.0"
                // into "10", while "1.5" stays.
                var mins = duration.Value.TotalMinutes.ToString("F1", CultureInfo.InvariantCulture).Replace(".0", string.Empty);
                mins = $"({mins} minute{(mins.Equals("1") ? string.Empty : "s")})";
                return SANITIZE.Replace(name, string.Empty).Trim() + $" {mins}";
            }
            else if (duration > SITimeSpan.Zero)
            {
                // N0 rounds to whole seconds, so 0.4 s shows as "(0 seconds)".
                var secs = duration.Value.TotalSeconds.ToString("N0", CultureInfo.InvariantCulture);
                secs = $"({secs} second{(secs.Equals("1") ? string.Empty : "s")})";
                return SANITIZE.Replace(name, string.Empty).Trim() + $" {secs}";
            }
            else
                return SANITIZE.Replace(name, string.Empty).Trim();
        }

        /// <summary>Generates a sanitized ID from the user supplied string for the Effect's unique ID.
        /// <para>Start with alpha char (lower or upper case)</para>
        /// <para>Remove all non alpha-numeric and whitespace chars.</para>
        /// </summary>
        public static string SanitizeID(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "_";

            // Trace: "Give 10 Coins!" loses "!" and splits into give, 10 and Coins, giving
            // "give10Coins". "my_effect" becomes "myEffect" because underscores turn into spaces.
            // "!!!" leaves no words and gives "_". Only spaces split words.
            var result = Regex.Replace(input, @"[^\w\s]", "");
            result = Regex.Replace(result, "_", " ");

            string[] words = result.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "_";

            var builder = new StringBuilder();
            builder.Append(words[0].ToLower());
            for (int i = 1; i < words.Length; i++)
                builder.Append(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words[i].ToLower()));

            string sanitized = builder.ToString();
            // If first char isn't alpha add underscore.
            if (char.IsDigit(sanitized[0])) sanitized = "_" + sanitized;

            return sanitized;
        }

        /// <summary>
        /// Used by the converter, which then fills the fields with Populate.
        /// </summary>
        [JsonConstructor] internal Effect() { }
        public Effect(string name, string id)
        {
            Name = name;
            ID = id;
        }

        /// <summary>
        /// Two effects whose IDs are both null count as equal, because string.Equals treats two
        /// nulls as equal.
        /// </summary>
        public bool Equals(Effect other) => other is not null && (ReferenceEquals(this, other) || string.Equals(ID, other.ID, StringComparison.InvariantCultureIgnoreCase));
        /// <summary>
        /// The argument must be exactly of type Effect; an instance of a derived type is not equal
        /// through this overload.
        /// </summary>
        public override bool Equals(object obj) => obj is not null && (ReferenceEquals(this, obj) || (obj.GetType() == typeof(Effect) && Equals((Effect)obj)));
        /// <summary>
        /// Must use the same case-insensitive comparer as Equals, so IDs that differ only in case
        /// hash the same. A null ID hashes as an empty one.
        /// </summary>
        public override int GetHashCode() => StringComparer.InvariantCultureIgnoreCase.GetHashCode(ID ?? string.Empty);

        private class Converter : JsonConverter<Effect>
        {
            /// <summary>
            /// With CanWrite false, Json.NET does not call this converter when writing and
            /// serializes Effect from its attributes instead.
            /// </summary>
            public override bool CanWrite => false;

            public override Effect ReadJson(JsonReader reader, Type objectType, Effect existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var jObj = JObject.Load(reader);
                // The legacy property is copied only when "id" is absent, so an explicit id always
                // wins.
                if (jObj["id"] == null && jObj["effectID"] != null) jObj["id"] = jObj["effectID"];
                var obj = new Effect();

                try
                {
                    // A blank or unrecognised type becomes Unknown instead of failing, and the
                    // name is matched ignoring case.
                    var type = jObj.Value<string>("type");
                    if (string.IsNullOrWhiteSpace(type))
                        obj.EffectType = EffectType.Unknown;

                    else if (Enum.TryParse<EffectType>(type, true, out var efType))
                        obj.EffectType = efType;
                    else
                        obj.EffectType = EffectType.Unknown;

                    // The property is removed so Populate does not parse "type" a second time with
                    // the default enum handling.
                    jObj.Remove("type");
                }
                catch (Exception e)
                {
                    // If reading the type throws, the effect is still built, with type Unknown.
                    Log.Error(e);
                    obj.EffectType = EffectType.Unknown;
                }

                try
                {
                    // Populate assigns members as it reads, so if it throws, values already set
                    // stay and only the ID is filled in again below.
                    serializer.Populate(jObj.CreateReader(), obj);
                }
                catch (Exception e)
                {
                    Log.Error(e,"Incomplete effect deserialization, attempting recovery. (WHEN REPORTING, PLEASE INCLUDE THE RPC REQUEST THAT PRODUCED THIS ERROR!)");
                    // Without an id in the JSON, the ID becomes empty rather than null.
                    obj.ID = jObj["id"]?.Value<string>() ?? string.Empty;
                }

                return obj;
            }

            public override void WriteJson(JsonWriter writer, Effect value, JsonSerializer serializer) => throw new NotSupportedException();
        }
    }
}
