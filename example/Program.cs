using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriroTia.Client.WebSocket.Actions;
using PriroTia.Client.WebSocket.Metadata;
using PriroTia.Common;
using PriroTia.Client.WebSocket;
using PriroTiaClient = PriroTia.Client.WebSocket.PriroTia;

namespace PriroTia.Example
{
    /// <summary>
    /// Plays a game's part: signs in or starts a session, shows its effects and answers effect
    /// requests while it calls Update.
    /// </summary>
    public static class Program
    {
        private static readonly TimeSpan FRAME_TIME = TimeSpan.FromMilliseconds(50);

        public static void Main(string[] args)
        {
            var tokenIndex = Array.IndexOf(args, "--token");
            var token = tokenIndex >= 0 && tokenIndex + 1 < args.Length ? args[tokenIndex + 1] : null;
            var positional = args.Where((a, i) => tokenIndex < 0 || (i != tokenIndex && i != tokenIndex + 1)).ToArray();
            var gameID = positional.ElementAtOrDefault(0) ?? "example-game";
            var applicationID = positional.ElementAtOrDefault(1) ?? "example-app";

            Log.ConsoleOutput = true;
            var loader = new ExampleEffectLoader();
            using var priroTia = new PriroTiaClient(new TestGameStateManager(), loader, new ExampleMetadataLoader(), TaskScheduler.Default, gameID, applicationID, token);
            loader.Load(priroTia);

            var ended = false;
            priroTia.SessionReady += () =>
            {
                Console.WriteLine("Session ready.");
                priroTia.ShowAllEffects();
                priroTia.UpdateMetadata("started", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            };
            priroTia.SessionEnded += () => ended = true;
            priroTia.JwtTokenReceived += t => Console.WriteLine($"Token (pass it with --token next time): {t}");
            priroTia.EffectRequestReceived += r => Console.WriteLine($"Effect request {r.ID}: {r.EffectID}");
            priroTia.EffectResponseSent += (r, response) => Console.WriteLine($"Response to {r.ID}: {response.Status}");

            priroTia.AllowedTypes = EffectType.Game;
            priroTia.LoadContent();
            priroTia.Connect();

            if (priroTia.IsTokenValid())
                priroTia.StartSession(true);
            else
                priroTia.GetAuthCode().ContinueWith(t => Console.WriteLine($"Approve the sign-in at: {t.Result.Url}"));

            var input = Task.Run(Console.ReadLine);
            var clock = Stopwatch.StartNew();
            var last = clock.Elapsed;
            while (!ended && !(input.IsCompleted && input.Result != null))
            {
                Thread.Sleep(FRAME_TIME);
                var now = clock.Elapsed;
                priroTia.Update(now.TotalSeconds, (now - last).TotalSeconds);
                last = now;
            }
            Console.WriteLine("Stopping.");
        }
    }

    /// <summary>
    /// Holds the example's two effects.
    /// </summary>
    public class ExampleEffectLoader : IEffectLoader
    {
        public IDictionary<string, IEffect> Effects { get; } = new Dictionary<string, IEffect>();

        private PriroTiaClient m_priroTia;

        public void Load(PriroTiaClient priroTia)
        {
            m_priroTia = priroTia;
            Load();
        }

        public void Load()
        {
            foreach (var effect in new EffectBase[] { new HealEffect(m_priroTia), new SpeedEffect(m_priroTia) })
                Effects[effect.EffectID] = effect;
        }

        public void Unload() => Effects.Clear();
    }

    public class ExampleMetadataLoader : IMetadataLoader
    {
        public IDictionary<string, IMetadata> Metadata { get; } = new Dictionary<string, IMetadata>();
        public void Load() { }
        public void Unload() { }
    }

    /// <summary>
    /// An instant effect.
    /// </summary>
    public class HealEffect : EffectBase
    {
        public override IReadOnlyList<string> IDs { get; } = new[] { "heal" };

        public HealEffect(PriroTiaClient priroTia) : base(priroTia) { }

        public override EffectResponse Start(EffectRequest request)
        {
            Console.WriteLine("The player is healed.");
            return EffectStatus.Success;
        }
    }

    /// <summary>
    /// A timed effect of five seconds unless the request gives a duration.
    /// </summary>
    public class SpeedEffect : EffectBase
    {
        public override IReadOnlyList<string> IDs { get; } = new[] { "speed" };
        public override SITimeSpan DefaultDuration => 5;

        public SpeedEffect(PriroTiaClient priroTia) : base(priroTia) { }

        public override EffectResponse Start(EffectRequest request)
        {
            Console.WriteLine("The player speeds up.");
            return EffectStatus.Success;
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            Console.WriteLine("The player slows down again.");
            return null;
        }
    }
}
