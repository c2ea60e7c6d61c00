using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

#nullable enable

namespace PriroTia.Common
{
    [Serializable]
    public class UserRecord : IEquatable<UserRecord>, ICloneable
    {
        [JsonProperty(PropertyName = "profile")]
        public readonly string Service;
        [JsonProperty(PropertyName = "originID")]
        public readonly string ServiceID;
        [JsonProperty(PropertyName = "ccUID")]
        public readonly string PriroTiaID;
        [JsonProperty(PropertyName = "name")]
        public readonly string Name;
        [JsonProperty(PropertyName = "login")]
        public readonly string? Login;
        /// <summary>
        /// Left out of the JSON when false.
        /// </summary>
        [JsonProperty(PropertyName = "anonymous", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Anonymous;
        [JsonProperty(PropertyName = "image")]
        public readonly string? AvatarURL;

        private const string DEFAULT_NAME = "A viewer";

        /// <summary>
        /// Holds the raw name argument as passed, separate from the public Name field, for
        /// SanitizedName to use.
        /// </summary>
        private readonly string? name;

        [JsonIgnore]
        public string PortableName
        {
            get
            {
                string? tmp = Name;
                if (!string.IsNullOrWhiteSpace(tmp))
                {
                    // Keeps only ASCII letters, digits and spaces. For example "Zoë_99" becomes
                    // "Zo99".
                    tmp = PORTABLE_NAME_INVALID_CHARS.Replace(tmp, string.Empty);
                    // Stripping can leave nothing or only spaces, e.g. "★ ★" becomes " ". In that
                    // case the login is tried next.
                    if (!string.IsNullOrWhiteSpace(tmp)) return tmp;
                }

                tmp = Login;
                // Falls back to the fixed default name when both the name and the login are blank
                // or empty once stripped, so the result is never empty.
                if (string.IsNullOrWhiteSpace(tmp)) return DEFAULT_NAME;

                tmp = PORTABLE_NAME_INVALID_CHARS.Replace(tmp, string.Empty);
                return string.IsNullOrWhiteSpace(tmp) ? DEFAULT_NAME : tmp;
            }
        }

        /// <summary>
        /// Only the default encoding gets the raw constructor name, falling back to the portable
        /// one when that is null. Every other encoding gets the stripped ASCII form.
        /// </summary>
        public string SanitizedName(TextEncoding encoding) => encoding switch { default(TextEncoding) => name ?? PortableName, _ => PortableName };

        [JsonProperty(PropertyName = "subscriptions")]
        public string[] Subscriptions = Array.Empty<string>();

        /// <summary>
        /// The JSON keys on the parameters bind the constructor to the same keys the fields
        /// serialize under, e.g. "ccUID" binds to ccID. Anonymous and Subscriptions are not
        /// constructor arguments; they are filled from their fields afterwards.
        /// </summary>
        [JsonConstructor]
        public UserRecord(
            [JsonProperty(PropertyName = "ccUID")] string ccID,
            [JsonProperty(PropertyName = "profile")] string service,
            [JsonProperty(PropertyName = "originID")] string serviceID,
            [JsonProperty(PropertyName = "name")] string? name = null,
            [JsonProperty(PropertyName = "login")] string? login = null,
            [JsonProperty(PropertyName = "image")] string? avatarURL = null)
        {
            this.name = name;

            Service = service;
            ServiceID = serviceID;
            PriroTiaID = ccID;
            // The null-forgiving operator only silences the nullable warning. A missing name still
            // leaves Name null, which is why PortableName checks it.
            Name = name!;
            Login = login;
            AvatarURL = avatarURL;
        }

        /// <summary>
        /// Joins service and service ID with an underscore, e.g. "svc" and "42" give "svc_42".
        /// </summary>
        [JsonIgnore] public string ID => Service + "_" + ServiceID;

        /// <summary>
        /// Identity is the PriroTia ID alone. Two records for the same ID are equal even when their
        /// names, logins or avatars differ, and GetHashCode below hashes the same field to stay
        /// consistent.
        /// </summary>
        public bool Equals(UserRecord? other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return PriroTiaID == other.PriroTiaID;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact type, so a derived instance never equals a UserRecord through
            // this overload.
            if (obj.GetType() != typeof(UserRecord)) return false;
            return Equals((UserRecord) obj);
        }

        public override int GetHashCode() => PriroTiaID.GetHashCode();

        object ICloneable.Clone() => Clone();

        public UserRecord Clone()
        {
            // Anonymous and Subscriptions are set after construction because the constructor does
            // not take them. The array is copied, so changing the clone's subscriptions leaves the
            // original unchanged.
            return new UserRecord(PriroTiaID, Service, ServiceID, Name, Login, AvatarURL) { Anonymous = Anonymous, Subscriptions = Subscriptions.ToArray() };
        }

        private static readonly Regex PORTABLE_NAME_INVALID_CHARS = new Regex(@"[^a-zA-Z0-9 ]", RegexOptions.Compiled);
    }
}
