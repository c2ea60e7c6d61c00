/*
 * Gives cached name, parse, numeric-conversion and attribute lookups for enum types. For each enum
 * type, the generic EnumEx<T> builds its reflection lists once in static initializers and fills
 * thread-safe dictionaries lazily: value to name, string to value, and value to member info. A
 * nested cache maps each value to one attribute type's instance. Description matching in TryParse
 * goes through GetAttribute, then GetMemberInfo, then GetName, so every lookup reuses the same
 * per-type caches; the non-generic EnumEx only forwards into them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace PriroTia.Common
{
    public static class EnumEx
    {
        /// <summary>
        /// The value's name, through the per-type cache of EnumEx&lt;T&gt;.
        /// </summary>
        public static string GetName<T>(this T value) where T : unmanaged, Enum => EnumEx<T>.GetName(value);

        /// <summary>
        /// The value's name in camel case, e.g. BadGameState gives "badGameState".
        /// </summary>
        public static string ToCamelCase(this Enum value) => value.ToString().ToCamelCase();
    }

    /// <summary>
    /// Being generic, the static state below exists separately for each enum type T.
    /// </summary>
    public static class EnumEx<T> where T: unmanaged, Enum
    {
        private static readonly ConcurrentDictionary<T, MemberInfo[]> _enumMemberInfoCache = new ConcurrentDictionary<T, MemberInfo[]>();
        private static readonly ConcurrentDictionary<T, string> _enumStringCache = new ConcurrentDictionary<T, string>();
        /// <summary>
        /// Filled by Parse and by every successful TryParse, so it may hold case variants, numeric
        /// strings and Description texts as keys.
        /// </summary>
        private static readonly ConcurrentDictionary<string, T> _stringEnumCache = new ConcurrentDictionary<string, T>();

        /// <summary>
        /// Enum.GetNames and Enum.GetValues list members by ascending unsigned value; aliases with
        /// equal values each appear, so Count counts aliases and DistinctValues drops them.
        /// </summary>
        public static IReadOnlyList<string> Names { get; } = Enum.GetNames(typeof(T));
        public static IReadOnlyList<T> Values { get; } = (T[])Enum.GetValues(typeof(T));
        public static IReadOnlyList<T> DistinctValues { get; } = Values.Distinct().ToList();
        public static int Count { get; } = Values.Count;
        public static T MinValue { get; } = Values.Min();
        public static T MaxValue { get; } = Values.Max();


        /// <summary>
        /// Enum.GetName returns null for a value with no named member, and that null is cached like
        /// any name.
        /// </summary>
        public static string GetName(T value) => _enumStringCache.GetOrAdd(value, e => Enum.GetName(typeof(T), e));
        /// <summary>
        /// Enum.Parse throws for an unknown string; GetOrAdd then stores nothing, so the next call
        /// parses again.
        /// </summary>
        public static T Parse(string value) => _stringEnumCache.GetOrAdd(value, v => (T)Enum.Parse(typeof(T), v));
        public static bool TryParse(string value, out T result) => TryParse(value, true, out result);
        public static bool TryParse(string value, bool ignoreCase, out T result) => TryParse(value, ignoreCase, false, out result);
        public static bool TryParse(string value, bool ignoreCase, bool tryDescription, out T result)
        {
            // Null, empty or whitespace input falls through to the shared failure path at the end.
            if (string.IsNullOrWhiteSpace(value)) { /* skip everything and return false */ }
            // looks up in cache - if found returns true with result; a case-sensitive parse skips
            // it, since a case-insensitive parse may have cached the same string
            else if (ignoreCase && _stringEnumCache.TryGetValue(value, out result)) return true;
            // dotnet parse returns true with result - save to string cache and return true
            else if (Enum.TryParse(value, ignoreCase, out result))
            {
                // Enum.TryParse also accepts numeric text, so "5" succeeds as (T)5 even when no
                // member has that value, and it is cached too.
                _stringEnumCache[value] = result;
                return true;
            }
            else
            {
                // This fallback compares against each value's ToString and its Description
                // attribute, and caches the value it matched.
                StringComparison comparer = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                // Without tryDescription the fallback does nothing, and the result from the failed
                // Enum.TryParse is overwritten below.
                if (tryDescription)
                {
                    // Scans in Values order, so among aliases or equal descriptions the first
                    // listed value wins.
                    foreach (T v in Values)
                        if (string.Equals(value, v.ToString(), comparer) || string.Equals(value, GetAttribute<DescriptionAttribute>(v)?.Description, comparer))
                        {
                            _stringEnumCache[value] = result = v;
                            return true;
                        }
                }
            }

            // Gives every failure path the same result, whatever an earlier lookup wrote.
            result = default;
            return false;
        }

        /// <summary>
        /// The long is reinterpreted bit for bit, so -1 becomes ulong.MaxValue before the
        /// comparison.
        /// </summary>
        public static bool TryConvert(long value, out T result) => TryConvert((ulong)value, out result);
        public static bool TryConvert(ulong value, out T result)
        {
            // Linear scan with no cache: the first value whose underlying number equals the input
            // is returned.
            for (int i = 0; i < Values.Count; i++)
            {
                var v = Values[i];
                if (value == Convert.ToUInt64(v))
                {
                    result = v;
                    return true;
                }
            }

            result = default;
            return false;
        }

        public static MemberInfo[] GetMemberInfo(T value)
        {
            string name = GetName(value);
            // A value with no name, such as a number outside the members, gets null and is not
            // cached here.
            if (string.IsNullOrWhiteSpace(name)) return null;

            // GetMember can return several members sharing the name, so callers get an array.
            return _enumMemberInfoCache.GetOrAdd(value, v => typeof(T).GetMember(name));
        }

        public static TAttribute GetAttribute<TAttribute>(T value) where TAttribute: Attribute => AttributeCache<TAttribute>.GetAttribute(value);

        /// <summary>
        /// Nested so each pairing of enum type and attribute type has its own cache.
        /// </summary>
        private static class AttributeCache<TAttribute> where TAttribute: Attribute
        {
            private static readonly ConcurrentDictionary<T, TAttribute> _cache = new ConcurrentDictionary<T, TAttribute>();

            public static TAttribute GetAttribute(T value)
            {
                if (_cache.TryGetValue(value, out TAttribute attribute)) return attribute;

                var memInfo = GetMemberInfo(value);
                // Storing the null default caches misses as well, so reflection runs at most once
                // per value.
                if (memInfo == null) return _cache[value] = default(TAttribute);

                for (int i = 0; i < memInfo.Length; i++)
                {
                    // Inherited attributes are not searched, and only the first match on the first
                    // member carrying one is kept.
                    object[] attributes = memInfo[i].GetCustomAttributes(typeof(TAttribute), false);
                    if (attributes.Length > 0) return _cache[value] = (TAttribute)attributes[0];
                }
                return _cache[value] = default(TAttribute);
            }
        }
    }
}
