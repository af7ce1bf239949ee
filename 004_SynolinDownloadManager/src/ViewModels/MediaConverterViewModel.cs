/*
 * View models for a batch tool that remuxes media files into MP4 or MKV containers.
 * MediaConverterViewModel holds a queue of MediaConversionItemViewModel rows. Files come from the
 * dialog service or from a caller, and paths that are missing or already queued are dropped. A run
 * converts pending rows one at a time through the coordinator's RemuxService and copies its
 * progress reports into each row. While IsBusy is set, the add, remove, clear and folder-picking
 * actions return early, and a CancellationTokenSource that exists only for one run lets
 * CancelConversion stop it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

public partial class MediaConversionItemViewModel : ObservableObject
{
    /// <summary>
    /// Callback supplied by the owning view model; Remove passes this row to it, and the owner
    /// decides whether the row is actually removed.
    /// </summary>
    private readonly Action<MediaConversionItemViewModel> _removeAction;

    [ObservableProperty]
    private string? _outputPath;

    [ObservableProperty]
    private string _statusText = "Chờ chuyển đổi";

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _hasError;

    public MediaConversionItemViewModel(string inputPath, Action<MediaConversionItemViewModel> removeAction)
    {
        InputPath = inputPath;
        _removeAction = removeAction;
        // Size is read once at construction; a file missing at that moment gets size 0, which
        // FileSizeText shows as a dash.
        SizeBytes = File.Exists(inputPath) ? new FileInfo(inputPath).Length : 0;
    }

    public string InputPath { get; }

    public string FileName => Path.GetFileName(InputPath);

    public long SizeBytes { get; }

    public string FileSizeText => SizeBytes > 0 ? FormatHelper.FormatBytes(SizeBytes) : "—";

    public string ProgressText => $"{ProgressPercent:0.0}%";

    /// <summary>
    /// Checks the disk every time it is read, so it becomes false if the output is moved or
    /// deleted; the hooks below only re-raise it when OutputPath or IsCompleted change.
    /// </summary>
    public bool CanOpenOutput => IsCompleted && !string.IsNullOrWhiteSpace(OutputPath) && File.Exists(OutputPath);

    [RelayCommand]
    private void OpenOutputFile()
    {
        if (!CanOpenOutput)
            return;

        // Opens the output with the shell's default handler for its file type.
        Process.Start(new ProcessStartInfo(OutputPath!)
        {
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void OpenContainingFolder()
    {
        // Prefers highlighting the converted file, falls back to the source file when no output
        // exists yet, and does nothing if neither file exists.
        if (!string.IsNullOrWhiteSpace(OutputPath) && File.Exists(OutputPath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{OutputPath}\"")
            {
                UseShellExecute = true
            });
            return;
        }

        if (File.Exists(InputPath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{InputPath}\"")
            {
                UseShellExecute = true
            });
        }
    }

    [RelayCommand]
    private void Remove() => _removeAction(this);

    /// <summary>
    /// Computed properties raise no notifications on their own, so these change hooks forward them
    /// to the bindings.
    /// </summary>
    partial void OnOutputPathChanged(string? value) => OnPropertyChanged(nameof(CanOpenOutput));

    partial void OnProgressPercentChanged(double value) => OnPropertyChanged(nameof(ProgressText));

    partial void OnIsCompletedChanged(bool value) => OnPropertyChanged(nameof(CanOpenOutput));
}

public partial class MediaConverterViewModel : ObservableObject, IDisposable
{
    private readonly DownloadCoordinatorService _coordinator;
    private readonly IDesktopDialogService _dialogService;
    /// <summary>
    /// Non-null only while StartConversionAsync runs; it is created at the start of a run and
    /// disposed in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MediaConverterViewModel(
        DownloadCoordinatorService coordinator,
        IDesktopDialogService dialogService,
        IEnumerable<string>? initialFiles = null,
        MediaContainerFormat initialFormat = MediaContainerFormat.Mp4)
    {
        _coordinator = coordinator;
        _dialogService = dialogService;
        // The custom output folder starts as the settings' save directory for the Video category.
        _customOutputDirectory = coordinator.Settings.ResolveSaveDirectory(DownloadCategory.Video);
        // Index 1 matches "MKV (.mkv)" in FormatOptions; every other initial format selects MP4 at
        // index 0.
        _selectedFormatIndex = initialFormat == MediaContainerFormat.Mkv ? 1 : 0;
        // Keeps HasItems and CanStartConversion current for every add and remove, including
        // removals made by a row's Remove command.
        Items.CollectionChanged += (_, _) => NotifyQueuePropertiesChanged();

        if (initialFiles is not null)
            AddFilePaths(initialFiles);
    }

    public ObservableCollection<MediaConversionItemViewModel> Items { get; } = new();

    public IReadOnlyList<string> FormatOptions { get; } = ["MP4 (.mp4)", "MKV (.mkv)"];

    [ObservableProperty]
    private int _selectedFormatIndex;

    /// <summary>
    /// Any index other than 1, including -1 when nothing is selected, falls back to MP4.
    /// </summary>
    public MediaContainerFormat TargetFormat =>
        SelectedFormatIndex == 1 ? MediaContainerFormat.Mkv : MediaContainerFormat.Mp4;

    [ObservableProperty]
    private bool _useSourceDirectory = true;

    [ObservableProperty]
    private string _customOutputDirectory;

    [ObservableProperty]
    private bool _deleteSourceAfterSuccess;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "Chọn hoặc kéo thả tệp .ts cần chuyển sang MP4 / MKV.";

    [ObservableProperty]
    private bool _hasError;

    public bool HasItems => Items.Count > 0;

    public bool IsIdle => !IsBusy;

    public bool IsOutputFolderPickerEnabled => !UseSourceDirectory && !IsBusy;

    /// <summary>
    /// Rows that failed or were stopped are not completed, so they count as pending and are retried
    /// by the next run.
    /// </summary>
    public bool CanStartConversion => !IsBusy && Items.Any(i => !i.IsCompleted);

    public void AddFilePaths(IEnumerable<string>? filePaths)
    {
        if (filePaths is null || IsBusy)
            return;

        var added = 0;
        foreach (var path in filePaths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;

            // Normalizing to a full path lets relative and absolute forms of the same file match;
            // the comparison ignores case, so paths that differ only in letter case count as
            // duplicates.
            var fullPath = Path.GetFullPath(path);
            if (Items.Any(i => string.Equals(i.InputPath, fullPath, StringComparison.OrdinalIgnoreCase)))
                continue;

            Items.Add(new MediaConversionItemViewModel(fullPath, RemoveItem));
            added++;
        }

        // If nothing new was accepted, the current status message and error flag are left
        // unchanged.
        if (added > 0)
        {
            HasError = false;
            StatusMessage = $"Đã thêm {added} tệp vào danh sách chuyển đổi.";
            NotifyQueuePropertiesChanged();
        }
    }

    private void RemoveItem(MediaConversionItemViewModel item)
    {
        if (IsBusy)
            return;

        Items.Remove(item);
    }

    [RelayCommand]
    private void AddFiles()
    {
        if (IsBusy)
            return;

        // The picker opens in the first queued file's folder when outputs go beside their sources;
        // otherwise, or when that folder can't be derived, it opens in the custom output folder.
        var startDir = UseSourceDirectory && Items.Count > 0
            ? Path.GetDirectoryName(Items[0].InputPath) ?? CustomOutputDirectory
            : CustomOutputDirectory;

        var paths = _dialogService.PickMediaFiles(startDir);
        AddFilePaths(paths);
    }

    [RelayCommand]
    private void ClearItems()
    {
        if (IsBusy || Items.Count == 0)
            return;

        Items.Clear();
        HasError = false;
        StatusMessage = "Chọn hoặc kéo thả tệp .ts cần chuyển sang MP4 / MKV.";
    }

    [RelayCommand]
    private void BrowseOutputFolder()
    {
        if (IsBusy)
            return;

        var folder = _dialogService.PickFolder(CustomOutputDirectory);
        if (!string.IsNullOrWhiteSpace(folder))
            CustomOutputDirectory = folder;
    }

    [RelayCommand]
    private async Task StartConversionAsync()
    {
        if (IsBusy)
            return;

        // A snapshot taken before the loop; completed rows are skipped, so running again only
        // retries rows that failed or were stopped.
        var pending = Items.Where(i => !i.IsCompleted).ToList();
        if (pending.Count == 0)
            return;

        var targetFormat = TargetFormat;
        // For example, Mkv becomes "MKV" in the final status messages.
        var formatLabel = targetFormat.ToString().ToUpperInvariant();

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        IsBusy = true;
        HasError = false;

        var succeeded = 0;
        var canceled = false;

        try
        {
            for (var index = 0; index < pending.Count; index++)
            {
                var item = pending[index];
                // Cancellation between files is detected here; cancellation during a file arrives
                // as an OperationCanceledException from ConvertAsync.
                if (token.IsCancellationRequested)
                {
                    canceled = true;
                    break;
                }

                item.HasError = false;
                item.ProgressPercent = 0;
                item.StatusText = "Đang chuẩn bị...";
                StatusMessage = $"Đang chuyển ({index + 1}/{pending.Count}): {item.FileName}";

                var outputDir = UseSourceDirectory
                    ? Path.GetDirectoryName(item.InputPath)
                    : CustomOutputDirectory;

                // Progress<T> posts callbacks to the synchronization context captured when it is
                // constructed, so a run started on the UI thread updates the row there. A report
                // without Percent changes only the text and keeps the last bar value.
                var progress = new Progress<MediaRemuxProgress>(p =>
                {
                    item.StatusText = p.StatusText;
                    if (p.Percent is { } pct)
                        item.ProgressPercent = pct;
                });

                try
                {
                    var result = await _coordinator.RemuxService.ConvertAsync(
                        item.InputPath,
                        outputDir,
                        targetFormat,
                        DeleteSourceAfterSuccess,
                        progress,
                        token);

                    // Success forces the bar to 100 regardless of the last reported percent.
                    item.OutputPath = result.OutputPath;
                    item.ProgressPercent = 100;
                    item.IsCompleted = true;
                    item.StatusText = result.UsedAudioTranscodeFallback
                        ? "Hoàn tất (âm thanh AAC)"
                        : "Hoàn tất";
                    succeeded++;
                }
                catch (OperationCanceledException)
                {
                    item.StatusText = "Đã dừng";
                    canceled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // A failure marks this row and the overall error flag, and the loop then
                    // continues with the next file.
                    item.HasError = true;
                    item.StatusText = ex.Message;
                    HasError = true;
                }
            }

            // Example: with 3 pending files, where the first succeeds and the second is stopped,
            // the message reports 1/3 done; with no stop and one failure, it reports 2/3 with an
            // error note.
            if (canceled)
            {
                StatusMessage = $"Đã dừng chuyển đổi ({succeeded}/{pending.Count} hoàn tất).";
            }
            else if (succeeded == pending.Count)
            {
                HasError = false;
                StatusMessage = $"Đã chuyển đổi {succeeded}/{pending.Count} tệp sang {formatLabel}.";
            }
            else
            {
                StatusMessage = $"Hoàn tất {succeeded}/{pending.Count} tệp sang {formatLabel} (có lỗi).";
            }
        }
        finally
        {
            // Runs even if an unexpected exception escapes the loop, so the UI is re-enabled and
            // CanStartConversion is recomputed from the rows' new completed flags.
            _cts?.Dispose();
            _cts = null;
            IsBusy = false;
            NotifyQueuePropertiesChanged();
        }
    }

    [RelayCommand]
    private void CancelConversion()
    {
        try
        {
            // Signals the running loop; any exception thrown by Cancel, such as one from an
            // already disposed source, is ignored.
            _cts?.Cancel();
        }
        catch
        {
        }
    }

    private void NotifyQueuePropertiesChanged()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(CanStartConversion));
    }

    /// <summary>
    /// Stops any active run and releases its token source; the run's own finally block also
    /// disposes it, and a second Dispose call on a CancellationTokenSource has no effect.
    /// </summary>
    public void Dispose()
    {
        CancelConversion();
        _cts?.Dispose();
        _cts = null;
    }

    partial void OnUseSourceDirectoryChanged(bool value) => OnPropertyChanged(nameof(IsOutputFolderPickerEnabled));

    /// <summary>
    /// Busy state feeds three computed properties, so all three are re-raised together.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(IsOutputFolderPickerEnabled));
        OnPropertyChanged(nameof(CanStartConversion));
    }
}
