/*
 * Describes one parameter by ID, name and type, and for the Options type also holds its choices,
 * which the type exposes as a read-only list that is empty for any other type. A nested converter
 * writes the definition as a compact JSON object with the choices keyed by their ID, and reads
 * that shape back, also accepting a plain items list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
	[JsonConverter(typeof(Converter))]
	[Serializable]
	public class ParameterDef : ParameterBase, IReadOnlyList<Parameter>
	{
		/// <summary>
		/// Shared fallback so enumerating a definition that has no options yields nothing instead
		/// of failing.
		/// </summary>
		private static readonly IEnumerable<Parameter> EMPTY = Array.Empty<Parameter>();

		private class Converter : JsonConverter<ParameterDef>
		{
			public override void WriteJson(JsonWriter writer, ParameterDef value, JsonSerializer serializer)
			{
				if (value == null)
					serializer.Serialize(writer, null);
				else
				{
					var retObj = new JObject();

					retObj["id"] = value.ID;
					retObj["name"] = value.Name;
					retObj["type"] = JToken.FromObject(value.Type, serializer);

					// Only Options definitions get an options object; each choice becomes a
					// property named by its ID, so two choices with the same ID leave only the
					// later one, and priority is left out when it is 0.
					if (value.Type == ParameterType.Options)
					{
						var obj = retObj["options"] = new JObject();
						foreach (var o in value.Options)
						{
							var j = obj[o.ID] = new JObject();

							j["name"] = o.Name;
							if (o.Priority != 0) j["priority"] = o.Priority;
						}
					}
					serializer.Serialize(writer, retObj);
				}
			}

			public override ParameterDef ReadJson(JsonReader reader, Type objectType, ParameterDef existingValue, bool hasExistingValue, JsonSerializer serializer)
			{
				var obj = JObject.Load(reader);
				var id = obj.Value<string>("id");
				var name = obj.Value<string>("name");
				var type = obj["type"].ToObject<ParameterType>(serializer);
				// Non-option types come back with Options null, so Count is 0 and enumeration is
				// empty.
				if (type != ParameterType.Options) return new ParameterDef(name, id, type);

				// Reads an "items" list, or the "options" object keyed by option ID that WriteJson writes.
				var items = (from i in (obj["items"]?.ToObject<List<Parameter>>(serializer)
					?? (obj["options"] as JObject)?.Properties().Select(o => new Parameter(o.Value.Value<string>("name"), o.Name) { Priority = o.Value.Value<int?>("priority") ?? 0 })
					?? Enumerable.Empty<Parameter>()) select i);
				return new ParameterDef(name, id, items);
			}
		}

		[JsonProperty("options", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public List<Parameter> Options;

		public ParameterDef(string name, string id, ParameterType type) : base(name, id, type) => Options = null;

		public ParameterDef(string name, string id, params Parameter[] items) : base(name, id, ParameterType.Options) => Options = items.ToList();

		public ParameterDef(string name, string id, List<Parameter> items) : base(name, id, ParameterType.Options) => Options = items;

		public ParameterDef(string name, string id, IEnumerable<Parameter> items) : base(name, id, ParameterType.Options) => Options = items.ToList();

		public IEnumerator<Parameter> GetEnumerator() => (Options?.GetEnumerator()) ?? EMPTY.GetEnumerator() as IEnumerator<Parameter>;

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		public int Count => Options?.Count ?? 0;

		/// <summary>
		/// With Options null, any index throws ArgumentOutOfRangeException rather than
		/// NullReferenceException.
		/// </summary>
		public Parameter this[int index] => Options?[index] ?? throw new ArgumentOutOfRangeException(nameof(index));
	}
}
