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

            var list   = JObject.Load(reader);
            var effect = list["effect"]?.ToObject<Effect>(serializer);

            // requestID wins over effectRequestID; if both are absent Guid.Parse receives null and
            // throws. Quantity and Repeat default to 1, Cost to 0.
            var req = new EffectRequest(effect) {
                ID = Guid.Parse((list["requestID"] ?? list["effectRequestID"])?.ToString()),
                Quantity = list.Value<uint?>("quantity") ?? 1,
                Duration = (float)(list.Value<double?>("duration") ?? list["effect"]?.Value<double?>("duration") ?? 0),
                Repeat = list.Value<uint?>("repeat") ?? 1,
                RepeatDelay = (float)(list.Value<double?>("repeatDelay") ?? 0),
                Cost = list.Value<uint?>("cost") ?? 0,
                Target = (list["target"] as JObject)?.ToObject<UserRecord>(serializer),
            };

            // Origin falls back to Target, so it is null only when both are absent.
            req.Origin = (list["origin"] as JObject)?.ToObject<UserRecord>(serializer) ?? req.Target;

            var sourceDetails = list["sourceDetails"] as JObject;
            req.SourceDetails = sourceDetails == null
                                    ? null
                                    : (IEffectSourceDetails)((JsonConverter)IEffectSourceDetails.Converter.Instance).ReadJson(sourceDetails.CreateReader(), typeof(IEffectSourceDetails), null, serializer);

            // An explicit aggressiveRetry wins; otherwise it is true only for TikTok source
            // details.
            req.AggressiveRetry = list.Value<bool?>("aggressiveRetry") ?? (req.SourceDetails is TikTokSourceDetails);

            // When anonymous is true, contributors and requester are both dropped. Otherwise the
            // requester is appended after the contributors.
            if(list.Value<bool?>("anonymous") ?? false) req.Viewers = new List<UserRecord>();
            else {
                req.Viewers = (list["contributors"] as JArray)?.ToObject<List<UserRecord>>(serializer) ?? new List<UserRecord>();
                if(list["requester"]?.ToObject<UserRecord>(serializer) is UserRecord r) req.Viewers.Add(r);
            }

            // This is derived from the viewer list, so a request with no contributors and no
            // requester counts as anonymous even without the flag.
            req.Anonymous           = (req.Viewers?.Count ?? 0) == 0;
            req.Admin               = list.Value<bool?>("admin") ?? false;
            req.Free                = list.Value<bool?>("free") ?? false;
            req.Priority            = list.Value<bool?>("priority") ?? false;
            req.IgnoreMaxQueueLength= list.Value<bool?>("ignoreMaxQueueLength") ?? false;
            req.IgnoreStateChecks   = list.Value<bool?>("ignoreStateChecks") ?? false;
            req.SkipPipelineDelay   = list.Value<bool?>("skipPipelineDelay") ?? false;

            req.RetryMaxAttempts    = list.Value<uint?>("retryMaxAttempts");
            req.RetryMaxTime        = list.Value<double?>("retryMaxTime");

            var intervalList        = list["retryInterval"] as JArray;
            // At least two entries are needed and any extra ones are ignored. A null entry becomes
            // 0, so [null, 5] gives a range from 0 to 5.
            req.RetryInterval       = intervalList?.Count > 1
                                          ? (SITimeSpanRange)((SITimeSpan)((double?)intervalList[0] ?? 0), (SITimeSpan)((double?)intervalList[1] ?? 0))
                                          : null;

            var parameters          = list["parameters"] as JObject;
            // The iterator runs only when enumerated, so parameter type errors are thrown then,
            // not while this line executes.
            req.Parameters           = new ParameterResults(ParameterTuples());

            return req;

            IEnumerable<KeyValuePair<string, IParameterValue>> ParameterTuples() {
                if(parameters == null) yield break;

                foreach (var (k, v) in parameters) {
                    // A parameter value that is not an object makes this cast throw.
                    var paramJo = (JObject)v;
                    var paramType = paramJo?.GetValue("type")?.ToObject<ParameterBase.ParameterType>();
                    // Only Options and HexColor are accepted; a missing or any other type throws
                    // SerializationException.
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
