using System;
using System.Linq;
using System.Threading.Tasks;
using PriroTia.Client.WebSocket;
using PriroTia.Common;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>
    /// Effect requests sent by the stand-in service, through PriroTia's checks and its Scheduler,
    /// while the test calls Update as a game would.
    /// </summary>
    public class SchedulerTests
    {
        /// <summary>
        /// Ticks the client until the service has recorded at least `count` statuses for the
        /// request, and returns the ones seen at the last check. The call fails the test if they do
        /// not arrive within `Play`'s 10 seconds.
        /// </summary>
        private static async Task<string[]> Answer(StandIn standIn, PriroTia.Client.WebSocket.PriroTia client, string request, int count = 1)
        {
            string[] statuses = null;
            Assert.True(await StandIn.Play(client, async () => (statuses = await standIn.Statuses(request)).Length >= count));
            return statuses;
        }

        [Fact]
        public async Task InstantAndTimedEffectsRunWhileTheGameUpdates()
        {
            // `await using` disposes the service and every client it made when the test ends.
            await using var standIn = await StandIn.Start();
            var loader = new TestEffectLoader();
            var state = new TestGameStateManager();
            var client = standIn.NewClient(loader: loader, state: state);
            var instant = loader.Add(new TestEffect(client, "instant"));
            var timed = loader.Add(new TestEffect(client, "timed", 1));
            var received = 0;
            var sent = 0;
            client.EffectRequestReceived += _ => received++;
            client.EffectResponseSent += (_, _) => sent++;
            // Only game-type effects are accepted. The other scheduler test shows a video-type
            // request being dropped without any answer.
            client.AllowedTypes = EffectType.Game;
            client.LoadContent();
            await standIn.SignIn(client);

            var instantRequest = await standIn.RequestEffect("instant");
            Assert.Equal(new[] { "success" }, await Answer(standIn, client, instantRequest));

            var timedRequest = await standIn.RequestEffect("timed");
            await Answer(standIn, client, timedRequest);
            // The first response reports the effect's 1-second default as the time remaining.
            Assert.Equal(1.0, (await standIn.Responses(timedRequest))[0].Value<double>("timeRemaining"));

            // Pausing the game makes the scheduler pause the running timed effect, which is the
            // second status.
            state.GameState = GameState.Paused;
            await Answer(standIn, client, timedRequest, 2);
            // Twenty ticks of 0.1 s add up to 2 seconds, longer than the 1-second effect. It still
            // pauses and resumes before it ends, so time spent paused does not count.
            for (var i = 0; i < 20; i++) client.Update(0, 0.1);
            state.GameState = GameState.InLevel;
            var statuses = await Answer(standIn, client, timedRequest, 4);

            Assert.Equal(new[] { "timedBegin", "timedPause", "timedResume", "timedEnd" }, statuses);
            Assert.Equal(new[] { "start", "pause", "resume", "stop" }, timed.Calls);
            Assert.Equal(new[] { "start" }, instant.Calls);
            // Two requests came in. Five responses went out: one for the instant effect and four
            // for the timed effect.
            Assert.Equal(2, received);
            Assert.Equal(5, sent);

            // A duration in the request wins over the effect's default.
            var longer = await standIn.RequestEffect("timed", duration: 3);
            await Answer(standIn, client, longer);
            Assert.Equal(3.0, (await standIn.Responses(longer))[0].Value<double>("timeRemaining"));
        }

        /// <summary>
        /// Requests arrive at each stage of the content lifecycle. This shows which checks answer
        /// with a temporary or permanent failure and which drop the request silently.
        /// </summary>
        [Fact]
        public async Task PriroTiaChecksRefuseOrDropRequests()
        {
            await using var standIn = await StandIn.Start();
            var loader = new TestEffectLoader();
            var client = standIn.NewClient(loader: loader);
            var instant = loader.Add(new TestEffect(client, "instant"));
            client.AllowedTypes = EffectType.Game;
            await standIn.SignIn(client);

            // Content has not been loaded yet, so even a registered effect is refused, but only
            // temporarily.
            var early = await standIn.RequestEffect("instant");
            Assert.Equal(new[] { "failTemporary" }, await Answer(standIn, client, early));

            client.LoadContent();
            // Once content is loaded, an ID with no effect behind it is refused permanently.
            var unknown = await standIn.RequestEffect("nothing");
            Assert.Equal(new[] { "failPermanent" }, await Answer(standIn, client, unknown));

            // The socket dispatches in order, so once the next request is answered the video one
            // has been seen and dropped.
            var video = await standIn.RequestEffect("instant", "video");
            var next = await standIn.RequestEffect("instant");
            Assert.Equal(new[] { "success" }, await Answer(standIn, client, next));
            Assert.Empty(await standIn.Statuses(video));

            // The test loader's `Unload` clears its effects. After unloading, requests fail
            // temporarily again rather than permanently.
            client.UnloadContent();
            var late = await standIn.RequestEffect("instant");
            Assert.Equal(new[] { "failTemporary" }, await Answer(standIn, client, late));
            // Of all the requests above, only the one answered with success started the effect.
            Assert.Equal(new[] { "start" }, instant.Calls);
        }

        /// <summary>
        /// Covers what the scheduler refuses and what it leaves to the effect, starting with the
        /// game still loading.
        /// </summary>
        [Fact]
        public async Task SchedulerRefusesWhatCannotStart()
        {
            await using var standIn = await StandIn.Start();
            var loader = new TestEffectLoader();
            var state = new TestGameStateManager(GameState.Loading);
            var client = standIn.NewClient(loader: loader, state: state);
            // The 60-second duration keeps "timed" running through the rest of the test, so
            // "rival", which lists it as a conflict, is always blocked.
            var timed = loader.Add(new TestEffect(client, "timed", 60));
            var rival = loader.Add(new TestEffect(client, "rival", 0, "timed"));
            var broken = loader.Add(new TestEffect(client, "broken") { OnStart = _ => throw new InvalidOperationException() });
            var later = loader.Add(new TestEffect(client, "later") { OnStart = _ => null });
            var gone = loader.Add(new TestEffect(client, "gone"));
            client.LoadContent();
            await standIn.SignIn(client);

            // While the game is loading, the refusal carries the same friendly text that
            // `BadGameState` gives.
            var notReady = await standIn.RequestEffect("timed");
            Assert.Equal(new[] { "failTemporary" }, await Answer(standIn, client, notReady));
            Assert.Equal("This effect can't be used right now. Try again later.", (await standIn.Responses(notReady))[0].Value<string>("message"));

            state.GameState = GameState.InLevel;
            await Answer(standIn, client, await standIn.RequestEffect("timed"));
            var conflict = await standIn.RequestEffect("rival");
            Assert.Equal(new[] { "failTemporary" }, await Answer(standIn, client, conflict));
            Assert.Equal(StandardErrors.ConflictingEffectRunning.GetFriendlyMessage(), (await standIn.Responses(conflict))[0].Value<string>("message"));

            // An exception from `Start` is caught and answered as a temporary failure with the
            // `ExceptionThrown` text.
            var thrown = await standIn.RequestEffect("broken");
            Assert.Equal(new[] { "failTemporary" }, await Answer(standIn, client, thrown));
            Assert.Equal(StandardErrors.ExceptionThrown.GetFriendlyMessage(), (await standIn.Responses(thrown))[0].Value<string>("message"));

            // A null result sends nothing; the effect answers later itself.
            EffectRequest deferredRequest = null;
            // Keeps the most recently received request. It is used to answer the deferred effect
            // and, later, to see that "gone" was received.
            client.EffectRequestReceived += r => deferredRequest = r;
            var deferred = await standIn.RequestEffect("later");
            // Ticks until the effect has been started once, so the empty status list after it
            // means nothing was sent, not that the request is still waiting.
            Assert.True(await StandIn.Play(client, () => Task.FromResult(later.Calls.Count == 1)));
            Assert.Empty(await standIn.Statuses(deferred));
            client.Respond(deferredRequest, EffectStatus.Success, "done");
            Assert.Equal(new[] { "success" }, await Answer(standIn, client, deferred));

            // An effect unloaded after the request was accepted is gone by the time it would start.
            var vanished = await standIn.RequestEffect("gone");
            // Waits until the client has received the request, so the effect is removed only after
            // the request was accepted.
            Assert.True(await StandIn.Eventually(() => deferredRequest?.ID.ToString() == vanished));
            loader.Effects.Remove("gone");
            Assert.Equal(new[] { "failPermanent" }, await Answer(standIn, client, vanished));
            // The conflicting effect and the removed effect were never started.
            Assert.Empty(rival.Calls.Concat(gone.Calls));
        }
    }
}
