/*
 * Builds a serializable block of type GenericEvent that carries an event type name, an internal
 * flag and a string-keyed data dictionary. Every constructor passes BlockType.GenericEvent to the
 * base and gives Data a new dictionary, so Data is not null after construction. The overloads that
 * take data copy the given pairs into that new dictionary.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace PriroTia.Common
{
    [Serializable]
    public class GenericEventBlock : PriroTiaBlock
    {
        [JsonProperty(PropertyName = "internal")]
        public bool Internal;
        [JsonProperty(PropertyName = "eventType")]
        public string EventType;
        [JsonProperty(PropertyName = "data")]
        public Dictionary<string, object> Data;

        public GenericEventBlock(string eventType)
            : base(BlockType.GenericEvent)
        {
            EventType = eventType;
            Data = new Dictionary<string, object>();
        }

        /// <summary>
        /// Json.NET builds the block through this overload, matching the "eventType" and "internal"
        /// JSON names to its parameters, and fills data afterwards.
        /// </summary>
        [JsonConstructor]
        public GenericEventBlock(string eventType, bool @internal)
            : base(BlockType.GenericEvent)
        {
            EventType = eventType;
            Data = new Dictionary<string, object>();
            Internal = @internal;
        }

        public GenericEventBlock(string eventType, IEnumerable<KeyValuePair<string, object>> data)
            : base(BlockType.GenericEvent)
        {
            EventType = eventType;
            // A repeated key in data makes the Dictionary constructor throw ArgumentException, and
            // a null data throws ArgumentNullException; Internal stays false in this overload.
            Data = new Dictionary<string, object>(data);
        }

        public GenericEventBlock(string eventType, IEnumerable<KeyValuePair<string, object>> data, bool @internal)
            : base(BlockType.GenericEvent)
        {
            EventType = eventType;
            Data = new Dictionary<string, object>(data);
            Internal = @internal;
        }
    }
}
