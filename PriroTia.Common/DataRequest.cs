/*
 * A block that asks for the value of a named key. It tracks how many attempts were made and for
 * how long, plus optional retry limits, an interval range and an aggressive flag. GetFollowUp
 * builds a new request for the same key, linked back to this one by ID and a caller-chosen index.
 * The follow-up gets a new ID of its own and a reset attempt count and duration, and it copies the
 * retry settings and the LocalTest flag. LocalTest exists only in memory.
 */
using Newtonsoft.Json;
using System;

namespace PriroTia.Common
{

    [Serializable]
    public class DataRequest : PriroTiaBlock
    {
        [JsonProperty(PropertyName = "key")] public string Key;

        /// <summary>
        /// These are set only by the follow-up constructor and when read from JSON, so a plain
        /// request leaves them null.
        /// </summary>
        [JsonProperty(PropertyName = "followUpTo")] public Guid? FollowUpTo { get; private set; }
        [JsonProperty(PropertyName = "followUpIndex")] public uint? FollowUpIndex { get; private set; }

        [JsonProperty(PropertyName = "attemptCount")]
        public uint AttemptCount { get; set; }
        [JsonProperty(PropertyName = "attemptDuration")]
        public SITimeSpan AttemptDuration { get; set; }

        [JsonProperty(PropertyName = "retryMaxAttempts")]
        public uint? RetryMaxAttempts { get; set; }
        [JsonProperty(PropertyName = "retryMaxTime")]
        public SITimeSpan? RetryMaxTime { get; set; }
        [JsonProperty(PropertyName = "retryInterval")]
        public SITimeSpanRange RetryInterval { get; set; }
        [JsonProperty(PropertyName = "aggressiveRetry")]
        public bool AggressiveRetry { get; set; }

        /// <summary>
        /// JsonIgnore means this flag is lost on serialization; a request read from JSON always has
        /// it false.
        /// </summary>
        [JsonIgnore] public bool LocalTest { get; set; }

        /// <summary>
        /// ID and Stamp come from the base class field initializers, so each new request gets a
        /// fresh ID from IDSource.
        /// </summary>
        public DataRequest(string key) : base(BlockType.DataRequest) => Key = key;
        private DataRequest(string key, Guid followUpTo, uint followUpIndex) : base(BlockType.DataRequest)
        {
            Key = key;
            FollowUpTo = followUpTo;
            FollowUpIndex = followUpIndex;
        }

        /// <summary>
        /// The parent's ID is passed as FollowUpTo before the initializer replaces ID with a new
        /// IDSource value, so the follow-up points back to this request and has its own identity.
        /// Attempt count and duration restart at zero.
        /// </summary>
        public DataRequest GetFollowUp(uint index) => new DataRequest(Key, ID, index)
        {
            ID = IDSource(),
            AttemptCount = 0,
            AttemptDuration = SITimeSpan.Zero,
            LocalTest = LocalTest,
            RetryInterval = RetryInterval,
            RetryMaxAttempts = RetryMaxAttempts,
            RetryMaxTime = RetryMaxTime,
            AggressiveRetry = AggressiveRetry
        };
    }
}
