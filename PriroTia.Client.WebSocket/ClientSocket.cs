/*
 * Keeps a client connection to a publish/subscribe websocket service and calls its HTTP endpoints
 * for sign-in, token extension, game sessions and custom effects. Inbound frames arrive on the
 * socket's event thread in OnMessage, which answers pongs at once and queues everything else for a
 * dedicated dispatch thread that raises the public events in arrival order. All outbound JSON from
 * the Send, Call, SendRaw and subscribe paths goes into one queue, and a single writer thread
 * drains it. Three timers run alongside: one extends the token when it nears expiry, one
 * reconnects and resubscribes when AutoReconnect is on, and one sends keepalive pings and forces a
 * reconnect when no pong returns. Dispose ends the server session, unhooks the socket events,
 * stops the timers, completes both queues and closes the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriroTia.Client.WebSocket.Actions;
using PriroTia.Client.WebSocket.Data;
using PriroTia.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.CustomHeaders;
using static PriroTia.Client.WebSocket.Data.CustomEffects;
using static PriroTia.Common.Log;

namespace PriroTia.Client.WebSocket
{
    public class ClientSocket : IDisposable
    {
        /// <summary>
        /// How long Ping waits for a pong after queuing its ping. It is cast to TimeSpan both for
        /// Task.Delay and for the keepalive failure message.
        /// </summary>
        private static readonly SITimeSpan PING_TIMEOUT = 10;
        /// <summary>
        /// Keepalive timer period. The first ping goes out one full interval after construction,
        /// not immediately.
        /// </summary>
        private static readonly TimeSpan PING_INTERVAL = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Refresh timer period. Each tick only decodes the token, and the server is called only
        /// once expiry falls inside TOKEN_REFRESH_MARGIN.
        /// </summary>
        private static readonly TimeSpan TOKEN_REFRESH_TIME = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Example: a token expiring in 90 minutes is inside the two-hour margin, so the next tick
        /// extends it, while one expiring in three hours is skipped. With ticks every 30 minutes, a
        /// token gets about four chances inside the margin before it expires.
        /// </summary>
        private static readonly TimeSpan TOKEN_REFRESH_MARGIN = TimeSpan.FromHours(2);
        /// <summary>
        /// Reconnect timer period, which is also how often the inbound stall check in
        /// RestartSessionIfNeeded runs.
        /// </summary>
        private static readonly TimeSpan RECONNECT_TIME = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Upper bound Dispose waits on each worker thread. Both are background threads, so one
        /// still busy after this does not keep the process alive.
        /// </summary>
        private static readonly TimeSpan THREAD_SHUTDOWN_TIMEOUT = TimeSpan.FromSeconds(2);
        /// <summary>
        /// The service's addresses, each replaceable by an environment variable that is read when
        /// the address is used.
        /// </summary>
        private static string PUBSUB_URL => Environment.GetEnvironmentVariable("PRIROTIA_PUBSUB_URL") ?? "wss://pubsub.prirotia.live/";
        /// <summary>
        /// TrimEnd removes every trailing slash before one is added back, so the endpoint paths
        /// appended elsewhere get exactly one separator whether or not the override ends in a
        /// slash. The pub/sub address above is used exactly as given.
        /// </summary>
        private static string OPENAPI_URL => (Environment.GetEnvironmentVariable("PRIROTIA_OPENAPI_URL") ?? "https://openapi.prirotia.live/").TrimEnd('/') + "/";
        // A connected session should see control traffic well inside the five-minute ping cadence.
        private static readonly TimeSpan INBOUND_STALL_TIMEOUT = TimeSpan.FromMinutes(11);
        /// <summary>
        /// Reused for every bare text frame "pong", so that frame needs no JSON parse. One instance
        /// is shared by all such frames.
        /// </summary>
        private static readonly ServerMessage EMPTY_PONG = new ServerMessage("direct", "pong", new Pong());
        /// <summary>
        /// Created once in the constructor and reused for every reconnect. Connect is called again
        /// on this same object instead of building a new one.
        /// </summary>
        private readonly WebSocketSharp.CustomHeaders.WebSocket m_ws;
        /// <summary>
        /// Shared by every REST call. The constructor sets its default headers, and each request
        /// adds Authorization where the endpoint needs it.
        /// </summary>
        private readonly HttpClient m_http = new HttpClient();
        /// <summary>
        /// Filled by OnMessage on the socket thread and drained in FIFO order by DispatchLoop,
        /// which is what keeps handler order equal to arrival order.
        /// </summary>
        private readonly BlockingCollection<ServerMessage> m_inbound = new BlockingCollection<ServerMessage>(new ConcurrentQueue<ServerMessage>());
        /// <summary>
        /// Compact JSON strings waiting to be written. EnqueueSend is the only producer and
        /// WriteLoop the only consumer, so frames leave in the order they were queued.
        /// </summary>
        private readonly BlockingCollection<string> m_outbound = new BlockingCollection<string>(new ConcurrentQueue<string>());
        private readonly Thread m_dispatchThread;
        private readonly Thread m_writerThread;
        /// <summary>
        /// Stamped on every inbound frame, and reset by ForceReconnect. The stall check and the log
        /// descriptions measure age from this value. It starts at construction time.
        /// </summary>
        private DateTimeOffset m_lastInboundMessage = DateTimeOffset.UtcNow;
        /// <summary>
        /// Set by Dispatch after the redeemed-code subscribers have run.
        /// </summary>
        private ApplicationAuthCodeRedeemed m_lastApplicationAuthCodeRedeemed;
        /// <summary>
        /// Current token. It stays null until the constructor accepts an unexpired token or
        /// ProcessAuthResponse stores a new one. Subscribe and RPC messages embed it, and the
        /// session and custom-effect requests send it as Authorization.
        /// </summary>
        private string m_jwt = null;
        /// <summary>
        /// PKCE verifier from the latest GetAuthCode. RedeemAuthCode sends it with the code, so a
        /// redeem must follow the GetAuthCode that produced that code. Calling GetAuthCode again
        /// replaces it.
        /// </summary>
        private string m_authCodeVerifier = null;
        /// <summary>
        /// Decoded claims of m_jwt. ExtendToken needs its jti, and Scopes, HasScope and
        /// GetInteractLink read from it.
        /// </summary>
        private User m_localUser = null;
        /// <summary>
        /// Stored by StartSession and never cleared here. RestartSession refuses to run without it,
        /// and IsActiveSession requires it.
        /// </summary>
        private string m_sessionID = null;
        /// <summary>
        /// Topics the server reported as subscribed, merged in by Dispatch from SubscriptionResult
        /// messages.
        /// </summary>
        private readonly List<string> m_subscribedTopics = new List<string>();
        /// <summary>
        /// The three timers are created in the constructor. Dispose stops, disposes and nulls them.
        /// </summary>
        private System.Threading.Timer m_tokenRefreshTimer;
        private System.Threading.Timer m_reconnectTimer;
        private System.Threading.Timer m_pingTimer;
        public const string CUSTOM_EFFECTS_WRITE_SCOPE = "custom-effects:write";
        public const string CUSTOM_EFFECTS_READ_SCOPE = "custom-effects:read";
        /// <summary>
        /// LoadCustomEffects rejects a call with more distinct effect IDs than this before sending
        /// any request.
        /// </summary>
        public const int MAX_CUSTOM_EFFECTS = 75;

        /// <summary>
        /// Only the Open state counts, so a socket that is still connecting or already closing
        /// reports false.
        /// </summary>
        public bool Connected => m_ws.ReadyState == WebSocketSharp.CustomHeaders.WebSocketState.Open;
        /// <summary>
        /// Returns false without sending anything when the socket is not open. Otherwise it does a
        /// full ping round trip.
        /// </summary>
        public Task<bool> CheckConnection() => Connected ? Ping() : Task.FromResult(false);
        public string GameID { get; }
        public string ApplicationID { get; }
        public bool LogSocketTraffic { get; set; }
        public bool IsDisposed { get; private set; }
        public bool AutoReconnect { get; set; }
        /// <summary>
        /// All three conditions must hold: an open socket, a stored session ID, and a token that
        /// decodes and has not expired. The token check writes its own debug line on every
        /// evaluation.
        /// </summary>
        public bool IsActiveSession => Connected && !string.IsNullOrEmpty(m_sessionID) && this.IsTokenValid();

        /// <summary>
        /// The finalizer passes false, so only the disposed flag is set and no managed object is
        /// touched from the finalizer thread.
        /// </summary>
        ~ClientSocket() => Dispose(false);
        public void Dispose() => Dispose(true);

        /// <summary>
        /// stopSession is false when the server has already ended the session, so teardown does not
        /// send a second stop request.
        /// </summary>
        protected virtual void Dispose(bool disposing, bool stopSession = true)
        {
            // Repeated calls return at once. The flag is set before any teardown, so timer
            // callbacks and reconnect paths that check IsDisposed stop early.
            if (IsDisposed)
                return;

            IsDisposed = true;

            if (!disposing)
                return;

            // End/delete the server-side session before tearing down the socket so the
            // StopSession HTTP call isn't killed by the dispose tasks below. Teardown is a fire-and-forget notification
            // that cannot be awaited from this synchronous method, so failures are swallowed by Forget.
            if (stopSession) { try { StopSession().Forget(); } catch { } }

            // Handlers are removed first so that frames or close events arriving during teardown
            // no longer reach OnMessage or the queues.
            try { m_ws.OnOpen -= OnOpen; } catch { }
            try { m_ws.OnClose -= OnClose; } catch { }
            try { m_ws.OnError -= OnError; } catch { }
            try { m_ws.OnMessage -= OnMessage; } catch { }

            // Change to Infinite stops further ticks before disposal. A callback already running
            // may still finish its work.
            try { m_tokenRefreshTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { m_tokenRefreshTimer?.Dispose(); } catch { }
            try { m_tokenRefreshTimer = null; } catch { }

            try { m_reconnectTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { m_reconnectTimer?.Dispose(); } catch { }
            try { m_reconnectTimer = null; } catch { }

            try { m_pingTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { m_pingTimer?.Dispose(); } catch { }
            try { m_pingTimer = null; } catch { }

            // CompleteAdding lets each loop's consuming enumeration end after it drains what is
            // already queued. Any later Add throws, and EnqueueSend and OnMessage catch and log
            // that.
            try { m_inbound.CompleteAdding(); } catch { }
            try { m_outbound.CompleteAdding(); } catch { }

            // The dispatch thread may dispose us from inside a message; never join ourselves.
            try { if (Thread.CurrentThread != m_dispatchThread) m_dispatchThread.Join(THREAD_SHUTDOWN_TIMEOUT); } catch { }
            try { if (Thread.CurrentThread != m_writerThread) m_writerThread.Join(THREAD_SHUTDOWN_TIMEOUT); } catch { }

            try
            {
                // An open socket gets a Normal close code. In any other state a plain Close is
                // issued.
                if (Connected) m_ws.Close(CloseStatusCode.Normal);
                else m_ws?.Close();
            }
            catch { }

            // Reached only on the disposing path; the finalizer path returns before this.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A supplied token is decoded up front. Example: a token whose exp is already past is
        /// logged and dropped, which leaves m_jwt null, so StartSession refuses until an auth code
        /// is redeemed.
        /// </summary>
        public ClientSocket(string gameID, string applicationID, string userToken = null)
        {
            GameID = gameID;
            ApplicationID = applicationID;

            if (!string.IsNullOrWhiteSpace(userToken))
            {
                if (TryGetJwtContents(userToken, out var user))
                {
                    if (user.exp < DateTimeOffset.UtcNow)
                        Error("The provided token is expired. Token will be ignored.");
                    else
                    {
                        m_jwt = userToken;
                        m_localUser = user;
                        Debug("User information decoded from the provided token successfully.");
                    }
                }
                else
                    Error("Failed to decode user information from the provided token. Token will be ignored.");
            }

            // ServicePointManager.SecurityProtocol is process-wide, so this setting applies to
            // other HTTP use in the same process, not only to this client.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 |
                System.Net.SecurityProtocolType.Tls13;
            // The socket carries the game ID in its User-Agent and in a custom header. It does not
            // connect until Connect is called.
            m_ws = new WebSocketSharp.CustomHeaders.WebSocket(PUBSUB_URL)
            {
                CustomHeaders = new[]
                {
                    new KeyValuePair<string, string>("User-Agent", $"{this.GameID}/1.0"),
                    new KeyValuePair<string, string>("X-GameID", this.GameID)
                }
            };
            // Limits the websocket's own TLS handshake to the same two protocol versions.
            m_ws.SslConfiguration.EnabledSslProtocols =
                System.Security.Authentication.SslProtocols.Tls12 |
                System.Security.Authentication.SslProtocols.Tls13;
            m_ws.OnOpen += OnOpen;
            m_ws.OnClose += OnClose;
            m_ws.OnError += OnError;
            m_ws.OnMessage += OnMessage;

            // These default headers go out on every request sent through m_http.
            m_http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            m_http.DefaultRequestHeaders.AcceptCharset.ParseAdd("utf-8");
            m_http.DefaultRequestHeaders.UserAgent.ParseAdd($"{this.GameID}/1.0");
            m_http.DefaultRequestHeaders.Add("X-GameID", this.GameID);

            // Both threads start at once and block on their empty queues until work arrives or
            // Dispose completes the queues.
            m_dispatchThread = new Thread(DispatchLoop) { IsBackground = true, Name = "PriroTia Dispatch" };
            m_dispatchThread.Start();

            m_writerThread = new Thread(WriteLoop) { IsBackground = true, Name = "PriroTia Writer" };
            m_writerThread.Start();

            // Each timer first fires one period after construction and then repeats at that
            // period.
            m_tokenRefreshTimer = new Timer(RefreshToken, null, TOKEN_REFRESH_TIME, TOKEN_REFRESH_TIME);
            m_reconnectTimer = new Timer(RestartSessionIfNeeded, null, RECONNECT_TIME, RECONNECT_TIME);
            m_pingTimer = new Timer(SendKeepalivePing, null, PING_INTERVAL, PING_INTERVAL);
        }

        /// <summary>
        /// Timer callback signature. The returned task is not awaited.
        /// </summary>
        private void RefreshToken(object state) => RefreshToken().Forget();

        /// <summary>
        /// Skips quietly when there is no token, when it cannot be decoded, or when expiry is still
        /// outside the margin. Otherwise it calls ExtendToken and logs the outcome.
        /// </summary>
        public async Task RefreshToken()
        {
            // Takes a local snapshot so that a token replaced on another thread cannot change
            // between the blank check and the decode.
            var jwtString = m_jwt;
            if (string.IsNullOrWhiteSpace(jwtString))
            {
                Debug("Token refresh skipped: no token available.");
                return;
            }

            if (!TryGetJwtContents(jwtString, out var jwt))
            {
                Debug("Token refresh skipped: failed to decode token contents.");
                return;
            }

            if (jwt.exp > DateTimeOffset.UtcNow + TOKEN_REFRESH_MARGIN)
            {
                Debug("Token refresh skipped: token not yet near expiry.");
                return;
            }

            // ExtendToken works from m_localUser's jti, not from the snapshot decoded above.
            var success = await ExtendToken().ConfigureAwait(false);
            if (success)
                Debug("Token refreshed successfully.");
            else
                Error("Token refresh failed.");
        }

        public bool IsTokenValid() => IsTokenValid(m_jwt);
        /// <summary>
        /// Only the exp claim is compared with the clock. A token whose exp equals the current
        /// instant still counts as valid because the test is strictly less-than.
        /// </summary>
        public static bool IsTokenValid(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                Debug("Token validity check: no token available.");
                return false;
            }

            if (!TryGetJwtContents(token, out var user))
            {
                Debug("Token validity check: failed to decode token contents.");
                return false;
            }

            if (user.exp < DateTimeOffset.UtcNow)
            {
                Debug("Token validity check: token is expired.");
                return false;
            }

            Debug("Token validity check: token is valid.");
            return true;
        }

        private void OnOpen(object sender, EventArgs e) => Debug($"[socket] Connection opened. {DescribeSocketState()}");

        /// <summary>
        /// Clean closes are logged at debug level and all others as warnings. Nothing here
        /// reconnects; that is left to the reconnect and keepalive timers.
        /// </summary>
        private void OnClose(object sender, CloseEventArgs e)
        {
            var detail = $"[socket] Connection closed. Code={e.Code} ({DescribeCloseCode(e.Code)}), " +
                         $"WasClean={e.WasClean}, Reason=\"{(string.IsNullOrEmpty(e.Reason) ? "<none>" : e.Reason)}\", " +
                         $"LastInbound={FormatAge(m_lastInboundMessage)} ago";
            if (e.WasClean)
                Debug(detail);
            else
                Message(detail, LogLevel.Warning, false);
        }

        /// <summary>
        /// When the error carries an exception, it is logged with the exception; otherwise only the
        /// text is logged.
        /// </summary>
        private void OnError(object sender, WebSocketSharp.CustomHeaders.ErrorEventArgs e)
        {
            var detail = $"[socket] Transport error: {e.Message}. {DescribeSocketState()}";
            if (e.Exception != null)
                Error(e.Exception, detail);
            else
                Error(detail);
        }

        /// <summary>
        /// Reading IsActiveSession decodes the token, so every state description also writes a
        /// token-check debug line.
        /// </summary>
        private string DescribeSocketState() =>
            $"ReadyState={m_ws?.ReadyState.ToString() ?? "<none>"}, ActiveSession={IsActiveSession}, " +
            $"InboundQueue={m_inbound.Count}, OutboundQueue={m_outbound.Count}, " +
            $"LastInbound={FormatAge(m_lastInboundMessage)} ago";

        /// <summary>
        /// Example: an age of 45 seconds prints "45.0s", and an age of 150 seconds is at least 90
        /// seconds, so it prints "2.5m".
        /// </summary>
        private static string FormatAge(DateTimeOffset since)
        {
            var age = DateTimeOffset.UtcNow - since;
            return age.TotalSeconds < 90 ? $"{age.TotalSeconds:F1}s" : $"{age.TotalMinutes:F1}m";
        }

        /// <summary>
        /// Maps the standard websocket close status codes to names. Codes not listed, such as 1004
        /// or 1014, fall through to "Unknown".
        /// </summary>
        private static string DescribeCloseCode(ushort code) => code switch
        {
            1000 => "Normal",
            1001 => "Away",
            1002 => "ProtocolError",
            1003 => "UnsupportedData",
            1005 => "NoStatus",
            1006 => "Abnormal - closed without a close frame",
            1007 => "InvalidData",
            1008 => "PolicyViolation",
            1009 => "TooBig",
            1010 => "MandatoryExtension",
            1011 => "ServerError",
            1012 => "ServiceRestart",
            1013 => "TryAgainLater",
            1015 => "TlsHandshakeFailure",
            _ => "Unknown",
        };

        private void OnMessage(object sender, MessageEventArgs e)
        {
            // This fires for every inbound frame, so note liveness before touching the payload.
            m_lastInboundMessage = DateTimeOffset.UtcNow;

            // Null data becomes empty, and whitespace-only frames trim to empty and are dropped.
            // Liveness has already been recorded for them.
            var raw = e.Data?.Trim() ?? string.Empty;
            if (LogSocketTraffic) Debug($"[socket] <<< {raw}");

            if (raw.Length == 0)
                return;

            ServerMessage message;
            // Any frame other than the bare "pong" text is parsed as a ServerMessage. A parse
            // failure is logged and the frame is dropped.
            try { message = raw == "pong" ? EMPTY_PONG : JsonConvert.DeserializeObject<ServerMessage>(raw); }
            catch (Exception ex)
            {
                Error(ex, "Failed to deserialize incoming message.");
                return;
            }

            var t = message?.GetType();
            // Builds a readable type name for the log. It cuts the arity suffix from generic
            // names, so a generic type "Foo`1" with argument Bar prints as "Foo<Bar>".
            var name = t == null ? "null" : t.Name.Split('`')[0] + (t.IsGenericType ? $"<{string.Join(",", t.GetGenericArguments().Select(t => t.Name))}>" : "");
            Debug($"Message deserialized: Type={name}");
            // A null message, or one whose payload did not map to a known type, is dropped here.
            if (message?.Payload == null)
            {
                Debug("Message could not be deserialized or had no payload; ignoring.");
                return;
            }

            // Pongs are consumed right on the socket thread. Pings are sent at least once per
            // five minutes from a separate thread, and Ping() waits out a ten second timeout. Routing
            // pongs through the dispatch queue let a burst of slow inbound events (for example large
            // custom-effect syncs from Overlays) delay the acknowledgement past the deadline even
            // though the pong arrived promptly - a false timeout that forced a socket reset. Pongs
            // are not order-sensitive and only fan out to PongReceived subscribers, so this keeps
            // their delivery decoupled from the ordered queue that handlers rely on.
            if (message.Payload is Pong pong)
            {
                PongReceived.InvokeSafe(pong);
                return;
            }

            // Add throws once Dispose has completed the queue, so a frame arriving during teardown
            // is logged instead of being dispatched.
            try { m_inbound.Add(message); }
            catch (Exception ex) { Error(ex, "Failed to queue incoming message for dispatch."); }
        }

        // Dispatches queued inbound messages on a dedicated thread, preserving the order in
        // which they arrived. Running handlers here (rather than on the socket's shared
        // message thread) keeps every process that uses this SDK responsive to subsequent
        // events, even when a handler does heavy work such as loading custom effects.
        private void DispatchLoop()
        {
            try
            {
                // Blocks until an item arrives. The enumeration ends only when the queue is both
                // completed and empty.
                foreach (var message in m_inbound.GetConsumingEnumerable())
                {
                    // Each message has its own catch, so one failing handler is logged and does
                    // not end the loop or stop later events.
                    try { Dispatch(message); }
                    catch (Exception ex) { Error(ex, "Exception thrown while dispatching an incoming message."); }
                }
            }
            catch (ObjectDisposedException) { /* queue disposed during shutdown */ }
            catch (InvalidOperationException) { /* queue completed during shutdown */ }
        }

        /// <summary>
        /// Routes on the payload's runtime type. A payload type with no case here is ignored
        /// without logging.
        /// </summary>
        private void Dispatch(ServerMessage message)
        {
            switch (message.Payload)
            {
                case ApplicationAuthCode obj:
                    Debug($"Route: Auth code received: {obj.Code}");
                    ApplicationAuthCodeReceived.InvokeSafe(obj);
                    break;

                case ApplicationAuthCodeRedeemed obj:
                    Debug($"Route: Auth code redeemed: {obj.Code}");
                    ApplicationAuthCodeRedeemedReceived.InvokeSafe(obj);
                    m_lastApplicationAuthCodeRedeemed = obj;
                    break;

                case ApplicationAuthCodeError obj:
                    Debug($"Route: Auth code error received: {obj.Message}");
                    ApplicationAuthCodeErrorReceived.InvokeSafe(obj);
                    break;

                // SessionEnded is raised on a pool task so its subscribers do not run on the
                // dispatch thread. Dispose is passed stopSession false because the server already
                // ended the session. The loop then ends once the completed queue drains.
                case GameSessionStop obj:
                    Debug($"Route: Session was stopped remotely: {obj.GameSessionID}");
                    Task.Run(() => SessionEnded?.InvokeSafe()).Forget();
                    Dispose(true, stopSession: false);
                    break;

                // Merges the topic names the server reported as successful into the tracked list.
                case SubscriptionResult obj:
                    m_subscribedTopics.UnionWith(obj.Success);
                    break;

                case Pong obj:
                    PongReceived.InvokeSafe(obj);
                    break;

                case EffectRequest obj:
                    Debug($"Route: Effect request received: {obj.ID} (Effect: {obj.EffectID})");
                    EffectRequestReceived.InvokeSafe(obj);
                    break;
            }
        }

        /// <summary>
        /// Code, redeemed and error events fire on the dispatch thread. JwtTokenReceived fires on
        /// whatever thread finished the redeem or extension call.
        /// </summary>
        public event Action<ApplicationAuthCode> ApplicationAuthCodeReceived;
        public event Action<ApplicationAuthCodeRedeemed> ApplicationAuthCodeRedeemedReceived;
        public event Action<ApplicationAuthCodeError> ApplicationAuthCodeErrorReceived;
        public event Action<string> JwtTokenReceived;
        public event Action SessionReady;
        public event Action SessionEnded;
        /// <summary>
        /// Raised from OnMessage on the socket's event thread. Ping adds and removes its own
        /// handler here.
        /// </summary>
        public event Action<Pong> PongReceived;
        /// <summary>
        /// Raised on the dispatch thread. Subscribers answer through Respond.
        /// </summary>
        public event Action<EffectRequest> EffectRequestReceived;
        /// <summary>
        /// Raised on the thread that calls Respond, before the response is queued.
        /// </summary>
        public event Action<EffectRequest, EffectResponse> EffectResponseSent;
        public event Action<EffectReport> EffectReportSent;

        /// <summary>
        /// Timer callback. It skips the tick while disposed or while no socket is open.
        /// </summary>
        private void SendKeepalivePing(object state)
        {
            // Leave the writer alone while a (re)connect is in flight; a Send on a socket that
            // is not open would be a no-op anyway, but skipping avoids spurious failure logs.
            if (IsDisposed || !Connected) return;

            SendKeepalivePing().Forget();
        }

        /// <summary>
        /// Ping returns false both when the ping cannot be queued and when no pong arrives in time.
        /// Either case forces a reconnect unless the client was disposed while waiting.
        /// </summary>
        private async Task SendKeepalivePing()
        {
            if (await Ping().ConfigureAwait(false)) return;

            if (IsDisposed) return;

            Error($"Keepalive ping was not answered within {((TimeSpan)PING_TIMEOUT).TotalSeconds:F0}s; reconnecting. {DescribeSocketState()}");
            await ForceReconnect().ConfigureAwait(false);
        }

        // Closes a stalled connection, reconnects and then resubscribes the session.
        private async Task ForceReconnect()
        {
            if (IsDisposed) return;

            try
            {
                if (Connected) m_ws.Close(CloseStatusCode.Normal);
                else m_ws.Close();
            }
            catch (Exception ex)
            {
                Error(ex, "Exception thrown while closing a stalled connection.");
            }

            // Resetting the stamp gives the new connection a full stall window, so the next
            // reconnect tick does not treat it as stalled at once.
            m_lastInboundMessage = DateTimeOffset.UtcNow;

            try
            {
                // Reconnects the same socket object. Success is judged afterwards from Connected,
                // not from the return of Connect.
                Connect();
                if (!Connected)
                {
                    Error("Reconnection attempt failed; the reconnect timer will retry.");
                    return;
                }

                // Resubscribes the stored session's topic. This fails when no session was ever
                // started.
                if (await RestartSession().ConfigureAwait(false))
                    Debug("Session restarted successfully after reconnection.");
                else
                    Error("Session restart failed after reconnection.");
            }
            catch (Exception ex)
            {
                Error(ex, "Exception thrown while reconnecting a stalled connection.");
            }
        }

        public void Connect()
        {
            // Logs the assembly version, then connects. The result is read from Connected and
            // logged afterwards.
            Message($"PriroTia client {typeof(ClientSocket).Assembly.GetName().Version} connecting...");
            m_ws.Connect();
            Debug($"WebSocket connection {(Connected ? "established" : "failed")}.");
        }

        /// <summary>
        /// Disconnect is a full Dispose, so the instance cannot be connected again: IsDisposed
        /// stays true and the timers and queues are finished.
        /// </summary>
        public void Disconnect() => Dispose();

        /// <summary>
        /// Only the middle segment of a three-part token is read; the first and third are not
        /// examined. Every caller in this class checks for a blank token before calling.
        /// </summary>
        public static bool TryGetJwtContents(string token, [MaybeNullWhen(false)] out User user)
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                Error("Invalid token format received.");
                user = null;
                return false;
            }

            try
            {
                // A JWT payload is base64url: '-' and '_' stand for '+' and '/'.
                var payloadBase64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Ensure correct padding if needed
                int padding = payloadBase64.Length % 4;
                // Example: a 22-character segment has remainder 2, so two '=' are added to reach
                // 24. A remainder of 1 cannot be valid base64, so FromBase64String throws and the
                // catch below returns false.
                if (padding > 0)
                    payloadBase64 += new string('=', 4 - padding);

                var payloadBytes = Convert.FromBase64String(payloadBase64);
                var payloadJson = Encoding.UTF8.GetString(payloadBytes);

                user = JsonConvert.DeserializeObject<User>(payloadJson);

                Debug("User information decoded from token successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "Failed to decode user information from token.");
                user = null;
                return false;
            }
        }

        /// <summary>
        /// Stores the new verifier, registers a one-shot handler and queues the request. The
        /// returned task completes when the dispatch thread raises ApplicationAuthCodeReceived. No
        /// timeout is applied, so the task stays incomplete if no code ever arrives.
        /// </summary>
        public Task<ApplicationAuthCode> GetAuthCode()
        {
            var value = new GenerateAuthCode(this.ApplicationID, true);
            m_authCodeVerifier = value.CodeVerifier;
            var message = value.WrapJson();

            // Makes the awaiting code continue elsewhere instead of running inline inside the
            // event handler on the dispatch thread.
            var tcs = new TaskCompletionSource<ApplicationAuthCode>(TaskCreationOptions.RunContinuationsAsynchronously);
            // One-shot subscription that removes itself once the code arrives.
            Action<ApplicationAuthCode> captureCode = null;
            // The first code to arrive completes the task. TrySetResult ignores any later call,
            // and the handler removes itself.
            captureCode = c =>
            {
                Debug("Auth code received.");
                tcs.TrySetResult(c);
                try { this.ApplicationAuthCodeReceived -= captureCode; } catch { }
            };
            // The handler is subscribed before the request is queued, so even a very fast reply
            // finds it registered.
            this.ApplicationAuthCodeReceived += captureCode;

            Debug("Requesting auth code...");
            EnqueueSend(message);

            return tcs.Task;
        }

        /// <summary>
        /// Posts the current token's jti. A successful response goes through ProcessAuthResponse,
        /// which replaces both m_jwt and m_localUser.
        /// </summary>
        public async Task<bool> ExtendToken()
        {
            Debug("Extending token...");

            if (m_localUser == null)
            {
                Error("Cannot extend token: no local user information available.");
                return false;
            }

            var payload = new { jti = m_localUser.jti };
            var request = new HttpRequestMessage(HttpMethod.Post, OPENAPI_URL + "auth/token/extend")
            {
                Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json") { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
            };

            // Transport exceptions from SendAsync are not caught here and propagate to the caller.
            var response = await m_http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error($"Failed to renew auth code: {response.StatusCode} - {errorBody}");
                return false;
            }

            Debug("Token extended successfully.");

            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ProcessAuthResponse(responseBody);
        }

        /// <summary>
        /// Requires the verifier stored by the GetAuthCode that produced this code. It posts the
        /// application ID, code and verifier, and a successful body is handled by
        /// ProcessAuthResponse like a token extension.
        /// </summary>
        public async Task<bool> RedeemAuthCode(string code)
        {
            Debug("Redeeming auth code...");

            var codeVerifier = m_authCodeVerifier;
            if (string.IsNullOrWhiteSpace(codeVerifier))
            {
                Error("Cannot redeem auth code: no PKCE verifier is available for the current sign-in attempt.");
                return false;
            }

            var payload = new
            {
                application = this.ApplicationID,
                code = code,
                codeVerifier = codeVerifier
            };
            var request = new HttpRequestMessage(HttpMethod.Post, OPENAPI_URL + "auth/application/token")
            {
                Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json") { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
            };

            var response = await m_http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error($"Failed to redeem auth code: {response.StatusCode} - {errorBody}");
                return false;
            }

            Debug("Auth code redeemed successfully.");

            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ProcessAuthResponse(responseBody);
        }

        // Validates a response body before parsing it, so that empty or malformed bodies
        // are logged as failures with a clear reason instead of throwing.
        private static bool TryParseJsonResponse(string responseBody, string context, out JObject result)
        {
            result = null;

            // Null, empty and whitespace bodies are all rejected before parsing.
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                Error($"Empty response body received for {context}. Expected a JSON object.");
                return false;
            }

            try
            {
                // JObject.Parse also throws a JsonException when the body is valid JSON that is
                // not an object, for example an array, so that case is logged as malformed too.
                result = JObject.Parse(responseBody);
                return true;
            }
            catch (JsonException ex)
            {
                Error(ex, $"Malformed response body received for {context}.");
                return false;
            }
        }

        /// <summary>
        /// Reads the "token" field from the response and stores it. It returns true only when that
        /// token also decodes.
        /// </summary>
        private bool ProcessAuthResponse(string responseBody)
        {
            // Invalid or empty bodies are logged by TryParseJsonResponse before reaching the failure below.
            if (!TryParseJsonResponse(responseBody, "auth code", out var jsonResponse))
                return false;

            var token = jsonResponse["token"]?.Value<string>();
            if (string.IsNullOrEmpty(token))
            {
                Error("Auth code response did not contain a token.");
                return false;
            }

            // m_jwt is replaced before decoding, and the out argument writes m_localUser directly.
            // A token that fails to decode therefore leaves m_jwt set, m_localUser null and
            // JwtTokenReceived not raised.
            m_jwt = token;
            if (TryGetJwtContents(token, out m_localUser))
            {
                JwtTokenReceived.InvokeSafe(token);
                return true;
            }

            return false;
        }

        // Scopes granted to the current token (e.g. 'custom-effects:write'). Empty when no token is loaded.
        public IReadOnlyList<string> Scopes => m_localUser?.app?.scopes ?? Array.Empty<string>();

        /// <summary>
        /// Scope names compare case-insensitively, so "Custom-Effects:Write" matches the write
        /// scope. A missing user or an absent scope list gives false.
        /// </summary>
        public bool HasScope(string scope) => HasScope(m_localUser, scope);
        /// <summary>
        /// Decodes the given token on each call; a blank token is rejected before decoding.
        /// </summary>
        public static bool HasScope(string token, string scope) => !string.IsNullOrWhiteSpace(token) && TryGetJwtContents(token, out var user) && HasScope(user, scope);
        private static bool HasScope(User user, string scope)
        {
            var scopes = user?.app?.scopes;
            if (scopes == null) return false;
            foreach (var s in scopes)
                if (string.Equals(s, scope, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// True when the current token is present, not expired, and grants the
        /// <see cref="CUSTOM_EFFECTS_WRITE_SCOPE"/> required to create, replace or delete requestable custom effects.
        /// Uploading custom effects is a development-time activity that only authorised developer tooling is permitted to perform.
        /// </summary>
        public bool CanWriteCustomEffects => this.IsTokenValid() && this.HasScope(CUSTOM_EFFECTS_WRITE_SCOPE);

        // Custom effect mutations require both a valid token and the write scope. Logs a clear,
        // human-readable reason when the caller is not permitted so developers understand why an upload was ignored.
        private bool CheckCustomEffectsWriteAccess(string action)
        {
            // Checks that a token is present and that it grants the write scope. Unlike
            // CanWriteCustomEffects, expiry is not checked here.
            if (string.IsNullOrWhiteSpace(m_jwt))
            {
                Error($"Cannot {action} custom effects: no application token available. Please ensure the client socket is initialized and authenticated before modifying custom effects.");
                return false;
            }

            if (!HasScope(CUSTOM_EFFECTS_WRITE_SCOPE))
            {
                Error($"Cannot {action} custom effects: the current token does not grant the '{CUSTOM_EFFECTS_WRITE_SCOPE}' scope. Uploading custom effects is a development-time tool and requires a developer token issued by PriroTia. Shipping builds should publish their effects in the game pack menu instead.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Built from the decoded profile type and origin ID. Returns null when no user is loaded.
        /// </summary>
        public string GetInteractLink() => m_localUser != null ? $"https://interact.prirotia.live/#/{m_localUser.profileType}/{m_localUser.originID}" : null;

        /// <summary>
        /// Both overloads embed the current token. The result only reports whether the message was
        /// queued, not whether the server accepted the subscription.
        /// </summary>
        public Task<bool> SubscribeTopic(params string[] topic) => SendRaw(new JObject { ["action"] = "subscribe", ["data"] = new JObject { ["token"] = m_jwt, ["topics"] = new JArray(topic) } });
        public Task<bool> SubscribeTopic(IEnumerable<string> topic) => SendRaw(new JObject { ["action"] = "subscribe", ["data"] = new JObject { ["token"] = m_jwt, ["topics"] = new JArray(topic) } });

        /// <summary>
        /// Timer callback signature. The returned task is not awaited.
        /// </summary>
        public void RestartSessionIfNeeded(object state) => RestartSessionIfNeeded().Forget();
        /// <summary>
        /// Does nothing while AutoReconnect is off, including the stall check. When connected, it
        /// only checks for a stall; when disconnected, it connects and resubscribes the stored
        /// session.
        /// </summary>
        public async Task RestartSessionIfNeeded()
        {
            if (!AutoReconnect) return;
            if (IsDisposed) return;

            if (Connected)
            {
                // If an active session has seen no inbound traffic for a sustained window,
                // treat the connection as stalled and reconnect.
                if (IsActiveSession && DateTimeOffset.UtcNow - m_lastInboundMessage > INBOUND_STALL_TIMEOUT)
                {
                    Error($"No traffic received in {INBOUND_STALL_TIMEOUT.TotalMinutes:F0} minutes; reconnecting. {DescribeSocketState()}");
                    await ForceReconnect().ConfigureAwait(false);
                }

                return;
            }

            Debug("Attempting to reconnect...");

            try
            {
                Debug("WebSocket not connected; attempting to restart session...");
                Connect();

                if (Connected)
                {
                    Debug("Reconnection successful; resubscribing to session events...");
                    if (await RestartSession().ConfigureAwait(false))
                        Debug("Session resubscribed successfully after reconnection.");
                    else
                        Error("Session resubscribe failed after reconnection.");
                }
                else
                    Error("Reconnection attempt failed.");
            }
            catch (Exception ex)
            {
                Error(ex, "Exception occurred during reconnection attempt.");
            }
        }

        /// <summary>
        /// Resubscribes "pub/self" for the stored session using the current token. It does not ask
        /// the server for a new session.
        /// </summary>
        public async Task<bool> RestartSession()
        {
            if (string.IsNullOrEmpty(m_sessionID))
            {
                Error("Cannot restart session: no session ID available.");
                return false;
            }

            var success = await this.SubscribeTopic("pub/self").ConfigureAwait(false);
            if (!success)
            {
                Error("Subscribing to effect topic failed.");
                return false;
            }

            Debug("Game session restarted successfully.");
            return true;
        }

        /// <summary>
        /// Requires a game ID and a token. It posts the start request, stores the returned session
        /// ID, subscribes to the session topic and then raises SessionReady.
        /// </summary>
        public async Task<bool> StartSession(bool forceNew)
        {
            Debug("Starting game session...");

            if (string.IsNullOrWhiteSpace(this.GameID))
            {
                Error("Cannot start session: no game ID specified. Please ensure the client socket is initialized with a valid game ID before starting a session.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(m_jwt))
            {
                Error("Cannot start session: no application token available. Please ensure the client socket is initialized with a valid game ID before starting a session.");
                return false;
            }

            // forceNew is passed through to the server unchanged.
            var payload = new { gameID = this.GameID, forceNew = forceNew };
            var request = new HttpRequestMessage(HttpMethod.Post, OPENAPI_URL + "game-session/start")
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("cc-auth-token", m_jwt),
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                },
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json") { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
            };

            var response = await m_http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error($"Failed to start session: {response.StatusCode} - {errorBody}");
                return false;
            }

            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Invalid or empty bodies are logged by TryParseJsonResponse before reaching the failure below.
            if (!TryParseJsonResponse(responseBody, $"start session ({response.StatusCode})", out var jsonResponse))
                return false;

            var sessionID = jsonResponse["gameSessionID"]?.Value<string>();
            if (string.IsNullOrEmpty(sessionID))
            {
                Error("Start session response did not contain a session ID.");
                return false;
            }

            // The ID is stored before the subscribe, so if queuing the subscribe fails, a later
            // RestartSession can still retry with it.
            m_sessionID = sessionID;

            var success = await this.SubscribeTopic("pub/self").ConfigureAwait(false);
            if (!success)
            {
                Error("Subscribing to effect topic failed.");
                return false;
            }

            // Raised on the caller's thread, and only after the subscribe message was queued.
            this.SessionReady?.InvokeSafe();
            Debug("Game session started successfully.");
            return true;
        }

        /// <summary>
        /// Sends the stored session ID with the token. On success, SessionEnded is raised on a pool
        /// task. m_sessionID is left as it was.
        /// </summary>
        public async Task<bool> StopSession()
        {
            Debug("Stopping game session...");

            if (string.IsNullOrWhiteSpace(m_jwt))
            {
                Error("Cannot stop session: no application token available. Please ensure the client socket is initialized with a valid game ID before stopping a session.");
                return false;
            }

            var payload = new { gameSessionID = this.m_sessionID };
            var request = new HttpRequestMessage(HttpMethod.Post, OPENAPI_URL + "game-session/stop")
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("cc-auth-token", m_jwt),
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                },
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json") { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
            };

            var response = await m_http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error($"Failed to stop session: {response.StatusCode} - {errorBody}");
                return false;
            }

            Task.Run(() => SessionEnded?.InvokeSafe()).Forget();

            return true;
        }

        public async Task<bool> LoadCustomEffects(IEnumerable<IEffect> effects, OperationMode mode)
        {
            Debug("Loading custom effects...");
            // Write access is checked before the input is read, so a caller without the scope gets
            // false even for an empty list.
            if (!CheckCustomEffectsWriteAccess("load")) return false;

            // Effects are keyed by EffectID. A duplicate ID makes ToDictionary throw
            // ArgumentException, which reaches the caller.
            var effectSet = effects.ToDictionary(e => e.EffectID, e => e.ToJObject());
            if (effectSet.Count == 0)
            {
                Debug("No custom effects to load.");
                return true;
            }

            // Example: 76 effects exceed the limit of 75 and are rejected without a request, while
            // exactly 75 are sent.
            if (effectSet.Count > MAX_CUSTOM_EFFECTS)
            {
                Error($"Cannot load custom effects: {effectSet.Count} effects were supplied but the service accepts at most {MAX_CUSTOM_EFFECTS} custom effects per game pack.");
                return false;
            }

            // Every effect goes out in a single operation with the caller's mode.
            var payload = new CustomEffects
            {
                GamePackID = this.GameID,
                Operations = new[] { new Operation { Mode = mode, Effects = effectSet } }
            };
            var json = JsonConvert.SerializeObject(payload);

            var request = new HttpRequestMessage(HttpMethod.Put, OPENAPI_URL + "menu/custom-effects")
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("cc-auth-token", m_jwt),
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                },
                Content = new StringContent(json, Encoding.UTF8, "application/json")
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                },
            };

            var response = await m_http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error($"Failed to update custom effects: {response.StatusCode} - {errorBody}");
                return false;
            }

            Debug("Custom effects updated successfully.");
            return true;
        }

        /// <summary>
        /// The first overload flattens each effect's IDs into one list. The second passes null,
        /// which deletes every custom effect of the game pack.
        /// </summary>
        public Task<bool> DeleteCustomEffects(IEnumerable<IEffect> effects) => DeleteCustomEffects(effects.SelectMany(e => e.IDs));
        public Task<bool> DeleteAllCustomEffects() => DeleteCustomEffects((IEnumerable<string>)null);
        public async Task<bool> DeleteCustomEffects(IEnumerable<string> effects)
        {
            Debug("Removing custom effects...");
            if (!CheckCustomEffectsWriteAccess("remove")) return false;

            // A null list skips this branch because null == 0 is false, so the payload goes out
            // without effectIDs and deletes all. An empty list returns true without sending any
            // request.
            var effectIDs = effects?.ToList();
            if (effectIDs?.Count == 0)
            {
                Debug("No custom effects to remove.");
                return true;
            }

            var payload = new JObject { ["gamePackID"] = this.GameID };
            if (effectIDs != null) payload["effectIDs"] = JArray.FromObject(effectIDs);
            var json = payload.ToString(Formatting.None);

            var request = new HttpRequestMessage(HttpMethod.Post, OPENAPI_URL + "menu/custom-effects/delete")
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("cc-auth-token", m_jwt),
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                },
                Content = new StringContent(json, Encoding.UTF8, "application/json")
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                },
            };

            var response = await m_http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error($"Failed to remove custom effects: {response.StatusCode} - {errorBody}");
                return false;
            }

            Debug("Custom effects removed successfully.");
            return true;
        }

        /// <summary>
        /// The pong handler is registered before the ping is queued, so an immediate pong cannot be
        /// missed.
        /// </summary>
        public async Task<bool> Ping()
        {
            var pingMessage = new JObject
            {
                ["action"] = "ping"
            };

            var receivedPong = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<Pong> receivePong = _ => receivedPong.TrySetResult(true);

            PongReceived += receivePong;
            try
            {
                if (!await SendRaw(pingMessage).ConfigureAwait(false))
                    return false;

                var completed = await Task.WhenAny(receivedPong.Task, Task.Delay(PING_TIMEOUT)).ConfigureAwait(false);
                // True only when the pong completed before the delay did.
                return completed == receivedPong.Task && receivedPong.Task.IsCompletedSuccessfully && receivedPong.Task.Result;
            }
            finally
            {
                // Removed whatever the outcome, so a timed-out ping leaves no handler behind.
                PongReceived -= receivePong;
            }
        }

        /// <summary>
        /// Wraps a single object as the only element of args. Each call gets a fresh GUID id, and
        /// the returned task reports only whether the message was queued.
        /// </summary>
        public Task<bool> Send(string method, JObject payload) => SendRaw(new JObject
        {
            ["action"] = "rpc",
            ["data"] = new JObject
            {
                ["token"] = m_jwt,
                ["call"] = new JObject
                {
                    ["type"] = "call",
                    ["id"] = Guid.NewGuid().ToString(),
                    ["method"] = method,
                    ["args"] = new JArray { payload }
                }
            }
        });
        /// <summary>
        /// Unlike the JObject overload, the array is used as the args list itself rather than being
        /// wrapped.
        /// </summary>
        public Task<bool> Send(string method, JArray payload) => SendRaw(new JObject
        {
            ["action"] = "rpc",
            ["data"] = new JObject
            {
                ["token"] = m_jwt,
                ["call"] = new JObject
                {
                    ["type"] = "call",
                    ["id"] = Guid.NewGuid().ToString(),
                    ["method"] = method,
                    ["args"] = payload
                }
            }
        });
        public Task<bool> SendRaw(MessageData message) => SendRaw(message.Wrap());
        /// <summary>
        /// Each SendRaw overload serializes to compact JSON and queues it synchronously. The task
        /// is already complete with the queuing result when returned.
        /// </summary>
        public Task<bool> SendRaw(LocalMessage message) => Task.FromResult(EnqueueSend(JsonConvert.SerializeObject(message, Formatting.None)));
        public Task<bool> SendRaw(JObject message) => Task.FromResult(EnqueueSend(JsonConvert.SerializeObject(message, Formatting.None)));

        // Queues an outbound JSON message for the dedicated writer thread, guaranteeing
        // single-threaded access to the websocket.
        private bool EnqueueSend(string json)
        {
            // Add throws once Dispose has completed the queue, so a send after teardown returns
            // false instead of throwing.
            try
            {
                m_outbound.Add(json);
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "Failed to queue message for sending over WebSocket.");
                return false;
            }
        }

        /// <summary>
        /// A failed Send is logged with the socket state and that message is dropped without retry.
        /// The loop then moves on to the next message.
        /// </summary>
        private void WriteLoop()
        {
            try
            {
                foreach (var json in m_outbound.GetConsumingEnumerable())
                {
                    if (LogSocketTraffic) Debug($"[socket] >>> {json}");
                    try { m_ws.Send(json); }
                    catch (Exception ex) { Error(ex, $"Failed to send message over WebSocket. {DescribeSocketState()}"); }
                }
            }
            catch (ObjectDisposedException) { /* queue disposed during shutdown */ }
            catch (InvalidOperationException) { /* queue completed during shutdown */ }
        }
        /// <summary>
        /// Both overloads build an RPC message around the current token and go through the same
        /// outbound queue.
        /// </summary>
        public Task<bool> Call(string method, params object[] args) => SendRaw(new RpcMessage(m_jwt, new Call(method, args)));
        public Task<bool> Call(string method, IEnumerable<object> args) => SendRaw(new RpcMessage(m_jwt, new Call(method, args)));

        public void Respond(EffectRequest request, EffectStatus status, string message = null) => Respond(request, status, null, null, message);
        public void Respond(EffectRequest request, EffectResponse response) => Respond(request, response.Status, response.StandardError, response.Message);
        public void Respond(EffectRequest request, EffectStatus status, StandardErrors? messageID, string message = null) => Respond(request, status, null, messageID, message);
        public void Respond(EffectRequest request, EffectStatus status, SITimeSpan? timeRemaining, string message = null) => Respond(request, status, timeRemaining, null, message);
        /// <summary>
        /// When no text is given but an error ID is, the ID's friendly message is used. The event
        /// is raised before sending, and only the listed properties reach the wire.
        /// </summary>
        public void Respond(EffectRequest request, EffectStatus status, SITimeSpan? timeRemaining, StandardErrors? messageID, string message = null)
        {
            if (string.IsNullOrWhiteSpace(message) && messageID != null)
                message = messageID.Value.GetFriendlyMessage();

            var resp = new EffectResponse(request.ID, status, timeRemaining, message, messageID);
            EffectResponseSent.InvokeSafe(request, resp);
            Send("effectResponse", JObject.FromObject(resp).RemovePropertiesExcept("id", "request", "status", "message", "stamp", "timeRemaining"));
        }

        /// <summary>
        /// The args array is [GameID, metadata], sent as the packMetadataChanged RPC.
        /// </summary>
        public void MetadataChanged(IDictionary<string, object> metadata)
        {
            var payload = new object[] { GameID, metadata };
            Send("packMetadataChanged", JArray.FromObject(payload));
        }

        public void MetadataChanged(string key, object value)
        {
            var payload = new JObject();
            // A null value becomes an explicit JSON null, so the key is still sent. Example:
            // ("level", null) sends args [GameID, {"level": null}].
            payload[key] = value != null ? JToken.FromObject(value) : JValue.CreateNull();

            var args = new object[] { GameID, payload };
            Send("packMetadataChanged", JArray.FromObject(args));
        }

        private void Report(string effectID, EffectStatus status) => Report(new[] { effectID }, status);
        /// <summary>
        /// Wraps the IDs with the LegacyDefault identifier type and raises EffectReportSent before
        /// queuing the report.
        /// </summary>
        private void Report(string[] effectIDs, EffectStatus status)
        {
            var resp = new EffectReport(effectIDs, IdentifierType.LegacyDefault, status, null);
            EffectReportSent.InvokeSafe(resp);
            Send("effectReport", JObject.FromObject(resp));
        }

        /// <summary>
        /// Unlike SubscribeTopic, this message carries no token in its data.
        /// </summary>
        private void SubscribeToTopics(params string[] topics)
        {
            var action = new JObject
            {
                ["action"] = "subscribe",
                ["data"] = new JObject
                {
                    ["topics"] = JArray.FromObject(topics)
                }
            };

            EnqueueSend(action.ToString(Formatting.None));
        }
        /// <summary>
        /// Same message as the params overload, built from any sequence of topic names.
        /// </summary>
        private void SubscribeToTopics(IEnumerable<string> topics)
        {
            var action = new JObject
            {
                ["action"] = "subscribe",
                ["data"] = new JObject
                {
                    ["topics"] = JArray.FromObject(topics)
                }
            };

            EnqueueSend(action.ToString(Formatting.None));
        }
    }
}
