/*
 * Removes every property from a JSON object except the named ones and returns the same object so
 * calls can be chained.
 */
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
    public static class JObjectEx
    {
        [DebuggerStepThrough]
        public static JObject RemovePropertiesExcept(this JObject jObject, params string[] propertiesToKeep)
        {
            // ToArray snapshots the properties first, so removing them does not disturb the
            // enumeration.
            foreach (var property in jObject.Properties().ToArray().Where(p => !propertiesToKeep.Contains(p.Name)).Select(p => p.Name)) jObject.Remove(property);
            return jObject;
        }
    }
}
