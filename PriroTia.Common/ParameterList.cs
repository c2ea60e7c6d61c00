/*
 * Holds parameter definitions both in a dictionary keyed by ID, for lookup, and in a list, for
 * positional access and ordered enumeration; both collections are filled once in a constructor and
 * nothing here changes them afterwards. The converter writes the set as one JSON object whose
 * property names are the keys and whose values are the definitions without their id, and reading
 * restores each missing ID from its key. Because the type implements two IEnumerable interfaces,
 * its own LINQ-style methods stand in for the extension methods and work on the definitions in
 * list order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common
{
	[JsonConverter(typeof(Converter))]
	public class ParameterList : IReadOnlyDictionary<string, ParameterDef>, IReadOnlyList<ParameterDef>
	{
		#region Converter

		private class Converter : JsonConverter<ParameterList>
		{
			public override void WriteJson(JsonWriter writer, ParameterList value, JsonSerializer serializer)
			{
				if (value == null)
					serializer.Serialize(writer, null);
				else
				{
					var retObj = new JObject();

					if (value._parameters != null)
						foreach (var kv in value._parameters)
						{
							// JObject.FromObject goes through ParameterDef's own converter, so
							// each value has the same shape as a single definition, minus id.
							var obj = JObject.FromObject(kv.Value);
							obj.Remove("id");
							retObj[kv.Key] = obj;
						}

					serializer.Serialize(writer, retObj);
				}
			}

			public override ParameterList ReadJson(JsonReader reader, System.Type objectType, ParameterList existingValue, bool hasExistingValue, JsonSerializer serializer)
			{
				var ret = serializer.Deserialize<Dictionary<string, ParameterDef>>(reader);
				// WriteJson drops each ID because the key carries it, so the key gives it back.
				if (ret != null)
					foreach (var (key, def) in ret)
						if (def != null) def.ID ??= key;

				return ret == null ? null : new ParameterList(ret);
			}
		}

		#endregion

		private readonly Dictionary<string, ParameterDef> _parameters;
		private readonly List<ParameterDef>    _parameter_list;

		#region Casting

		public ParameterList(IEnumerable<ParameterDef> list)
		{
			// Materialized first so a lazy sequence is enumerated only once for both collections;
			// ToDictionary throws on a duplicate or null ID, so the dictionary and list end up
			// holding the same items.
			list             = list.ToArray();
			_parameters      = list.ToDictionary(d => d.ID);
			_parameter_list  = list.ToList();
		}
		/// <summary>
		/// Keys come from the source dictionary, not from each definition's ID, and list order
		/// follows the source's Values.
		/// </summary>
		public ParameterList(IDictionary<string, ParameterDef> list)
		{
			_parameters      = list.ToDictionary();
			_parameter_list  = list.Values.ToList();
		}

		public ParameterList(ParameterDef[] list)
		{
			_parameters     = list.ToDictionary(d => d.ID);
			_parameter_list = list.ToList();
		}

		public static implicit operator ParameterList(List<ParameterDef>            list) => new ParameterList(list);
		public static implicit operator ParameterList(Dictionary<string, ParameterDef> list) => new ParameterList(list);
		public static implicit operator ParameterList(ParameterDef[]                list) => new ParameterList(list);
		/// <summary>
		/// A single definition becomes a one-item list.
		/// </summary>
		public static implicit operator ParameterList(ParameterDef                  group)   => new ParameterList(new[] { group });

		#endregion

		#region Get

		public bool                 ContainsKey(string         key) => _parameters.ContainsKey(key);
		public bool                 TryGetValue(string         key, out ParameterDef value) => _parameters.TryGetValue(key, out value);
		public ParameterDef this[string key]   => _parameters[key];
		/// <summary>
		/// Index follows construction order; for example, built from [a, b], this[1] is b.
		/// </summary>
		public ParameterDef this[int    index] => _parameter_list[index];

		#endregion

		#region Enumeration

		/// <summary>
		/// Keys and Values follow the dictionary's enumeration order rather than the list.
		/// </summary>
		public IEnumerable<string>       Keys   => _parameters.Keys;
		public IEnumerable<ParameterDef> Values => _parameters.Values;

		IEnumerator<ParameterDef>                            IEnumerable<ParameterDef>.GetEnumerator() => _parameter_list.GetEnumerator();
		/// <summary>
		/// The public enumerator yields key/value pairs, so foreach over a ParameterList gives
		/// KeyValuePair items; the explicit enumerators give definitions in list order.
		/// </summary>
		public   IEnumerator<KeyValuePair<string, ParameterDef>> GetEnumerator()       => _parameters.GetEnumerator();
		IEnumerator                                          IEnumerable.GetEnumerator()               => _parameter_list.GetEnumerator();

		public int Count => _parameters.Count;
		#endregion

		#region LINQ

		/// <summary>
		/// Instance methods win over extension methods; plain LINQ calls could not infer the
		/// element type here, since it is ambiguous between ParameterDef and KeyValuePair.
		/// </summary>
		public IEnumerable<ParameterDef> Where(System.Func<ParameterDef,          bool>                 predicate) => ((IEnumerable<ParameterDef>)this).Where(predicate);

		public IEnumerable<TResult>      Select<TResult>(System.Func<ParameterDef, TResult>                selector) => ((IEnumerable<ParameterDef>)this).Select(selector);
		public IEnumerable<TResult>      SelectMany<TResult>(System.Func<ParameterDef, IEnumerable<TResult>>                 selector) => ((IEnumerable<ParameterDef>)this).SelectMany(selector);
		public IEnumerable<TResult>      SelectMany<TResult>(System.Func<ParameterDef, int, IEnumerable<TResult>>                selector) => ((IEnumerable<ParameterDef>)this).SelectMany(selector);

		public ParameterDef                  First()                                                                              => ((IEnumerable<ParameterDef>)this).First();
		public ParameterDef                  First(System.Func<ParameterDef, bool> predicate)                                     => ((IEnumerable<ParameterDef>)this).First(predicate);
		public ParameterDef                  FirstOrDefault()                                                                     => ((IEnumerable<ParameterDef>)this).FirstOrDefault();
		/// <summary>
		/// The default also replaces a first element that is null, not only an empty list.
		/// </summary>
		public ParameterDef                  FirstOrDefault(ParameterDef defaultValue)                                            => ((IEnumerable<ParameterDef>)this).FirstOrDefault() ?? defaultValue;
		public ParameterDef                  FirstOrDefault(System.Func<ParameterDef, bool> predicate)                            => ((IEnumerable<ParameterDef>)this).FirstOrDefault(predicate);
		public ParameterDef                  FirstOrDefault(System.Func<ParameterDef, bool> predicate, ParameterDef defaultValue) => ((IEnumerable<ParameterDef>)this).FirstOrDefault(predicate) ?? defaultValue;

		public bool Any()                                                     => ((IEnumerable<ParameterDef>)this).Any();
		public bool Any(System.Func<ParameterDef, bool> predicate) => ((IEnumerable<ParameterDef>)this).Any(predicate);

		#endregion
	}
}
