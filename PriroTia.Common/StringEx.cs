/*
 * String helpers for repetition, cutting, case and character filtering, prefix and suffix trimming
 * and hex parsing. Each method works on its own with no shared state. Most return new strings and
 * leave the input unchanged, while Collapse writes back through its ref arguments.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriroTia.Common
{
    public static class StringEx
    {
        /// <summary>
        /// Builds length * repetitions chars in a heap buffer, so a long result cannot overflow the
        /// stack. For "ab" and 3 the buffer size is 6 and the result is "ababab". An empty source
        /// gives "".
        /// </summary>
        public static string Repeat(this string source, int repetitions)
        {
            int length = source.Length;
            // checked makes a length times count beyond int range throw OverflowException instead
            // of allocating a wrong size.
            int size = checked(length * repetitions);
            char[] chars = new char[size];

            for (int i = 0; i < repetitions; i++)
            {
                for (int f = 0; f < length; f++)
                {
                    chars[f + i * length] = source[f];
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// The search is ordinal, and text that is null, empty or only whitespace gives an empty
        /// string.
        /// </summary>
        public static string Until(this string text, string stopAt)
        {
            if (string.IsNullOrWhiteSpace(text)) return String.Empty;
            int charLocation = text.IndexOf(stopAt, StringComparison.Ordinal);
            return charLocation > 0 ? text.Substring(0, charLocation) : text;
        }

        public static string Until(this string text, char stopAt)
        {
            if (string.IsNullOrWhiteSpace(text)) return String.Empty;
            int charLocation = text.IndexOf(stopAt.ToString(), StringComparison.Ordinal);
            return charLocation > 0 ? text.Substring(0, charLocation) : text;
        }

        /// <summary>
        /// All lengths are compared before any comparison call, so a length mismatch returns false
        /// early. A null element throws NullReferenceException.
        /// </summary>
        public static bool Equals(StringComparison comparisonType, params string[] values)
        {
            int count = values.Length;
            if (count == 0) throw new ArgumentException("At least one element must be specified.", nameof(values));

            int length = values[0].Length;
            string s = values[0];

            for (int i = 1; i < count; i++)
            {
                if (values[i].Length != length) return false;
            }
            for (int i = 1; i < count; i++)
            {
                if (!string.Equals(s, values[i], comparisonType)) return false;
            }
            return true;
        }

        /// <summary>
        /// The output holds ceil(length / chopLength) pieces, so "abcdefg" with 3 gives "abc",
        /// "def", "g". One stack buffer is reused for every piece, and new string copies its first
        /// j chars out.
        /// </summary>
        public static unsafe string[] Chop(this string value, int chopLength)
        {
            var length = value.Length;
            var valueOfChop = stackalloc char[chopLength];
            var result = new string[chopLength > 0 ? (length + chopLength - 1) / chopLength : 0];

            for (int i = 0; i < length; i = checked(i + chopLength))
            {
                int j = 0;
                for (; j < chopLength; j++)
                {
                    int index = i + j;
                    if (index >= length) { break; } // We've reached the end of the original value
                    *(valueOfChop + j) = value[index];
                }

                result[i / chopLength] = new string(valueOfChop, 0, j);
            }

            return result;
        }

        /// <summary>
        /// "FooBar" lowercases the leading uppercase run to "f", then on reaching 'B' after a
        /// lowercase letter appends the rest unchanged, giving "fooBar".
        /// </summary>
        public static string ToCamelCase(this string input)
        {
            var finishedFirstWord = false;

            var result = string.Empty;
            for (var i = 0; i < input.Length; i++)
            {
                var c = input[i];

                if (char.IsUpper(c))
                {
                    if (finishedFirstWord) { result += input.Substring(i); break; }

                    result += char.ToLower(c);
                    continue;
                }

                finishedFirstWord = true;

                // For "HTMLParser" the leading run becomes "htmlp". At 'a', with 'P' and 'L'
                // before it, the last char is re-uppercased, giving "htmlPa" and finally
                // "htmlParser".
                if (i > 1 && char.IsUpper(input[i - 1]) && char.IsUpper(input[i - 2]))
                {
                    //This was an all caps acrnonym
                    result = result.Substring(0, result.Length - 1) + char.ToUpper(input[i - 1]) + input[i];
                    continue;
                }

                result += input[i];
            }

            return result;
        }

        /// <summary>
        /// True only for integers that parse as long and are not negative: "12" is true, while "-5"
        /// and "1.5" are false.
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            return long.TryParse(value, out var result) && result >= 0;
        }

        public static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        public static string CoalesceEmpty(this string first, string second) => string.IsNullOrWhiteSpace(first) ? second : first;

        /// <summary>
        /// A null side takes the other side's value, and both null become "". The two refs end
        /// equal unless both were non-null.
        /// </summary>
        public static string Collapse(ref string first, ref string second)
        {
            if (first == null) { first = second ?? (second = string.Empty); }
            else if (second == null) { second = first; }
            return first;
        }


        /// <summary>
        /// Empty pieces are dropped, so "a,,b," with ',' and "-" gives "a-b".
        /// </summary>
        public static string Replace(this String source, Char[] separators, String newVal) => string.Join(newVal, source.Split(separators, StringSplitOptions.RemoveEmptyEntries));


        /// <summary>
        /// The pattern matches any char outside ASCII letters and digits, or outside whitespace too
        /// when allowSpaces is set. An empty string is true.
        /// </summary>
        public static bool IsAlphaNumeric(this string str, bool allowSpaces = false)
        {
            Regex r = new Regex(allowSpaces ? "[^a-zA-Z0-9\\s]" : "[^a-zA-Z0-9]");
            return !r.IsMatch(str);
        }

        public static string MakeAlphaNumeric(this string str, bool allowSpaces = false)
        {
            Regex r = new Regex(allowSpaces ? "[^a-zA-Z0-9\\s]" : "[^a-zA-Z0-9]");
            return r.Replace(str, string.Empty);
        }

        /// <summary>
        /// "hello", 1, 3, "ipp" removes "ell" to give "ho", then inserts to give "hippo".
        /// </summary>
        public static string ReplaceRange(this String str, Int32 startIndex, Int32 length, String replacement) => str.Remove(startIndex, length).Insert(startIndex, replacement);


        public static string TrimStart(this string source, string trimString) => !source.StartsWith(trimString) ? source : source.Remove(0, trimString.Length);


        /// <summary>
        /// Cuts from the last occurrence of trimString, which is the suffix itself since EndsWith
        /// held: "abab" minus "ab" is "ab".
        /// </summary>
        public static string TrimEnd(this string source, string trimString) => !source.EndsWith(trimString) ? source : source.Remove(source.LastIndexOf(trimString));

        /// <summary>
        /// Each pair forms one byte, high nibble first: "1F" gives 1 &lt;&lt; 4 + 15 = 31. checked
        /// throws OverflowException for sums outside 0 to 255.
        /// </summary>
        public static byte[] HexToBytes(this string hex)
        {
            if ((hex.Length % 2) == 1) throw new Exception("The input value cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];
            for (int i = 0; i < (hex.Length >> 1); i++)
            {
                arr[i] = checked((byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1]))));
            }
            return arr;
        }

        /// <summary>
        /// Digits subtract 48, uppercase letters 55 and lowercase letters 87, so '7' is 7, 'A' is
        /// 10 and 'f' is 15.
        /// </summary>
        public static int GetHexVal(char hex)
        {
            var val = (int)hex;
            return val - (val < 58 ? 48 : val < 97 ? 55 : 87);
        }



    }
}
