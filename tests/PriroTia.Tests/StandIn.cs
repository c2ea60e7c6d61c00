/*
 * Hosts `StandInService` in-process on a port picked by the OS and directs the client to it
 * through environment variables. It records each client it creates so that disposal tears down the
 * clients before the service. Tests talk to the service over HTTP: they activate auth codes, post
 * effect requests and read back the list of calls the service received. The polling helpers either
 * tick the client or simply wait. The environment variables and the static `Log` are process-wide,
 * so the assembly attribute below runs the tests one at a time. Test doubles for the effect
 * loader, metadata loader and effects follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using PriroTia.Client.WebSocket;
using PriroTia.Client.WebSocket.Actions;
using PriroTia.Client.WebSocket.Metadata;
using PriroTia.Common;
using PriroTiaServer;
using PriroTiaClient = PriroTia.Client.WebSocket.PriroTia;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests
{
    /// <summary>
    /// The stand-in service on a free 127.0.0.1 port, with the client pointed at it, and the
    /// service-side calls the tests make.
    /// </summary>
    public sealed class StandIn : IAsyncDisposable
    {
        /// <summary>
        /// The same game ID is given to each client and used to query custom effects.
        /// </summary>
        public const string GAME_ID = "test-game";
        private readonly WebApplication m_app;
        private readonly HttpClient m_http;
        private readonly List<PriroTiaClient> m_clients = new List<PriroTiaClient>();

        private StandIn(WebApplication app, string address)
        {
            m_app = app;
            m_http = new HttpClient { BaseAddress = new Uri(address) };
            Environment.SetEnvironmentVariable("PRIROTIA_PUBSUB_URL", address.Replace("http://", "ws://"));
            Environment.SetEnvironmentVariable("PRIROTIA_OPENAPI_URL", address);
        }

        public static async Task<StandIn> Start(params string[] options)
        {
            // Port 0 lets the OS choose a free port. Extra options are appended after the
            // defaults.
            var app = StandInService.Create(new[] { "--urls", "http://127.0.0.1:0" }.Concat(options).ToArray());
            await app.StartAsync();
            // The bound address is known only after `StartAsync`. A single trailing slash makes
            // relative paths such as "calls" resolve under it in `HttpClient`.
            return new StandIn(app, app.Urls.First().TrimEnd('/') + "/");
        }

        public async ValueTask DisposeAsync()
        {
            // The clients are disposed before the service stops.
            m_clients.ForEach(c => c.Dispose());
            await m_app.StopAsync();
            await m_app.DisposeAsync();
        }

        public PriroTiaClient NewClient(string jwt = null, TestEffectLoader loader = null, IGameStateManager state = null)
        {
            var client = new PriroTiaClient(state ?? new TestGameStateManager(), loader ?? new TestEffectLoader(), new TestMetadataLoader(), null, GAME_ID, "test-app", jwt);
            m_clients.Add(client);
            return client;
        }

        /// <summary>
        /// Connects, signs in by auth code as the user approving it would, and waits for the session.
        /// </summary>
        public async Task<string> SignIn(PriroTiaClient client)
        {
            // Both handlers are attached before connecting, so neither event can be missed.
            var ready = new TaskCompletionSource();
            string token = null;
            client.SessionReady += () => ready.TrySetResult();
            client.JwtTokenReceived += t => token = t;
            // Connecting is skipped if the client is already connected, so the method also works
            // on a connected client.
            if (!client.Connected) client.Connect();
            var code = await client.GetAuthCode().WaitAsync(TimeSpan.FromSeconds(10));
            // Posting the code to the activate endpoint stands in for a user approving it.
            await Post($"activate/{code.Code}");
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The token stays null if no JWT event fired before the session became ready.
            return token;
        }

        public async Task<JToken> Post(string path, object body = null)
        {
            // A null body is sent as an empty string that is still labelled as JSON.
            var content = new StringContent(body == null ? string.Empty : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = await m_http.PostAsync(path, content);
            // Error statuses are not checked. The body is parsed as JSON whatever the status code,
            // and a body that is not JSON throws.
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        public async Task<JArray> Calls() => JArray.Parse(await m_http.GetStringAsync("calls"));

        public async Task<JObject> CustomEffects() => JObject.Parse(await m_http.GetStringAsync($"custom-effects?gamePackID={GAME_ID}"));

        /// <summary>
        /// Sends an effect request for the effect ID as a viewer would, once the session's socket
        /// is subscribed, and gives its request ID.
        /// </summary>
        public async Task<string> RequestEffect(string effectID, string type = "game", double? duration = null)
        {
            var body = new JObject { ["effect"] = new JObject { ["id"] = effectID, ["name"] = effectID, ["type"] = type } };
            if (duration != null) body["duration"] = duration;
            string requestID = null;
            // The request is posted again every 100 ms, for up to 15 seconds, until the service
            // answers with a request ID. Each attempt is a separate post.
            Xunit.Assert.True(await Eventually(async () => (requestID = (await Post("effect-request", body)).Value<string>("requestID")) != null, 15));
            return requestID;
        }

        /// <summary>
        /// The effect responses the service received for a request, in order.
        /// </summary>
        public async Task<JObject[]> Responses(string requestID) => (await Calls())
            .Where(c => c.Value<string>("method") == "effectResponse" && c["args"][0].Value<string>("request") == requestID)
            .Select(c => (JObject)c["args"][0]).ToArray();

        public async Task<string[]> Statuses(string requestID) => (await Responses(requestID)).Select(r => r.Value<string>("status")).ToArray();

        /// <summary>
        /// Calls Update every 50 ms, a tenth of a second at a time, as a game would, until the
        /// condition holds.
        /// </summary>
        public static Task<bool> Play(PriroTiaClient client, Func<Task<bool>> until, double seconds = 10) => Poll(async () =>
        {
            if (await until()) return true;
            client.Update(0, 0.1);
            return false;
        }, seconds, 50);

        /// <summary>
        /// Synchronous conditions are checked every 50 ms and asynchronous ones every 100 ms.
        /// </summary>
        public static Task<bool> Eventually(Func<bool> condition, double seconds = 10) => Poll(() => Task.FromResult(condition()), seconds, 50);

        public static Task<bool> Eventually(Func<Task<bool>> condition, double seconds = 10) => Poll(condition, seconds, 100);

        /// <summary>
        /// The condition is always checked at least once, and the deadline only after a failed
        /// check. A condition that is true at the first check succeeds even with a time limit of
        /// zero.
        /// </summary>
        private static async Task<bool> Poll(Func<Task<bool>> condition, double seconds, int intervalMilliseconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.UtcNow > end) return false;
                await Task.Delay(intervalMilliseconds);
            }
            return true;
        }
    }

    /// <summary>
    /// `Load` does nothing because tests add effects directly. `Unload` empties the dictionary,
    /// which is how `UnloadContent` makes later requests fail.
    /// </summary>
    public class TestEffectLoader : IEffectLoader
    {
        public IDictionary<string, IEffect> Effects { get; } = new Dictionary<string, IEffect>();
        public void Load() { }
        public void Unload() => Effects.Clear();

        /// <summary>
        /// Adding an effect under an ID already present replaces the old one. The effect is
        /// returned so tests can keep it and read its calls.
        /// </summary>
        public TestEffect Add(TestEffect effect)
        {
            Effects[effect.EffectID] = effect;
            return effect;
        }
    }

    /// <summary>
    /// Loads no metadata. The dictionary stays empty unless a test fills it.
    /// </summary>
    public class TestMetadataLoader : IMetadataLoader
    {
        public IDictionary<string, IMetadata> Metadata { get; } = new Dictionary<string, IMetadata>();
        public void Load() { }
        public void Unload() { }
    }

    /// <summary>
    /// An effect whose IDs, duration and answers a test sets, and that records what it was asked.
    /// </summary>
    public class TestEffect : EffectBase, ICloneableEffect
    {
        public override IReadOnlyList<string> IDs { get; }
        public override SITimeSpan DefaultDuration { get; }
        public override IReadOnlyList<string> Conflicts { get; }
        /// <summary>
        /// Each lifecycle call appends its name, so tests can assert the exact order, such as
        /// start, pause, resume, stop.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();
        /// <summary>
        /// By default the effect answers success, through the conversion from a bare status to a
        /// response.
        /// </summary>
        public Func<EffectRequest, EffectResponse> OnStart { get; set; } = _ => EffectStatus.Success;

        /// <summary>
        /// A default duration is zero, and such effects are answered as instant. The conflict IDs
        /// name effects that block this one while they run.
        /// </summary>
        public TestEffect(PriroTiaClient priroTia, string id, SITimeSpan duration = default, params string[] conflicts) : base(priroTia)
        {
            IDs = new[] { id };
            DefaultDuration = duration;
            Conflicts = conflicts;
        }

        public override EffectResponse Start(EffectRequest request) { Calls.Add("start"); return OnStart(request); }
        /// <summary>
        /// Returns null, so the effect sends no response of its own. The scheduler test still
        /// records pause, resume and end statuses from elsewhere.
        /// </summary>
        public override EffectResponse Pause(EffectRequest request) { Calls.Add("pause"); return null; }
        public override EffectResponse Resume(EffectRequest request) { Calls.Add("resume"); return null; }
        public override EffectResponse Stop(EffectRequest request) { Calls.Add("stop"); return null; }
        public override JObject ToJObject() => new JObject { ["name"] = EffectID };

        /// <summary>
        /// The clone takes only the first new ID, keeps the duration and has no conflicts.
        /// </summary>
        public ICloneableEffect Clone(params string[] newEffectIDs) => new TestEffect(PriroTia, newEffectIDs[0], DefaultDuration);
    }
}
