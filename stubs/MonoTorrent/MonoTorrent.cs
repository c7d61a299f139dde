// Stand-in for the MonoTorrent package (a BitTorrent engine), which no registry here serves.
// Only the members ObsaRix (TorrentDownloaderWindow) calls. It joins no swarm and downloads
// nothing: a started torrent waits for metadata at 0% with no connections.
using System;

namespace MonoTorrent
{
    public enum TorrentState
    {
        Stopped,
        Metadata,
        Seeding
    }

    public sealed class MagnetLink
    {
        private MagnetLink(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        /// <summary>Accepts only "magnet:?..." links, like the package.</summary>
        public static MagnetLink Parse(string uri)
        {
            if (uri == null || !uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("The magnet link is invalid.");
            }
            return new MagnetLink(uri);
        }
    }
}
