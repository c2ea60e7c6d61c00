/*
 * Contract for effects: their IDs, default duration, quantity cap, parameters and conflicts, plus
 * the Start, Tick, Pause, Resume and Stop lifecycle calls, each answering an EffectRequest with an
 * EffectResponse.
 */
using System.Collections.Generic;
using System.Linq;
using PriroTia.Common;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.WebSocket.Actions
{
    public interface IEffect
    {
        IReadOnlyList<string> IDs { get; }

        /// <summary>
        /// The default implementation uses the first ID, so an empty IDs list makes this throw.
        /// </summary>
        string EffectID => IDs.First();
        SITimeSpan DefaultDuration { get; }
        ParameterList Parameters { get; }
        uint MaxQuantity { get; }
        IReadOnlyList<string> Conflicts { get; }

        bool IsTimed { get; }

        bool IsCustom { get; }

        PriroTia PriroTia { get; }

        EffectResponse Start(EffectRequest request);

        EffectResponse Tick(EffectRequest request);

        EffectResponse Pause(EffectRequest request);

        EffectResponse Resume(EffectRequest request);

        EffectResponse Stop(EffectRequest request);

        JObject ToJObject();
    }
}
