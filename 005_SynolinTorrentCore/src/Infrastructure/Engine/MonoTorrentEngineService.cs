/*
 * Wraps a MonoTorrent ClientEngine so the rest of the app works with TorrentRecord objects keyed
 * by Guid. Each record is paired with a live TorrentManager in parallel concurrent dictionaries,
 * and the record list plus app settings are written through the repository after changes.
 * InitializeAsync loads saved state and re-adds each record. The add and per-torrent control
 * methods change records and managers, then call SaveStateAsync. PollSnapshotsAsync is meant to
 * run repeatedly: it reapplies the bandwidth schedule, syncs names, sizes and file priorities from
 * metadata, raises completion, auto-stops seeding and builds UI snapshots. Transfer totals survive
 * restarts because each session's monitor counters are folded into the record's base fields under
 * one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Persistence;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.Connections;
using MonoTorrent.PiecePicking;
using MonoTorrent.Trackers;

namespace Synolin.Torrent.Core.Infrastructure.Engine;

/// <summary>
/// The engine is created lazily by EnsureEngineAsync and owned for the service's lifetime. Dispose
/// stops it and disposes it.
/// </summary>
public sealed class MonoTorrentEngineService : IDisposable
{
    /// <summary>
    /// Supplies the persisted state, the stored .torrent copies and the engine cache directory
    /// path.
    /// </summary>
    private readonly TorrentStateRepository _repository;
    /// <summary>
    /// One controller instance serves the engine for its whole life. Its factories are handed to
    /// the engine at creation, and every later filter change goes through UpdateMatcher on this
    /// same object rather than rebuilding the engine.
    /// </summary>
    private readonly IpFilteredConnectionController _ipController = new();
    /// <summary>
    /// Keyed by record Id, like _records. A record can exist here without a manager (a failed
    /// restore), and polling then gives it an offline snapshot.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TorrentManager> _managers = new();
    /// <summary>
    /// Holds every known torrent. These objects are what SaveStateAsync persists and what the UI
    /// snapshots are built from.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TorrentRecord> _records = new();
    /// <summary>
    /// Mirrors record.IsSequential per torrent. It is written on add, restore and toggle, and
    /// cleared on removal.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _sequentialFlags = new();
    /// <summary>
    /// For each torrent, the monitor's received and sent byte counts at its last flush. The
    /// monitor's current count minus this mark is the part of the session not yet added to the
    /// record's base totals.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (long Received, long Sent)> _flushedSessionTraffic = new();
    // A poll's save and a pause or stop can flush the same torrent at once; both read and add the
    // same delta unless the mark and the base move together.
    private readonly object _trafficLock = new();
    /// <summary>
    /// Marks torrents whose full file, tracker and peer lists have been sent once after metadata
    /// arrived. TryAdd succeeds only the first time, which gives each torrent a single detailed
    /// snapshot even while another torrent is selected.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _metadataInitialized = new();
    /// <summary>
    /// Lets only one caller at a time run engine creation, so concurrent first calls cannot build
    /// two engines.
    /// </summary>
    private readonly SemaphoreSlim _engineGate = new(1, 1);
    private ClientEngine? _engine;
    private bool _disposed;

    /// <summary>
    /// Replaced wholesale by InitializeAsync and ApplySettingsAsync. BlockPeerIpAsync changes it in
    /// place.
    /// </summary>
    public TorrentAppSettings Settings { get; private set; } = new();

    /// <summary>
    /// The last result of the schedule check. It changes only in EvaluateBandwidthScheduleAndApply,
    /// which logs each flip.
    /// </summary>
    public bool IsAlternativeSpeedActive { get; private set; }

    public int BlockedIpRangeCount => _ipController.BlockedRangeCount;

    /// <summary>
    /// Carries user-facing status and error text, raised synchronously on whatever thread made the
    /// call.
    /// </summary>
    public event Action<string>? EngineLog;
    /// <summary>
    /// Raised from PollSnapshotsAsync at most once per record, the first time its manager reports
    /// complete while CompletedHandled is false. Torrents already complete when added or restored
    /// are marked handled there, so they do not raise it.
    /// </summary>
    public event Action<TorrentRecord>? TorrentCompleted;

    public MonoTorrentEngineService(TorrentStateRepository? repository = null)
    {
        // Without an injected repository, one is built with a null argument.
        _repository = repository ?? new TorrentStateRepository(null);
    }

    /// <summary>
    /// Restores saved torrents and returns all records, newest first. Records whose restore throws
    /// are kept with their error text instead of being dropped.
    /// </summary>
    public async Task<IReadOnlyList<TorrentRecord>> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Settings and the IP filter are applied before the engine exists, so the engine's first
        // settings and connection filtering already reflect saved values.
        TorrentPersistedState state = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        Settings = state.Settings;
        ApplyIpFilterSettings();

        // With no saved torrents the engine is not created here. The first add or magnet fetch
        // creates it.
        if (state.Torrents.Count > 0)
        {
            await EnsureEngineAsync(cancellationToken).ConfigureAwait(false);
            foreach (TorrentRecord rec in state.Torrents)
            {
                // A failure on one record must not stop the others from loading.
                try
                {
                    await RestoreRecordAsync(rec, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Storing the record without a manager keeps it visible and persisted. Polling
                    // shows it through CreateOfflineSnapshot with Error status, because LastError
                    // is set.
                    rec.LastError = ex.Message;
                    _records[rec.Id] = rec;
                    EngineLog?.Invoke($"Lỗi khôi phục '{rec.Name}': {ex.Message}");
                }
            }
        }

        // Sorting by AddedAtUtc descending matches the order PollSnapshotsAsync uses.
        return _records.Values.OrderByDescending(r => r.AddedAtUtc).ToList();
    }

    /// <summary>
    /// Parses input for preview without adding anything to the engine. A .torrent path is loaded to
    /// list its files. A magnet yields no files, and its size is 0 unless the link carries one.
    /// </summary>
    public async Task<TorrentPreviewInfo> InspectInputAsync(string magnetOrTorrentPath, CancellationToken cancellationToken = default)
    {
        if (!MagnetAndTorrentInputParser.TryParseInput(magnetOrTorrentPath, out ParsedTorrentInput parsed))
        {
            throw new ArgumentException("Liên kết magnet hoặc tệp .torrent không hợp lệ.");
        }

        if (!parsed.IsMagnet)
        {
            MonoTorrent.Torrent torrent = await MonoTorrent.Torrent.LoadAsync(parsed.NormalizedValue).ConfigureAwait(false);
            // Both path fields get the relative path, progress starts at zero and priority at
            // Normal. The index is the file's position in the torrent.
            List<TorrentFileEntry> files = torrent.Files.Select((f, idx) => new TorrentFileEntry(idx, f.Path, f.Path, f.Length, 0, 0, TorrentFilePriority.Normal)).ToList();
            // Builds a v1 magnet string from the file's hashes, trackers flattened across all
            // tiers, web seeds and size, so a file-based preview also offers a link.
            string previewMagnet = new MagnetLink(
                torrent.InfoHashes,
                torrent.Name,
                torrent.AnnounceUrls.SelectMany(t => t).ToList(),
                torrent.HttpSeeds.Select(u => u.ToString()),
                torrent.Size).ToV1String();

            return new TorrentPreviewInfo(
                torrent.Name,
                torrent.InfoHashes.V1OrV2.ToHex(),
                torrent.Size,
                previewMagnet,
                files);
        }

        MagnetLink magnet = MagnetLink.Parse(parsed.NormalizedValue);
        string infoHash = magnet.InfoHashes.V1OrV2.ToHex();
        return new TorrentPreviewInfo(
            !string.IsNullOrWhiteSpace(magnet.Name) ? magnet.Name : $"Torrent {infoHash[..Math.Min(8, infoHash.Length)]}",
            infoHash,
            magnet.Size ?? 0,
            magnet.ToV1String(),
            Array.Empty<TorrentFileEntry>());
    }

    /// <summary>
    /// Downloads a magnet's metadata from the swarm, stores it as a .torrent file named by info
    /// hash, then inspects that file so the preview includes the file list. The saved path is
    /// returned so the caller can add the local file instead of the magnet.
    /// </summary>
    public async Task<(TorrentPreviewInfo Preview, string SavedTorrentPath)> FetchMagnetMetadataPreviewAsync(string magnetUri, CancellationToken cancellationToken = default)
    {
        if (!MagnetAndTorrentInputParser.TryParseInput(magnetUri, out ParsedTorrentInput parsed) || !parsed.IsMagnet)
        {
            throw new ArgumentException("Liên kết magnet không hợp lệ.");
        }

        MagnetLink magnetLink = MagnetLink.Parse(parsed.NormalizedValue);
        // The engine is needed here even when no torrents exist, because the metadata download
        // goes through it.
        ClientEngine engine = await EnsureEngineAsync(cancellationToken).ConfigureAwait(false);
        ReadOnlyMemory<byte> bytes = await engine.DownloadMetadataAsync(magnetLink, cancellationToken).ConfigureAwait(false);
        
        string infoHash = magnetLink.InfoHashes.V1OrV2.ToHex();
        string savedTorrentPath = _repository.PersistTorrentBytes(bytes.Span, infoHash);
        
        TorrentPreviewInfo preview = await InspectInputAsync(savedTorrentPath, cancellationToken).ConfigureAwait(false);
        return (preview, savedTorrentPath);
    }

    /// <summary>
    /// Adds a .torrent path or magnet and registers the new record and manager. It applies
    /// priorities and optional auto-start, saves state and returns the record. If the info hash is
    /// already known, the existing record is returned instead.
    /// </summary>
    public async Task<TorrentRecord> AddTorrentAsync(
        string magnetOrTorrentPath,
        string saveDirectory,
        TorrentCategory category,
        bool isSequential,
        bool startImmediately,
        IReadOnlyDictionary<string, TorrentFilePriority>? filePriorities = null,
        double? stopAtRatio = null,
        int? stopAfterSeedMinutes = null,
        CancellationToken cancellationToken = default)
    {
        if (!MagnetAndTorrentInputParser.TryParseInput(magnetOrTorrentPath, out ParsedTorrentInput parsed))
        {
            throw new ArgumentException("Đường dẫn .torrent hoặc liên kết magnet không hợp lệ.");
        }

        ClientEngine engine = await EnsureEngineAsync(cancellationToken).ConfigureAwait(false);

        // The save directory is created before the engine gets the torrent.
        Directory.CreateDirectory(saveDirectory);
        // A null record means no per-torrent rate limits, so both rates are 0.
        MonoTorrent.Client.TorrentSettings torrentSettings = BuildTorrentSettings(null);
        string? savedTorrentCopy = null;
        string? magnetUriUsed = null;
        TorrentManager manager;
        string displayName;
        long totalBytes;

        if (!parsed.IsMagnet)
        {
            MonoTorrent.Torrent torrent = await MonoTorrent.Torrent.LoadAsync(parsed.NormalizedValue).ConfigureAwait(false);
            string infoHex = torrent.InfoHashes.V1OrV2.ToHex();
            // Duplicates are matched on info-hash hex, ignoring case. The existing record comes
            // back unchanged: the new directory, category and options are ignored, and nothing is
            // saved.
            TorrentRecord? duplicate = _records.Values.FirstOrDefault(r => string.Equals(r.InfoHash, infoHex, StringComparison.OrdinalIgnoreCase));
            if (duplicate != null)
            {
                return duplicate;
            }

            // The copy is stored before the engine add, so restore can reload from it even if the
            // original path later disappears.
            savedTorrentCopy = _repository.PersistTorrentFileCopy(parsed.NormalizedValue, infoHex);
            // Sequential torrents are added through the streaming path. Otherwise the standard add
            // is used.
            manager = isSequential
                ? await engine.AddStreamingAsync(torrent, saveDirectory, torrentSettings).ConfigureAwait(false)
                : await engine.AddAsync(torrent, saveDirectory, torrentSettings).ConfigureAwait(false);

            displayName = torrent.Name;
            totalBytes = torrent.Size;
            magnetUriUsed = manager.MagnetLink?.ToV1String();
        }
        else
        {
            MagnetLink magnet = MagnetLink.Parse(parsed.NormalizedValue);
            string infoHex = magnet.InfoHashes.V1OrV2.ToHex();
            TorrentRecord? duplicate = _records.Values.FirstOrDefault(r => string.Equals(r.InfoHash, infoHex, StringComparison.OrdinalIgnoreCase));
            if (duplicate != null)
            {
                return duplicate;
            }

            manager = isSequential
                ? await engine.AddStreamingAsync(magnet, saveDirectory, torrentSettings).ConfigureAwait(false)
                : await engine.AddAsync(magnet, saveDirectory, torrentSettings).ConfigureAwait(false);

            // Fallback name from the first 8 hex digits, as in the preview.
            displayName = !string.IsNullOrWhiteSpace(magnet.Name) ? magnet.Name : $"Torrent {infoHex[..8]}";
            totalBytes = magnet.Size ?? 0;
            magnetUriUsed = magnet.ToV1String();
        }

        var record = new TorrentRecord
        {
            Name = displayName,
            InfoHash = manager.InfoHashes.V1OrV2.ToHex(),
            MagnetUri = magnetUriUsed,
            TorrentFilePath = savedTorrentCopy,
            SaveDirectory = saveDirectory,
            Category = category,
            IsSequential = isSequential,
            WasPausedByUser = !startImmediately,
            TotalBytes = totalBytes,
            StopAtRatio = stopAtRatio ?? (Settings.DefaultStopRatio > 0 ? Settings.DefaultStopRatio : null),
            StopAfterSeedMinutes = stopAfterSeedMinutes ?? (Settings.DefaultStopSeedMinutes > 0 ? Settings.DefaultStopSeedMinutes : null)
        };

        // Priorities are keyed by relative path and copied into the record so they survive
        // restarts. ApplyFilePrioritiesAsync does nothing before metadata exists, so magnets
        // receive them on a later poll.
        if (filePriorities != null)
        {
            foreach (KeyValuePair<string, TorrentFilePriority> kv in filePriorities)
            {
                record.FilePriorities[kv.Key] = kv.Value;
            }

            await ApplyFilePrioritiesAsync(manager, record.FilePriorities).ConfigureAwait(false);
        }

        // The record and manager are registered before starting, so a concurrent poll can already
        // see them.
        _records[record.Id] = record;
        _managers[record.Id] = manager;
        _sequentialFlags[record.Id] = isSequential;

        // Public trackers are added only when the setting allows it and the torrent is not
        // private.
        await InjectPublicTrackersIfAllowedAsync(manager).ConfigureAwait(false);

        if (startImmediately)
        {
            await manager.StartAsync().ConfigureAwait(false);
            EngineLog?.Invoke($"Bắt đầu tải: {record.Name}");
        }

        // Data already complete at add time is marked handled here, so TorrentCompleted does not
        // fire for it later.
        if (manager.Complete)
        {
            record.CompletedHandled = true;
            record.CompletedAtUtc ??= DateTime.UtcNow;
        }

        // SaveStateAsync also flushes session traffic for every manager before writing.
        await SaveStateAsync(cancellationToken).ConfigureAwait(false);
        return record;
    }

    /// <summary>
    /// Resumes one torrent, clearing the user-pause flag and any stored error. An unknown id is
    /// ignored.
    /// </summary>
    public async Task StartAsync(Guid torrentId)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        record.WasPausedByUser = false;
        record.LastError = null;
        await manager.StartAsync().ConfigureAwait(false);
        EngineLog?.Invoke($"Tiếp tục: {record.Name}");
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Traffic is flushed before pausing, so the bytes moved up to this point land in the record's
    /// base totals.
    /// </summary>
    public async Task PauseAsync(Guid torrentId)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        FlushSessionTrafficToRecord(torrentId, record, manager);
        record.WasPausedByUser = true;
        await manager.PauseAsync().ConfigureAwait(false);
        EngineLog?.Invoke($"Tạm dừng: {record.Name}");
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the torrent and marks it user-paused so restore will not start it. Flushing first
    /// records this session's bytes. If the monitor later counts again from a lower value, the
    /// traffic helpers treat that count as a new session.
    /// </summary>
    public async Task StopAsync(Guid torrentId)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        FlushSessionTrafficToRecord(torrentId, record, manager);
        record.WasPausedByUser = true;
        await manager.StopAsync().ConfigureAwait(false);
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the user-pause flag on every record, but starts only managers that are Stopped,
    /// Paused or in Error. Keys are copied first, so removals during the awaits do not affect the
    /// loop.
    /// </summary>
    public async Task StartAllAsync()
    {
        foreach (Guid id in _managers.Keys.ToList())
        {
            if (_records.TryGetValue(id, out TorrentRecord? rec)) rec.WasPausedByUser = false;
            if (_managers.TryGetValue(id, out TorrentManager? manager) && (manager.State == TorrentState.Stopped || manager.State == TorrentState.Paused || manager.State == TorrentState.Error))
            {
                await manager.StartAsync().ConfigureAwait(false);
            }
        }
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Every managed record is flushed and flagged before the engine pauses them all. Without an
    /// engine, only the flags change and are saved.
    /// </summary>
    public async Task PauseAllAsync()
    {
        foreach (KeyValuePair<Guid, TorrentManager> kv in _managers)
        {
            if (_records.TryGetValue(kv.Key, out TorrentRecord? rec))
            {
                FlushSessionTrafficToRecord(kv.Key, rec, kv.Value);
                rec.WasPausedByUser = true;
            }
        }

        if (_engine != null)
        {
            await _engine.PauseAll().ConfigureAwait(false);
        }
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Re-hashes the data on disk. The argument asks MonoTorrent to start afterwards only when the
    /// user had not paused the torrent. State is not saved here.
    /// </summary>
    public async Task ForceRecheckAsync(Guid torrentId)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        FlushSessionTrafficToRecord(torrentId, record, manager);
        EngineLog?.Invoke($"Kiểm tra lại dữ liệu: {record.Name}");
        await manager.HashCheckAsync(!record.WasPausedByUser).ConfigureAwait(false);
    }

    /// <summary>
    /// Swaps the live piece picker and persists the flag. Restore reads the flag to choose between
    /// the streaming and standard add.
    /// </summary>
    public async Task SetSequentialAsync(Guid torrentId, bool sequential)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        record.IsSequential = sequential;
        _sequentialFlags[torrentId] = sequential;
        IPieceRequester requester = sequential ? Factories.Default.CreateStreamingPieceRequester() : Factories.Default.CreatePieceRequester();
        await manager.ChangePickerAsync(requester).ConfigureAwait(false);
        EngineLog?.Invoke($"{(sequential ? "Bật" : "Tắt")} tải tuần tự cho: {record.Name}");
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Single-file form of the batch update.
    /// </summary>
    public async Task SetFilePriorityAsync(Guid torrentId, string relativePath, TorrentFilePriority priority)
    {
        await SetFilePrioritiesBatchAsync(torrentId, new Dictionary<string, TorrentFilePriority> { { relativePath, priority } }).ConfigureAwait(false);
    }

    /// <summary>
    /// The record is updated even before metadata exists, so a later poll or restore can apply the
    /// values. Live files are changed only where their relative path is a key in updates. An empty
    /// batch returns before any lookup and saves nothing.
    /// </summary>
    public async Task SetFilePrioritiesBatchAsync(Guid torrentId, IReadOnlyDictionary<string, TorrentFilePriority> updates)
    {
        if (updates.Count == 0 || !_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        foreach (KeyValuePair<string, TorrentFilePriority> kv in updates)
        {
            record.FilePriorities[kv.Key] = kv.Value;
        }

        if (manager.HasMetadata)
        {
            foreach (ITorrentManagerFile file in manager.Files)
            {
                if (updates.TryGetValue(file.Path, out TorrentFilePriority priority))
                {
                    await manager.SetFilePriorityAsync(file, ToMonoPriority(priority)).ConfigureAwait(false);
                }
            }
        }

        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Negative rates become 0, which means no limit once converted to bytes. A ratio or minute
    /// value that is null or not positive becomes null, which turns that stop rule off; for
    /// example, ratio 0 becomes null and 1.5 stays 1.5. Settings are rebuilt from the record, so
    /// the global per-torrent options are reapplied too.
    /// </summary>
    public async Task UpdatePerTorrentLimitsAsync(Guid torrentId, int maxDownloadKBps, int maxUploadKBps, double? stopAtRatio, int? stopAfterSeedMinutes)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        record.MaxDownloadKBps = Math.Max(0, maxDownloadKBps);
        record.MaxUploadKBps = Math.Max(0, maxUploadKBps);
        record.StopAtRatio = stopAtRatio is > 0 ? stopAtRatio : null;
        record.StopAfterSeedMinutes = stopAfterSeedMinutes is > 0 ? stopAfterSeedMinutes : null;

        await manager.UpdateSettingsAsync(BuildTorrentSettings(record)).ConfigureAwait(false);
        await SaveStateAsync().ConfigureAwait(false);
    }

    public async Task AddTrackerAsync(Guid torrentId, string trackerUrl)
    {
        // The URL is checked before the torrent lookup, so a bad URL throws even for an unknown
        // id.
        if (!Uri.TryCreate(trackerUrl?.Trim(), UriKind.Absolute, out Uri? uri))
        {
            throw new ArgumentException("URL tracker không hợp lệ.");
        }

        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        await manager.TrackerManager.AddTrackerAsync(uri).ConfigureAwait(false);
        // The URL is remembered in normalized AbsoluteUri form, without duplicates, so
        // RestoreRecordAsync can add it again.
        if (!record.CustomTrackers.Contains(uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase))
        {
            record.CustomTrackers.Add(uri.AbsoluteUri);
        }

        // Announces at once so the new tracker is queried without waiting for the next interval.
        await manager.TrackerManager.AnnounceAsync(CancellationToken.None).ConfigureAwait(false);
        await SaveStateAsync().ConfigureAwait(false);
    }

    public async Task RemoveTrackerAsync(Guid torrentId, string trackerUrl)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager) || !_records.TryGetValue(torrentId, out TorrentRecord? record))
        {
            return;
        }

        // Matching is textual: Uri.ToString against the given text, ignoring case. Only the first
        // match across all tiers is removed from the manager.
        foreach (TrackerTier tier in manager.TrackerManager.Tiers)
        {
            ITracker? existing = tier.Trackers.FirstOrDefault(t => string.Equals(t.Uri.ToString(), trackerUrl, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                await manager.TrackerManager.RemoveTrackerAsync(existing).ConfigureAwait(false);
                break;
            }
        }

        // All matching saved entries are dropped, even when the manager held no such tracker.
        record.CustomTrackers.RemoveAll(t => string.Equals(t, trackerUrl, StringComparison.OrdinalIgnoreCase));
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Announces to trackers, then to DHT and local peer discovery only where the app enables them
    /// and the manager allows them.
    /// </summary>
    public async Task ReannounceAsync(Guid torrentId)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager))
        {
            return;
        }

        await manager.TrackerManager.AnnounceAsync(CancellationToken.None).ConfigureAwait(false);

        if (Settings.EnableDht && manager.CanUseDht)
        {
            await manager.DhtAnnounceAsync().ConfigureAwait(false);
        }

        if (Settings.EnableLpd && manager.CanUseLocalPeerDiscovery)
        {
            await manager.LocalPeerAnnounceAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adds public trackers even when auto-boost is off (force), though still never for private
    /// torrents. It then re-announces and returns how many trackers were added; an unknown id
    /// returns 0.
    /// </summary>
    public async Task<int> BoostPeersAsync(Guid torrentId)
    {
        if (!_managers.TryGetValue(torrentId, out TorrentManager? manager))
        {
            return 0;
        }

        int added = await InjectPublicTrackersIfAllowedAsync(manager, force: true).ConfigureAwait(false);
        await ReannounceAsync(torrentId).ConfigureAwait(false);

        if (added > 0)
        {
            EngineLog?.Invoke($"Đã bơm thêm {added} Tracker công khai để tìm thêm nguồn cho '{manager.Name}'.");
        }

        return added;
    }

    public async Task BlockPeerIpAsync(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress?.Trim(), out IPAddress? addr))
        {
            return;
        }

        string normalized = addr.ToString();
        // Splitting on both CRLF and LF, dropping blanks and trimming each entry makes the
        // duplicate check reliable. Rejoining with Environment.NewLine rewrites the whole rule
        // text with uniform line endings.
        List<string> lines = Settings.IpFilterRawRules.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (!lines.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            lines.Add(normalized);
            Settings.IpFilterRawRules = string.Join(Environment.NewLine, lines);
        }

        Settings.EnableIpFilter = true;
        ApplyIpFilterSettings();
        _ipController.DisconnectIp(normalized);
        EngineLog?.Invoke($"Đã chặn địa chỉ IP peer: {normalized}");
        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Removing the manager first stops polls from touching it. A stop with a 3-second timeout and
    /// the engine removal follow; any failure there is logged and cleanup continues. The same path
    /// clears records that never had a manager.
    /// </summary>
    public async Task RemoveTorrentAsync(Guid torrentId, bool deleteDownloadedFiles)
    {
        if (_managers.TryRemove(torrentId, out TorrentManager? manager))
        {
            if (_engine != null)
            {
                try
                {
                    if (manager.State != TorrentState.Stopped)
                    {
                        await manager.StopAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                    }

                    // Cache data is always removed. Downloaded files are removed only on request.
                    RemoveMode removeMode = deleteDownloadedFiles ? RemoveMode.CacheDataAndDownloadedData : RemoveMode.CacheDataOnly;
                    await _engine.RemoveAsync(manager, removeMode).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    EngineLog?.Invoke($"Lỗi khi gỡ torrent: {ex.Message}");
                }
            }
        }

        _sequentialFlags.TryRemove(torrentId, out _);
        _flushedSessionTraffic.TryRemove(torrentId, out _);
        _metadataInitialized.TryRemove(torrentId, out _);

        if (_records.TryRemove(torrentId, out TorrentRecord? rec))
        {
            if (!string.IsNullOrWhiteSpace(rec.TorrentFilePath) && File.Exists(rec.TorrentFilePath))
            {
                // Deletes the stored .torrent copy. A failed delete is ignored so removal still
                // completes.
                try { File.Delete(rec.TorrentFilePath); } catch { }
            }
            EngineLog?.Invoke($"Đã xóa torrent: {rec.Name}");
        }

        await SaveStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces settings, rebuilds the IP filter and re-checks the schedule so the flag and log
    /// stay current. When an engine exists, it pushes engine settings and each torrent's settings
    /// rebuilt from its record. State is saved either way, so the next start uses the new values.
    /// </summary>
    public async Task ApplySettingsAsync(TorrentAppSettings updatedSettings, CancellationToken cancellationToken = default)
    {
        Settings = updatedSettings;
        ApplyIpFilterSettings();
        EvaluateBandwidthScheduleAndApply();

        if (_engine != null)
        {
            await _engine.UpdateSettingsAsync(BuildEngineSettings(DateTime.Now)).ConfigureAwait(false);

            foreach (KeyValuePair<Guid, TorrentManager> kv in _managers)
            {
                if (_records.TryGetValue(kv.Key, out TorrentRecord? rec))
                {
                    await kv.Value.UpdateSettingsAsync(BuildTorrentSettings(rec)).ConfigureAwait(false);
                }
            }
        }

        await SaveStateAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one snapshot per record, newest first. Full file, tracker and peer lists are included
    /// for every torrent when detailedTorrentId is null; otherwise only for that torrent and for
    /// torrents seen with metadata for the first time. Record changes found along the way are saved
    /// once at the end.
    /// </summary>
    public async Task<IReadOnlyList<TorrentLiveSnapshot>> PollSnapshotsAsync(Guid? detailedTorrentId = null)
    {
        // Re-checked every poll so time-based switches happen without any other trigger.
        await EvaluateBandwidthScheduleAndApplyAsync().ConfigureAwait(false);

        var snapshots = new List<TorrentLiveSnapshot>(_records.Count);
        DateTime now = DateTime.UtcNow;
        bool stateChanged = false;

        foreach (TorrentRecord record in _records.Values.OrderByDescending(r => r.AddedAtUtc))
        {
            if (!_managers.TryGetValue(record.Id, out TorrentManager? manager))
            {
                snapshots.Add(CreateOfflineSnapshot(record));
                continue;
            }

            // Once metadata exists, the torrent's own name replaces a name taken from a magnet,
            // and an unknown size (0 or less) is filled in.
            if (manager.HasMetadata && manager.Torrent != null)
            {
                if (!string.Equals(record.Name, manager.Torrent.Name, StringComparison.Ordinal))
                {
                    record.Name = manager.Torrent.Name;
                    stateChanged = true;
                }
                if (record.TotalBytes <= 0)
                {
                    record.TotalBytes = manager.Torrent.Size;
                    stateChanged = true;
                }

                // Priorities are reapplied only when some file differs from the stored value. This
                // is where magnets get priorities that were chosen before metadata arrived.
                if (record.FilePriorities.Count > 0 && manager.Files.Any(f =>
                    record.FilePriorities.TryGetValue(f.Path, out TorrentFilePriority p) && f.Priority != ToMonoPriority(p)))
                {
                    await ApplyFilePrioritiesAsync(manager, record.FilePriorities).ConfigureAwait(false);
                }
            }

            TorrentItemStatus mappedStatus = MapState(manager, record);

            // Setting CompletedHandled first makes the event fire once per record.
            if (manager.Complete && !record.CompletedHandled)
            {
                record.CompletedHandled = true;
                record.CompletedAtUtc ??= now;
                stateChanged = true;
                TorrentCompleted?.Invoke(record);
            }

            // A torrent that reaches seeding without passing the completion branch still gets both
            // timestamps. SeedingStartedAtUtc is the start point for the seed-time stop rule.
            if (mappedStatus == TorrentItemStatus.Seeding)
            {
                record.CompletedAtUtc ??= now;
                record.SeedingStartedAtUtc ??= now;
            }

            (long downloadedBytes, long uploadedBytes) = ReadCumulativeTraffic(record.Id, record, manager);

            // A complete torrent reports at least its full size as downloaded, so the ratio stays
            // sane when the data came from disk rather than this session. For example, a restored
            // complete 1 GB torrent with 0 bytes received reports 1 GB.
            if (manager.Torrent != null && manager.Complete)
            {
                downloadedBytes = Math.Max(downloadedBytes, manager.Torrent.Size);
            }

            // Selected size sums files not marked DoNotDownload. If that is 0 (no metadata yet, or
            // every file skipped), the whole torrent size is used.
            List<ITorrentManagerFile> activeFiles = manager.Files.Where(f => f.Priority != Priority.DoNotDownload).ToList();
            long selectedSizeBytes = activeFiles.Sum(f => f.Length);
            if (selectedSizeBytes <= 0)
            {
                selectedSizeBytes = record.TotalBytes;
            }

            double ratio = ShareRatioPolicyEvaluator.CalculateRatio(downloadedBytes, uploadedBytes, record.TotalBytes);

            // The auto-stop flushes traffic, marks the torrent user-paused so restore keeps it
            // paused, and reports Completed for this poll.
            if (mappedStatus == TorrentItemStatus.Seeding &&
                ShareRatioPolicyEvaluator.ShouldAutoStopSeeding(true, ratio, record.StopAtRatio, record.SeedingStartedAtUtc, record.StopAfterSeedMinutes, now))
            {
                FlushSessionTrafficToRecord(record.Id, record, manager);

                record.WasPausedByUser = true;
                await manager.PauseAsync().ConfigureAwait(false);
                mappedStatus = TorrentItemStatus.Completed;
                stateChanged = true;
                EngineLog?.Invoke($"Tự dừng chia sẻ '{record.Name}' vì đạt ngưỡng (Ratio {ratio:0.00}).");
            }

            // Live rates in bytes per second.
            long dl = manager.Monitor.DownloadRate;
            long ul = manager.Monitor.UploadRate;

            // When only some files are selected (selected size below total), partial progress is
            // used; otherwise whole-torrent progress. The result is clamped to 0..100.
            double baseProgress = record.TotalBytes > 0 && selectedSizeBytes < record.TotalBytes ? manager.PartialProgress : manager.Progress;
            double progress = Math.Clamp(baseProgress, 0, 100);

            TimeSpan? eta = null;
            // remaining = selected × (100 − progress) / 100, and ETA = remaining / rate. For
            // example, 1,000,000,000 bytes at 75% and 5,000,000 B/s gives 250,000,000 bytes
            // remaining and an ETA of 50 seconds.
            if (dl > 0 && selectedSizeBytes > 0 && progress < 100)
            {
                long remaining = (long)Math.Max(0, selectedSizeBytes * ((100 - progress) / 100.0));
                eta = TimeSpan.FromSeconds(remaining / (double)dl);
            }

            // Because || short-circuits, the one-time mark is only taken on polls where a
            // different torrent is selected and this torrent has metadata.
            bool includeDetailedMetadata = detailedTorrentId == null
                || record.Id == detailedTorrentId.Value
                || (manager.HasMetadata && _metadataInitialized.TryAdd(record.Id, 1));

            IReadOnlyList<TorrentFileEntry> filesSnapshot = Array.Empty<TorrentFileEntry>();
            IReadOnlyList<TrackerEntry> trackersSnapshot = Array.Empty<TrackerEntry>();
            IReadOnlyList<PeerEntry> peersSnapshot = Array.Empty<PeerEntry>();

            if (includeDetailedMetadata)
            {
                // Each file's downloaded bytes are estimated from its piece percentage. For
                // example, 200,000,000 bytes at 40% gives 80,000,000.
                filesSnapshot = manager.Files.Select((f, idx) =>
                {
                    double pct = Math.Clamp(f.BitField.PercentComplete, 0, 100);
                    long downloaded = (long)Math.Round(f.Length * (pct / 100.0));
                    return new TorrentFileEntry(idx, f.Path, f.FullPath, f.Length, downloaded, pct, FromMonoPriority(f.Priority));
                }).ToList();

                var trkList = new List<TrackerEntry>();
                // Tiers are shown 1-based. Detail text prefers a failure message over a warning,
                // and the announce interval is truncated to whole seconds.
                for (int i = 0; i < manager.TrackerManager.Tiers.Count; i++)
                {
                    foreach (ITracker trk in manager.TrackerManager.Tiers[i].Trackers)
                    {
                        string detail = string.IsNullOrWhiteSpace(trk.FailureMessage) ? trk.WarningMessage ?? string.Empty : trk.FailureMessage;
                        trkList.Add(new TrackerEntry(trk.Uri.ToString(), i + 1, trk.Status.ToString(), detail, (int)trk.UpdateInterval.TotalSeconds));
                    }
                }
                trackersSnapshot = trkList;

                // A failed peer query leaves the peer list empty so the rest of the snapshot still
                // builds.
                try
                {
                    List<PeerId> peersList = await manager.GetPeersAsync().ConfigureAwait(false);
                    peersSnapshot = peersList.Select(p =>
                    {
                        string host = p.Uri?.Host ?? string.Empty;
                        string endpoint = p.Uri != null ? $"{host}:{p.Uri.Port}" : host;
                        string transferFlags = (p.ConnectionDirection == Direction.Incoming ? "I" : "O") +
                                               (p.AmInterested ? "D" : "") +
                                               (p.IsInterested ? "U" : "") +
                                               (p.EncryptionType != EncryptionType.PlainText ? "E" : "");
                        return new PeerEntry(endpoint, host, p.ClientApp.ShortId, transferFlags, Math.Clamp(p.BitField.PercentComplete, 0, 100), p.Monitor.DownloadRate, p.Monitor.UploadRate, p.IsSeeder);
                    }).ToList();
                }
                catch
                {
                }
            }

            int activePeers;
            int activeSeeds;
            int activeLeechers;

            // With a peer list, peers is its length and seeds is the larger of connected seeders
            // and the manager's seed count. Otherwise the manager's counters are used. In both
            // cases leechers adds available peers to the connected count.
            if (includeDetailedMetadata)
            {
                activePeers = peersSnapshot.Count;
                activeSeeds = Math.Max(peersSnapshot.Count(p => p.IsSeeder), manager.Peers.Seeds);
                activeLeechers = peersSnapshot.Count + manager.Peers.Available;
            }
            else
            {
                activePeers = manager.OpenConnections;
                activeSeeds = manager.Peers.Seeds;
                activeLeechers = manager.OpenConnections + manager.Peers.Available;
            }

            // Piece totals come from the manager's bitfield: set bits are completed pieces.
            int completedPieces = manager.Bitfield.TrueCount;
            int totalPieces = manager.Bitfield.Length;

            snapshots.Add(new TorrentLiveSnapshot(
                record.Id,
                record.InfoHash,
                record.Name,
                mappedStatus,
                record.TotalBytes,
                selectedSizeBytes,
                downloadedBytes,
                uploadedBytes,
                progress,
                dl,
                ul,
                eta,
                activePeers,
                activeSeeds,
                activeLeechers,
                ratio,
                totalPieces,
                completedPieces,
                manager.Error?.Reason.ToString() ?? record.LastError,
                filesSnapshot,
                trackersSnapshot,
                peersSnapshot,
                includeDetailedMetadata));
        }

        // Records are saved only when this poll changed them: name, size, completion or auto-stop.
        if (stateChanged)
        {
            await SaveStateAsync().ConfigureAwait(false);
        }

        return snapshots;
    }

    /// <summary>
    /// Flushes every managed torrent's session traffic into its record before writing, so the saved
    /// totals include the current session. Records without a manager are saved as they are.
    /// </summary>
    public async Task SaveStateAsync(CancellationToken cancellationToken = default)
    {
        foreach (KeyValuePair<Guid, TorrentManager> kv in _managers)
        {
            if (_records.TryGetValue(kv.Key, out TorrentRecord? rec))
            {
                FlushSessionTrafficToRecord(kv.Key, rec, kv.Value);
            }
        }

        var state = new TorrentPersistedState
        {
            Settings = Settings,
            Torrents = _records.Values.ToList()
        };

        await _repository.SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Đọc băng thông tích lũy thực tế qua nhiều phiên, cộng dồn phần phiên hiện tại chưa được hợp nhất.
    /// </summary>
    private (long Received, long Sent) ReadCumulativeTraffic(Guid id, TorrentRecord record, TorrentManager manager)
    {
        lock (_trafficLock)
        {
            // Cộng dồn: Cumulative = Persisted_Base + (Session_Raw_Monitor - Session_Raw_At_Last_Flush)
            long sessionReceived = manager.Monitor.DataBytesReceived;
            long sessionSent = manager.Monitor.DataBytesSent;

            (long baseReceived, long baseSent) = _flushedSessionTraffic.GetValueOrDefault(id, (0, 0));

            // A count below the mark means the monitor started again from a lower value, so the
            // whole current count is new traffic. For example, base 500, mark 300, monitor 450
            // gives 650. If the monitor drops to 100, the result is 600.
            long deltaReceived = sessionReceived >= baseReceived ? sessionReceived - baseReceived : sessionReceived;
            long deltaSent = sessionSent >= baseSent ? sessionSent - baseSent : sessionSent;

            return (record.DownloadedBytesBase + deltaReceived, record.UploadedBytesBase + deltaSent);
        }
    }

    /// <summary>
    /// Hợp nhất băng thông phiên hiện tại vào cơ sở dữ liệu lịch sử vĩnh viễn để chuẩn bị tải lại phiên mới an toàn.
    /// </summary>
    private void FlushSessionTrafficToRecord(Guid id, TorrentRecord record, TorrentManager manager)
    {
        lock (_trafficLock)
        {
            long sessionReceived = manager.Monitor.DataBytesReceived;
            long sessionSent = manager.Monitor.DataBytesSent;

            (long baseReceived, long baseSent) = _flushedSessionTraffic.GetValueOrDefault(id, (0, 0));

            // The counter-shrink rule matches the read path, so a flush and a later read agree on
            // the same numbers.
            long deltaReceived = sessionReceived >= baseReceived ? sessionReceived - baseReceived : sessionReceived;
            long deltaSent = sessionSent >= baseSent ? sessionSent - baseSent : sessionSent;

            record.DownloadedBytesBase += deltaReceived;
            record.UploadedBytesBase += deltaSent;

            // Ghi nhận mốc khởi động mới cho phiên làm việc tiếp theo
            _flushedSessionTraffic[id] = (sessionReceived, sessionSent);
        }
    }

    public TorrentRecord? GetRecord(Guid torrentId) => _records.TryGetValue(torrentId, out TorrentRecord? rec) ? rec : null;

    /// <summary>
    /// Double-checked creation: a fast path without the gate, then a second check after waiting,
    /// because another caller may have built the engine meanwhile. The engine is built from the
    /// current Settings and the IP controller's factories. A cancelled wait throws before the gate
    /// is taken, so no release happens for it.
    /// </summary>
    private async Task<ClientEngine> EnsureEngineAsync(CancellationToken cancellationToken)
    {
        if (_engine != null)
        {
            return _engine;
        }

        await _engineGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_engine != null)
            {
                return _engine;
            }

            // The cache directory must exist before the engine uses it.
            Directory.CreateDirectory(_repository.EngineCacheDirectory);
            EngineSettings engineSettings = BuildEngineSettings(DateTime.Now);
            _engine = new ClientEngine(engineSettings, _ipController.BuildFactories());
            EngineLog?.Invoke($"Khởi động bộ máy BitTorrent (cổng {Settings.ListenPort}, DHT: {(Settings.EnableDht ? "Bật" : "Tắt")}).");
            return _engine;
        }
        finally
        {
            _engineGate.Release();
        }
    }

    /// <summary>
    /// Re-adds a saved record, preferring the stored .torrent copy and falling back to its magnet.
    /// When neither source is usable, it returns without registering the record in _records.
    /// </summary>
    private async Task RestoreRecordAsync(TorrentRecord record, CancellationToken cancellationToken)
    {
        ClientEngine engine = await EnsureEngineAsync(cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(record.SaveDirectory);
        MonoTorrent.Client.TorrentSettings tSettings = BuildTorrentSettings(record);

        TorrentManager? manager = null;
        if (!string.IsNullOrWhiteSpace(record.TorrentFilePath) && File.Exists(record.TorrentFilePath))
        {
            MonoTorrent.Torrent torrent = await MonoTorrent.Torrent.LoadAsync(record.TorrentFilePath).ConfigureAwait(false);
            manager = record.IsSequential
                ? await engine.AddStreamingAsync(torrent, record.SaveDirectory, tSettings).ConfigureAwait(false)
                : await engine.AddAsync(torrent, record.SaveDirectory, tSettings).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(record.MagnetUri) && MagnetLink.TryParse(record.MagnetUri, out MagnetLink? magnet))
        {
            manager = record.IsSequential
                ? await engine.AddStreamingAsync(magnet!, record.SaveDirectory, tSettings).ConfigureAwait(false)
                : await engine.AddAsync(magnet!, record.SaveDirectory, tSettings).ConfigureAwait(false);
        }

        if (manager == null)
        {
            return;
        }

        // Priorities are applied now only if metadata is already available. Otherwise polling
        // applies them later.
        if (record.FilePriorities.Count > 0 && manager.HasMetadata)
        {
            await ApplyFilePrioritiesAsync(manager, record.FilePriorities).ConfigureAwait(false);
        }

        // Saved custom trackers are added again. Entries that do not parse or that fail to add are
        // skipped.
        foreach (string tUrl in record.CustomTrackers)
        {
            if (Uri.TryCreate(tUrl, UriKind.Absolute, out Uri? uri))
            {
                try { await manager.TrackerManager.AddTrackerAsync(uri).ConfigureAwait(false); } catch { }
            }
        }

        // Registration happens before the start, matching the order in AddTorrentAsync.
        _records[record.Id] = record;
        _managers[record.Id] = manager;
        _sequentialFlags[record.Id] = record.IsSequential;

        // Data already complete on restore is marked handled, so TorrentCompleted does not fire
        // again after a restart.
        if (manager.Complete)
        {
            record.CompletedHandled = true;
            record.CompletedAtUtc ??= DateTime.UtcNow;
        }

        await InjectPublicTrackersIfAllowedAsync(manager).ConfigureAwait(false);

        // Only torrents the user had not paused or stopped start again.
        if (!record.WasPausedByUser)
        {
            await manager.StartAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Expected limits are KB/s × 1024; for example, 100 KB/s becomes 102,400 B/s. The engine
    /// settings are pushed only when its current maximum rates differ from these, which keeps
    /// per-poll calls from reconfiguring the engine needlessly.
    /// </summary>
    private async Task EvaluateBandwidthScheduleAndApplyAsync()
    {
        bool active = EvaluateBandwidthScheduleAndApply();
        if (_engine != null)
        {
            int expectedDl = (active ? Settings.AltDownloadLimitKBps : Settings.NormalDownloadLimitKBps) * 1024;
            int expectedUl = (active ? Settings.AltUploadLimitKBps : Settings.NormalUploadLimitKBps) * 1024;

            if (_engine.Settings.MaximumDownloadRate != expectedDl || _engine.Settings.MaximumUploadRate != expectedUl)
            {
                await _engine.UpdateSettingsAsync(BuildEngineSettings(DateTime.Now)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Only computes the schedule state and logs transitions. It does not touch the engine.
    /// </summary>
    private bool EvaluateBandwidthScheduleAndApply()
    {
        bool active = BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(Settings.ScheduleConfig, Settings.IsManualAltSpeedEnabled, DateTime.Now);
        if (active != IsAlternativeSpeedActive)
        {
            IsAlternativeSpeedActive = active;
            EngineLog?.Invoke(active ? "Đã chuyển sang giới hạn tốc độ phụ." : "Đã chuyển về giới hạn tốc độ chuẩn.");
        }

        return active;
    }

    /// <summary>
    /// A disabled filter installs the empty matcher. An enabled one is parsed from the raw rule
    /// text and the filter file path.
    /// </summary>
    private void ApplyIpFilterSettings()
    {
        if (!Settings.EnableIpFilter)
        {
            _ipController.UpdateMatcher(IpFilterMatcher.Empty);
            return;
        }

        IpFilterMatcher matcher = IpFilterMatcher.Parse(Settings.IpFilterRawRules, Settings.IpFilterFilePath);
        _ipController.UpdateMatcher(matcher);
    }

    /// <summary>
    /// Rates are KB/s × 1024, with negatives clamped to 0 (unlimited). The port is clamped to
    /// 1024..65535, so 80 becomes 1024, and that one port serves DHT and both listeners. Global
    /// connections are clamped to 20..2000. The schedule is evaluated at localNow, independent of
    /// IsAlternativeSpeedActive.
    /// </summary>
    private EngineSettings BuildEngineSettings(DateTime localNow)
    {
        bool usingAlt = BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(Settings.ScheduleConfig, Settings.IsManualAltSpeedEnabled, localNow);
        int maxDl = Math.Max(0, usingAlt ? Settings.AltDownloadLimitKBps : Settings.NormalDownloadLimitKBps) * 1024;
        int maxUl = Math.Max(0, usingAlt ? Settings.AltUploadLimitKBps : Settings.NormalUploadLimitKBps) * 1024;
        int port = Math.Clamp(Settings.ListenPort, 1024, 65535);

        EngineSettingsBuilder builder = new()
        {
            CacheDirectory = _repository.EngineCacheDirectory,
            AutoSaveLoadFastResume = true,
            AutoSaveLoadDhtCache = Settings.EnableDht,
            AutoSaveLoadMagnetLinkMetadata = true,
            AllowPortForwarding = Settings.EnablePortMapping,
            AllowLocalPeerDiscovery = Settings.EnableLpd,
            DhtEndPoint = Settings.EnableDht ? new System.Net.IPEndPoint(System.Net.IPAddress.Any, port) : null,
            MaximumConnections = Math.Clamp(Settings.MaxGlobalConnections, 20, 2000),
            MaximumHalfOpenConnections = 60,
            MaximumOpenFiles = 196,
            ConnectionTimeout = TimeSpan.FromSeconds(6),
            DiskCacheBytes = 64 * 1024 * 1024,
            MaximumDownloadRate = maxDl,
            MaximumUploadRate = maxUl,
            UsePartialFiles = true
        };

        // The allowed list is cleared and refilled with full RC4, header-only RC4 and plaintext,
        // so unencrypted peers are accepted too.
        builder.AllowedEncryption.Clear();
        builder.AllowedEncryption.Add(EncryptionType.RC4Full);
        builder.AllowedEncryption.Add(EncryptionType.RC4Header);
        builder.AllowedEncryption.Add(EncryptionType.PlainText);

        // Separate IPv4 and IPv6 listeners share the same clamped port.
        builder.ListenEndPoints["ipv4"] = new System.Net.IPEndPoint(System.Net.IPAddress.Any, port);
        builder.ListenEndPoints["ipv6"] = new System.Net.IPEndPoint(System.Net.IPAddress.IPv6Any, port);

        return builder.ToSettings();
    }

    /// <summary>
    /// A null record means no per-torrent rate limits. Per-torrent connections are clamped to
    /// 10..500, and upload slots are fixed at 12.
    /// </summary>
    private MonoTorrent.Client.TorrentSettings BuildTorrentSettings(TorrentRecord? record)
    {
        return new TorrentSettingsBuilder
        {
            AllowDht = Settings.EnableDht,
            AllowPeerExchange = Settings.EnablePex,
            MaximumConnections = Math.Clamp(Settings.MaxConnectionsPerTorrent, 10, 500),
            UploadSlots = 12,
            MaximumDownloadRate = Math.Max(0, record?.MaxDownloadKBps ?? 0) * 1024,
            MaximumUploadRate = Math.Max(0, record?.MaxUploadKBps ?? 0) * 1024
        }.ToSettings();
    }

    /// <summary>
    /// Adds catalog trackers not already present and returns how many were added. It does nothing
    /// unless forced or enabled in settings, and never for torrents flagged private by either the
    /// torrent or its tracker manager. A tracker that fails to add is skipped without counting.
    /// </summary>
    private async Task<int> InjectPublicTrackersIfAllowedAsync(TorrentManager manager, bool force = false)
    {
        if (!force && !Settings.AutoBoostPublicTrackers)
        {
            return 0;
        }

        if (manager.Torrent?.IsPrivate == true || manager.TrackerManager.Private)
        {
            return 0;
        }

        // Existing trackers are compared as Uri.ToString text, ignoring case, against the raw
        // catalog strings. Adding each new entry to the set also skips repeats within the catalog.
        var existing = manager.TrackerManager.Tiers.SelectMany(t => t.Trackers).Select(t => t.Uri.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0;

        foreach (string raw in PublicTrackerCatalog.DefaultTrackers)
        {
            if (!existing.Contains(raw) && Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri))
            {
                try
                {
                    await manager.TrackerManager.AddTrackerAsync(uri).ConfigureAwait(false);
                    existing.Add(raw);
                    added++;
                }
                catch { }
            }
        }

        return added;
    }

    /// <summary>
    /// Does nothing without metadata. Files are matched by relative path, and files missing from
    /// the dictionary keep their current priority.
    /// </summary>
    private static async Task ApplyFilePrioritiesAsync(TorrentManager manager, IReadOnlyDictionary<string, TorrentFilePriority> priorities)
    {
        if (!manager.HasMetadata)
        {
            return;
        }

        foreach (ITorrentManagerFile file in manager.Files)
        {
            if (priorities.TryGetValue(file.Path, out TorrentFilePriority pri))
            {
                await manager.SetFilePriorityAsync(file, ToMonoPriority(pri)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Normal and any unlisted value map to Normal.
    /// </summary>
    private static MonoTorrent.Priority ToMonoPriority(TorrentFilePriority priority) => priority switch
    {
        TorrentFilePriority.DoNotDownload => MonoTorrent.Priority.DoNotDownload,
        TorrentFilePriority.Low => MonoTorrent.Priority.Low,
        TorrentFilePriority.High => MonoTorrent.Priority.High,
        TorrentFilePriority.Highest => MonoTorrent.Priority.Highest,
        _ => MonoTorrent.Priority.Normal
    };

    /// <summary>
    /// Lowest folds into Low and Immediate into Highest, so the mapping does not round-trip
    /// exactly. A file at Immediate shows as Highest and becomes Highest if written back.
    /// </summary>
    private static TorrentFilePriority FromMonoPriority(MonoTorrent.Priority priority) => priority switch
    {
        MonoTorrent.Priority.DoNotDownload => TorrentFilePriority.DoNotDownload,
        MonoTorrent.Priority.Low or MonoTorrent.Priority.Lowest => TorrentFilePriority.Low,
        MonoTorrent.Priority.High => TorrentFilePriority.High,
        MonoTorrent.Priority.Highest or MonoTorrent.Priority.Immediate => TorrentFilePriority.Highest,
        _ => TorrentFilePriority.Normal
    };

    /// <summary>
    /// Stopped or stopping shows Completed when the data is complete, Paused when the user paused
    /// it, and Queued otherwise. A paused manager shows Completed when complete, else Paused. Any
    /// unlisted state shows Queued.
    /// </summary>
    private static TorrentItemStatus MapState(TorrentManager manager, TorrentRecord record)
    {
        return manager.State switch
        {
            TorrentState.Metadata => TorrentItemStatus.FetchingMetadata,
            TorrentState.Hashing or TorrentState.FetchingHashes => TorrentItemStatus.Hashing,
            TorrentState.Starting or TorrentState.Downloading => TorrentItemStatus.Downloading,
            TorrentState.Seeding => TorrentItemStatus.Seeding,
            TorrentState.Stopped or TorrentState.Stopping => manager.Complete ? TorrentItemStatus.Completed : (record.WasPausedByUser ? TorrentItemStatus.Paused : TorrentItemStatus.Queued),
            TorrentState.Error => TorrentItemStatus.Error,
            TorrentState.Paused => manager.Complete ? TorrentItemStatus.Completed : TorrentItemStatus.Paused,
            _ => TorrentItemStatus.Queued
        };
    }

    /// <summary>
    /// For records without a manager: status is Error when LastError is set, else Queued. Totals
    /// come from the saved bases, selected size equals the total, all live figures are zero, and no
    /// detail lists are included.
    /// </summary>
    private static TorrentLiveSnapshot CreateOfflineSnapshot(TorrentRecord record)
    {
        return new TorrentLiveSnapshot(
            record.Id,
            record.InfoHash,
            record.Name,
            string.IsNullOrWhiteSpace(record.LastError) ? TorrentItemStatus.Queued : TorrentItemStatus.Error,
            record.TotalBytes,
            record.TotalBytes,
            record.DownloadedBytesBase,
            record.UploadedBytesBase,
            0,
            0,
            0,
            null,
            0,
            0,
            0,
            0,
            0,
            0,
            record.LastError,
            Array.Empty<TorrentFileEntry>(),
            Array.Empty<TrackerEntry>(),
            Array.Empty<PeerEntry>(),
            false);
    }

    /// <summary>
    /// Runs once, guarded by the flag. It waits synchronously for all torrents to stop (3-second
    /// timeout), then disposes the engine, ignoring any exception from either step. The gate is
    /// disposed last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            if (_engine != null)
            {
                _engine.StopAllAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
                _engine.Dispose();
            }
        }
        catch { }

        _engineGate.Dispose();
    }
}
