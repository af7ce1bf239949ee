// Stand-in for the MonoTorrent library (no network): engine, settings and torrent managers. Managers keep state,
// files, priorities and settings and check data on disk against the SHA-1 piece hashes; there are no peers,
// no tracker/DHT traffic and no transfer, so counters and rates stay at zero.
using System.Net;
using System.Security.Cryptography;
using MonoTorrent.Connections;
using MonoTorrent.PiecePicking;
using MonoTorrent.Trackers;

namespace MonoTorrent
{
    public interface ITorrentManagerFile : ITorrentFile
    {
        string FullPath { get; }
        Priority Priority { get; }
        BitField BitField { get; }
    }
}

namespace MonoTorrent.Client
{
    public enum TorrentState { Stopped, Paused, Starting, Downloading, Seeding, Hashing, Stopping, Error, Metadata, FetchingHashes }

    public enum RemoveMode { CacheDataOnly, CacheDataAndDownloadedData }

    public enum Direction { None, Incoming, Outgoing }

    public enum Reason { ReadFailure, WriteFailure }

    public sealed class Error(Reason reason, Exception exception)
    {
        public Reason Reason => reason;
        public Exception Exception => exception;
    }

    public sealed class EngineSettingsBuilder
    {
        public string CacheDirectory { get; set; } = "";
        public bool AutoSaveLoadFastResume { get; set; }
        public bool AutoSaveLoadDhtCache { get; set; }
        public bool AutoSaveLoadMagnetLinkMetadata { get; set; }
        public bool AllowPortForwarding { get; set; }
        public bool AllowLocalPeerDiscovery { get; set; }
        public IPEndPoint? DhtEndPoint { get; set; }
        public int MaximumConnections { get; set; }
        public int MaximumHalfOpenConnections { get; set; }
        public int MaximumOpenFiles { get; set; }
        public TimeSpan ConnectionTimeout { get; set; }
        public int DiskCacheBytes { get; set; }
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }
        public bool UsePartialFiles { get; set; }
        public List<EncryptionType> AllowedEncryption { get; } = [EncryptionType.RC4Full, EncryptionType.RC4Header, EncryptionType.PlainText];
        public Dictionary<string, IPEndPoint> ListenEndPoints { get; } = [];

        /// <summary>
        /// Only three of the builder's values reach the settings, and all the other properties set
        /// on the builder are dropped, whereas MonoTorrent's EngineSettings carries every builder
        /// setting.
        /// </summary>
        public EngineSettings ToSettings() => new(AllowLocalPeerDiscovery, MaximumDownloadRate, MaximumUploadRate);
    }

    public sealed record EngineSettings(bool AllowLocalPeerDiscovery, int MaximumDownloadRate, int MaximumUploadRate);

    public sealed class TorrentSettingsBuilder
    {
        public bool AllowDht { get; set; } = true;
        public bool AllowPeerExchange { get; set; } = true;
        public int MaximumConnections { get; set; }
        public int UploadSlots { get; set; }
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }

        public TorrentSettings ToSettings() => new(AllowDht, AllowPeerExchange, MaximumConnections, UploadSlots, MaximumDownloadRate, MaximumUploadRate);
    }

    public sealed record TorrentSettings(bool AllowDht, bool AllowPeerExchange, int MaximumConnections, int UploadSlots, int MaximumDownloadRate, int MaximumUploadRate);

    public sealed class ConnectionMonitor
    {
        public long DataBytesReceived => 0;
        public long DataBytesSent => 0;
        public long DownloadRate => 0;
        public long UploadRate => 0;
    }

    public sealed class PeerCounts
    {
        public int Seeds => 0;
        public int Available => 0;
    }

    public readonly record struct Software(string ShortId);

    /// <summary>A connected peer; the stand-in never connects any, so none is ever created.</summary>
    public sealed class PeerId
    {
        private PeerId() { }
        public Uri? Uri { get; }
        public Direction ConnectionDirection { get; }
        public bool AmInterested { get; }
        public bool IsInterested { get; }
        public EncryptionType EncryptionType { get; }
        public Software ClientApp { get; }
        public BitField BitField { get; } = new(0);
        public ConnectionMonitor Monitor { get; } = new();
        public bool IsSeeder { get; }
    }

    public sealed class ClientEngine(EngineSettings settings, Factories factories) : IDisposable
    {
        private readonly List<TorrentManager> _torrents = [];

        public EngineSettings Settings { get; private set; } = settings;
        public Factories Factories => factories;

        public Task UpdateSettingsAsync(EngineSettings updated)
        {
            Settings = updated;
            return Task.CompletedTask;
        }

        public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings) => Register(new TorrentManager(this, torrent, null, saveDirectory, settings, false));
        public Task<TorrentManager> AddAsync(MagnetLink magnet, string saveDirectory, TorrentSettings settings) => Register(new TorrentManager(this, null, magnet, saveDirectory, settings, false));
        public Task<TorrentManager> AddStreamingAsync(Torrent torrent, string saveDirectory, TorrentSettings settings) => Register(new TorrentManager(this, torrent, null, saveDirectory, settings, true));
        public Task<TorrentManager> AddStreamingAsync(MagnetLink magnet, string saveDirectory, TorrentSettings settings) => Register(new TorrentManager(this, null, magnet, saveDirectory, settings, true));

        /// <summary>Metadata comes only from peers, and the stand-in has none: this waits until cancelled.</summary>
        public async Task<ReadOnlyMemory<byte>> DownloadMetadataAsync(MagnetLink magnet, CancellationToken token)
        {
            await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
            return ReadOnlyMemory<byte>.Empty;
        }

        public async Task PauseAll()
        {
            foreach (TorrentManager manager in Snapshot()) await manager.PauseAsync().ConfigureAwait(false);
        }

        public async Task StopAllAsync(TimeSpan timeout)
        {
            foreach (TorrentManager manager in Snapshot()) await manager.StopAsync(timeout).ConfigureAwait(false);
        }

        public Task RemoveAsync(TorrentManager manager, RemoveMode mode)
        {
            if (manager.State != TorrentState.Stopped) throw new InvalidOperationException("The torrent must be stopped before it is removed.");
            lock (_torrents) _torrents.Remove(manager);
            // Only the downloaded files are ever deleted, and only in this mode; neither mode
            // removes anything from the engine cache, whereas MonoTorrent deletes the torrent's
            // cached fast-resume and metadata data in both modes.
            if (mode == RemoveMode.CacheDataAndDownloadedData)
            {
                foreach (ITorrentManagerFile file in manager.Files)
                    if (File.Exists(file.FullPath)) File.Delete(file.FullPath);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispose does nothing here, so the engine keeps working afterwards; MonoTorrent's engine
        /// releases its listeners and disk resources when disposed.
        /// </summary>
        public void Dispose() { }

        private List<TorrentManager> Snapshot() { lock (_torrents) return [.. _torrents]; }

        private Task<TorrentManager> Register(TorrentManager manager)
        {
            lock (_torrents)
            {
                string hex = manager.InfoHashes.V1OrV2.ToHex();
                if (_torrents.Any(t => t.InfoHashes.V1OrV2.ToHex() == hex)) throw new InvalidOperationException("A torrent with this info-hash is already registered.");
                _torrents.Add(manager);
            }
            return Task.FromResult(manager);
        }
    }

    public sealed class TorrentManager
    {
        private readonly ClientEngine _engine;
        private bool _hashChecked;

        internal TorrentManager(ClientEngine engine, Torrent? torrent, MagnetLink? magnet, string savePath, TorrentSettings settings, bool streaming)
        {
            _engine = engine;
            Torrent = torrent;
            SavePath = savePath;
            Settings = settings;
            PieceRequester = streaming ? Factories.Default.CreateStreamingPieceRequester() : Factories.Default.CreatePieceRequester();
            MagnetLink = magnet ?? new MagnetLink(torrent!.InfoHashes, torrent.Name, torrent.AnnounceUrls.SelectMany(t => t).ToList(), torrent.HttpSeeds.Select(u => u.ToString()), torrent.Size);
            InfoHashes = MagnetLink.InfoHashes;
            TrackerManager = new TrackerManager(torrent?.AnnounceUrls ?? [magnet!.AnnounceUrls], torrent?.IsPrivate == true);
            Bitfield = new BitField(torrent?.PieceCount ?? 0);
            string root = torrent?.IsMultiFile == true ? Path.Combine(savePath, torrent.Name) : savePath;
            Files = torrent?.Files.Cast<TorrentFile>().Select(f => (ITorrentManagerFile)new TorrentManagerFile(this, f, Path.Combine(root, f.Path))).ToList() ?? [];
        }

        public Torrent? Torrent { get; }
        public MagnetLink MagnetLink { get; }
        public InfoHashes InfoHashes { get; }
        public string SavePath { get; }
        public string Name => Torrent?.Name ?? MagnetLink.Name ?? InfoHashes.V1OrV2.ToHex();
        public bool HasMetadata => Torrent != null;
        public IList<ITorrentManagerFile> Files { get; }
        public TorrentSettings Settings { get; private set; }
        public IPieceRequester PieceRequester { get; private set; }
        public TorrentState State { get; private set; }
        public Error? Error { get; private set; }
        public BitField Bitfield { get; }
        public bool Complete => Bitfield.Length > 0 && Bitfield.TrueCount == Bitfield.Length;
        public double Progress => Bitfield.PercentComplete;
        public ConnectionMonitor Monitor { get; } = new();
        public PeerCounts Peers { get; } = new();
        public int OpenConnections => 0;
        public TrackerManager TrackerManager { get; }
        public bool CanUseDht => Settings.AllowDht && !TrackerManager.Private;
        public bool CanUseLocalPeerDiscovery => _engine.Settings.AllowLocalPeerDiscovery && !TrackerManager.Private;

        /// <summary>Progress over the pieces of files that are not set to DoNotDownload.</summary>
        public double PartialProgress
        {
            get
            {
                var wanted = Files.Cast<TorrentManagerFile>().Where(f => f.Priority != Priority.DoNotDownload)
                    .SelectMany(f => Enumerable.Range(f.File.StartPieceIndex, Math.Max(0, f.File.EndPieceIndex - f.File.StartPieceIndex + 1))).Distinct().ToList();
                return wanted.Count == 0 ? 0 : wanted.Count(i => Bitfield[i]) * 100.0 / wanted.Count;
            }
        }

        public async Task StartAsync()
        {
            if (State is TorrentState.Downloading or TorrentState.Seeding or TorrentState.Metadata or TorrentState.Hashing) return;
            if (!HasMetadata)
            {
                State = TorrentState.Metadata;
                return;
            }
            if (!_hashChecked || State == TorrentState.Error) await HashCheckAsync(false).ConfigureAwait(false);
            if (State != TorrentState.Error) State = Complete ? TorrentState.Seeding : TorrentState.Downloading;
        }

        public Task PauseAsync()
        {
            if (State is TorrentState.Downloading or TorrentState.Seeding or TorrentState.Metadata) State = TorrentState.Paused;
            return Task.CompletedTask;
        }

        public Task StopAsync() => StopAsync(Timeout.InfiniteTimeSpan);

        /// <summary>
        /// The timeout is ignored and the state becomes Stopped at once; MonoTorrent's manager
        /// passes through Stopping while it winds down and sends its stopped announces, bounded by
        /// this timeout.
        /// </summary>
        public Task StopAsync(TimeSpan timeout)
        {
            State = TorrentState.Stopped;
            return Task.CompletedTask;
        }

        /// <summary>Reads the files under the save path and marks each piece whose SHA-1 matches the torrent.</summary>
        public async Task HashCheckAsync(bool autoStart)
        {
            if (Torrent == null) return;
            State = TorrentState.Hashing;
            try
            {
                await Task.Run(CheckPieces).ConfigureAwait(false);
                _hashChecked = true;
                Error = null;
                State = TorrentState.Stopped;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Error = new Error(Reason.ReadFailure, ex);
                State = TorrentState.Error;
                return;
            }
            if (autoStart) await StartAsync().ConfigureAwait(false);
        }

        public Task ChangePickerAsync(IPieceRequester requester)
        {
            PieceRequester = requester;
            return Task.CompletedTask;
        }

        public Task SetFilePriorityAsync(ITorrentManagerFile file, Priority priority)
        {
            ((TorrentManagerFile)file).Priority = priority;
            return Task.CompletedTask;
        }

        public Task UpdateSettingsAsync(TorrentSettings settings)
        {
            Settings = settings;
            return Task.CompletedTask;
        }

        public Task<List<PeerId>> GetPeersAsync() => Task.FromResult(new List<PeerId>());
        public Task DhtAnnounceAsync() => Task.CompletedTask;
        public Task LocalPeerAnnounceAsync() => Task.CompletedTask;

        private void CheckPieces()
        {
            Torrent torrent = Torrent!;
            var files = Files.Cast<TorrentManagerFile>().ToList();
            var buffer = new byte[torrent.PieceLength];
            for (int i = 0; i < Bitfield.Length; i++)
            {
                long start = (long)i * torrent.PieceLength;
                int length = (int)Math.Min(torrent.PieceLength, torrent.Size - start);
                bool present = true;
                foreach (TorrentManagerFile f in files)
                {
                    long from = Math.Max(start, f.File.Offset), to = Math.Min(start + length, f.File.Offset + f.Length);
                    if (from >= to) continue;
                    var info = new FileInfo(f.FullPath);
                    if (!info.Exists || info.Length != f.Length) { present = false; break; }
                    using FileStream fs = info.OpenRead();
                    fs.Position = from - f.File.Offset;
                    fs.ReadExactly(buffer, (int)(from - start), (int)(to - from));
                }
                Bitfield[i] = present && SHA1.HashData(buffer.AsSpan(0, length)).AsSpan().SequenceEqual(torrent.PieceHashes.AsSpan(i * 20, 20));
            }
        }

        private sealed class TorrentManagerFile(TorrentManager owner, TorrentFile file, string fullPath) : ITorrentManagerFile
        {
            public TorrentFile File => file;
            public string Path => file.Path;
            public long Length => file.Length;
            public string FullPath => fullPath;
            public Priority Priority { get; set; } = Priority.Normal;
            public BitField BitField => owner.Bitfield.Slice(file.StartPieceIndex, file.EndPieceIndex);
        }
    }
}

namespace MonoTorrent.Trackers
{
    public enum TrackerState { Unknown, Connecting, Ok, Offline, InvalidResponse }

    public interface ITracker
    {
        Uri Uri { get; }
        TrackerState Status { get; }
        string? FailureMessage { get; }
        string? WarningMessage { get; }
        TimeSpan UpdateInterval { get; }
    }

    /// <summary>A tracker that is listed but never contacted (no network in the stand-in).</summary>
    internal sealed class Tracker(Uri uri) : ITracker
    {
        public Uri Uri => uri;
        public TrackerState Status => TrackerState.Unknown;
        public string? FailureMessage => null;
        public string? WarningMessage => null;
        public TimeSpan UpdateInterval => TimeSpan.Zero;
    }

    public sealed class TrackerTier(IEnumerable<ITracker> trackers)
    {
        public IList<ITracker> Trackers { get; } = trackers.ToList();
    }

    public sealed class TrackerManager
    {
        internal TrackerManager(IEnumerable<IList<string>> tiers, bool isPrivate)
        {
            Private = isPrivate;
            foreach (IList<string> tier in tiers)
            {
                var trackers = tier.Select(t => Uri.TryCreate(t, UriKind.Absolute, out Uri? u) ? new Tracker(u) : null).OfType<ITracker>().ToList();
                if (trackers.Count > 0) Tiers.Add(new TrackerTier(trackers));
            }
        }

        public bool Private { get; }
        public IList<TrackerTier> Tiers { get; } = new List<TrackerTier>();

        public Task AddTrackerAsync(Uri uri)
        {
            Tiers.Add(new TrackerTier([new Tracker(uri)]));
            return Task.CompletedTask;
        }

        public Task RemoveTrackerAsync(ITracker tracker)
        {
            foreach (TrackerTier tier in Tiers.ToList())
                if (tier.Trackers.Remove(tracker) && tier.Trackers.Count == 0) Tiers.Remove(tier);
            return Task.CompletedTask;
        }

        /// <summary>No network in the stand-in: nothing is announced.</summary>
        public Task AnnounceAsync(CancellationToken token) => Task.CompletedTask;
    }
}
