/*
 * Turns an incoming JSON object into an EffectRequest, in one direction only: reading fills each
 * field from optional keys with fixed defaults, and writing throws. ReadJson loads the whole
 * object, parses nested parts (effect, users, source details, parameters) with the same
 * serializer, then derives values such as Origin, AggressiveRetry and Anonymous from what was
 * already read. Those derived steps must come after the fields they depend on. Parameters come
 * from a local iterator that picks each value's concrete type from its "type" key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Common.Converters {
    public class EffectRequestConverter : JsonConverter<EffectRequest> {
        public override void WriteJson(JsonWriter writer, EffectRequest value, JsonSerializer serializer) => throw new NotImplementedException();

        public override EffectRequest ReadJson(JsonReader reader, Type objectType, EffectRequest existingValue, bool hasExistingValue, JsonSerializer serializer) {
            if (reader.TokenType == JsonToken.Null) return null;

            var obj    = JObject.Load(reader);
            var effect = obj["effect"]?.ToObject<Effect>(serializer);

            // Either requestID or effectRequestID must be present; with neither, Guid.Parse gets
            // null and throws. Duration prefers the top-level key, then effect.duration, then 0,
            // so {"effect":{"duration":30}} gives 30.
            var req = new EffectRequest(effect) {
                ID = Guid.Parse((obj["requestID"] ?? obj["effectRequestID"])?.ToString()),
                Quantity = obj.Value<uint?>("quantity") ?? 1,
                Duration = (float)(obj.Value<double?>("duration") ?? obj["effect"]?.Value<double?>("duration") ?? 0),
                Repeat = obj.Value<uint?>("repeat") ?? 1,
                RepeatDelay = (float)(obj.Value<double?>("repeatDelay") ?? 0),
                Cost = obj.Value<uint?>("cost") ?? 0,
                Target = (obj["target"] as JObject)?.ToObject<UserRecord>(serializer),
            };

            // Set after the initializer because it falls back to Target; without an origin key,
            // both properties hold the same record.
            req.Origin = (obj["origin"] as JObject)?.ToObject<UserRecord>(serializer) ?? req.Target;

            var sourceDetails = obj["sourceDetails"] as JObject;
            // Only the sub-object goes to the shared source-details converter, through a fresh
            // reader created over it.
            req.SourceDetails = sourceDetails == null
                                    ? null
                                    : (IEffectSourceDetails)((JsonConverter)IEffectSourceDetails.Converter.Instance).ReadJson(sourceDetails.CreateReader(), typeof(IEffectSourceDetails), null, serializer);

            // An explicit aggressiveRetry wins; otherwise it is true only for TikTokSourceDetails,
            // so this must run after SourceDetails is set.
            req.AggressiveRetry = obj.Value<bool?>("aggressiveRetry") ?? (req.SourceDetails is TikTokSourceDetails);

            // An anonymous request gets an empty list and ignores contributors and requester;
            // otherwise the requester, if any, is appended after the contributors.
            if(obj.Value<bool?>("anonymous") ?? false) req.Viewers = new List<UserRecord>();
            else {
                req.Viewers = (obj["contributors"] as JArray)?.ToObject<List<UserRecord>>(serializer) ?? new List<UserRecord>();
                if(obj["requester"]?.ToObject<UserRecord>(serializer) is UserRecord r) req.Viewers.Add(r);
            }

            // Derived from the list, not from the anonymous key, so a request with no contributors
            // and no requester is anonymous too.
            req.Anonymous           = (req.Viewers?.Count ?? 0) == 0;
            req.Admin               = obj.Value<bool?>("admin") ?? false;
            req.Free                = obj.Value<bool?>("free") ?? false;
            req.Priority            = obj.Value<bool?>("priority") ?? false;
            req.IgnoreMaxQueueLength= obj.Value<bool?>("ignoreMaxQueueLength") ?? false;
            req.IgnoreStateChecks   = obj.Value<bool?>("ignoreStateChecks") ?? false;
            req.SkipPipelineDelay   = obj.Value<bool?>("skipPipelineDelay") ?? false;

            // Left null when absent; no default limit is applied.
            req.RetryMaxAttempts    = obj.Value<uint?>("retryMaxAttempts");
            req.RetryMaxTime        = obj.Value<double?>("retryMaxTime");

            var intervalList        = obj["retryInterval"] as JArray;
            // Needs at least two entries and ignores any beyond two; null entries become 0, so [1,
            // null] gives 1 to 0, while [5] gives no interval.
            req.RetryInterval       = intervalList?.Count > 1
                                          ? (SITimeSpanRange)((SITimeSpan)((double?)intervalList[0] ?? 0), (SITimeSpan)((double?)intervalList[1] ?? 0))
                                          : null;

            var parameters          = obj["parameters"] as JObject;
            // Parameter type errors are thrown when this sequence is enumerated, not at this line.
            req.Parameters           = new ParameterResults(ParameterTuples());

            return req;

            IEnumerable<KeyValuePair<string, IParameterValue>> ParameterTuples() {
                if(parameters == null) yield break;

                foreach (var (k, v) in parameters) {
                    var paramJo = (JObject)v;
                    var paramType = paramJo?.GetValue("type")?.ToObject<ParameterBase.ParameterType>();
                    // Each value must be an object with a type key: Options maps to
                    // ParameterValue<string>, HexColor to ParameterColor, and a missing or any
                    // other type throws SerializationException.
                    yield return new KeyValuePair<string, IParameterValue>(k, (IParameterValue)v?.ToObject(paramType switch {
                        null => throw new SerializationException("Parameter type is missing."),
                        ParameterBase.ParameterType.Options => typeof(ParameterValue<string>),
                        ParameterBase.ParameterType.HexColor => typeof(ParameterColor),
                        _ => throw new SerializationException($@"Unknown parameter type: ""{paramType:G}""")
                    }, serializer));
                }
            }
        }
    }
}
