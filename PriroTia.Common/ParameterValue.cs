/*
 * Carries a chosen value of any type together with the parameter's name and ID, always tagged as
 * the Options type, and exposes that value untyped through IParameterValue; ToString shows the
 * name.
 */
using Newtonsoft.Json;

namespace PriroTia.Common
{
	public class ParameterValue<TValue> : ParameterBase, IParameterValue
	{
		[JsonProperty("value")]
		public TValue Value;

		[JsonConstructor]
		public ParameterValue(string name, string id, TValue value) : base(name, id, ParameterType.Options) => Value = value;

		[JsonIgnore]       string        IParameterValue.ID    => ID;
		[JsonIgnore]       string        IParameterValue.Name  => Name;
		[JsonIgnore]       ParameterType IParameterValue.Type  => Type;
		[JsonIgnore] object  IParameterValue.Value => Value;

		public override string ToString() => Name;
	}
}
