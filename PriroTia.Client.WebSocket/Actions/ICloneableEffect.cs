/*
 * Effect that can produce a copy of itself under new IDs.
 */
namespace PriroTia.Client.WebSocket.Actions
{
    public interface ICloneableEffect : IEffect
    {
        ICloneableEffect Clone(params string[] newEffectIDs);
    }
}
