/*
 * Loads and unloads a table of metadata entries keyed by string.
 */
using System.Collections.Generic;

namespace PriroTia.Client.WebSocket.Metadata
{
    public interface IMetadataLoader
    {
        IDictionary<string, IMetadata> Metadata { get; }

        void Load();

        void Unload();
    }
}
