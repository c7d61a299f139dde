// Stand-in for the MonoTorrent package (a BitTorrent engine), which no registry here serves.
// Only the members ObsaRix calls; see MonoTorrent.cs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MonoTorrent.Client
{
    public sealed class EngineSettings
    {
        internal EngineSettings(bool allowPortForwarding)
        {
            AllowPortForwarding = allowPortForwarding;
        }

        public bool AllowPortForwarding { get; }
    }

    public sealed class EngineSettingsBuilder
    {
        public bool AllowPortForwarding { get; set; }

        public EngineSettings ToSettings() => new EngineSettings(AllowPortForwarding);
    }

    public sealed class ConnectionMonitor
    {
        public long DownloadRate { get; internal set; }

        public long UploadRate { get; internal set; }
    }

    public sealed class TorrentManager
    {
        internal TorrentManager(MagnetLink magnetLink, string savePath)
        {
            MagnetLink = magnetLink;
            SavePath = savePath;
        }

        public MagnetLink MagnetLink { get; }

        public string SavePath { get; }

        public TorrentState State { get; private set; } = TorrentState.Stopped;

        /// <summary>Percentage 0-100.</summary>
        public double Progress { get; private set; }

        public int OpenConnections { get; private set; }

        public ConnectionMonitor Monitor { get; } = new ConnectionMonitor();

        public Task StartAsync()
        {
            State = TorrentState.Metadata;
            return Task.CompletedTask;
        }

        internal void Stop()
        {
            State = TorrentState.Stopped;
        }
    }

    public sealed class ClientEngine : IDisposable
    {
        private readonly List<TorrentManager> _torrents = new List<TorrentManager>();

        public ClientEngine(EngineSettings settings)
        {
            Settings = settings;
        }

        public EngineSettings Settings { get; }

        public Task<TorrentManager> AddAsync(MagnetLink magnetLink, string savePath)
        {
            var manager = new TorrentManager(magnetLink, savePath);
            _torrents.Add(manager);
            return Task.FromResult(manager);
        }

        public Task StopAllAsync()
        {
            foreach (TorrentManager manager in _torrents)
            {
                manager.Stop();
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _torrents.Clear();
        }
    }
}
