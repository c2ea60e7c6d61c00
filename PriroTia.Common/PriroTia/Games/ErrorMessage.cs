/*
 * Holds a friendly text and a technical text for an error. Each side is either a fixed string or a
 * MessageSource delegate that builds the text from parameters, so both are kept as object.
 * Friendly and Technical return a stored string directly, or else call a stored delegate with the
 * given parameters. When neither gives text, they fall back to the matching side of Unknown. The
 * With methods return a copy with one side replaced, using the private object constructor so the
 * other side keeps its kind.
 */
namespace PriroTia.Games
{
    public readonly struct ErrorMessage
    {
        public delegate string MessageSource(params object[] parameters);

        /// <summary>
        /// Only the first parameter is used: none or a null first parameter give "Unknown error.",
        /// and 42 gives "Unknown error "42".".
        /// </summary>
        public static readonly ErrorMessage Unknown = new ErrorMessage(@params => (@params?.Length ?? 0) == 0 ? "Unknown error." : @params[0] is null ? "Unknown error." : $"Unknown error \"{@params[0]}\".");

        private readonly object _friendly;
        private readonly object _technical;

        /// <summary>
        /// One text serves as both the friendly and the technical message.
        /// </summary>
        public ErrorMessage(string message) => _friendly = _technical = message;

        public ErrorMessage(MessageSource message) => _friendly = _technical = message;

        public ErrorMessage(string friendly, string technical)
        {
            _friendly = friendly;
            _technical = technical;
        }

        public ErrorMessage(MessageSource friendly, string technical)
        {
            _friendly = friendly;
            _technical = technical;
        }
        public ErrorMessage(string friendly, MessageSource technical)
        {
            _friendly = friendly;
            _technical = technical;
        }
        public ErrorMessage(MessageSource friendly, MessageSource technical)
        {
            _friendly = friendly;
            _technical = technical;
        }
        private ErrorMessage(object friendly, object technical)
        {
            _friendly = friendly;
            _technical = technical;
        }

        /// <summary>
        /// A default ErrorMessage, or a delegate that returns null, falls back to Unknown. Unknown
        /// always holds a delegate that returns text, so the fallback ends there.
        /// </summary>
        public string Friendly(params object[] @params) => (_friendly as string) ?? (_friendly as MessageSource)?.Invoke(@params) ?? Unknown.Friendly(@params);
        public string Technical(params object[] @params) => (_technical as string) ?? (_technical as MessageSource)?.Invoke(@params) ?? Unknown.Technical(@params);

        public ErrorMessage WithFriendly(string message) => new ErrorMessage(message, _technical);
        public ErrorMessage WithFriendly(MessageSource message) => new ErrorMessage(message, _technical);
        public ErrorMessage WithTechnical(string message) => new ErrorMessage(_friendly, message);
        public ErrorMessage WithTechnical(MessageSource message) => new ErrorMessage(_friendly, message);
    }
}
