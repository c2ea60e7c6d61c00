/*
 * Response blocks that answer a data key with a status, an optional value, an optional remaining
 * time, a message and a message ID. Each constructor first passes the value through Filter, which
 * strips double quotes from strings. It then converts the value to a JToken with JToken.FromObject
 * through IfNotNull. The static factories cover success, temporary and permanent failure, and an
 * estimated delay. The generic subclass builds a JArray from a span instead, filtering each
 * element the same way.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace PriroTia.Common
{
    [Serializable]
    public class DataResponse : ResponseBlock
    {
        /// <summary>
        /// In the request-based constructors, this is taken from the request so the response echoes
        /// the key that was asked for.
        /// </summary>
        [JsonProperty(PropertyName = "key")]
        public string Key;
        [JsonProperty(PropertyName = "value")]
        public JToken Value;
        [JsonProperty(PropertyName = "status")]
        public EffectStatus Status;
        [JsonProperty(PropertyName = "timeRemaining", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public SITimeSpan? TimeRemaining;

        /// <summary>
        /// Used by JSON deserialization; the fields are filled from the JSON after construction.
        /// </summary>
        [JsonConstructor]
        protected DataResponse(BlockType type) : base(type) { }
        public DataResponse(string key, EffectStatus status, object value = null, SITimeSpan? timeRemaining = null, string message = "", Enum messageID = null, ErrorSource? errorSource = null, bool? abnormal = null) : base(BlockType.DataResponse)
        {
            Status = status;
            Key = key;
            value = Filter(value);
            Value = value.IfNotNull<object, JToken>(JToken.FromObject);
            TimeRemaining = timeRemaining;
            // A null message is stored as empty.
            Message = message ?? string.Empty;
            // A null errorSource becomes that enum's default value.
            ErrorSource = errorSource.GetValueOrDefault();
            // The enum name is turned into camel case; a null messageID leaves MessageID null.
            MessageID = messageID?.ToCamelCase();
        }

        /// <summary>
        /// Besides taking the key from the request, this constructor copies the request's ID into
        /// Request so the response can be matched to it. It does not assign ErrorSource.
        /// </summary>
        public DataResponse(DataRequest request, EffectStatus status, object value = null, SITimeSpan? timeRemaining = null, string message = "", Enum messageID = null, ErrorSource? errorSource = null, bool? abnormal = null) : base(BlockType.DataResponse)
        {
            Request = request.ID;
            Status = status;
            Key = request.Key;
            value = Filter(value);
            Value = value.IfNotNull<object, JToken>(JToken.FromObject);
            TimeRemaining = timeRemaining;
            Message = message ?? string.Empty;
            MessageID = messageID?.ToCamelCase();
        }

        /// <summary>
        /// Removes every double quote from strings, so say "hi" becomes say hi. Any other value,
        /// including null, is returned unchanged.
        /// </summary>
        protected static object Filter(object value)
        {
            if (value is string str)
                return str.Replace("\"", string.Empty);

            return value;
        }

        /// <summary>
        /// The check runs on the raw value: null, "" and "   " all give FailTemporary carrying
        /// failMessage. Anything else, including zero or false, gives Success.
        /// </summary>
        public static DataResponse SuccessIfDefined(string key, object value, string failMessage = "") =>
            value switch
            {
                null => FailTemporary(key, failMessage),
                string s when string.IsNullOrWhiteSpace(s) => FailTemporary(key, failMessage),
                _ => Success(key, value)
            };
        public static DataResponse Success(string key, object value) => new DataResponse(key, EffectStatus.Success, value);
        /// <summary>
        /// Goes through DataResponse&lt;TValue&gt;, so the value is sent as a JSON array rather
        /// than a single token.
        /// </summary>
        public static DataResponse Success<TValue>(string key, ReadOnlySpan<TValue> value) => new DataResponse<TValue>(key, EffectStatus.Success, value);
        public static DataResponse FailTemporary(string key, string message = "") => new DataResponse(key, EffectStatus.FailTemporary, message: message);
        public static DataResponse FailPermanent(string key, string message = "") => new DataResponse(key, EffectStatus.FailPermanent, message: message);
        /// <summary>
        /// The delay is passed on as TimeRemaining.
        /// </summary>
        public static DataResponse DelayEstimated(string key, SITimeSpan delay = default, string message = "") => new DataResponse(key, EffectStatus.DelayEstimated, timeRemaining: delay, message: message);
    }

    public class DataResponse<T> : DataResponse
    {
        public DataResponse(string key, EffectStatus status, ReadOnlySpan<T> value = default, SITimeSpan? timeRemaining = null, string message = "", Enum messageID = null) : base(BlockType.DataResponse)
        {
            Status = status;
            Key = key;
            // Value is always a new JArray here, so the default empty span gives [] and not null.
            Value = new JArray();
            foreach (var v in value)
                ((JArray)Value).Add(Filter(v));
            TimeRemaining = timeRemaining;
            Message = message ?? string.Empty;
            MessageID = messageID?.ToCamelCase();
        }

        /// <summary>
        /// Same as the key-based overload, but it copies the request's ID into Request and takes
        /// the key from the request.
        /// </summary>
        public DataResponse(DataRequest request, EffectStatus status, ReadOnlySpan<T> value = default, SITimeSpan? timeRemaining = null, string message = "", Enum messageID = null) : base(BlockType.DataResponse)
        {
            Request = request.ID;
            Status = status;
            Key = request.Key;
            Value = new JArray();
            foreach (var v in value)
                ((JArray)Value).Add(Filter(v));
            TimeRemaining = timeRemaining;
            Message = message ?? string.Empty;
            MessageID = messageID?.ToCamelCase();
        }
    }
}
