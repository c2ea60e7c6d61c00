/*
 * Abstract base for typed metadata entries: key, value, optional serialized form and update event.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.WebSocket.Metadata
{
    public abstract class MetadataBase<TValue> : IMetadata<TValue>
    {
        public abstract string          Key        { get; }
        public abstract TValue          Value      { get; }
        public abstract bool            TryGetSerialized(out JToken value);
        public abstract event Action Updated;

        /// <summary>
        /// The non-generic view returns Value as object, boxing value types.
        /// </summary>
        object IMetadata.Value => Value;
    }
}
