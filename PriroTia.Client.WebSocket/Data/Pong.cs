/*
 * Empty type with no members, carrying no data.
 */
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class Pong
    {
    }
}
