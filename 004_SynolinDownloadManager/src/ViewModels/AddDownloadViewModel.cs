/*
 * Backs the dialog that adds downloads. It turns the URL text into one or more addresses, probes a
 * single address through the coordinator, and keeps file name, category and save folder in step
 * with what it learns. A single URL is probed and its results are stored. A change to the URL
 * input cancels any running probe and clears those results. Flags record when the user set the
 * file name or the folder, so automatic updates leave those values alone. BuildJobs is called last
 * and turns the current state into DownloadJob objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Domain.Services;
using Synolin.DownloadManager.Core.Infrastructure.Persistence;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

public partial class AddDownloadViewModel : ObservableObject
{
    /// <summary>
    /// Header keys ignore case, so a later "referer" replaces an earlier "Referer". The probe adds
    /// Referer and Cookie values here, and BuildCustomHeaders copies the map for each use.
    /// </summary>
    private readonly Dictionary<string, string> _initialHeaders = new(StringComparer.OrdinalIgnoreCase);
    private readonly DownloadCoordinatorService _coordinator;
    private readonly IDesktopDialogService _dialogService;
    /// <summary>
    /// A new source is created for each single-URL probe and is cancelled when the input changes or
    /// a newer probe starts, so a stale probe cannot write results.
    /// </summary>
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// Set only by BrowseFolder. Once true, category changes no longer rewrite SaveDirectory, and
    /// batch jobs keep the folder the user chose.
    /// </summary>
    private bool _directoryManuallyEdited;
    /// <summary>
    /// Set by a suggested name or MarkFileNameEdited. While true, neither the URL preview nor a
    /// probe replaces FileName.
    /// </summary>
    private bool _fileNameManuallyEdited;

    [ObservableProperty]
    private string _urlInput = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _saveDirectory = string.Empty;

    [ObservableProperty]
    private CategoryOption _selectedCategory;

    [ObservableProperty]
    private QueueOption _selectedQueue;

    [ObservableProperty]
    private bool _isProbing;

    [ObservableProperty]
    private string _probeStatusText = "Chưa rõ dung lượng";

    [ObservableProperty]
    private bool _hasProbeError;

    /// <summary>
    /// -1 means the size is unknown, and a new single URL resets it to -1.
    /// </summary>
    [ObservableProperty]
    private long _probedSizeBytes = -1;

    [ObservableProperty]
    private bool _probedSupportsRange;

    [ObservableProperty]
    private bool _probedIsHls;

    [ObservableProperty]
    private string? _probedETag;

    [ObservableProperty]
    private string? _probedLastModified;

    [ObservableProperty]
    private string? _probedMimeType;

    [ObservableProperty]
    private int _selectedTsOutputFormatIndex;

    [ObservableProperty]
    private bool _autoExtractAfterDownload;

    private string? _referer;
    private readonly int _connectionsCount;
    /// <summary>
    /// The URL that was probed, and the final URL the probe reported. BuildJobs uses the final URL
    /// only when the single entry still equals the probed source exactly.
    /// </summary>
    private string? _resolvedProbeSourceUrl;
    private string? _resolvedDownloadUrl;

    public ObservableCollection<CategoryOption> Categories { get; } = new();

    public ObservableCollection<QueueOption> Queues { get; } = new();

    public IReadOnlyList<string> TsOutputFormatOptions { get; } = new List<string>
    {
        "Giữ nguyên TS (.ts)",
        "Chuyển sang MP4 (.mp4)",
        "Chuyển sang MKV (.mkv)"
    };

    public AddDownloadViewModel(
        DownloadCoordinatorService coordinator,
        IDesktopDialogService dialogService,
        string? initialUrl = null,
        string? suggestedFileName = null,
        IDictionary<string, string>? initialHeaders = null,
        long initialFileSizeBytes = -1)
    {
        _coordinator = coordinator;
        _dialogService = dialogService;
        // A setting of 0 becomes 1 connection, and a setting of 64 becomes 32.
        _connectionsCount = Math.Clamp(coordinator.Settings.DefaultConnectionsPerFile, 1, 32);

        // All is left out of the list, so it can never be selected for a job.
        foreach (var c in Enum.GetValues<DownloadCategory>().Where(c => c != DownloadCategory.All))
        {
            Categories.Add(new CategoryOption(c, FormatHelper.FormatCategory(c)));
        }

        foreach (var q in coordinator.Queues)
        {
            Queues.Add(new QueueOption(q.Id, q.Name));
        }

        // First never fails here, because the loop above adds every category except All, and
        // General is among them.
        _selectedCategory = Categories.First(c => c.Value == DownloadCategory.General);
        // The constructor assigns backing fields directly, so the generated change handlers do not
        // run during construction. The folder is therefore set explicitly for the General
        // category.
        _selectedQueue = Queues.FirstOrDefault() ?? new QueueOption("main", "Hàng đợi chính");
        _saveDirectory = coordinator.Settings.ResolveSaveDirectory(_selectedCategory.Value);
        // The stored output format, counted from Ts, is clamped to the three entries of
        // TsOutputFormatOptions, so an out-of-range setting still selects an existing item.
        _selectedTsOutputFormatIndex = Math.Clamp(coordinator.Settings.HlsOutputFormat - HlsOutputFormat.Ts, 0, TsOutputFormatOptions.Count - 1);
        _autoExtractAfterDownload = coordinator.Settings.AutoExtractArchives;

        // Referer is also kept in its own field, because it is passed separately to the probe and
        // to every job.
        if (initialHeaders is not null)
        {
            foreach (var h in initialHeaders)
            {
                _initialHeaders[h.Key] = h.Value;
                if (h.Key.Equals("Referer", StringComparison.OrdinalIgnoreCase))
                {
                    _referer = h.Value;
                }
            }
        }

        // Only a positive size is shown. Zero or a negative value leaves the size unknown.
        if (initialFileSizeBytes > 0)
        {
            _probedSizeBytes = initialFileSizeBytes;
            _probeStatusText = "Dung lượng: " + FormatHelper.FormatBytes(initialFileSizeBytes);
        }

        // A suggested name counts as a user edit, so the URL preview below and any later probe
        // keep it.
        if (!string.IsNullOrWhiteSpace(suggestedFileName))
        {
            _fileName = FileCategoryResolver.SanitizeFileName(suggestedFileName);
            _fileNameManuallyEdited = true;
            UpdateCategoryFromName(_fileName, null);
        }

        // The URL is handled last so that the preview sees the edited-name flag. OnUrlInputChanged
        // does not fire for a field assignment, so the preview is called directly.
        if (!string.IsNullOrWhiteSpace(initialUrl))
        {
            _urlInput = initialUrl;
            UpdatePreviewFromUrl(initialUrl);
        }
    }

    /// <summary>
    /// Each of these properties expands UrlInput again on every read. No cached list is kept.
    /// </summary>
    public bool IsBatchMode => BatchUrlExpander.Expand(UrlInput).Count > 1;

    public int ExpandedUrlCount => BatchUrlExpander.Expand(UrlInput).Count;

    /// <summary>
    /// The change notice for this property comes from OnUrlInputChanged and OnSaveDirectoryChanged.
    /// </summary>
    public bool CanConfirm => ExpandedUrlCount > 0 && !string.IsNullOrWhiteSpace(SaveDirectory);

    public bool ShowTsConversionOption =>
        ProbedIsHls || MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(UrlInput, ProbedIsHls) || MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(FileName, ProbedIsHls) || (IsBatchMode && BatchUrlExpander.Expand(UrlInput).Any(u => MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(u, false)));

    public bool ShowAutoExtractOption => SelectedCategory?.Value == DownloadCategory.Compressed || ArchiveExtractionService.IsSupportedArchive(FileName) || ArchiveExtractionService.IsSupportedArchive(UrlInput) || (IsBatchMode && BatchUrlExpander.Expand(UrlInput).Any(ArchiveExtractionService.IsSupportedArchive));

    [RelayCommand]
    private async Task ProbeUrlAsync()
    {
        // An empty expansion is reported as an error. Two or more URLs are not probed at all, and
        // only the count is shown.
        var expanded = BatchUrlExpander.Expand(UrlInput);
        if (expanded.Count == 0)
        {
            HasProbeError = true;
            ProbeStatusText = "URL không hợp lệ.";
            return;
        }

        if (expanded.Count > 1)
        {
            HasProbeError = false;
            ProbeStatusText = $"Sẵn sàng tải {expanded.Count} tệp theo danh sách.";
            return;
        }

        // Any earlier probe is cancelled before its source is disposed and replaced.
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        _probeCts = new CancellationTokenSource();
        var ct = _probeCts.Token;

        IsProbing = true;
        HasProbeError = false;
        ProbeStatusText = "Đang kiểm tra tệp từ máy chủ...";

        try
        {
            // The probe receives a copy of the headers, so it cannot alter _initialHeaders.
            var result = await _coordinator.ProbeUrlAsync(expanded[0], BuildCustomHeaders(), _referer, ct);
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                HasProbeError = true;
                ProbeStatusText = result.ErrorMessage;
                return;
            }

            ProbedSizeBytes = result.ContentLength;
            ProbedSupportsRange = result.SupportsRange;
            ProbedIsHls = result.IsHlsPlaylist;
            ProbedETag = result.ETag;
            ProbedLastModified = result.LastModified;
            ProbedMimeType = result.ContentType;
            _resolvedProbeSourceUrl = expanded[0];
            _resolvedDownloadUrl = result.FinalUrl;

            // Referer and Cookie found by the probe are stored in the header map, so jobs built
            // later send them too.
            if (!string.IsNullOrWhiteSpace(result.ResolvedReferer))
            {
                _referer = result.ResolvedReferer;
                _initialHeaders["Referer"] = result.ResolvedReferer;
            }

            if (!string.IsNullOrWhiteSpace(result.ResolvedCookieHeader))
            {
                _initialHeaders["Cookie"] = result.ResolvedCookieHeader;
            }

            if (!_fileNameManuallyEdited)
            {
                FileName = result.SuggestedFileName;
            }

            // The category is resolved again with the content type. Through
            // OnSelectedCategoryChanged this may also move the folder, unless the user picked one.
            UpdateCategoryFromName(FileName, result.ContentType);

            var sizeText = result.ContentLength > 0 ? FormatHelper.FormatBytes(result.ContentLength) : "Chưa rõ";
            ProbeStatusText = result.IsHlsPlaylist
                ? $"Luồng video HLS (.m3u8) · {sizeText}"
                : $"Dung lượng: {sizeText}";
        }
        catch (OperationCanceledException)
        {
            // superseded request
        }
        finally
        {
            // The flag is cleared whether the probe succeeded, failed or was cancelled.
            IsProbing = false;
        }
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        // An empty or blank choice, such as a cancelled dialog, changes nothing and does not set
        // the manual-folder flag.
        var selected = _dialogService.PickFolder(SaveDirectory);
        if (!string.IsNullOrWhiteSpace(selected))
        {
            _directoryManuallyEdited = true;
            SaveDirectory = selected;
        }
    }

    public void MarkFileNameEdited()
    {
        _fileNameManuallyEdited = true;
    }

    /// <summary>
    /// Builds one job per expanded URL. Probe results apply only when exactly one URL remains.
    /// </summary>
    public IReadOnlyList<DownloadJob> BuildJobs(bool startNow)
    {
        var expandedTokens = BatchUrlExpander.ExpandWithTokens(UrlInput);
        var jobs = new List<DownloadJob>(expandedTokens.Count);
        var customHeaders = BuildCustomHeaders();

        for (var index = 0; index < expandedTokens.Count; index++)
        {
            var entry = expandedTokens[index];
            var url = entry.Url;
            var isSingle = expandedTokens.Count == 1;
            // If "a" was probed and redirected to "b", a single entry "a" downloads from "b". Any
            // other entry keeps its own URL.
            var downloadUrl = isSingle && string.Equals(_resolvedProbeSourceUrl, url, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(_resolvedDownloadUrl)
                ? _resolvedDownloadUrl
                : url;
            // A single job uses FileName, or null when it is blank. Batch names come from
            // ResolveBatchFileName with a 1-based index, for example 3 of 10.
            var explicitFileName = isSingle
                ? (!string.IsNullOrWhiteSpace(FileName) ? FileName : null)
                : BatchUrlExpander.ResolveBatchFileName(FileName, entry, index + 1, expandedTokens.Count);
            // With no explicit name, the name is taken from the download URL and the probed MIME
            // type.
            var resolvedName = explicitFileName
                ?? FileCategoryResolver.ExtractFileNameFromUrlAndHeaders(downloadUrl, null, ProbedMimeType);

            // In batch mode a category left at General is treated as "not chosen", and each entry is
            // categorised from its own resolved name. An explicit category is applied to every
            // entry.
            var effectiveCategory = isSingle || SelectedCategory.Value != DownloadCategory.General
                ? SelectedCategory.Value
                : FileCategoryResolver.ResolveCategory(resolvedName);

            // A batch entry goes to the folder for its own category only when the user chose
            // neither a folder nor a category. Otherwise SaveDirectory is used.
            var effectiveDirectory = isSingle || _directoryManuallyEdited || SelectedCategory.Value != DownloadCategory.General
                ? SaveDirectory
                : _coordinator.Settings.ResolveSaveDirectory(effectiveCategory);

            // In batch mode the size is 0, range support is false and ETag, Last-Modified and MIME
            // are null. isHls is passed for every entry, and an earlier batch input has already
            // reset it to false.
            var job = DownloadJobFactory.CreateFromUrl(
                url: downloadUrl,
                explicitFileName: explicitFileName,
                saveDirectory: effectiveDirectory,
                category: effectiveCategory,
                totalBytes: isSingle ? ProbedSizeBytes : 0,
                supportsRange: isSingle && ProbedSupportsRange,
                eTag: isSingle ? ProbedETag : null,
                lastModified: isSingle ? ProbedLastModified : null,
                mimeType: isSingle ? ProbedMimeType : null,
                maxConnections: _connectionsCount,
                queueId: SelectedQueue.Id,
                customHeaders: customHeaders,
                referer: _referer,
                expectedChecksum: null,
                checksumAlgorithm: "SHA-256",
                isHls: ProbedIsHls,
                startImmediately: startNow,
                uniquePathAllocator: _coordinator.AllocateUniquePath);

            // An index of 0, 1 or 2 maps to Ts, Ts+1 and Ts+2. IsDefined skips an index that has
            // no enum member. The format applies only when the URL or the job's file name looks
            // like TS or HLS.
            if (Enum.IsDefined(HlsOutputFormat.Ts + SelectedTsOutputFormatIndex) &&
                (MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(downloadUrl, job.IsHlsStream) ||
                 MediaRemuxPlanner.IsTsOrHlsUrlOrFileName(job.FileName, job.IsHlsStream)))
            {
                job.TargetTsOutputFormat = HlsOutputFormat.Ts + SelectedTsOutputFormatIndex;
            }

            // The checkbox alone is not enough. The job's target path must also be a supported
            // archive.
            job.AutoExtractAfterDownload = AutoExtractAfterDownload &&
                                           ArchiveExtractionService.IsSupportedArchive(job.TargetFilePath);

            jobs.Add(job);
        }

        return jobs;
    }

    private void UpdatePreviewFromUrl(string url)
    {
        if (!_fileNameManuallyEdited)
        {
            FileName = FileCategoryResolver.ExtractFileNameFromUrlAndHeaders(url, null, null);
        }

        // The category is updated from the current FileName, even when the user typed it.
        UpdateCategoryFromName(FileName, null);
    }

    private void UpdateCategoryFromName(string fileName, string? mimeType)
    {
        var resolved = FileCategoryResolver.ResolveCategory(fileName, mimeType);
        // If the resolved category is not in the list, such as All, the current selection stays.
        var match = Categories.FirstOrDefault(c => c.Value == resolved);
        if (match is not null)
        {
            SelectedCategory = match;
        }
    }

    /// <summary>
    /// Each call returns a new case-insensitive copy, so changes to the result do not reach
    /// _initialHeaders.
    /// </summary>
    private Dictionary<string, string> BuildCustomHeaders() => new(_initialHeaders, StringComparer.OrdinalIgnoreCase);

    partial void OnUrlInputChanged(string value)
    {
        // A probe still running for the earlier input is cancelled, so its result cannot refill
        // the values cleared below.
        _probeCts?.Cancel();
        OnPropertyChanged(nameof(IsBatchMode));
        OnPropertyChanged(nameof(ExpandedUrlCount));
        OnPropertyChanged(nameof(CanConfirm));

        // With zero URLs neither branch runs, so earlier probe values and the file name stay as
        // they were.
        var urls = BatchUrlExpander.Expand(value);
        if (urls.Count == 1)
        {
            // New single input invalidates the earlier probe's size, range, HLS flag, ETag,
            // Last-Modified and MIME values.
            ProbedSizeBytes = -1;
            ProbedSupportsRange = false;
            ProbedIsHls = false;
            ProbedETag = null;
            ProbedLastModified = null;
            ProbedMimeType = null;
            HasProbeError = false;
            ProbeStatusText = "Chưa rõ dung lượng";
            UpdatePreviewFromUrl(urls[0]);
        }
        else if (urls.Count > 1)
        {
            // A batch is not probed, so the HLS flag of an earlier single probe does not hold.
            ProbedIsHls = false;
            HasProbeError = false;
            ProbeStatusText = $"Phát hiện {urls.Count} liên kết.";
            // A file name set by the user is kept, and BuildJobs then derives a name for each
            // entry from it.
            if (!_fileNameManuallyEdited)
            {
                FileName = string.Empty;
            }
        }

        OnPropertyChanged(nameof(ShowTsConversionOption));
        OnPropertyChanged(nameof(ShowAutoExtractOption));
    }

    partial void OnFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(ShowTsConversionOption));
        OnPropertyChanged(nameof(ShowAutoExtractOption));
    }

    partial void OnSaveDirectoryChanged(string value) => OnPropertyChanged(nameof(CanConfirm));

    partial void OnSelectedCategoryChanged(CategoryOption value)
    {
        // The folder follows the category until the user browses for one. A null value, which the
        // nullable checks allow, changes nothing.
        if (!_directoryManuallyEdited && value is not null)
        {
            SaveDirectory = _coordinator.Settings.ResolveSaveDirectory(value.Value);
        }

        OnPropertyChanged(nameof(ShowAutoExtractOption));
    }

    partial void OnProbedIsHlsChanged(bool value) => OnPropertyChanged(nameof(ShowTsConversionOption));
}
