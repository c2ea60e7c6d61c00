/*
 * A keyed metadata value with an optional JSON form and an Updated event; the generic form adds a
 * typed Value.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.WebSocket.Metadata
{
    public interface IMetadata
    {
        string Key { get; }
        object Value { get; }

        bool TryGetSerialized(out JToken value);

        public event Action Updated;
    }

    public interface IMetadata<TValue> : IMetadata
    {
        TValue Value { get; }
    }
}
