using System;
using System.Collections;
using System.Collections.Generic;

namespace PriroTia.Common
{
    /// <summary>
    /// A request's parameter values by ID. The source is read on first use, so errors in it
    /// surface then.
    /// </summary>
    public class ParameterResults : IReadOnlyDictionary<string, IParameterValue>
    {
        private readonly Lazy<Dictionary<string, IParameterValue>> m_values;

        /// <summary>
        /// The source is kept as given and only copied into a Dictionary on first access. Lazy
        /// caches a failure too, so a duplicate ID makes that access and every later one throw the
        /// same ArgumentException.
        /// </summary>
        public ParameterResults(IEnumerable<KeyValuePair<string, IParameterValue>> values) => m_values = new Lazy<Dictionary<string, IParameterValue>>(() => new Dictionary<string, IParameterValue>(values));

        /// <summary>
        /// A missing ID throws KeyNotFoundException. TryGetValue or ContainsKey can probe first.
        /// </summary>
        public IParameterValue this[string key] => m_values.Value[key];
        public IEnumerable<string> Keys => m_values.Value.Keys;
        public IEnumerable<IParameterValue> Values => m_values.Value.Values;
        public int Count => m_values.Value.Count;
        public bool ContainsKey(string key) => m_values.Value.ContainsKey(key);
        public bool TryGetValue(string key, out IParameterValue value) => m_values.Value.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, IParameterValue>> GetEnumerator() => m_values.Value.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
