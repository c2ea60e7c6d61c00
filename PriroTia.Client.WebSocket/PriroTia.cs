/*
 * Wraps a single ClientSocket: it relays the socket's events as its own, checks each incoming
 * effect request before handing it to a Scheduler, and forwards session, token, scope,
 * custom-effect, response, metadata and effect-report calls to the socket. The constructor builds
 * the socket and hooks its events, then stores the loaders, a TaskFactory and the Scheduler, which
 * shares the same socket. Requests are accepted only after LoadContent has set ContentLoaded;
 * until then they are answered with a temporary failure. Update advances the Scheduler by each
 * frame's delta, and Dispose disconnects and unloads content once before raising Disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriroTia.Client.WebSocket.Actions;
using PriroTia.Common;
using PriroTia.Client.WebSocket.Data;
using static PriroTia.Client.WebSocket.Data.CustomEffects;
using PriroTia.Client.WebSocket.Metadata;

namespace PriroTia.Client.WebSocket
{
    public class PriroTia : IBehavior, IDisposable
    {
        #region State

        /// <summary>
        /// Every forwarding member goes through this one socket; it is created in the constructor
        /// and never replaced.
        /// </summary>
        internal readonly ClientSocket ClientSocket;
        public bool ContentLoaded { get; private set; }
        public string GameID { get; }
        public string ApplicationID { get; }
        public bool Connected => ClientSocket.Connected;
        public IEffectLoader EffectLoader { get; }
        public IMetadataLoader MetadataLoader { get; }
        public Scheduler Scheduler { get; }
        public IGameStateManager GameStateManager { get; }
        /// <summary>
        /// Falls back to false when the socket is null, whereas Connected reads the socket
        /// directly.
        /// </summary>
        public bool IsActiveSession => ClientSocket?.IsActiveSession ?? false;
        /// <summary>
        /// Flag mask checked with HasFlag; a request whose effect type is not in the mask is
        /// dropped with no response sent. Only Game types pass by default.
        /// </summary>
        public EffectType AllowedTypes { get; set; } = EffectType.Game;
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// The finalizer path skips Disconnect and content unloading but still marks the object
        /// disposed and raises Disposed.
        /// </summary>
        ~PriroTia() => Dispose(false);

        #endregion

        #region Task Factory

        private TaskScheduler m_taskScheduler { get; set; }
        /// <summary>
        /// Bound to the scheduler given to the constructor, or TaskScheduler.Default when none was
        /// passed.
        /// </summary>
        public TaskFactory TaskFactory { get; }

        #endregion

        #region Events

        /// <summary>
        /// Raised only for requests that pass every check in OnEffectRequestReceived, just before
        /// the Scheduler is asked to process them.
        /// </summary>
        public event Action<EffectRequest> EffectRequestReceived;
        public event Action<EffectRequest, EffectResponse> EffectResponseSent;
        public event Action<EffectReport> EffectReportSent;

        public event Action SessionReady;
        public event Action SessionEnded;
        public event Action<string> JwtTokenReceived;
        public event Action Disposed;

        /// <summary>
        /// Both properties forward to the socket; when it is null the getter reports false and the
        /// setter does nothing.
        /// </summary>
        public bool AutoReconnect { get => ClientSocket?.AutoReconnect ?? false; set { if (ClientSocket != null) ClientSocket.AutoReconnect = value; } }
        public bool LogSocketTraffic { get => ClientSocket?.LogSocketTraffic ?? false; set { if (ClientSocket != null) ClientSocket.LogSocketTraffic = value; } }

        /// <summary>
        /// Handlers are stored on the socket's event, not on this object; removal swallows any
        /// exception thrown by the socket.
        /// </summary>
        public event Action<ApplicationAuthCode> AuthCodeReceived
        {
            add => ClientSocket.ApplicationAuthCodeReceived += value;
            remove { try { ClientSocket.ApplicationAuthCodeReceived -= value; } catch { } }
        }

        public event Action<ApplicationAuthCodeRedeemed> AuthCodeRedeemedReceived
        {
            add => ClientSocket.ApplicationAuthCodeRedeemedReceived += value;
            remove { try { ClientSocket.ApplicationAuthCodeRedeemedReceived -= value; } catch { } }
        }

        public event Action<ApplicationAuthCodeError> AuthCodeErrorReceived
        {
            add => ClientSocket.ApplicationAuthCodeErrorReceived += value;
            remove { try { ClientSocket.ApplicationAuthCodeErrorReceived -= value; } catch { } }
        }
        #endregion

        #region Lifecycle

        public virtual void Draw(SITimeSpan gameTime, SITimeSpan deltaTime) { }
        /// <summary>
        /// Draw does nothing; Update is what drives the Scheduler, so effects only advance while
        /// the host keeps calling it.
        /// </summary>
        public virtual void Update(SITimeSpan gameTime, SITimeSpan deltaTime) => Scheduler.Tick(deltaTime);
    
        public void Dispose() => Dispose(true);

        /// <summary>
        /// IsDisposed is set before any cleanup, so a repeated or re-entrant call returns at once
        /// and cleanup runs a single time.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;

            if (disposing)
            {
                Disconnect();
                (this as IBehavior).UnloadContentIfNeeded();
            }

            // After the first dispose the finalizer is suppressed, so Dispose(false) will not run
            // later; Disposed is raised on both the explicit and the finalizer path.
            GC.SuppressFinalize(this);
            Disposed?.InvokeSafe();
        }

        #endregion

        #region Constructor

        /// <summary>
        /// A null taskScheduler falls back to the default, while null loaders or a null game state
        /// manager throw ArgumentNullException; the socket is created and its events are hooked
        /// before those checks run.
        /// </summary>
        public PriroTia(IGameStateManager gameStateManager, IEffectLoader effectLoader, IMetadataLoader metadataLoader, TaskScheduler taskScheduler, string gameID, string applicationID, string jwt = null)
        {
            #region Initialize some state

            GameID = gameID;
            ApplicationID = applicationID;
            ClientSocket = new ClientSocket(gameID, applicationID, jwt);
            // Incoming requests go to the checking method below; the other socket events are
            // re-raised unchanged through InvokeSafe.
            ClientSocket.EffectRequestReceived += OnEffectRequestReceived;
            ClientSocket.EffectResponseSent += (request, response) => EffectResponseSent?.InvokeSafe(request, response);
            ClientSocket.EffectReportSent += r => EffectReportSent?.InvokeSafe(r);
            // Redeemed auth codes trigger redemption and a new session in the handler below, in
            // addition to any handlers added through AuthCodeRedeemedReceived.
            ClientSocket.ApplicationAuthCodeRedeemedReceived += OnApplicationAuthCodeRedeemedReceived;
            ClientSocket.SessionReady += () => SessionReady?.InvokeSafe();
            ClientSocket.SessionEnded += () => SessionEnded?.InvokeSafe();
            ClientSocket.JwtTokenReceived += t => JwtTokenReceived?.InvokeSafe(t);


            #endregion

            #region Create dependencies

            EffectLoader = effectLoader ?? throw new ArgumentNullException(nameof(effectLoader));
            MetadataLoader = metadataLoader ?? throw new ArgumentNullException(nameof(metadataLoader));
            m_taskScheduler = taskScheduler ?? TaskScheduler.Default;
            TaskFactory = new TaskFactory(m_taskScheduler);
            // The Scheduler receives both this object and the socket, so it shares the same
            // connection that requests arrive on.
            Scheduler = new Scheduler(this, ClientSocket);
            GameStateManager = gameStateManager ?? throw new ArgumentNullException(nameof(gameStateManager));

            #endregion
        }

        /// <summary>
        /// Being async void, it catches and logs every exception itself, since nothing awaits it.
        /// ConfigureAwait(false) lets the continuation run off the caller's context. If redemption
        /// returns false, no session is started and nothing else happens.
        /// </summary>
        private async void OnApplicationAuthCodeRedeemedReceived(ApplicationAuthCodeRedeemed authCode)
        {
            try
            {
                var success = await ClientSocket.RedeemAuthCode(authCode.Code).ConfigureAwait(false);

                if (success)
                {
                    // A new session is started only after the code is redeemed. SessionReady is
                    // raised, through the socket's event, only if both steps succeed.
                    await ClientSocket.StartSession(true).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        #endregion

        #region Connection
        /// <summary>
        /// The instance form checks the socket's current token; the static form checks any token
        /// string given.
        /// </summary>
        public bool IsTokenValid()
        {
            return ClientSocket.IsTokenValid();
        }

        public static bool IsTokenValid(string token)
        {
            return ClientSocket.IsTokenValid(token);
        }

        public Task<bool> StartSession(bool startNew)
        {
            return ClientSocket.StartSession(startNew);
        }

        public Task<bool> StopSession()
        {
            return ClientSocket.StopSession();
        }

        /// <summary>
        /// Returns an already completed task when there is no socket, so callers can await it
        /// safely.
        /// </summary>
        public Task RefreshToken()
        {
            return ClientSocket?.RefreshToken() ?? Task.CompletedTask;
        }

        public void Connect()
        {
            ClientSocket.Connect();
        }

        public void Disconnect()
        {
            ClientSocket.Disconnect();
        }

        public Task<bool> Ping()
        {
            return ClientSocket.Ping();
        }

        #endregion

        #region Effect Methods

        /// <summary>
        /// Checks run in a fixed order: content loaded, effect present, type allowed, ID present,
        /// ID known to the EffectLoader. For example, a request whose effect type is outside
        /// AllowedTypes stops at the third check, even if its ID is missing or unknown, and gets no
        /// response at all.
        /// </summary>
        private void OnEffectRequestReceived(EffectRequest request)
        {
            // check for empty or invalid effect request.
            if (!ContentLoaded)
            {
                Log.Debug("Received effect request but content is not loaded.");
                ClientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.BadGameState, null);
                return;
            }
            else if (request.Effect == null)
            {
                Log.Debug("Received effect request with null effect.");
                ClientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.BadRequest, "Effect is null.");
                return;
            }
            else if (!AllowedTypes.HasFlag(request.Effect.EffectType))
            {
                Log.Debug($"The effect request type \"{request.Effect.EffectType}\" is not handled by this client. Ignoring...");
                return;
            }
            else if (request.Effect?.ID is null)
            {
                Log.Debug("Received effect request with null or missing effect ID.");
                ClientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.BadRequest, "Effect ID is null or missing.");
                return;
            }
            else if (!EffectLoader.Effects.TryGetValue(request.Effect.ID, out _))
            {
                Log.Debug($"Received request for unknown effect ID: {request.Effect.ID}");
                ClientSocket.Respond(request, EffectStatus.FailPermanent, StandardErrors.EffectUnknown);
                return;
            }

            // Subscribers see the request before scheduling, so they are notified even if
            // ProcessRequest then throws.
            EffectRequestReceived?.InvokeSafe(request);

            Log.Debug($"Starting effect: {request.Effect.ID}");
            try
            {
                // Any exception while queueing is logged and answered with FailTemporary and
                // StandardErrors.Unknown rather than propagated to the socket.
                Scheduler.ProcessRequest(request);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception thrown while queueing effect '{request.Effect.ID}': {ex}");
                ClientSocket.Respond(request, EffectStatus.FailTemporary, StandardErrors.Unknown);
            }
        }

        #endregion

        #region Content Methods

        /// <summary>
        /// Loading only sets the flag; unloading also clears the EffectLoader, so requests after
        /// UnloadContent fail the first check.
        /// </summary>
        public void LoadContent() => ContentLoaded = true;

        public void UnloadContent()
        {
            ContentLoaded = false;
            EffectLoader.Unload();
        }

        public Task<ApplicationAuthCode> GetAuthCode()
        {
            return ClientSocket.GetAuthCode();
        }

        /// <summary>
        /// Returns null and logs an error when there is no socket or no active session; otherwise
        /// the socket builds the link.
        /// </summary>
        public string GetInteractLink()
        {
            if (ClientSocket == null)
            {
                Log.Error("Cannot get interact link when client socket is not initialized.");
                return null;
            }
            else if (!IsActiveSession)
            {
                Log.Error("Cannot get interact link when there is no active session.");
                return null;
            }

            return ClientSocket.GetInteractLink();
        }

        public IReadOnlyList<string> Scopes => ClientSocket.Scopes;

        /// <summary>
        /// The instance form checks the socket's own scopes; the static form checks a given token.
        /// </summary>
        public bool HasScope(string scope)
        {
            return ClientSocket.HasScope(scope);
        }

        public static bool HasScope(string token, string scope)
        {
            return ClientSocket.HasScope(token, scope);
        }

        public bool CanWriteCustomEffects => ClientSocket.CanWriteCustomEffects;

        /// <summary>
        /// Custom effect writes and deletes are passed to the socket unchanged, and the returned
        /// task carries the socket's success flag.
        /// </summary>
        public Task<bool> LoadCustomEffects(IEnumerable<IEffect> effects, OperationMode mode)
        {
            return ClientSocket.LoadCustomEffects(effects, mode);
        }

        public Task<bool> DeleteCustomEffects(IEnumerable<IEffect> effects)
        {
            return ClientSocket.DeleteCustomEffects(effects);
        }

        public Task<bool> DeleteCustomEffects(IEnumerable<string> effects)
        {
            return ClientSocket.DeleteCustomEffects(effects);
        }

        public Task<bool> DeleteAllCustomEffects()
        {
            return ClientSocket.DeleteAllCustomEffects();
        }

        /// <summary>
        /// Cloning is handled by the EffectLoader alone and sends nothing over the socket.
        /// </summary>
        public bool CloneEffect(string sourceEffectID, params string[] destEffectIDs)
        {
            return EffectLoader.CloneEffect(sourceEffectID, destEffectIDs);
        }

        #endregion

        #region Responses

        /// <summary>
        /// Each overload forwards to the socket's matching Respond, adding an optional time
        /// remaining and a StandardErrors code.
        /// </summary>
        public void Respond(EffectRequest request, EffectStatus status, string message = null)
        {
            ClientSocket.Respond(request, status, message);
        }
        public void Respond(EffectRequest request, EffectStatus status, StandardErrors? messageID, string message = null)
        {
            ClientSocket.Respond(request, status, messageID, message);
        }

        public void Respond(EffectRequest request, EffectStatus status, SITimeSpan? timeRemaining, string message = null)
        {
            ClientSocket.Respond(request, status, timeRemaining, message);
        }

        public void Respond(EffectRequest request, EffectStatus status, SITimeSpan? timeRemaining, StandardErrors? messageID, string message = null)
        {
            ClientSocket.Respond(request, status, timeRemaining, messageID, message);
        }

        #endregion

        #region Miscellaneous public methods

        /// <summary>
        /// Metadata changes go straight to the socket, either as a whole dictionary or as one key
        /// and value.
        /// </summary>
        public void UpdateMetadata(IDictionary<string, object> metadata)
        {
            ClientSocket.MetadataChanged(metadata);
        }

        public void UpdateMetadata(string key, object value)
        {
            ClientSocket.MetadataChanged(key, value);
        }
        #endregion

        #region Effect visibility and enabling

        /// <summary>
        /// Every visibility method sends an "effectReport" call whose report names effect IDs; only
        /// the status differs: Visible, NotVisible, Available or Unavailable. The params overloads
        /// always send a null message.
        /// </summary>
        public Task<bool> ShowEffects(params string[] codes)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.Visible, null));
        }
        public Task<bool> ShowEffects(IEnumerable<string> codes, string message = null)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.Visible, message));
        }
        /// <summary>
        /// The All variants report every key in EffectLoader.Effects, so effects missing from the
        /// loader are left untouched.
        /// </summary>
        public Task<bool> ShowAllEffects(string message = null)
        {
            return ShowEffects(EffectLoader.Effects.Keys, message);
        }

        public Task<bool> HideEffects(params string[] codes)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.NotVisible, null));
        }

        public Task<bool> HideEffects(IEnumerable<string> codes, string message = null)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.NotVisible, message));
        }


        /// <summary>
        /// Hides every effect ID held by the loader, with the optional message attached to the one
        /// report.
        /// </summary>
        public Task<bool> HideAllEffects(string message = null)
        {
            return HideEffects(EffectLoader.Effects.Keys, message);
        }

        public Task<bool> EnableEffects(params string[] codes)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.Available, null));
        }

        public Task<bool> EnableEffects(IEnumerable<string> codes, string message = null)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.Available, message));
        }

        /// <summary>
        /// Marks every loaded effect ID as Available in a single report.
        /// </summary>
        public Task<bool> EnableAllEffects(string message = null)
        {
            return EnableEffects(EffectLoader.Effects.Keys, message);
        }

        public Task<bool> DisableEffects(params string[] codes)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.Unavailable, null));
        }

        public Task<bool> DisableEffects(IEnumerable<string> codes, string message = null)
        {
            return ClientSocket.Call("effectReport", new EffectReport(codes, IdentifierType.Effect, EffectStatus.Unavailable, message));
        }

        /// <summary>
        /// Marks every loaded effect ID as Unavailable in a single report.
        /// </summary>
        public Task<bool> DisableAllEffects(string message = null)
        {
            return DisableEffects(EffectLoader.Effects.Keys, message);
        }
        #endregion
    }
}
