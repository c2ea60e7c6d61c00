// Stand-in for the websocket-sharp build with custom request headers (WebSocketSharp.CustomHeaders),
// which no registry here serves. It hands the work on to System.Net.WebSockets.ClientWebSocket and
// keeps only the members that ClientSocket uses.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp.CustomHeaders
{
    /// <summary>
    /// A client socket whose Connect blocks until open or failed and may be called again after a
    /// close, opening a new connection on the same object.
    /// </summary>
    public class WebSocket
    {
        private static readonly TimeSpan CLOSE_TIMEOUT = TimeSpan.FromSeconds(2);
        private readonly Uri m_url;
        private readonly object m_lock = new object();
        private ClientWebSocket m_socket;
        private HttpMessageInvoker m_invoker;
        private Task m_receiveTask;
        private int m_closeRaised;

        public IEnumerable<KeyValuePair<string, string>> CustomHeaders { get; set; }
        public ClientSslConfiguration SslConfiguration { get; } = new ClientSslConfiguration();

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        public WebSocket(string url) => m_url = new Uri(url);

        public WebSocketState ReadyState => m_socket?.State switch
        {
            null => WebSocketState.New,
            System.Net.WebSockets.WebSocketState.None or System.Net.WebSockets.WebSocketState.Connecting => WebSocketState.Connecting,
            System.Net.WebSockets.WebSocketState.Open => WebSocketState.Open,
            System.Net.WebSockets.WebSocketState.CloseSent or System.Net.WebSockets.WebSocketState.CloseReceived => WebSocketState.Closing,
            _ => WebSocketState.Closed,
        };

        public void Connect()
        {
            ClientWebSocket socket;
            lock (m_lock)
            {
                if (ReadyState == WebSocketState.Open) return;
                m_socket?.Dispose();
                m_invoker?.Dispose();
                m_socket = socket = new ClientWebSocket();
                m_closeRaised = 0;
            }

            try
            {
                foreach (var header in CustomHeaders ?? Array.Empty<KeyValuePair<string, string>>())
                    socket.Options.SetRequestHeader(header.Key, header.Value);

                var handler = new SocketsHttpHandler { SslOptions = new SslClientAuthenticationOptions { EnabledSslProtocols = SslConfiguration.EnabledSslProtocols } };
                m_invoker = new HttpMessageInvoker(handler);
                socket.ConnectAsync(m_url, m_invoker, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex.Message, ex));
                RaiseClose(socket, (ushort)CloseStatusCode.Abnormal, ex.Message, false);
                return;
            }

            OnOpen?.Invoke(this, EventArgs.Empty);
            m_receiveTask = Task.Run(() => ReceiveLoop(socket));
        }

        private async Task ReceiveLoop(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            var text = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                        RaiseClose(socket, (ushort)(result.CloseStatus ?? (WebSocketCloseStatus)CloseStatusCode.NoStatus), result.CloseStatusDescription, true);
                        return;
                    }

                    text.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                    if (!result.EndOfMessage) continue;

                    var data = text.ToString();
                    text.Clear();
                    // Binary messages are decoded and then dropped in this stub, while
                    // websocket-sharp also raises OnMessage for them, with the bytes in RawData.
                    if (result.MessageType == WebSocketMessageType.Text)
                        OnMessage?.Invoke(this, new MessageEventArgs(data));
                }
            }
            catch (Exception ex)
            {
                // A dropped connection, or a local close, ends the loop here.
                RaiseClose(socket, (ushort)CloseStatusCode.Abnormal, ex.Message, false);
            }
        }

        /// <summary>
        /// Raises OnClose once for each connection.
        /// </summary>
        private void RaiseClose(ClientWebSocket socket, ushort code, string reason, bool wasClean)
        {
            if (socket != m_socket || Interlocked.Exchange(ref m_closeRaised, 1) != 0) return;
            OnClose?.Invoke(this, new CloseEventArgs(code, reason, wasClean));
        }

        public void Send(string data)
        {
            var socket = m_socket;
            if (socket == null || socket.State != System.Net.WebSockets.WebSocketState.Open)
                throw new InvalidOperationException("The current state of the connection is not Open.");

            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(data)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Close() => Close(CloseStatusCode.NoStatus);

        public void Close(CloseStatusCode code)
        {
            var socket = m_socket;
            if (socket == null) return;

            if (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                try
                {
                    using var timeout = new CancellationTokenSource(CLOSE_TIMEOUT);
                    var status = code == CloseStatusCode.NoStatus ? WebSocketCloseStatus.Empty : (WebSocketCloseStatus)code;
                    socket.CloseOutputAsync(status, string.Empty, timeout.Token).GetAwaiter().GetResult();
                    m_receiveTask?.Wait(CLOSE_TIMEOUT);
                }
                catch { }
            }

            socket.Abort();
            // When this call raises OnClose itself, the stub reports the code it was given and
            // counts the close as clean only for Normal, while websocket-sharp's WasClean tells
            // whether the closing handshake completed.
            RaiseClose(socket, (ushort)code, string.Empty, code == CloseStatusCode.Normal);
        }
    }
}
