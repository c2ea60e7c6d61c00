/*
 * Keeps a table of effects keyed by ID and, through a default interface method, registers a copy
 * of an existing effect under new IDs. CloneEffect checks every input before touching the table,
 * then adds one cloned instance under each destination ID, so all the new IDs share a single
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using PriroTia.Common;

namespace PriroTia.Client.WebSocket.Actions
{
    public interface IEffectLoader
    {
        IDictionary<string, IEffect> Effects { get; }

        void Load();

        void Unload();

        public bool CloneEffect(string sourceEffectID, params string[] destEffectIDs)
        {
            // A null or empty destination list is rejected before the source lookup.
            if ((destEffectIDs?.Length ?? 0) <= 0)
            {
                Log.Error("No destination effect IDs provided for cloning.");
                return false;
            }

            if (!Effects.TryGetValue(sourceEffectID, out var effect))
            {
                Log.Error($"Effect '{sourceEffectID}' not found.");
                return false;
            }

            foreach (var destID in destEffectIDs)
            {
                if (string.IsNullOrWhiteSpace(destID))
                {
                    Log.Error("Destination effect IDs cannot be null or whitespace.");
                    return false;
                }

                // Rejects an ID that is already in the table or repeated in the list; for example,
                // ["a","a"] counts 2 and fails, so nothing has been added when this returns false.
                if (Effects.ContainsKey(destID) || destEffectIDs.Count(d => d == destID) > 1)
                {
                    Log.Error($"Effect '{destID}' already exists. Clone operation aborted.");
                    return false;
                }
            }

            // Checked only after the IDs are validated, so ID errors are reported first.
            if (effect is not ICloneableEffect cloneableEffect)
            {
                Log.Error($"Effect '{sourceEffectID}' does not support cloning.");
                return false;
            }

            // Clone receives all destination IDs at once, and its one result is stored under each
            // of them.
            var newEffect = cloneableEffect.Clone(destEffectIDs);
            var success = true;

            foreach (var destEffectID in destEffectIDs)
            {
                if (string.IsNullOrWhiteSpace(destEffectID))
                {
                    Log.Error("Destination effect IDs cannot be null or whitespace.");
                    success = false;
                    continue;
                }

                if (!Effects.TryAdd(destEffectID, newEffect))
                {
                    Log.Error($"Effect '{destEffectID}' already exists. Clone operation failed.");
                    success = false;
                }

                Log.Debug($"Effect '{sourceEffectID}' cloned to '{destEffectID}'.");
            }

            return success;
        }
    }
}
