/*
 * Incoming server message of domain, type and payload, read by a custom converter that picks the
 * payload class from the type string. Known types get typed payloads; menu update and sync types,
 * and unknown types, give null, so callers must expect a null message. Missing domain, type or
 * payload fields throw JsonSerializationException. Writing emits the three fields as a plain
 * object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.WebSocket.Data
{
    [JsonConverter(typeof(Converter))]
    public class ServerMessage
    {
        [JsonProperty("domain")]            public string       Domain      { get; }
        [JsonProperty("type")]              public string       Type        { get; }
        [JsonProperty("payload")]           public object       Payload     { get; set; }

        public ServerMessage(string domain, string type, object payload)
        {
            Domain = domain;
            Type = type;
            Payload = payload;
        }

        protected class Converter : JsonConverter<ServerMessage>
        {
            public override void WriteJson(JsonWriter writer, ServerMessage value, JsonSerializer serializer)
            {
                if (value is null)
                    writer.WriteNull();
                else
                    JToken.FromObject(new { domain = value.Domain, type = value.Type, payload = value.Payload }, serializer).WriteTo(writer);
            }

            public override ServerMessage ReadJson(JsonReader reader, Type objectType, ServerMessage existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var obj = JObject.Load(reader);
                // A field that is present but JSON null also converts to null and throws here.
                var domain = obj["domain"]?.ToObject<string>(serializer)
                    ?? throw new JsonSerializationException("Missing 'domain' field.");
                var type = obj["type"]?.ToObject<string>(serializer)
                    ?? throw new JsonSerializationException("Missing 'type' field.");
                // Unlike domain and type, a payload of JSON null passes this check, because it is
                // a null token rather than a missing one; the typed cases below then get null from
                // ToObject and throw.
                var payload = obj["payload"]
                    ?? throw new JsonSerializationException("Missing 'payload' field.");

                // Dispatch matches the type string exactly, case included; domain is carried
                // through but never consulted.
                switch (type)
                {
                    case "application-auth-code":
                        var appAuthCode = payload.ToObject<ApplicationAuthCode>(serializer)
                            ?? throw new JsonSerializationException("Invalid payload for application-auth-code.");
                        return new ServerMessage(domain, type, appAuthCode);
                    case "application-auth-code-redeemed":
                        var appAuthRedeemed = payload.ToObject<ApplicationAuthCodeRedeemed>(serializer)
                            ?? throw new JsonSerializationException("Invalid payload for application-auth-code-redeemed.");
                        return new ServerMessage(domain, type, appAuthRedeemed);
                    case "application-auth-code-error":
                        var appAuthError = payload.ToObject<ApplicationAuthCodeError>(serializer)
                            ?? throw new JsonSerializationException("Invalid payload for application-auth-code-error.");
                        return new ServerMessage(domain, type, appAuthError);
                    case "subscription-result":
                        var subResult = payload.ToObject<SubscriptionResult>(serializer)
                            ?? throw new JsonSerializationException("Invalid payload for subscription-result.");
                        return new ServerMessage(domain, type, subResult);
                    case "game-session-stop":
                        var sessionStop = payload.ToObject<GameSessionStop>(serializer)
                            ?? throw new JsonSerializationException("Invalid payload for game-session-stop.");
                        return new ServerMessage(domain, type, sessionStop);
                    case "game-session-menu-update":
                    case "game-session-menu-sync":
                        // Menu messages are dropped by returning null, with no log, unlike unknown
                        // types.
                        return null;
                    case "pong":
                        // The pong payload is not read; any payload, even an empty object, yields
                        // a bare object.
                        return new ServerMessage(domain, type, new object());
                    case "effect-request":
                        try
                        {
                            var effectRequest = payload.ToObject<global::PriroTia.Common.EffectRequest>(serializer)
                                ?? throw new JsonSerializationException("Invalid payload for effect-request.");
                            return new ServerMessage(domain, type, effectRequest);
                        }
                        catch (Exception e)
                        {
                            global::PriroTia.Common.Log.Error(e, $"Failed to deserialize effect-request payload: {e}");
                            throw new JsonSerializationException("Failed to deserialize effect-request payload.");
                        }
                    default:
                        // Unknown types are logged and return null rather than throwing.
                        global::PriroTia.Common.Log.Error($"Unknown message type: {type}");
                        return null;
                }
            }
        }
    }
}
