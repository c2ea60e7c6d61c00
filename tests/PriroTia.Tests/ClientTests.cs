using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PriroTia.Client.WebSocket;
using PriroTia.Client.WebSocket.Data;
using Xunit;
using PriroTiaClient = PriroTia.Client.WebSocket.PriroTia;

namespace PriroTia.Tests
{
    /// <summary>
    /// The client's features, run through PriroTia against the stand-in service.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Ping must give true while connected. After Disconnect, Connected and Ping must both give
        /// false, and Ping must return rather than throw.
        /// </summary>
        [Fact]
        public async Task ConnectPingAndDisconnect()
        {
            await using var standIn = await StandIn.Start();
            var client = standIn.NewClient();
            client.LogSocketTraffic = true;

            client.Connect();
            Assert.True(client.Connected);
            Assert.True(await client.Ping());

            client.Disconnect();
            Assert.False(client.Connected);
            Assert.False(await client.Ping());
        }

        /// <summary>
        /// One sign-in must give a token, the redeemed-code event, a valid token, an active session
        /// and exactly one SessionReady.
        /// </summary>
        [Fact]
        public async Task SignInByAuthCodeStartsASession()
        {
            await using var standIn = await StandIn.Start();
            var client = standIn.NewClient();
            var readyCount = 0;
            client.SessionReady += () => readyCount++;
            ApplicationAuthCodeRedeemed redeemed = null;
            client.AuthCodeRedeemedReceived += r => redeemed = r;

            var token = await standIn.SignIn(client);

            Assert.NotNull(token);
            Assert.NotNull(redeemed);
            Assert.True(client.IsTokenValid());
            Assert.True(client.IsActiveSession);
            Assert.True(await StandIn.Eventually(() => readyCount > 0));
            // The pause gives a second SessionReady time to arrive before the count is checked, so
            // a duplicate raise fails the test instead of passing once Eventually sees the first
            // one.
            await Task.Delay(200);
            Assert.Equal(1, readyCount);
        }

        [Fact]
        public async Task SavedTokenIsUsedAndRefreshed()
        {
            await using var standIn = await StandIn.Start("--scopes", "custom-effects:read");
            // This first client only obtains a token. The client built from that token below never
            // signs in itself, so everything after this runs on the saved token.
            var token = await standIn.SignIn(standIn.NewClient());

            var client = standIn.NewClient(token);
            Assert.True(client.IsTokenValid());
            Assert.True(PriroTiaClient.IsTokenValid(token));
            Assert.Equal(new[] { "custom-effects:read" }, client.Scopes);
            // The upper-case name still matches, so HasScope must ignore case. The static HasScope
            // and IsTokenValid read the raw token string with no client involved.
            Assert.True(client.HasScope("CUSTOM-EFFECTS:READ"));
            Assert.False(client.HasScope("custom-effects:write"));
            Assert.True(PriroTiaClient.HasScope(token, "custom-effects:read"));

            // The token lasts an hour, inside the two-hour margin, so it is extended.
            string refreshed = null;
            client.JwtTokenReceived += t => refreshed = t;
            await client.RefreshToken();
            Assert.NotNull(refreshed);
            Assert.NotEqual(token, refreshed);

            // Connecting and starting a session must work from the saved token alone, with no code
            // exchange on this client.
            client.Connect();
            Assert.True(await client.StartSession(false));
            Assert.True(client.IsActiveSession);
        }

        [Fact]
        public void TokenPayloadIsReadAsBase64Url()
        {
            // The payload is standard base64 turned into base64url by stripping the = padding and
            // mapping + to - and / to _. Its exp lies one hour ahead, so the token counts as
            // valid.
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"name\":\"???\",\"exp\":{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // This guards the test itself: a payload with no _ would pass even if the reader only
            // handled plain base64.
            Assert.Contains('_', payload);

            Assert.True(ClientSocket.TryGetJwtContents($"e30.{payload}.sig", out var user));
            Assert.Equal("???", user.name);
            Assert.True(PriroTiaClient.IsTokenValid($"e30.{payload}.sig"));
            // A string without the dot-separated parts must give false rather than an exception.
            Assert.False(PriroTiaClient.IsTokenValid("not-a-token"));
        }

        [Fact]
        public async Task SessionStopsFromTheGameAndFromTheService()
        {
            await using var standIn = await StandIn.Start();
            var client = standIn.NewClient();
            await standIn.SignIn(client);
            var ended = 0;
            client.SessionEnded += () => ended++;

            Assert.StartsWith("https://interact.prirotia.live/#/twitch/user-", client.GetInteractLink());

            Assert.True(await client.StopSession());
            Assert.True(await StandIn.Eventually(() => ended == 1));

            Assert.True(await client.StartSession(true));
            await standIn.Post("session/stop");
            Assert.True(await StandIn.Eventually(() => ended == 2 && !client.Connected));
            Assert.False(client.IsActiveSession);
            Assert.Null(client.GetInteractLink());
        }

        /// <summary>
        /// Each of the eight menu calls must send one effectReport, in call order. Its status
        /// follows the call: show gives visible, hide notVisible, enable available and disable
        /// unavailable, for named effects and All variants alike.
        /// </summary>
        [Fact]
        public async Task EffectMenuStateIsReported()
        {
            await using var standIn = await StandIn.Start();
            var loader = new TestEffectLoader();
            var client = standIn.NewClient(loader: loader);
            loader.Add(new TestEffect(client, "a"));
            loader.Add(new TestEffect(client, "b"));
            await standIn.SignIn(client);

            await client.ShowEffects("a");
            await client.HideEffects(new[] { "b" }, "not now");
            await client.EnableAllEffects();
            await client.DisableEffects("a", "b");
            await client.ShowAllEffects();
            await client.HideAllEffects();
            await client.EnableEffects("b");
            await client.DisableAllEffects();

            JToken[] reports = null;
            // Keeps the first argument of each logged effectReport call and waits until there are
            // eight. reports is assigned inside the lambda, so the asserts below see the last
            // read.
            Assert.True(await StandIn.Eventually(async () => (reports = (await standIn.Calls()).Where(c => c.Value<string>("method") == "effectReport").Select(c => c["args"][0]).ToArray()).Length == 8));
            Assert.Equal(new[] { "visible", "notVisible", "available", "unavailable", "visible", "notVisible", "available", "unavailable" }, reports.Select(r => r.Value<string>("status")));
            Assert.Equal(new[] { "a" }, reports[0]["ids"].Values<string>());
            Assert.Equal("not now", reports[1].Value<string>("message"));
            // The third report comes from EnableAllEffects and lists both ids, so an All call
            // names every effect the loader holds.
            Assert.Equal(new[] { "a", "b" }, reports[2]["ids"].Values<string>());
            Assert.All(reports, r => Assert.Equal("effect", r.Value<string>("identifierType")));
        }

        [Fact]
        public async Task CustomEffectsAreLoadedAndDeleted()
        {
            await using var standIn = await StandIn.Start("--scopes", "custom-effects:write");
            var client = standIn.NewClient();
            await standIn.SignIn(client);
            Assert.True(client.CanWriteCustomEffects);

            var a = new TestEffect(client, "a");
            var b = new TestEffect(client, "b");
            Assert.True(await client.LoadCustomEffects(new[] { a, b }, CustomEffects.OperationMode.Merge));
            Assert.Equal(new[] { "a", "b" }, (await standIn.CustomEffects()).Properties().Select(p => p.Name));
            Assert.Equal("a", (await standIn.CustomEffects())["a"].Value<string>("name"));

            Assert.True(await client.LoadCustomEffects(new[] { b }, CustomEffects.OperationMode.ReplaceAll));
            Assert.Equal(new[] { "b" }, (await standIn.CustomEffects()).Properties().Select(p => p.Name));

            Assert.True(await client.LoadCustomEffects(new[] { a }, CustomEffects.OperationMode.ReplacePartial));
            Assert.True(await client.DeleteCustomEffects(new[] { b }));
            Assert.Equal(new[] { "a" }, (await standIn.CustomEffects()).Properties().Select(p => p.Name));

            Assert.True(await client.DeleteCustomEffects(new[] { "missing" }));
            Assert.True(await client.DeleteAllCustomEffects());
            Assert.Empty(await standIn.CustomEffects());

            // One effect more than ClientSocket.MAX_CUSTOM_EFFECTS makes the load fail. Select is
            // lazy, so the effects are only created as the client enumerates them.
            var tooMany = Enumerable.Range(0, ClientSocket.MAX_CUSTOM_EFFECTS + 1).Select(i => new TestEffect(client, $"e{i}"));
            Assert.False(await client.LoadCustomEffects(tooMany, CustomEffects.OperationMode.Merge));
        }

        [Fact]
        public async Task MetadataUpdatesAreSent()
        {
            await using var standIn = await StandIn.Start();
            var client = standIn.NewClient();
            await standIn.SignIn(client);

            // Each form of UpdateMetadata sends its own packMetadataChanged call, with the game id
            // first and the changed keys second.
            client.UpdateMetadata(new Dictionary<string, object> { ["level"] = 3, ["boss"] = "dragon" });
            client.UpdateMetadata("boss", null);

            JToken[] args = null;
            Assert.True(await StandIn.Eventually(async () => (args = (await standIn.Calls()).Where(c => c.Value<string>("method") == "packMetadataChanged").Select(c => c["args"]).ToArray()).Length == 2));
            Assert.All(args, a => Assert.Equal(StandIn.GAME_ID, a[0].Value<string>()));
            Assert.Equal(3, args[0][1].Value<int>("level"));
            Assert.Equal("dragon", args[0][1].Value<string>("boss"));
            // A null value must arrive as an explicit JSON null for its key. If the key were
            // dropped, the indexer would give null and reading Type would throw.
            Assert.Equal(JTokenType.Null, args[1][1]["boss"].Type);
        }

        [Fact]
        public async Task CloneEffectRegistersTheCopy()
        {
            await using var standIn = await StandIn.Start();
            var loader = new TestEffectLoader();
            var client = standIn.NewClient(loader: loader);
            loader.Add(new TestEffect(client, "source"));
            client.AllowedTypes = Common.EffectType.Game;
            client.LoadContent();
            await standIn.SignIn(client);

            Assert.True(client.CloneEffect("source", "copy"));
            Assert.Equal("copy", loader.Effects["copy"].EffectID);
            Assert.False(client.CloneEffect("missing", "other"));
            // Cloning fails for an id already taken by the earlier clone, for a missing source,
            // and for the call that gives only the source id.
            Assert.False(client.CloneEffect("source", "copy"));
            Assert.False(client.CloneEffect("source"));

            var request = await standIn.RequestEffect("copy");
            Assert.True(await StandIn.Play(client, async () => (await standIn.Statuses(request)).Length > 0));
            Assert.Equal(new[] { "success" }, await standIn.Statuses(request));
        }

        [Fact]
        public async Task AutoReconnectResubscribesAfterADrop()
        {
            await using var standIn = await StandIn.Start();
            var loader = new TestEffectLoader();
            var client = standIn.NewClient(loader: loader);
            loader.Add(new TestEffect(client, "instant"));
            client.LoadContent();
            await standIn.SignIn(client);
            client.AutoReconnect = true;

            await standIn.Post("drop");
            // Waiting to see the drop first keeps the next check from passing on the connection
            // that was open before it.
            Assert.True(await StandIn.Eventually(() => !client.Connected, 5));
            // After the drop, the client must come back connected with an active session on its
            // own, and an effect requested afterwards must still reach it.
            Assert.True(await StandIn.Eventually(() => client.Connected && client.IsActiveSession, 15));

            var request = await standIn.RequestEffect("instant");
            Assert.True(await StandIn.Play(client, async () => (await standIn.Statuses(request)).Length > 0));
        }

        [Fact]
        public async Task RefusedCodesAndTokens()
        {
            await using var standIn = await StandIn.Start();

            // A denied code.
            var client = standIn.NewClient();
            client.Connect();
            ApplicationAuthCodeError error = null;
            client.AuthCodeErrorReceived += e => error = e;
            var denied = await client.GetAuthCode();
            await standIn.Post($"activate/{denied.Code}?deny=1");
            Assert.True(await StandIn.Eventually(() => error != null));
            Assert.False(string.IsNullOrEmpty(error.Message));
            Assert.NotNull(error.Timestamp);

            // A new code replaces the verifier, so only the latest code redeems; unknown codes never.
            using var socket = new ClientSocket(StandIn.GAME_ID, "test-app");
            socket.Connect();
            var first = await socket.GetAuthCode();
            var second = await socket.GetAuthCode();
            await standIn.Post($"activate/{first.Code}");
            await standIn.Post($"activate/{second.Code}");
            Assert.False(await socket.RedeemAuthCode(first.Code));
            Assert.False(await socket.RedeemAuthCode("unknown"));
            Assert.True(await socket.RedeemAuthCode(second.Code));
            // A code redeems at most once: redeeming the same code a second time gives false.
            Assert.False(await socket.RedeemAuthCode(second.Code));

            // Without the write scope, custom effects are refused before any call.
            await standIn.SignIn(client);
            Assert.False(client.CanWriteCustomEffects);
            Assert.False(await client.LoadCustomEffects(new[] { new TestEffect(client, "a") }, CustomEffects.OperationMode.Merge));
            Assert.False(await client.DeleteAllCustomEffects());
        }

        [Fact]
        public async Task ExpiredTokensAreRefused()
        {
            // With a token life of -1 minutes, the issued token is already past its expiry. The
            // client still receives it but must treat it as invalid and refuse to start a session,
            // and so must a new client given the same token.
            await using var standIn = await StandIn.Start("--token-minutes", "-1");
            var client = standIn.NewClient();
            client.Connect();
            string token = null;
            client.JwtTokenReceived += t => token = t;
            var code = await client.GetAuthCode();
            await standIn.Post($"activate/{code.Code}");

            Assert.True(await StandIn.Eventually(() => token != null));
            Assert.False(client.IsTokenValid());
            Assert.False(await client.StartSession(true));
            Assert.False(client.IsActiveSession);
            Assert.False(standIn.NewClient(token).IsTokenValid());
        }
    }
}
