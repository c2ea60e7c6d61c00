/*
 * Read-only view of one parameter, as EffectRequestConverter produces them.
 */
namespace PriroTia.Common {
    public interface IParameterValue {
        string      ID    { get; }
        string      Name  { get; }
        ParameterBase.ParameterType Type { get; }
        object      Value { get; }
    }
}
