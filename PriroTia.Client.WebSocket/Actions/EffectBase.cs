/*
 * Abstract base for effects that fills in every IEffect member except Start with a default, so a
 * subclass only has to implement Start and override what it needs. By default an effect is untimed
 * (duration 0), has a quantity cap of 1, no parameters and no conflicts, and its lifecycle calls
 * other than Start return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTia.Common;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.WebSocket.Actions
{
    public abstract class EffectBase : IEffect
    {
        public virtual IReadOnlyList<string> IDs { get; } = Array.Empty<string>();

        public abstract EffectResponse Start(EffectRequest request);

        /// <summary>
        /// Takes the first entry of IDs; First throws InvalidOperationException if IDs is empty,
        /// which is the default value.
        /// </summary>
        public virtual string EffectID => IDs.First();

        public virtual SITimeSpan DefaultDuration => 0;

        public virtual uint MaxQuantity => 1;

        public virtual ParameterList Parameters => null;

        public virtual IReadOnlyList<string> Conflicts => Array.Empty<string>();

        /// <summary>
        /// Derived from DefaultDuration, so overriding only the duration also changes whether the
        /// effect is timed.
        /// </summary>
        public bool IsTimed => DefaultDuration > 0;

        public bool IsCustom { get; set; }

        public PriroTia PriroTia { get; }

        protected EffectBase(PriroTia priroTia)
        {
            PriroTia = priroTia ?? throw new ArgumentNullException(nameof(priroTia));
        }

        private EffectBase(PriroTia priroTia, string[] newEffectIDs) : this(priroTia)
        {
            IDs = newEffectIDs;
        }

        public virtual EffectResponse Tick(EffectRequest request)
        {
            return null;
        }

        public virtual EffectResponse Pause(EffectRequest request)
        {
            return null;
        }

        public virtual EffectResponse Resume(EffectRequest request)
        {
            return null;
        }

        public virtual EffectResponse Stop(EffectRequest request)
        {
            return null;
        }

        /// <summary>
        /// Effects that can be serialized must override this.
        /// </summary>
        public virtual JObject ToJObject()
        {
            throw new NotSupportedException("Serialization is not supported for this effect.");
        }
    }
}
