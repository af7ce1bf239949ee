/*
 * Backs one torrent row in the UI: it starts from a stored record, and each live snapshot passed
 * to ApplySnapshot then overwrites its observable fields and raises change notifications for the
 * computed text and flags. When a snapshot carries details, the file, tracker and peer collections
 * are synchronized too. A priority change from the file tree or the flat file list first rewrites
 * a cached copy of the last file entries, so the download-progress tree updates at once. The
 * change is then sent through the batch callback with this torrent's Id. The progress tree is
 * rebuilt from that cache when files arrive, when priorities change, or when the skipped-files
 * toggle flips.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Services;

namespace Synolin.Torrent.ViewModels;

public partial class TorrentItemViewModel : ObservableObject
{
    /// <summary>
    /// Receives the torrent Id and a map from relative file path to new priority; both file views
    /// send their priority edits through it.
    /// </summary>
    private readonly Action<Guid, IReadOnlyDictionary<string, TorrentFilePriority>> _setFilePrioritiesBatch;

    public TorrentItemViewModel(
        TorrentRecord record,
        Action<Guid, IReadOnlyDictionary<string, TorrentFilePriority>> setFilePrioritiesBatch)
    {
        Record = record;
        _setFilePrioritiesBatch = setFilePrioritiesBatch;
        // Positional arguments match the named ones below: a priority callback, no
        // selection-summary callback, auto-expand up to 10 leaves, and root folders left
        // collapsed.
        FileTree = new TorrentFileTreeViewModel((updates) =>
        {
            // Updating the local cache before the remote call lets the progress tree reflect the
            // new priorities without waiting for the next snapshot.
            ApplyPriorityUpdatesLocally(updates);
            _setFilePrioritiesBatch(Id, updates);
        }, null, 10, false);
        // Read-only view with no priority callback; it auto-expands up to 60 leaves and opens root
        // folders.
        DownloadProgressTree = new TorrentFileTreeViewModel(
            onBatchPriorityChanged: null,
            onSelectionSummaryChanged: null,
            autoExpandMaxLeaves: 60,
            expandRootFolders: true);
        _name = record.Name;
        _infoHash = record.InfoHash;
        _totalBytes = record.TotalBytes;
        // Selected size starts equal to the total, so SizeText shows the full size until the first
        // snapshot reports a selection.
        _selectedBytes = record.TotalBytes;
        _isSequential = record.IsSequential;
        // Until a snapshot arrives, the status is Paused if the user paused the torrent and Queued
        // otherwise.
        _status = record.WasPausedByUser ? TorrentItemStatus.Paused : TorrentItemStatus.Queued;
    }

    public Guid Id => Record.Id;

    public TorrentRecord Record { get; }

    public TorrentCategory Category => Record.Category;

    public DateTime AddedAtUtc => Record.AddedAtUtc;

    public string SaveDirectory => Record.SaveDirectory;

    public ObservableCollection<TorrentFileItemViewModel> Files { get; } = [];

    public TorrentFileTreeViewModel FileTree { get; }

    public TorrentFileTreeViewModel DownloadProgressTree { get; }

    /// <summary>
    /// Last file list seen, with local priority edits applied; the progress tree is always built
    /// from this copy.
    /// </summary>
    private IReadOnlyList<TorrentFileEntry> _lastFileEntries = [];

    public ObservableCollection<TorrentTrackerItemViewModel> Trackers { get; } = [];

    public ObservableCollection<TorrentPeerItemViewModel> Peers { get; } = [];

    /// <summary>
    /// Falls back to the total when nothing is selected, e.g. SelectedBytes 0 with TotalBytes 700
    /// MB shows 700 MB.
    /// </summary>
    public string SizeText => TorrentFormatHelper.FormatBytes(SelectedBytes > 0 ? SelectedBytes : TotalBytes);

    public string DownloadedText => TorrentFormatHelper.FormatBytes(DownloadedBytes);

    public string UploadedText => TorrentFormatHelper.FormatBytes(UploadedBytes);

    public string ProgressText => $"{ProgressPercent:0.0}%";

    public string DownloadSpeedText => TorrentFormatHelper.FormatSpeed(DownloadSpeed);

    public string UploadSpeedText => TorrentFormatHelper.FormatSpeed(UploadSpeed);

    public string EtaText => TorrentFormatHelper.FormatEta(EstimatedRemaining);

    public string StatusText => TorrentFormatHelper.FormatStatus(Status);

    public string PeersSummaryText => $"{ConnectedPeers} ({Seeders} nguồn)";

    public string RatioText => $"{ShareRatio:0.00}";

    public string PiecesSummaryText => TotalPieces <= 0
        ? "--"
        : $"{CompletedPieces}/{TotalPieces}";

    public string CategoryText => TorrentFormatHelper.FormatCategory(Category);

    public string SequentialText => IsSequential ? "Tuần tự: Bật" : "Tuần tự: Tắt";

    /// <summary>
    /// Depends on the enum's declared order: Queued, or any status at or after Paused, can be
    /// started.
    /// </summary>
    public bool CanStart => Status is TorrentItemStatus.Queued or >= TorrentItemStatus.Paused;

    /// <summary>
    /// Only statuses strictly between Queued and Paused can be paused, so no status is both
    /// startable and pausable.
    /// </summary>
    public bool CanPause => Status is > TorrentItemStatus.Queued and < TorrentItemStatus.Paused;

    public bool HasAnyFiles => FileTree.HasItems;

    public bool HasDownloadProgressItems => DownloadProgressTree.HasItems;

    /// <summary>
    /// Files exist but none pass the progress filter, such as when every file is skipped and
    /// skipped files are hidden.
    /// </summary>
    public bool ShowNoSelectedFilesHint =>
        HasAnyFiles
        && !HasDownloadProgressItems
        && string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// No file tree yet, which is taken to mean metadata has not arrived.
    /// </summary>
    public bool ShowMetadataPendingHint =>
        !HasAnyFiles
        && string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Copies every scalar from the snapshot; the generated setters raise notifications only for
    /// raw properties, not for the computed text below.
    /// </summary>
    public void ApplySnapshot(TorrentLiveSnapshot snapshot)
    {
        Name = snapshot.Name;
        InfoHash = snapshot.InfoHash;
        Status = snapshot.Status;
        TotalBytes = snapshot.TotalBytes;
        SelectedBytes = snapshot.SelectedBytes;
        DownloadedBytes = snapshot.DownloadedBytes;
        UploadedBytes = snapshot.UploadedBytes;
        ProgressPercent = snapshot.ProgressPercent;
        DownloadSpeed = snapshot.DownloadSpeedBytesPerSec;
        UploadSpeed = snapshot.UploadSpeedBytesPerSec;
        EstimatedRemaining = snapshot.EstimatedRemaining;
        ConnectedPeers = snapshot.ConnectedPeers;
        Seeders = snapshot.Seeders;
        TotalPeers = snapshot.TotalPeers;
        ShareRatio = snapshot.ShareRatio;
        TotalPieces = snapshot.TotalPieces;
        CompletedPieces = snapshot.CompletedPieces;
        ErrorMessage = snapshot.ErrorMessage;
        // Sequential mode is read from the record, not from the snapshot.
        IsSequential = Record.IsSequential;

        // Without details, the file, tracker and peer lists keep their previous contents.
        if (snapshot.HasDetails)
        {
            SyncFiles(snapshot.Files);
            SyncTrackers(snapshot.Trackers);
            SyncPeers(snapshot.Peers);
        }

        // These properties are computed getters with no backing field, so the UI learns of their
        // change only through these explicit calls.
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(DownloadedText));
        OnPropertyChanged(nameof(UploadedText));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(DownloadSpeedText));
        OnPropertyChanged(nameof(UploadSpeedText));
        OnPropertyChanged(nameof(EtaText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PeersSummaryText));
        OnPropertyChanged(nameof(RatioText));
        OnPropertyChanged(nameof(PiecesSummaryText));
        OnPropertyChanged(nameof(SequentialText));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanPause));
    }

    /// <summary>
    /// Re-raising Status makes bindings that derive colors or icons from it evaluate again.
    /// </summary>
    public void RefreshThemeBindings()
    {
        OnPropertyChanged(nameof(Status));
    }

    private void SyncFiles(IReadOnlyList<TorrentFileEntry> incoming)
    {
        // Must be stored before RefreshDownloadProgressTree, which reads this cache.
        _lastFileEntries = incoming;
        FileTree.UpdateLiveEntries(incoming);
        RefreshDownloadProgressTree();

        // The list is rebuilt only when the count differs, e.g. from 0 to 5 after metadata
        // arrives; with equal counts, items are updated in place by index, which assumes the same
        // file order.
        if (Files.Count != incoming.Count)
        {
            Files.Clear();
            foreach (var entry in incoming)
            {
                Files.Add(new TorrentFileItemViewModel(
                    entry,
                    (item, priority) =>
                    {
                        // A single-file edit is wrapped as a one-entry batch so it shares the
                        // batch path, using ordinal path matching.
                        var updates = new Dictionary<string, TorrentFilePriority>(StringComparer.Ordinal)
                        {
                            [item.RelativePath] = priority,
                        };
                        ApplyPriorityUpdatesLocally(updates);
                        _setFilePrioritiesBatch(Id, updates);
                    }));
            }
        }
        else
        {
            for (var index = 0; index < incoming.Count; index++)
            {
                Files[index].UpdateFrom(incoming[index]);
            }
        }
    }

    private void ApplyPriorityUpdatesLocally(IReadOnlyDictionary<string, TorrentFilePriority> updates)
    {
        // Nothing to do for an empty batch or before any files are known.
        if (updates.Count == 0 || _lastFileEntries.Count == 0)
        {
            return;
        }

        // Builds a new list in which matched entries become record copies with the new priority
        // and unmatched entries are kept as they are.
        _lastFileEntries = _lastFileEntries
            .Select(entry => updates.TryGetValue(entry.RelativePath, out var priority)
                ? entry with { Priority = priority }
                : entry)
            .ToList();
        RefreshDownloadProgressTree();
    }

    private void RefreshDownloadProgressTree()
    {
        // Whether skipped files appear in the progress tree depends on ShowSkippedInProgressTab.
        var progressEntries = TorrentFileTreeBuilder.FilterEntriesForProgress(
            _lastFileEntries,
            ShowSkippedInProgressTab);
        DownloadProgressTree.UpdateLiveEntries(progressEntries);
        // The hint and visibility flags read the trees' HasItems, so they must be re-announced
        // after each tree update.
        NotifyProgressVisibilityState();
    }

    private void NotifyProgressVisibilityState()
    {
        OnPropertyChanged(nameof(HasAnyFiles));
        OnPropertyChanged(nameof(HasDownloadProgressItems));
        OnPropertyChanged(nameof(ShowNoSelectedFilesHint));
        OnPropertyChanged(nameof(ShowMetadataPendingHint));
    }

    private void SyncTrackers(IReadOnlyList<TrackerEntry> incoming)
    {
        // Trackers are fully replaced on every detailed snapshot rather than diffed.
        Trackers.Clear();
        foreach (var entry in incoming)
        {
            Trackers.Add(new TorrentTrackerItemViewModel(
                entry.Url,
                entry.Tier,
                entry.Status,
                entry.Message,
                entry.MinUpdateSeconds));
        }
    }

    private void SyncPeers(IReadOnlyList<PeerEntry> incoming)
    {
        // Peers are likewise cleared and rebuilt each time.
        Peers.Clear();
        foreach (var entry in incoming)
        {
            Peers.Add(new TorrentPeerItemViewModel(
                entry.Endpoint,
                entry.IpAddress,
                entry.ClientName,
                entry.Flags,
                entry.ProgressPercent,
                entry.DownloadSpeedBytesPerSec,
                entry.UploadSpeedBytesPerSec,
                entry.IsSeeder));
        }
    }

    /// <summary>
    /// Each field below becomes a public property generated by the toolkit, with change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _infoHash;

    [ObservableProperty]
    private TorrentItemStatus _status;

    [ObservableProperty]
    private long _totalBytes;

    [ObservableProperty]
    private long _selectedBytes;

    [ObservableProperty]
    private long _downloadedBytes;

    [ObservableProperty]
    private long _uploadedBytes;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private long _downloadSpeed;

    [ObservableProperty]
    private long _uploadSpeed;

    [ObservableProperty]
    private TimeSpan? _estimatedRemaining;

    [ObservableProperty]
    private int _connectedPeers;

    [ObservableProperty]
    private int _seeders;

    [ObservableProperty]
    private int _totalPeers;

    [ObservableProperty]
    private double _shareRatio;

    [ObservableProperty]
    private int _totalPieces;

    [ObservableProperty]
    private int _completedPieces;

    /// <summary>
    /// Null or whitespace counts as no error and allows the empty-state hints.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSequential;

    [ObservableProperty]
    private bool _showSkippedInProgressTab;

    /// <summary>
    /// Both hints test ErrorMessage, so they must be re-evaluated when it changes.
    /// </summary>
    partial void OnErrorMessageChanged(string? value)
    {
        NotifyProgressVisibilityState();
    }

    /// <summary>
    /// Toggling re-filters the cached entries, so skipped files appear or disappear without waiting
    /// for a snapshot.
    /// </summary>
    partial void OnShowSkippedInProgressTabChanged(bool value)
    {
        RefreshDownloadProgressTree();
    }
}
