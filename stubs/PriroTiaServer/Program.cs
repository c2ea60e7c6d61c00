// Stand-in for the PriroTia online service, which cannot be reached from here. It serves the
// pubsub WebSocket at "/" and the open API over HTTP on one port, and plays the service's own side
// (a user approving a code, viewers sending effect requests) through plain HTTP endpoints.
using System;
using System.Threading.Tasks;

namespace PriroTiaServer
{
    public static class Program
    {
        public static Task Main(string[] args) => StandInService.Create(args).RunAsync();
    }
}
