using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using PriroTia.Client.WebSocket.Actions;
using PriroTia.Common;

namespace PriroTia.Client.WebSocket
{
    /// <summary>
    /// Runs accepted effect requests through their effects. Requests are queued from any thread;
    /// all effect work happens in Tick, on the game's thread.
    /// </summary>
    public class Scheduler
    {
        #region State

        private readonly PriroTia m_priroTia;
        private readonly ClientSocket m_clientSocket;
        private readonly ConcurrentQueue<EffectRequest> m_queue = new ConcurrentQueue<EffectRequest>();
        /// <summary>
        /// Only Tick and the methods it calls touch this list, and it has no locking. Other threads
        /// must go through m_queue.
        /// </summary>
        private readonly List<RunningEffect> m_running = new List<RunningEffect>();

        /// <summary>
        /// A timed effect that has begun and not yet ended.
        /// </summary>
        private class RunningEffect
        {
            public IEffect Effect;
            public EffectRequest Request;
            public SITimeSpan TimeRemaining;
            public bool Paused;
        }

        #endregion

        #region Constructor

        public Scheduler(PriroTia priroTia, ClientSocket clientSocket)
        {
            m_priroTia = priroTia;
            m_clientSocket = clientSocket;
        }

        #endregion

        #region Requests

        /// <summary>
        /// Only queues the request; it starts on the next Tick.
        /// </summary>
        public void ProcessRequest(EffectRequest request) => m_queue.Enqueue(request);

        /// <summary>
        /// Starts the queued requests in arrival order, then advances the running timed effects by
        /// deltaTime while the game is ready.
        /// </summary>
        public void Tick(SITimeSpan deltaTime)
        {
            // Requests queued by another thread while this loop runs also start in this Tick,
            // before any running effect advances.
            while (m_queue.TryDequeue(out var request))
                Start(request);

            // ToList takes a snapshot because Advance can remove the current entry from m_running.
            foreach (var running in m_running.ToList())
                Advance(running, deltaTime);
        }

        /// <summary>
        /// With IgnoreStateChecks set, a request neither fails the start check nor ever pauses.
        /// </summary>
        private bool IsReady(EffectRequest request) => request.IgnoreStateChecks || m_priroTia.GameStateManager.IsReady(request);

        private void Start(EffectRequest request)
        {
            if (!m_priroTia.EffectLoader.Effects.TryGetValue(request.EffectID, out var effect))
            {
                m_clientSocket.Respond(request, EffectStatus.FailPermanent, StandardErrors.EffectUnknown);
                return;
            }

            if (!IsReady(request))
            {
                m_clientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.BadGameState);
                return;
            }

            // Only running timed effects count here, and paused ones are included. Instant effects
            // never enter m_running, so they never cause a conflict.
            if (effect.Conflicts.Any(id => m_running.Any(r => r.Request.EffectID == id)))
            {
                m_clientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.ConflictingEffectRunning);
                return;
            }

            EffectResponse response;
            try
            {
                response = effect.Start(request);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Exception thrown while starting effect '{request.EffectID}'.");
                m_clientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.ExceptionThrown);
                return;
            }

            // A null result means the effect answers later through PriroTia.Respond.
            if (response == null) return;

            // A Success from a timed effect is reported as TimedBegin with the effect's message.
            // Its StandardError and TimeRemaining are not passed on.
            if (response.Status == EffectStatus.Success && effect.IsTimed)
            {
                // A Duration of zero or less falls back to DefaultDuration. For example, Duration
                // 0 with DefaultDuration 30 s runs for 30 s.
                var running = new RunningEffect
                {
                    Effect = effect,
                    Request = request,
                    TimeRemaining = request.Duration > SITimeSpan.Zero ? request.Duration : effect.DefaultDuration
                };
                m_running.Add(running);
                Respond(request, new EffectResponse(EffectStatus.TimedBegin, response.Message), running.TimeRemaining);
                return;
            }

            Respond(request, response, response.TimeRemaining);
        }

        private void Advance(RunningEffect running, SITimeSpan deltaTime)
        {
            var request = running.Request;
            if (!IsReady(request))
            {
                // Pause is answered once per not-ready stretch, and TimeRemaining does not count
                // down while paused.
                if (running.Paused) return;
                running.Paused = true;
                Respond(request, running.Effect.Pause(request) ?? EffectStatus.TimedPause, running.TimeRemaining);
                return;
            }

            if (running.Paused)
            {
                running.Paused = false;
                Respond(request, running.Effect.Resume(request) ?? EffectStatus.TimedResume, running.TimeRemaining);
            }

            // A resumed effect counts down in the same Tick. For example, 5 s left with a 2 s
            // delta leaves 3 s and calls Tick. 1 s left with a 2 s delta reaches -1 s and stops.
            running.TimeRemaining = running.TimeRemaining - deltaTime;
            if (running.TimeRemaining > SITimeSpan.Zero)
            {
                var response = running.Effect.Tick(request);
                if (response != null) Respond(request, response, running.TimeRemaining);
                return;
            }

            // The entry is removed before Stop is called, so Stop runs only once. The end report
            // carries no time remaining.
            m_running.Remove(running);
            Respond(request, running.Effect.Stop(request) ?? EffectStatus.TimedEnd, null);
        }

        private void Respond(EffectRequest request, EffectResponse response, SITimeSpan? timeRemaining)
            => m_clientSocket.Respond(request, response.Status, timeRemaining, response.StandardError, response.Message);

        #endregion
    }
}
