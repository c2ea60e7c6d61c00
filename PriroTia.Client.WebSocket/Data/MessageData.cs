/*
 * Base for outgoing requests; subclasses choose the action in Wrap, and WrapJson serializes the
 * envelope.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public abstract class MessageData
    {
        public abstract LocalMessage Wrap();
        public string WrapJson() => JsonConvert.SerializeObject(Wrap());
    }
}
