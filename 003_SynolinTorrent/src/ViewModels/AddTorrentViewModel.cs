/*
 * Backs a dialog that adds a torrent from a magnet link or a .torrent path. Each change of
 * SourceInput cancels any magnet fetch and starts an inspection, and only the newest inspection's
 * result fills the title, hash, file tree and size text. For a magnet, the fetch command downloads
 * metadata under its own cancellation token and keeps the temporary .torrent path it gets back.
 * CommitAsync prefers that cached file over the raw input and passes the folder, category, file
 * priorities and ratio to the engine. It returns null and sets ErrorMessage if adding fails.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Services;

namespace Synolin.Torrent.ViewModels;

public partial class AddTorrentViewModel : ObservableObject
{
    private readonly MonoTorrentEngineService _engine;
    private readonly ITorrentDialogService _dialogs;

    [ObservableProperty] private string _sourceInput = string.Empty;

    public TorrentFileTreeViewModel FileTree { get; }

    [ObservableProperty] private string _torrentTitle = "Chưa nạp dữ liệu";
    [ObservableProperty] private string _infoHashText = "--";
    [ObservableProperty] private string _totalSizeText = "--";
    /// <summary>
    /// Set from the engine's default save folder in the constructor.
    /// </summary>
    [ObservableProperty] private string _saveDirectory;
    [ObservableProperty] private CategoryOption _selectedCategory;
    [ObservableProperty] private bool _isSequential;
    [ObservableProperty] private bool _startImmediately = true;
    /// <summary>
    /// A value of zero or less is passed to the engine as no stop ratio.
    /// </summary>
    [ObservableProperty] private double _stopAtRatio;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isFetchingMetadata;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public ObservableCollection<CategoryOption> Categories { get; } = [];

    /// <summary>
    /// The total size from the last applied preview, reset to 0 at each inspection; it is shown
    /// when the file tree is empty.
    /// </summary>
    private long _inspectedTotalBytes;
    /// <summary>
    /// The token source of the running magnet fetch, or null when none runs; FetchMagnetFilesAsync
    /// creates and disposes it.
    /// </summary>
    private CancellationTokenSource? _metadataCts;
    /// <summary>
    /// The temporary .torrent file from the last fetch; clearing it on each input change keeps
    /// CommitAsync from adding metadata that belongs to another magnet.
    /// </summary>
    private string? _cachedMetadataTorrentPath;
    /// <summary>
    /// Each inspection takes the next number, so one that a newer inspection replaced is dropped.
    /// </summary>
    private int _inspectionVersion;

    /// <summary>
    /// This is computed, so every change to IsBusy, SourceInput or SaveDirectory raises it by name.
    /// </summary>
    public bool CanConfirm => !IsBusy
        && MagnetAndTorrentInputParser.TryParseInput(SourceInput, out _)
        && !string.IsNullOrWhiteSpace(SaveDirectory);

    public bool HasPreviewFiles => FileTree.HasItems;

    public bool HasFolders => FileTree.HasFolders;

    /// <summary>
    /// True for a parsed magnet whose file list has not been fetched yet.
    /// </summary>
    public bool IsMagnetWithoutFiles => !FileTree.HasItems
        && MagnetAndTorrentInputParser.TryParseInput(SourceInput, out var parsed)
        && parsed.IsMagnet;

    public string FetchMetadataButtonText => IsFetchingMetadata ? "Dừng lấy" : "Lấy danh sách tệp";

    public AddTorrentViewModel(MonoTorrentEngineService engine, ITorrentDialogService dialogs, string? initialInput = null)
    {
        _engine = engine;
        _dialogs = dialogs;

        _saveDirectory = engine.Settings.DefaultSaveDirectory;
        _stopAtRatio = engine.Settings.DefaultStopRatio;

        // The tree calls back whenever the selection changes, so the size text follows the checked
        // files.
        FileTree = new TorrentFileTreeViewModel(onSelectionSummaryChanged: UpdateSelectedSizeSummary);

        foreach (var category in Enum.GetValues<TorrentCategory>().Where(c => c != TorrentCategory.Unknown))
        {
            Categories.Add(new CategoryOption(category, TorrentFormatHelper.FormatCategory(category)));
        }

        // The default is the last category in enum order; a later inference may replace it.
        _selectedCategory = Categories.Last();

        if (!string.IsNullOrWhiteSpace(initialInput))
        {
            // This assigns the field, so OnSourceInputChanged does not run and no inspection
            // starts here; InspectCurrentInputAsync is public for that.
            _sourceInput = initialInput;
        }
    }

    partial void OnSourceInputChanged(string value)
    {
        // Cancels a fetch for the old input, so its metadata is not applied to the new one.
        CancelPendingMetadataFetch();
        _cachedMetadataTorrentPath = null;
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        // Fire-and-forget; the inspection catches its own errors into ErrorMessage.
        _ = InspectCurrentInputAsync();
    }

    partial void OnSaveDirectoryChanged(string value) => OnPropertyChanged(nameof(CanConfirm));

    public async Task InspectCurrentInputAsync()
    {
        // For example, inspection A takes 1 and B takes 2; when A's await returns, 1 != 2, so A's
        // info, error and IsBusy reset are dropped.
        var version = ++_inspectionVersion;
        ErrorMessage = string.Empty;
        // The old preview is cleared before parsing, so a stale file list never shows beside new
        // input.
        FileTree.Load([]);
        _inspectedTotalBytes = 0;
        _cachedMetadataTorrentPath = null;
        OnPropertyChanged(nameof(HasPreviewFiles));
        OnPropertyChanged(nameof(HasFolders));
        OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        OnPropertyChanged(nameof(CanConfirm));

        if (!MagnetAndTorrentInputParser.TryParseInput(SourceInput, out var parsed))
        {
            TorrentTitle = "Chưa nạp dữ liệu";
            InfoHashText = "--";
            TotalSizeText = "--";
            // An older inspection may still run, and it no longer clears IsBusy.
            IsBusy = false;
            return;
        }

        IsBusy = true;
        OnPropertyChanged(nameof(CanConfirm));
        try
        {
            var info = await _engine.InspectInputAsync(SourceInput);
            if (version == _inspectionVersion)
                ApplyPreviewInfo(info);
        }
        catch (Exception ex)
        {
            if (version == _inspectionVersion)
                ErrorMessage = ex.Message;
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
        // The command is a toggle: a second run during a fetch cancels it.
        if (IsFetchingMetadata)
        {
            CancelPendingMetadataFetch();
            return;
        }

        if (!MagnetAndTorrentInputParser.TryParseInput(SourceInput, out var parsed) || !parsed.IsMagnet)
            return;

        ErrorMessage = string.Empty;
        CancelPendingMetadataFetch();
        var cts = new CancellationTokenSource();
        _metadataCts = cts;

        IsFetchingMetadata = true;
        TotalSizeText = "Đang lấy danh sách tệp...";
        OnPropertyChanged(nameof(FetchMetadataButtonText));
        try
        {
            var (info, torrentTempPath) = await _engine.FetchMagnetMetadataPreviewAsync(SourceInput, cts.Token);
            // A fetch cancelled after the engine returned, for example by an input change,
            // discards its result.
            if (!cts.IsCancellationRequested)
            {
                _cachedMetadataTorrentPath = torrentTempPath;
                ApplyPreviewInfo(info);
            }
        }
        catch (OperationCanceledException)
        {
            // Replaces the "fetching" size text with the current summary.
            UpdateSelectedSizeSummary();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            UpdateSelectedSizeSummary();
        }
        finally
        {
            // The field is cleared only if no newer source replaced it, so a later fetch's token
            // stays cancellable.
            if (ReferenceEquals(_metadataCts, cts))
                _metadataCts = null;
            cts.Dispose();
            IsFetchingMetadata = false;
            OnPropertyChanged(nameof(FetchMetadataButtonText));
            OnPropertyChanged(nameof(IsMagnetWithoutFiles));
        }
    }

    public void CancelPendingMetadataFetch()
    {
        // Any exception from Cancel is swallowed, such as ObjectDisposedException from a source
        // that is already disposed.
        try
        {
            _metadataCts?.Cancel();
        }
        catch
        {
        }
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

        var inferred = MagnetAndTorrentInputParser.InferCategoryFromFiles(
            info.Files.Select(f => f.RelativePath),
            info.Name);
        // The inferred category is applied only if it is among the options, which exclude Unknown;
        // otherwise the current choice stays.
        var option = Categories.FirstOrDefault(c => c.Value == inferred);
        if (option is not null)
            SelectedCategory = option;
    }

    /// <summary>
    /// For example, with 300 MB of a 1 GB tree checked, the text is the two sizes as "selected /
    /// total"; with all checked, it is the total alone.
    /// </summary>
    private void UpdateSelectedSizeSummary()
    {
        if (!FileTree.HasItems)
        {
            TotalSizeText = _inspectedTotalBytes > 0
                ? TorrentFormatHelper.FormatBytes(_inspectedTotalBytes)
                : "Lấy qua Magnet";
            return;
        }

        var selected = FileTree.SelectedBytes;
        var total = FileTree.TotalBytes;
        TotalSizeText = selected == total
            ? TorrentFormatHelper.FormatBytes(total)
            : $"{TorrentFormatHelper.FormatBytes(selected)} / {TorrentFormatHelper.FormatBytes(total)}";
    }

    [RelayCommand]
    private void BrowseTorrentFile()
    {
        var path = _dialogs.PickOpenFile(
            "Chọn tệp .torrent",
            "Tệp Torrent (*.torrent)|*.torrent");
        if (!string.IsNullOrWhiteSpace(path))
            SourceInput = path;
    }

    [RelayCommand]
    private void BrowseSaveFolder()
    {
        var path = _dialogs.PickFolder(SaveDirectory);
        if (!string.IsNullOrWhiteSpace(path))
            SaveDirectory = path;
    }

    public async Task<TorrentRecord?> CommitAsync()
    {
        // Stops any fetch so it cannot change the preview while adding.
        CancelPendingMetadataFetch();
        ErrorMessage = string.Empty;
        IsBusy = true;
        OnPropertyChanged(nameof(CanConfirm));
        try
        {
            // Without a file tree, null is passed so the engine gets no per-file priorities.
            var priorities = FileTree.HasItems ? FileTree.ExportFilePriorities() : null;
            // The cached file is used only while it still exists on disk; otherwise the engine
            // gets the raw input.
            var source = !string.IsNullOrWhiteSpace(_cachedMetadataTorrentPath) && File.Exists(_cachedMetadataTorrentPath)
                ? _cachedMetadataTorrentPath
                : SourceInput;

            return await _engine.AddTorrentAsync(
                source,
                SaveDirectory,
                SelectedCategory.Value,
                IsSequential,
                StartImmediately,
                priorities,
                stopAtRatio: StopAtRatio > 0 ? StopAtRatio : null);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanConfirm));
        }
    }
}
