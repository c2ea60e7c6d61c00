/*
 * Reads JSON tokens null-tolerantly and converts them to typed values without throwing. Both
 * TryGetValue overloads first check the shape of the requested type against the token. A
 * collection type is read only from a JArray, and a scalar type, string included, only from a
 * non-array. Any exception thrown during conversion becomes a false result.
 */
using System.Collections;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
    public static class JTokenEx
    {
        [DebuggerStepThrough]
        public static bool IsNull(this JToken jToken)
        {
            // Treats a C# null and a JSON null token alike.
            if (jToken == null) return true;
            if (jToken.Type == JTokenType.Null) return true;
            return false;
        }

        [DebuggerStepThrough]
        public static JObject ToJObject(this JToken jToken)
        {
            if (jToken.IsNull()) return null;
            return JObject.FromObject(jToken);
        }

        public static TValue GetValueSafe<TValue>(this JToken token)
        {
            if (token is null) return default;
            // On failure TryGetValue leaves default in value, so this returns default with no way
            // to tell failure from a real default.
            token.TryGetValue<TValue>(out TValue value);
            return value;
        }
        public static bool TryGetValueSafe<TValue>(this JToken token, out TValue value)
        {
            if (token is null) { value = default; return false; }
            return token.TryGetValue<TValue>(out value);
        }

        [DebuggerStepThrough]
        public static bool TryGetValue<T>(this JToken jToken, out T value)
        {
            try
            {
                // Collection types other than string are read only from a JArray; a scalar target,
                // string included, is never read from an array.
                bool isArray = typeof(T) != typeof(string) && typeof(T).IsAssignableTo(typeof(IEnumerable));
                bool tokenIsArray = jToken is JArray;
                if (isArray && tokenIsArray)
                {
                    value = jToken.ToObject<T>();
                    return true;
                }
                // Any other pairing, such as a list type against an object token, falls through to
                // false.
                if (!isArray && !tokenIsArray)
                {
                    value = jToken.Value<T>();
                    return true;
                }
            }
            catch { }

            value = default;
            return false;
        }

        [DebuggerStepThrough]
        public static bool TryGetValue<T>(this JToken jToken, object key, out T value)
        {
            try
            {
                // The token under key decides, as an array or not, whatever the token holding it.
                bool isArray = typeof(T) != typeof(string) && typeof(T).IsAssignableTo(typeof(IEnumerable));
                // On a JObject a missing key yields null, which counts as not an array, so a
                // scalar read goes on to Value<T>.
                bool tokenIsArray = jToken[key] is JArray;
                if (isArray && tokenIsArray)
                {
                    value = jToken[key].ToObject<T>();
                    return true;
                }
                if (!isArray && !tokenIsArray)
                {
                    value = jToken.Value<T>(key);
                    return true;
                }
            }
            catch { }

            value = default;
            return false;
        }
    }
}
