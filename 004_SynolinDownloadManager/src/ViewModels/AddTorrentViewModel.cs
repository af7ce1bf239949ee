/*
 * Backs a dialog that previews and adds a torrent. A change to SourceInput cancels any metadata
 * fetch, drops the cached torrent path and starts InspectCurrentInputAsync, which asks the engine
 * for a preview and passes it to ApplyPreviewInfo to fill the title, hash, file tree, size text
 * and inferred category. For a magnet with no file list, FetchMagnetFilesAsync fetches the
 * metadata under its own cancellation source and caches the torrent file path it gets back.
 * CommitAsync cancels any fetch and hands the engine either that cached file or the raw input.
 * CanConfirm is computed, so each input it reads raises its change notice by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Services;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Engine;

namespace Synolin.DownloadManager.ViewModels;

/// <summary>
/// Pairs a category with the label shown for it in the category list.
/// </summary>
public sealed record TorrentCategoryOption(TorrentCategory Value, string Label);

public partial class AddTorrentViewModel : ObservableObject
{
    private readonly MonoTorrentEngineService _engine;
    private readonly ITorrentDialogService _dialogs;

    public AddTorrentViewModel(
        MonoTorrentEngineService engine,
        ITorrentDialogService dialogs,
        string? initialInput = null)
    {
        _engine = engine;
        _dialogs = dialogs;

        // Defaults from settings
        _saveDirectory = engine.Settings.DefaultSaveDirectory;
        _stopAtRatio = engine.Settings.DefaultStopRatio;

        // The tree calls back on every selection change, so the size text follows the checked
        // files.
        FileTree = new(onSelectionSummaryChanged: UpdateSelectedSizeSummary);

        // Categories
        foreach (TorrentCategory category in Enum.GetValues<TorrentCategory>().Where(c => c != TorrentCategory.Unknown))
        {
            Categories.Add(new TorrentCategoryOption(category, TorrentFormatHelper.FormatCategory(category)));
        }
        _selectedCategory = Categories.Last();

        if (!string.IsNullOrWhiteSpace(initialInput))
        {
            // Setting the backing field skips OnSourceInputChanged, so no inspection starts here
            // and the caller must start InspectCurrentInputAsync itself.
            _sourceInput = initialInput;
        }
    }

    public ObservableCollection<TorrentCategoryOption> Categories { get; } = [];
    public TorrentFileTreeViewModel FileTree { get; }

    [ObservableProperty] private string _sourceInput = string.Empty;
    [ObservableProperty] private string _torrentTitle = "Chưa nạp dữ liệu";
    [ObservableProperty] private string _infoHashText = "--";
    [ObservableProperty] private string _totalSizeText = "--";
    [ObservableProperty] private string _saveDirectory;
    [ObservableProperty] private TorrentCategoryOption _selectedCategory;
    [ObservableProperty] private bool _isSequential;
    [ObservableProperty] private bool _startImmediately = true;
    [ObservableProperty] private double _stopAtRatio;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isFetchingMetadata;

    private long _inspectedTotalBytes;
    private CancellationTokenSource? _metadataCts;
    private string? _cachedMetadataTorrentPath;
    // Each inspection takes the next number, so one that a newer inspection replaced is dropped.
    private int _inspectionVersion;

    partial void OnSourceInputChanged(string value)
    {
        // The fetch is cancelled before the cache is cleared, so a fetch that finishes late for
        // the old input skips storing its path.
        CancelPendingMetadataFetch();
        _cachedMetadataTorrentPath = null;
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        // Fire-and-forget: InspectCurrentInputAsync catches engine errors itself and shows them
        // through ErrorMessage.
        _ = InspectCurrentInputAsync();
    }
    partial void OnSaveDirectoryChanged(string value) => OnPropertyChanged(nameof(CanConfirm));

    public bool CanConfirm => !IsBusy && MagnetAndTorrentInputParser.TryParseInput(SourceInput, out _) && !string.IsNullOrWhiteSpace(SaveDirectory);
    public bool HasPreviewFiles => FileTree.HasItems;
    public bool HasFolders => FileTree.HasFolders;
    /// <summary>
    /// True only when the input parses as a magnet and no file list has been loaded yet.
    /// </summary>
    public bool IsMagnetWithoutFiles => !FileTree.HasItems && MagnetAndTorrentInputParser.TryParseInput(SourceInput, out ParsedTorrentInput? p) && p.IsMagnet;
    public string FetchMetadataButtonText => IsFetchingMetadata ? "Dừng lấy" : "Lấy danh sách tệp";

    public async Task InspectCurrentInputAsync()
    {
        int version = ++_inspectionVersion;
        ErrorMessage = string.Empty;
        // The old preview is cleared before parsing, so input that does not parse leaves an empty
        // tree and placeholder text.
        FileTree.Load([]);
        _inspectedTotalBytes = 0;
        _cachedMetadataTorrentPath = null;
        OnPropertyChanged(nameof(HasPreviewFiles));
        OnPropertyChanged(nameof(HasFolders));
        OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        OnPropertyChanged(nameof(CanConfirm));

        if (!MagnetAndTorrentInputParser.TryParseInput(SourceInput, out _))
        {
            TorrentTitle = "Chưa nạp dữ liệu";
            InfoHashText = "--";
            TotalSizeText = "--";
            // An older inspection may still run, and it no longer clears IsBusy.
            IsBusy = false;
            return;
        }

        // IsBusy stays set while the engine inspects the input, so CanConfirm stays false until
        // the finally block of the latest inspection.
        IsBusy = true;
        OnPropertyChanged(nameof(CanConfirm));

        try
        {
            TorrentPreviewInfo info = await _engine.InspectInputAsync(SourceInput);
            if (version == _inspectionVersion) ApplyPreviewInfo(info);
        }
        catch (Exception ex)
        {
            if (version == _inspectionVersion) ErrorMessage = ex.Message;
        }
        finally
        {
            if (version == _inspectionVersion)
            {
                IsBusy = false;
                OnPropertyChanged(nameof(CanConfirm));
            }
        }
    }

    [RelayCommand]
    private async Task FetchMagnetFilesAsync()
    {
        // The same command works as a toggle, and a second call during a fetch only cancels it.
        if (IsFetchingMetadata)
        {
            CancelPendingMetadataFetch();
            return;
        }

        if (!MagnetAndTorrentInputParser.TryParseInput(SourceInput, out ParsedTorrentInput? parsed) || !parsed.IsMagnet) return;

        ErrorMessage = string.Empty;
        CancelPendingMetadataFetch();
        // The local source lets the finally block dispose this fetch's own token even after a
        // newer fetch has replaced _metadataCts.
        CancellationTokenSource cts = new();
        _metadataCts = cts;
        IsFetchingMetadata = true;
        TotalSizeText = "Đang lấy danh sách tệp...";
        OnPropertyChanged(nameof(FetchMetadataButtonText));

        try
        {
            (TorrentPreviewInfo info, string torrentPath) = await _engine.FetchMagnetMetadataPreviewAsync(SourceInput, cts.Token);
            // A result that arrives after cancellation is dropped, so a stale path is never
            // cached.
            if (!cts.IsCancellationRequested)
            {
                _cachedMetadataTorrentPath = torrentPath;
                ApplyPreviewInfo(info);
            }
        }
        catch (OperationCanceledException) { UpdateSelectedSizeSummary(); }
        catch (Exception ex)
        {
            // Both the cancel path and this path call UpdateSelectedSizeSummary to replace the
            // progress text set before the fetch.
            ErrorMessage = ex.Message;
            UpdateSelectedSizeSummary();
        }
        finally
        {
            // The field is cleared only if it still holds this fetch's source, so a newer fetch
            // stays cancellable.
            if (ReferenceEquals(_metadataCts, cts)) _metadataCts = null;
            cts.Dispose();
            IsFetchingMetadata = false;
            OnPropertyChanged(nameof(FetchMetadataButtonText));
            OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        }
    }

    public void CancelPendingMetadataFetch()
    {
        // Any exception from Cancel is swallowed, so cancelling never breaks the caller.
        try { _metadataCts?.Cancel(); } catch { }
    }

    private void ApplyPreviewInfo(TorrentPreviewInfo info)
    {
        TorrentTitle = info.Name;
        InfoHashText = info.InfoHash;
        _inspectedTotalBytes = info.TotalBytes;
        FileTree.Load(info.Files);
        OnPropertyChanged(nameof(HasPreviewFiles));
        OnPropertyChanged(nameof(HasFolders));
        OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        UpdateSelectedSizeSummary();

        // Category is guessed from the file paths and the torrent name; a guess with no matching
        // option leaves the user's choice alone.
        TorrentCategory inferred = MagnetAndTorrentInputParser.InferCategoryFromFiles(info.Files.Select(f => f.RelativePath), info.Name);
        TorrentCategoryOption? option = Categories.FirstOrDefault(c => c.Value == inferred);
        if (option is not null) SelectedCategory = option;
    }

    private void UpdateSelectedSizeSummary()
    {
        if (!FileTree.HasItems)
        {
            // Without a file list, the known total is shown, or the placeholder text when the
            // total is zero.
            TotalSizeText = _inspectedTotalBytes > 0 ? TorrentFormatHelper.FormatBytes(_inspectedTotalBytes) : "Lấy qua Magnet";
            return;
        }
        long sel = FileTree.SelectedBytes;
        long all = FileTree.TotalBytes;
        // For example, with 300 MB of 1 GB selected the text reads the selected size, then a
        // slash, then the total; with all files checked it shows only the total.
        TotalSizeText = sel == all ? TorrentFormatHelper.FormatBytes(all) : $"{TorrentFormatHelper.FormatBytes(sel)} / {TorrentFormatHelper.FormatBytes(all)}";
    }

    [RelayCommand]
    private void BrowseTorrentFile()
    {
        string? path = _dialogs.PickOpenFile("Chọn tệp .torrent", "Tệp Torrent (*.torrent)|*.torrent");
        if (!string.IsNullOrWhiteSpace(path)) SourceInput = path;
    }

    [RelayCommand]
    private void BrowseSaveFolder()
    {
        string? path = _dialogs.PickFolder(SaveDirectory);
        if (!string.IsNullOrWhiteSpace(path)) SaveDirectory = path;
    }

    public async Task<TorrentRecord?> CommitAsync()
    {
        CancelPendingMetadataFetch();
        ErrorMessage = string.Empty;
        IsBusy = true;
        OnPropertyChanged(nameof(CanConfirm));
        try
        {
            // With no file list there are no priorities, and null is passed instead.
            Dictionary<string, TorrentFilePriority>? priorities = FileTree.HasItems ? FileTree.ExportFilePriorities() : null;
            // The torrent file saved by a metadata fetch is reused while it still exists on disk;
            // otherwise the raw input is sent.
            string sourceToUse = !string.IsNullOrWhiteSpace(_cachedMetadataTorrentPath) && File.Exists(_cachedMetadataTorrentPath)
                ? _cachedMetadataTorrentPath : SourceInput;

            return await _engine.AddTorrentAsync(sourceToUse, SaveDirectory, SelectedCategory.Value,
                IsSequential, StartImmediately,
                filePriorities: priorities,
                stopAtRatio: StopAtRatio > 0 ? StopAtRatio : null);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // A null result means the add failed, and ErrorMessage holds the reason.
            return null;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanConfirm));
        }
    }
}
