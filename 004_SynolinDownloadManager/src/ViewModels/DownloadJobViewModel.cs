/*
 * Wraps one DownloadJob for WPF binding. It exposes the job's fields as bindable properties and
 * display text, turns each UI command into a call of a delegate supplied by the constructor, and
 * writes edits of the checksum, header and URL fields straight into the model. The owner pushes
 * progress through ApplySnapshot. That method copies status and byte counts onto the model,
 * appends log lines, reconciles the segment collection, then raises change notifications for the
 * derived properties, which read the model directly and cannot notify on their own. Thumbnails
 * load lazily through EnsureThumbnailLoaded, which runs at most one background load at a time and
 * sets the result on the dispatcher thread.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Core.Infrastructure.Media;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;

namespace Synolin.DownloadManager.ViewModels;

public partial class DownloadJobViewModel : ObservableObject
{
    /// <summary>
    /// Supplied by the owner; each command method only forwards this instance to the matching
    /// delegate, so the actual start, pause, open and delete work happens outside this class.
    /// </summary>
    private readonly Action<DownloadJobViewModel> _startAction;
    private readonly Action<DownloadJobViewModel> _pauseAction;
    private readonly Action<DownloadJobViewModel> _openProgressAction;
    private readonly Action<DownloadJobViewModel> _openFolderAction;
    private readonly Action<DownloadJobViewModel> _openFileAction;
    private readonly Action<DownloadJobViewModel> _deleteAction;
    /// <summary>
    /// Called by CanOpenFile and CanConvertFromTs every time they are read, so the file-on-disk
    /// check is never cached here.
    /// </summary>
    private readonly Func<DownloadJob, bool> _targetFileExists;
    /// <summary>
    /// These three delegates are optional; when one is null, its command silently does nothing.
    /// </summary>
    private readonly Action<DownloadJobViewModel, MediaContainerFormat>? _convertAction;
    private readonly Action<DownloadJobViewModel>? _refreshLinkAction;
    private readonly Action<DownloadJobViewModel>? _previewAction;

    /// <summary>
    /// Mutated in place by ApplySnapshot and by the editable property setters below, so every
    /// holder of this model sees those edits.
    /// </summary>
    public DownloadJob Model { get; }
    public ObservableCollection<SegmentViewModel> Segments { get; } = [];
    /// <summary>
    /// Capped at 200 entries by ApplySnapshot, which drops the oldest lines first.
    /// </summary>
    public ObservableCollection<string> LogLines { get; } = [];

    /// <summary>
    /// Replaced as a whole on every SyncSegments call with a new list of Clone results, so bindings
    /// see a fresh list reference each time.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<DownloadSegment> _segmentSnapshot = Array.Empty<DownloadSegment>();

    /// <summary>
    /// Speed and ETA live only on the view model and come solely from snapshots; the model has no
    /// place to store them.
    /// </summary>
    [ObservableProperty]
    private double _speedBytesPerSec;

    [ObservableProperty]
    private TimeSpan? _estimatedRemaining;

    [ObservableProperty]
    private ImageSource? _thumbnailSource;

    /// <summary>
    /// Guards against starting a second thumbnail load while one is running;
    /// LoadThumbnailInternalAsync clears it in its finally block.
    /// </summary>
    private bool _thumbnailLoadInFlight;
    /// <summary>
    /// Remembered across calls so that a later call passing null or blank still allows local frame
    /// extraction.
    /// </summary>
    private string? _ffmpegPath;

    public DownloadJobViewModel(
        DownloadJob model,
        Action<DownloadJobViewModel> startAction,
        Action<DownloadJobViewModel> pauseAction,
        Action<DownloadJobViewModel> openProgressAction,
        Action<DownloadJobViewModel> openFolderAction,
        Action<DownloadJobViewModel> openFileAction,
        Action<DownloadJobViewModel> deleteAction,
        Func<DownloadJob, bool> targetFileExists,
        Action<DownloadJobViewModel, MediaContainerFormat>? convertAction = null,
        Action<DownloadJobViewModel>? refreshLinkAction = null,
        Action<DownloadJobViewModel>? previewAction = null)
    {
        Model = model;
        _startAction = startAction;
        _pauseAction = pauseAction;
        _openProgressAction = openProgressAction;
        _openFolderAction = openFolderAction;
        _openFileAction = openFileAction;
        _deleteAction = deleteAction;
        _targetFileExists = targetFileExists;
        _convertAction = convertAction;
        _refreshLinkAction = refreshLinkAction;
        _previewAction = previewAction;
        // Builds the initial segment rows from the model's own segments, before any snapshot
        // arrives.
        SyncSegments(model.Segments);
    }

    public Guid Id => Model.Id;
    public string Url => Model.Url;
    public string FileName => Model.FileName;
    public string SaveDirectory => Model.SaveDirectory;
    public string TargetFilePath => Model.TargetFilePath;
    public DownloadCategory Category => Model.Category;
    public DownloadStatus Status => Model.Status;
    public long TotalBytes => Model.TotalBytes;
    public long DownloadedBytes => Model.DownloadedBytes;
    public double ProgressPercent => Model.ProgressPercent;
    public bool IsCompleted => Model.Status == DownloadStatus.Completed;
    public bool HasThumbnail => ThumbnailSource != null;

    /// <summary>
    /// HasThumbnail is derived from ThumbnailSource, so it has to be notified by hand whenever the
    /// source changes.
    /// </summary>
    partial void OnThumbnailSourceChanged(ImageSource? value) => OnPropertyChanged(nameof(HasThumbnail));

    /// <summary>Icon geometry shown when no thumbnail is available.</summary>
    public string CategoryIconGeometry => Model.Category switch
    {
        DownloadCategory.Video => "M17 10.5V7c0-.55-.45-1-1-1H4c-.55 0-1 .45-1 1v10c0 .55.45 1 1 1h12c.55 0 1-.45 1-1v-3.5l4 4v-11l-4 4z",
        DownloadCategory.Music => "M12 3v10.55c-.59-.34-1.27-.55-2-.55-2.21 0-4 1.79-4 4s1.79 4 4 4 4-1.79 4-4V7h4V3h-6z",
        DownloadCategory.Documents => "M20 6h-8l-2-2H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-6 10h-2v-2h2v2zm0-4h-2v-2h2v2z",
        DownloadCategory.Compressed => "M14 2H6c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z",
        _ => "M14 2H6c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V8l-6-6z"
    };

    /// <summary>Loads the file's thumbnail (or first video frame) in the background.</summary>
    public void EnsureThumbnailLoaded(string? ffmpegPath)
    {
        // A blank argument does not overwrite a path stored by an earlier call.
        if (!string.IsNullOrWhiteSpace(ffmpegPath))
            _ffmpegPath = ffmpegPath;

        // Returns if a thumbnail is already shown or a load is still running.
        if (ThumbnailSource != null || _thumbnailLoadInFlight)
            return;

        // Skip loading for records that have no thumbnail source to try.
        var hasMetadataHint = !string.IsNullOrWhiteSpace(Model.ThumbnailUrl) ||
                              YtDlpIntegrationService.NormalizeThumbnailUrl(null, Model.Url) != null ||
                              YtDlpIntegrationService.NormalizeThumbnailUrl(null, Model.PageReferer) != null;

        // Frame extraction is only attempted for completed video jobs, and only once an ffmpeg
        // path is known.
        var completedLocalVideo = Model.Status == DownloadStatus.Completed &&
                                  Model.Category == DownloadCategory.Video;
        var allowLocalFrameExtract = completedLocalVideo && !string.IsNullOrWhiteSpace(_ffmpegPath);

        // Returns without setting the in-flight flag, so a later call can try again after the
        // status changes or an ffmpeg path arrives.
        if (!hasMetadataHint && !allowLocalFrameExtract)
            return;

        // The flag is set before the fire-and-forget task starts, so a repeated call in the
        // meantime exits at the earlier guard.
        _thumbnailLoadInFlight = true;
        _ = LoadThumbnailInternalAsync(_ffmpegPath);
    }

    private async System.Threading.Tasks.Task LoadThumbnailInternalAsync(string? ffmpegPath)
    {
        try
        {
            // ConfigureAwait(false) means the code below may run off the UI thread, which is why
            // the dispatcher is checked before assigning.
            var img = await MediaThumbnailService.LoadForJobAsync(Model, ffmpegPath).ConfigureAwait(false);
            // A null result leaves ThumbnailSource empty; the finally block still clears the flag,
            // so a later EnsureThumbnailLoaded call can retry.
            if (img == null)
                return;

            // With no Application, or when already on the dispatcher thread, the value is assigned
            // directly.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                await dispatcher.InvokeAsync(() => ThumbnailSource = img);
            else
                ThumbnailSource = img;
        }
        catch
        {
            // ignored
        }
        finally
        {
            // Runs on success, on a null result and on a swallowed exception alike; after a
            // successful load, the ThumbnailSource check in EnsureThumbnailLoaded stops further
            // loads instead.
            _thumbnailLoadInFlight = false;
        }
    }
    public bool SupportsRange => Model.SupportsRange;
    public string? ErrorMessage => Model.ErrorMessage;
    public string? QueueId => Model.QueueId;
    public int MaxConnections => Model.MaxConnections;
    public string DomainHost
    {
        get
        {
            // A URL that does not parse as absolute is shown whole instead of a host.
            if (!Uri.TryCreate(Model.Url, UriKind.Absolute, out var u))
                return Model.Url;
            return u.Host;
        }
    }
    public string CategoryLabel => FormatHelper.FormatCategory(Model.Category);
    public string FileSizeText => FormatHelper.FormatBytes(Model.TotalBytes);
    public string DownloadedSizeText => FormatHelper.FormatBytes(Model.DownloadedBytes);
    /// <summary>
    /// Formats to one decimal place, e.g. 42.37 becomes "42.4%".
    /// </summary>
    public string ProgressText => $"{Model.ProgressPercent:0.0}%";
    /// <summary>
    /// Speed and ETA show a dash whenever the job is not downloading, even if the last snapshot
    /// still carries values.
    /// </summary>
    public string SpeedText => Model.Status == DownloadStatus.Downloading ? FormatHelper.FormatSpeed(SpeedBytesPerSec) : "—";
    public string EtaText => Model.Status == DownloadStatus.Downloading ? FormatHelper.FormatEta(EstimatedRemaining) : "—";
    /// <summary>
    /// Converts the stored UTC time to local time, formatted as day/month/year with a 24-hour
    /// clock.
    /// </summary>
    public string CreatedAtText => Model.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Receiving (HLS) segments count as active connections along with downloading ones.
    /// </summary>
    public int ActiveConnectionsCount => Segments.Count(s => s.Status is SegmentStatus.Downloading or SegmentStatus.Receiving);
    /// <summary>
    /// While downloading, shows active over maximum connections, e.g. 3 active of 8 gives "3/8";
    /// otherwise it shows just the total segment count.
    /// </summary>
    public string ActiveConnectionsText => Model.Status == DownloadStatus.Downloading
        ? $"{ActiveConnectionsCount}/{Model.MaxConnections}"
        : $"{Segments.Count}";
    public string ResumeSupportLabel => Model.SupportsRange ? "Có" : "Không";

    /// <summary>
    /// A failed job with a non-blank message shows that message behind a prefix; any other case
    /// uses the formatted status.
    /// </summary>
    public string StatusLabel => Model.Status == DownloadStatus.Failed && !string.IsNullOrWhiteSpace(Model.ErrorMessage)
        ? $"Lỗi: {Model.ErrorMessage}"
        : FormatHelper.FormatStatus(Model.Status);

    public string ChecksumSummary
    {
        get
        {
            // With no expected checksum, the summary only reports whether a hash has been computed
            // yet.
            if (string.IsNullOrWhiteSpace(Model.ExpectedChecksum))
            {
                return string.IsNullOrWhiteSpace(Model.ComputedChecksum)
                    ? "Chưa kiểm tra"
                    : $"Đã tính {Model.ChecksumAlgorithm}";
            }

            // An expected checksum exists but no comparison result is stored.
            if (!Model.ChecksumMatched.HasValue)
                return $"Chờ kiểm tra ({Model.ChecksumAlgorithm})";

            return Model.ChecksumMatched.Value
                ? $"Khớp {Model.ChecksumAlgorithm}"
                : $"Sai lệch {Model.ChecksumAlgorithm}";
        }
    }

    public string ComputedChecksumText => Model.ComputedChecksum ?? string.Empty;

    public string SelectedChecksumAlgorithm
    {
        // Shows SHA-256 when the model has no algorithm set; the model itself is not changed by
        // this getter.
        get => string.IsNullOrWhiteSpace(Model.ChecksumAlgorithm) ? "SHA-256" : Model.ChecksumAlgorithm;
        set
        {
            // Ordinal comparison means a change of letter case alone counts as a new algorithm.
            // Any change clears the computed hash and the match result, because both belonged to
            // the old algorithm.
            var normalized = string.IsNullOrWhiteSpace(value) ? "SHA-256" : value.Trim();
            if (string.Equals(Model.ChecksumAlgorithm, normalized, StringComparison.Ordinal))
                return;
            Model.ChecksumAlgorithm = normalized;
            Model.ComputedChecksum = null;
            Model.ChecksumMatched = null;
            OnPropertyChanged(nameof(SelectedChecksumAlgorithm));
            OnPropertyChanged(nameof(ComputedChecksumText));
            OnPropertyChanged(nameof(ChecksumSummary));
        }
    }

    public string ExpectedChecksumInput
    {
        get => Model.ExpectedChecksum ?? string.Empty;
        set
        {
            // Whitespace-only input is stored as null, which the checksum summary treats as having
            // no expected value.
            var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (string.Equals(Model.ExpectedChecksum, trimmed, StringComparison.Ordinal))
                return;

            Model.ExpectedChecksum = trimmed;
            // Compares immediately when a computed hash exists; otherwise the match is reset to
            // null, which the summary shows as pending.
            Model.ChecksumMatched = !string.IsNullOrWhiteSpace(Model.ComputedChecksum) && !string.IsNullOrWhiteSpace(trimmed)
                ? ChecksumVerifier.Verify(Model.ComputedChecksum!, trimmed!)
                : null;

            OnPropertyChanged(nameof(ExpectedChecksumInput));
            OnPropertyChanged(nameof(ChecksumSummary));
        }
    }

    public string RefererHeaderText
    {
        // Prefers PageReferer and falls back to the Referer entry in the custom headers.
        get => string.IsNullOrWhiteSpace(Model.PageReferer) ? Model.CustomHeaders.GetValueOrDefault("Referer") ?? string.Empty : Model.PageReferer;
        set
        {
            var trimmed = value?.Trim() ?? string.Empty;
            // Keeps PageReferer and the Referer header in step; a blank value clears both. There
            // is no equality check, so every set raises a notification.
            Model.PageReferer = string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
            if (string.IsNullOrWhiteSpace(trimmed))
                Model.CustomHeaders.Remove("Referer");
            else
                Model.CustomHeaders["Referer"] = trimmed;

            OnPropertyChanged(nameof(RefererHeaderText));
        }
    }

    public string CookieHeaderText
    {
        get => Model.CustomHeaders.GetValueOrDefault("Cookie") ?? string.Empty;
        set
        {
            var trimmed = value?.Trim() ?? string.Empty;
            // A blank value removes the header instead of storing an empty one.
            if (string.IsNullOrWhiteSpace(trimmed))
                Model.CustomHeaders.Remove("Cookie");
            else
                Model.CustomHeaders["Cookie"] = trimmed;

            OnPropertyChanged(nameof(CookieHeaderText));
        }
    }

    public string SourceUrlText
    {
        get => Model.Url;
        set
        {
            var trimmed = value?.Trim() ?? string.Empty;
            // Skips the update when the trimmed value equals the current URL; otherwise Url and
            // DomainHost are notified too, since both read Model.Url.
            if (string.Equals(Model.Url, trimmed, StringComparison.Ordinal))
                return;

            Model.Url = trimmed;
            OnPropertyChanged(nameof(SourceUrlText));
            OnPropertyChanged(nameof(Url));
            OnPropertyChanged(nameof(DomainHost));
        }
    }

    public string UserAgentHeaderText
    {
        get => Model.CustomHeaders.GetValueOrDefault("User-Agent") ?? string.Empty;
        set
        {
            var trimmed = value?.Trim() ?? string.Empty;
            // Same rule as the cookie setter: a blank value removes the header entry.
            if (string.IsNullOrWhiteSpace(trimmed))
                Model.CustomHeaders.Remove("User-Agent");
            else
                Model.CustomHeaders["User-Agent"] = trimmed;

            OnPropertyChanged(nameof(UserAgentHeaderText));
        }
    }

    public bool CanStartOrResume
        => Model.Status is DownloadStatus.Queued or DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Canceled;

    /// <summary>
    /// Pausing is also offered while the checksum is being verified, not only while bytes are
    /// transferring.
    /// </summary>
    public bool CanPause
        => Model.Status is DownloadStatus.Downloading or DownloadStatus.VerifyingChecksum;

    public bool CanOpenFile
        => Model.Status == DownloadStatus.Completed && _targetFileExists(Model);

    /// <summary>
    /// Needs a resumable-type status plus a non-blank PageReferer, or the URL when PageReferer is
    /// null.
    /// </summary>
    public bool CanRefreshLink
        => Model.Status is DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Canceled
           && !string.IsNullOrWhiteSpace(Model.PageReferer ?? Model.Url);

    public bool CanPreview
        => DownloadCoordinatorService.CanPreviewMediaJob(Model);

    /// <summary>
    /// Requires a completed job, the remux planner's approval for this path and stream type, and
    /// the file still present on disk.
    /// </summary>
    public bool CanConvertFromTs
        => Model.Status == DownloadStatus.Completed
           && MediaRemuxPlanner.CanConvertToContainer(Model.TargetFilePath, Model.IsHlsStream)
           && _targetFileExists(Model);

    [RelayCommand]
    private void StartOrResume() => _startAction(this);

    [RelayCommand]
    private void Pause() => _pauseAction(this);

    [RelayCommand]
    private void OpenProgress() => _openProgressAction(this);

    [RelayCommand]
    private void OpenFolder() => _openFolderAction(this);

    [RelayCommand]
    private void OpenFile() => _openFileAction(this);

    [RelayCommand]
    private void CopyUrl()
    {
        // Nothing is copied for a blank URL, and clipboard exceptions are swallowed so a busy
        // clipboard cannot crash the UI.
        if (string.IsNullOrWhiteSpace(Model.Url))
            return;

        try
        {
            Clipboard.SetText(Model.Url);
        }
        catch
        {
            // Clipboard may be busy.
        }
    }

    [RelayCommand]
    private void Delete() => _deleteAction(this);

    /// <summary>
    /// Both convert commands share one delegate and differ only in the target container passed.
    /// </summary>
    [RelayCommand]
    private void ConvertToMp4() => _convertAction?.Invoke(this, MediaContainerFormat.Mp4);

    [RelayCommand]
    private void ConvertToMkv() => _convertAction?.Invoke(this, MediaContainerFormat.Mkv);

    [RelayCommand]
    private void RefreshLink() => _refreshLinkAction?.Invoke(this);

    [RelayCommand]
    private void PreviewMedia() => _previewAction?.Invoke(this);

    public void ApplySnapshot(DownloadJobSnapshot snapshot)
    {
        // The model fields are written before the segments are synced and before any notification,
        // so derived properties read the new values.
        Model.Status = snapshot.Status;
        Model.TotalBytes = snapshot.TotalBytes;
        Model.DownloadedBytes = snapshot.DownloadedBytes;
        Model.SupportsRange = snapshot.SupportsRange;
        Model.ErrorMessage = snapshot.ErrorMessage;
        SpeedBytesPerSec = snapshot.SpeedBytesPerSec;
        EstimatedRemaining = snapshot.EstimatedRemaining;

        if (!string.IsNullOrWhiteSpace(snapshot.LogMessage))
        {
            // Splits on Environment.NewLine and drops empty pieces. After each line is added, the
            // oldest lines are trimmed, e.g. adding to 200 lines gives 201 and then removes index
            // 0.
            foreach (var line in snapshot.LogMessage.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
            {
                LogLines.Add(line);
                while (LogLines.Count > 200)
                    LogLines.RemoveAt(0);
            }
        }

        SyncSegments(snapshot.Segments);
        NotifyAllDisplayProperties();
    }

    /// <summary>
    /// Raises change notifications for the derived and model-backed properties, because none of
    /// them notify on their own. A new property computed from Model needs to be added here, or it
    /// will go stale after snapshots.
    /// </summary>
    public void NotifyAllDisplayProperties()
    {
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(DownloadedBytes));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(SupportsRange));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(FileSizeText));
        OnPropertyChanged(nameof(DownloadedSizeText));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(EtaText));
        OnPropertyChanged(nameof(ActiveConnectionsCount));
        OnPropertyChanged(nameof(ActiveConnectionsText));
        OnPropertyChanged(nameof(ResumeSupportLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(ChecksumSummary));
        OnPropertyChanged(nameof(ComputedChecksumText));
        OnPropertyChanged(nameof(SelectedChecksumAlgorithm));
        OnPropertyChanged(nameof(ExpectedChecksumInput));
        OnPropertyChanged(nameof(RefererHeaderText));
        OnPropertyChanged(nameof(CookieHeaderText));
        OnPropertyChanged(nameof(UserAgentHeaderText));
        OnPropertyChanged(nameof(SourceUrlText));
        OnPropertyChanged(nameof(Url));
        OnPropertyChanged(nameof(DomainHost));
        OnPropertyChanged(nameof(CanStartOrResume));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanOpenFile));
        OnPropertyChanged(nameof(CanRefreshLink));
        OnPropertyChanged(nameof(CanPreview));
        OnPropertyChanged(nameof(CanConvertFromTs));
        OnPropertyChanged(nameof(SegmentSnapshot));
    }

    private void SyncSegments(IReadOnlyList<DownloadSegment> source)
    {
        // The snapshot list is rebuilt on every call, even when the segment rows below are only
        // updated in place.
        SegmentSnapshot = source.Select(s => s.Clone()).ToList();

        // A change in segment count rebuilds every row from the source list.
        if (Segments.Count != source.Count)
        {
            Segments.Clear();
            foreach (var segment in source)
                Segments.Add(new SegmentViewModel(segment, Model.IsHlsStream));
            return;
        }

        for (var i = 0; i < source.Count; i++)
        {
            // If any position holds a different segment index, the whole collection is rebuilt,
            // even though earlier rows in this pass were already updated.
            if (Segments[i].Index != source[i].Index)
            {
                Segments.Clear();
                foreach (var segment in source)
                    Segments.Add(new SegmentViewModel(segment, Model.IsHlsStream));
                return;
            }

            // When counts and indexes match, the existing row objects are updated in place, so
            // bound list items keep their identity.
            Segments[i].UpdateFrom(source[i], Model.IsHlsStream);
        }
    }
}
