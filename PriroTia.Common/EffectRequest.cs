using System;
using System.Collections.Generic;
using PriroTia.Common.Converters;
using Newtonsoft.Json;

namespace PriroTia.Common
{
    /// <summary>
    /// A viewer's request to run an effect, as EffectRequestConverter reads it.
    /// </summary>
    [Serializable, JsonConverter(typeof(EffectRequestConverter))]
    public class EffectRequest : PriroTiaBlock
    {
        public Effect Effect;
        /// <summary>
        /// The requested effect's ID, or null when the request names no effect.
        /// </summary>
        public string EffectID => Effect?.ID;

        public uint Quantity;
        public SITimeSpan Duration;
        public uint Repeat;
        public SITimeSpan RepeatDelay;
        public uint Cost;

        public UserRecord Target;
        public UserRecord Origin;
        public List<UserRecord> Viewers;
        public IEffectSourceDetails SourceDetails;
        public ParameterResults Parameters;

        public bool Anonymous;
        public bool Admin;
        public bool Free;
        public bool Priority;
        public bool IgnoreMaxQueueLength;
        public bool IgnoreStateChecks;
        public bool SkipPipelineDelay;

        public bool AggressiveRetry;
        public uint? RetryMaxAttempts;
        public SITimeSpan? RetryMaxTime;
        public SITimeSpanRange RetryInterval;

        public EffectRequest(Effect effect) : base(BlockType.EffectRequest) => Effect = effect;
    }
}
