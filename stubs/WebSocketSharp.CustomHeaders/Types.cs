// Stand-in for the websocket-sharp build with custom request headers (WebSocketSharp.CustomHeaders),
// which no registry here serves: only the members that ClientSocket uses.
using System;
using System.Security.Authentication;

namespace WebSocketSharp.CustomHeaders
{
    public enum WebSocketState
    {
        New,
        Connecting,
        Open,
        Closing,
        Closed,
    }

    /// <summary>
    /// Only four close codes are defined in this stub, while websocket-sharp's enum has more, such
    /// as ProtocolError (1002).
    /// </summary>
    public enum CloseStatusCode : ushort
    {
        Normal = 1000,
        Away = 1001,
        NoStatus = 1005,
        Abnormal = 1006,
    }

    public class ClientSslConfiguration
    {
        public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.None;
    }

    public class MessageEventArgs : EventArgs
    {
        public string Data { get; }
        public MessageEventArgs(string data) => Data = data;
    }

    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; }
        public Exception Exception { get; }
        public ErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }
    }

    public class CloseEventArgs : EventArgs
    {
        public ushort Code { get; }
        public string Reason { get; }
        public bool WasClean { get; }
        public CloseEventArgs(ushort code, string reason, bool wasClean)
        {
            Code = code;
            Reason = reason;
            WasClean = wasClean;
        }
    }
}
