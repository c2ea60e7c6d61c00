/*
 * Extends IList with in-place reordering, random picks, hex text and a set-like union. One shared
 * Random instance drives both Shuffle and TakeRandom. Every method except WithoutNullElements and
 * ToHexString changes the list it is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace PriroTia.Common
{
    public static class IListEx
    {
        private static readonly Random RNG = new Random();

        public static void CompactNotNullElements<TValue>(this IList<TValue> arr)
        {
            // The non-null elements move to the front in their order and the nulls to the end, in
            // a single forward pass; the list keeps its length.
            for (int i = 0, j = 0; i < arr.Count; i++)
                if (arr[i] is not null)
                    (arr[j], arr[i]) = (arr[i], arr[j++]);
        }
        /// <summary>
        /// The cast throws InvalidCastException when the delegate is not a plain Action.
        /// </summary>
        public static void Add<K>(this IList<(K key, Action action)> list, [DisallowNull] K value, Delegate action) => list.Add((value, (Action)action));

        public static void Shuffle<TValue>(this IList<TValue> list)
        {
            int n = list.Count;
            // Fisher–Yates: each pass swaps slot n with a random slot in 0..n, so every ordering
            // is equally likely.
            while (n > 1)
            {
                n--;
                int k = RNG.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        public static TValue TakeRandom<TValue>(this IList<TValue> list)
        {
            if (list.Count == 0) throw new ArgumentException("The collection was empty.", nameof(list));
            return list[RNG.Next(list.Count)];
        }

        public static TValue[] WithoutNullElements<TValue>(this IList<TValue> arr)
            => arr.Where(e => e is not null).ToArray();

        public static string ToHexString(this IList<byte> bytes)
        {
            int lookup;
            char[] c = new char[bytes.Count * 2];
            for (int i = 0; i < bytes.Count; i++)
            {
                lookup = bytes[i] >> 4;
                // The offset 55 turns 10–15 into 'A'–'F'; for 0–9 the shift yields -1, so & -7
                // subtracts 7 and gives '0'–'9'. For 0x3F, 3 gives 55+3-7 = 51, '3', and 15 gives
                // 70, 'F'.
                c[i * 2] = (char)(55 + lookup + (((lookup - 10) >> 31) & -7));
                lookup = bytes[i] & 0xF;
                c[(i * 2) + 1] = (char)(55 + lookup + (((lookup - 10) >> 31) & -7));
            }
            return new string(c);
        }

        public static void Reverse(this IList<byte> bytes)
        {
            byte temp;
            // With an odd count the middle element stays where it is.
            for (int i = 0; i < bytes.Count / 2; i++)
            {
                int j = bytes.Count - 1 - i;
                temp = bytes[i];
                bytes[i] = bytes[j];
                bytes[j] = temp;
            }
        }

        public static void UnionWith<TValue>(this IList<TValue> list, IEnumerable<TValue> other)
        {
            // Short lists use linear Contains checks; new items are appended at once, so
            // duplicates inside other are skipped as well.
            if (list.Count < 16)
            {
                foreach (TValue value in other)
                    if (!list.Contains(value)) list.Add(value);
            }
            else
            {
                HashSet<TValue> set = null;
                int c = 0;
                foreach (TValue value in other)
                    if (set is not null)
                    {
                        if (set.Add(value)) list.Add(value);
                    }
                    else if (list.Contains(value)) { if (++c >= 16) set = new HashSet<TValue>(list); }
                    else list.Add(value);
            }
        }
    }
}
