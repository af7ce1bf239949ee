/*
 * Wraps one stored torrent record as a grid row, keeps live figures as observable properties, and
 * derives display strings and start/pause flags from them. The constructor fills the row from the
 * record alone, so before the first snapshot it shows the stored name, sizes and byte counts with
 * a Paused or Queued status. ApplySnapshot overwrites the summary fields on each update. It
 * replaces the file, peer and tracker lists only when the snapshot carries details. Last, it
 * raises change notifications for the derived properties, because they are plain getters that the
 * generated setters never announce.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.DownloadManager.Services;
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.DownloadManager.ViewModels;

/// <summary>
/// ViewModel hiển thị một torrent trên UI. Phần summary luôn có; chi tiết (file/peer/tracker) chỉ
/// được cập nhật khi snapshot có kèm detail.
/// </summary>
public partial class TorrentJobViewModel : ObservableObject
{
    /// <summary>Bản ghi DB gốc — host dùng để pause/resume/remove.</summary>
    public TorrentRecord Model { get; }

    public Guid Id => Model.Id;

    public string InfoHash => Model.InfoHash;

    public string SaveDirectory => Model.SaveDirectory;

    // ==================== Summary (luôn hiển thị trong grid) ====================

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private TorrentItemStatus _status;

    [ObservableProperty]
    private long _totalBytes;

    [ObservableProperty]
    private long _downloadedBytes;

    [ObservableProperty]
    private long _uploadedBytes;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private long _downloadSpeedBytesPerSec;

    [ObservableProperty]
    private long _uploadSpeedBytesPerSec;

    [ObservableProperty]
    private TimeSpan? _estimatedRemaining;

    [ObservableProperty]
    private int _seeders;

    [ObservableProperty]
    private int _connectedPeers;

    [ObservableProperty]
    private int _totalPeers;

    [ObservableProperty]
    private double _shareRatio;

    [ObservableProperty]
    private int _totalPieces;

    [ObservableProperty]
    private int _completedPieces;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSequential;

    /// <summary>
    /// The size texts are formatted through FormatHelper on every read and are not cached.
    /// </summary>
    public string FileSizeText => FormatHelper.FormatBytes(TotalBytes);

    public string DownloadedSizeText => FormatHelper.FormatBytes(DownloadedBytes);

    public string UploadedSizeText => FormatHelper.FormatBytes(UploadedBytes);

    /// <summary>
    /// Uses one decimal place, so 42.37 shows as "42.4%".
    /// </summary>
    public string ProgressText => $"{ProgressPercent:0.0}%";

    public string DownloadSpeedText =>
        DownloadSpeedBytesPerSec > 0 ? "↓ " + FormatHelper.FormatSpeed(DownloadSpeedBytesPerSec) : "—";

    public string UploadSpeedText =>
        UploadSpeedBytesPerSec > 0 ? "↑ " + FormatHelper.FormatSpeed(UploadSpeedBytesPerSec) : "—";

    /// <summary>
    /// Picks the text by which speeds are positive: (0, 2048) gives only the upload part, and both
    /// at zero give a dash.
    /// </summary>
    public string SpeedSummaryText =>
        (DownloadSpeedBytesPerSec, UploadSpeedBytesPerSec) switch
        {
            (> 0, > 0) =>
                "↓ " + FormatHelper.FormatSpeed(DownloadSpeedBytesPerSec) + " · ↑ "
                + FormatHelper.FormatSpeed(UploadSpeedBytesPerSec),
            (> 0, _) => "↓ " + FormatHelper.FormatSpeed(DownloadSpeedBytesPerSec),
            (_, > 0) => "↑ " + FormatHelper.FormatSpeed(UploadSpeedBytesPerSec),
            _ => "—",
        };

    /// <summary>
    /// Outside the Downloading status a dash is shown, even when an estimate is present.
    /// </summary>
    public string EtaText =>
        Status == TorrentItemStatus.Downloading
            ? FormatHelper.FormatEta(EstimatedRemaining)
            : "—";

    /// <summary>
    /// Always shows two decimals, so a ratio of 1.5 reads "1.50".
    /// </summary>
    public string RatioText => $"{ShareRatio:0.00}";

    /// <summary>
    /// For 3 seeders, 5 connected and 20 total peers this reads "3 seeds · 5/20 peers".
    /// </summary>
    public string PeersSummaryText => $"{Seeders} seeds · {ConnectedPeers}/{TotalPeers} peers";

    /// <summary>
    /// Zero pieces, as before metadata is known, shows a dash rather than "0/0".
    /// </summary>
    public string PiecesSummaryText => TotalPieces > 0 ? $"{CompletedPieces}/{TotalPieces}" : "—";

    public string SequentialLabel => IsSequential ? "Bật" : "Tắt";

    public string StatusLabel =>
        Status switch
        {
            TorrentItemStatus.Queued => "Đang chờ",
            TorrentItemStatus.FetchingMetadata => "Lấy metadata",
            TorrentItemStatus.Hashing => "Kiểm tra hash",
            TorrentItemStatus.Downloading => "Đang tải",
            TorrentItemStatus.Seeding => "Đang Seed",
            TorrentItemStatus.Paused => "Tạm dừng",
            TorrentItemStatus.Stopped => "Đã dừng",
            TorrentItemStatus.Completed => "Hoàn tất",
            TorrentItemStatus.Error => "Lỗi",
            _ => Status.ToString(),
        };

    /// <summary>
    /// CanStart and CanPause cover different statuses, so Completed and any unlisted status enable
    /// neither.
    /// </summary>
    public bool CanStart => Status is TorrentItemStatus.Paused or TorrentItemStatus.Stopped or TorrentItemStatus.Error;

    public bool CanPause =>
        Status is TorrentItemStatus.FetchingMetadata or TorrentItemStatus.Hashing
            or TorrentItemStatus.Downloading or TorrentItemStatus.Seeding or TorrentItemStatus.Queued;

    // ==================== Details (chỉ cập nhật khi snapshot có detail) ====================

    public ObservableCollection<TorrentFileEntry> Files { get; } = new();

    public ObservableCollection<PeerEntry> Peers { get; } = new();

    public ObservableCollection<TrackerEntry> Trackers { get; } = new();

    public TorrentJobViewModel(TorrentRecord model)
    {
        Model = model;
        // A record with a blank name falls back to its info hash, so the row still has a label.
        _name = string.IsNullOrWhiteSpace(model.Name) ? model.InfoHash : model.Name;
        _totalBytes = model.TotalBytes;
        _downloadedBytes = model.DownloadedBytesBase;
        _uploadedBytes = model.UploadedBytesBase;
        _isSequential = model.IsSequential;
        // Until the first snapshot arrives, the status comes only from the user-pause flag.
        _status = model.WasPausedByUser ? TorrentItemStatus.Paused : TorrentItemStatus.Queued;
    }

    /// <summary>Áp dụng snapshot từ host. Chỉ copy phần chi tiết khi payload đó có detail.</summary>
    public void ApplySnapshot(TorrentLiveSnapshot snapshot)
    {
        // A blank snapshot name keeps the current one, so the fallback or last known name survives
        // updates that lack a name.
        if (!string.IsNullOrWhiteSpace(snapshot.Name))
        {
            Name = snapshot.Name;
        }

        Status = snapshot.Status;
        TotalBytes = snapshot.TotalBytes;
        DownloadedBytes = snapshot.DownloadedBytes;
        UploadedBytes = snapshot.UploadedBytes;
        ProgressPercent = snapshot.ProgressPercent;
        DownloadSpeedBytesPerSec = snapshot.DownloadSpeedBytesPerSec;
        UploadSpeedBytesPerSec = snapshot.UploadSpeedBytesPerSec;
        EstimatedRemaining = snapshot.EstimatedRemaining;
        Seeders = snapshot.Seeders;
        ConnectedPeers = snapshot.ConnectedPeers;
        TotalPeers = snapshot.TotalPeers;
        ShareRatio = snapshot.ShareRatio;
        TotalPieces = snapshot.TotalPieces;
        CompletedPieces = snapshot.CompletedPieces;
        // Copied even when null, which clears an earlier error message.
        ErrorMessage = snapshot.ErrorMessage;
        // Read from the record, not the snapshot, so a change made on Model appears at the next
        // snapshot.
        IsSequential = Model.IsSequential;

        // Without details the existing file, peer and tracker lists are left as they are rather
        // than emptied.
        if (snapshot.HasDetails)
        {
            SyncCollection(Files, snapshot.Files);
            SyncCollection(Peers, snapshot.Peers);
            SyncCollection(Trackers, snapshot.Trackers);
        }

        // Runs after all the setters above, because the derived strings read those fields when the
        // bindings ask again.
        NotifyComputedProperties();
    }

    private void NotifyComputedProperties()
    {
        OnPropertyChanged(nameof(FileSizeText));
        OnPropertyChanged(nameof(DownloadedSizeText));
        OnPropertyChanged(nameof(UploadedSizeText));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(DownloadSpeedText));
        OnPropertyChanged(nameof(UploadSpeedText));
        OnPropertyChanged(nameof(SpeedSummaryText));
        OnPropertyChanged(nameof(EtaText));
        OnPropertyChanged(nameof(RatioText));
        OnPropertyChanged(nameof(PeersSummaryText));
        OnPropertyChanged(nameof(PiecesSummaryText));
        OnPropertyChanged(nameof(SequentialLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanPause));
    }

    /// <summary>
    /// Replaces the contents wholesale while keeping the same collection instance the view is bound
    /// to, at the cost of one reset notification plus one add notification per item.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
