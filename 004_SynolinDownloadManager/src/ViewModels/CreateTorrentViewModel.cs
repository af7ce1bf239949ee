/*
 * Backs the Create Torrent dialog of the torrent workspace: it hashes a file or folder into a
 * .torrent through TorrentFileCreatorService and, when asked, adds the result to the engine so it
 * seeds from where the data already lies.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Services;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Engine;

namespace Synolin.DownloadManager.ViewModels;

public partial class CreateTorrentViewModel : ObservableObject
{
    private readonly TorrentFileCreatorService _creator;
    private readonly MonoTorrentEngineService _engine;
    private readonly ITorrentDialogService _dialogs;

    /// <summary>
    /// Exists only while CreateAndSaveAsync is running; otherwise it is null and CancelOperation
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _sourcePath = string.Empty;
    /// <summary>
    /// Trackers are entered one per line; the text is split into a list only when creation starts.
    /// </summary>
    [ObservableProperty] private string _trackersText = "udp://tracker.opentrackr.org:1337/announce\nudp://open.stealth.si:80/announce";
    [ObservableProperty] private string _webSeedsText = string.Empty;
    [ObservableProperty] private string _comment = string.Empty;
    /// <summary>
    /// Index into PieceSizeOptions; it is clamped when read, so an out-of-range value picks the
    /// nearest end of the list.
    /// </summary>
    [ObservableProperty] private int _selectedPieceSizeIndex;
    [ObservableProperty] private bool _isPrivate;
    [ObservableProperty] private bool _startSeedingImmediately = true;
    [ObservableProperty] private bool _isCreating;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _statusText = "Chọn tệp hoặc thư mục để đóng gói thành tệp .torrent";
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// The torrent added to the engine for seeding, for the opener to list; null when none was.
    /// </summary>
    public TorrentRecord? AddedTorrent { get; private set; }

    /// <summary>
    /// This property is computed rather than generated, so the two change hooks below raise it by
    /// hand.
    /// </summary>
    public bool CanCreate => !IsCreating && !string.IsNullOrWhiteSpace(SourcePath);

    /// <summary>
    /// SelectedPieceSizeIndex points into this list, and its default of 0 selects the first entry.
    /// </summary>
    public IReadOnlyList<PieceSizeOption> PieceSizeOptions { get; } =
    [
        new(0, "Tự động theo dung lượng"),
        new(64 * 1024, "64 KB"),
        new(128 * 1024, "128 KB"),
        new(256 * 1024, "256 KB"),
        new(512 * 1024, "512 KB"),
        new(1024 * 1024, "1 MB"),
        new(2 * 1024 * 1024, "2 MB"),
        new(4 * 1024 * 1024, "4 MB"),
        new(8 * 1024 * 1024, "8 MB"),
        new(16 * 1024 * 1024, "16 MB")
    ];

    public CreateTorrentViewModel(TorrentFileCreatorService creator, MonoTorrentEngineService engine, ITorrentDialogService dialogs)
    {
        _creator = creator;
        _engine = engine;
        _dialogs = dialogs;
    }

    /// <summary>
    /// Raising CanCreate makes bound controls re-read it whenever one of its inputs changes.
    /// </summary>
    partial void OnSourcePathChanged(string value) => OnPropertyChanged(nameof(CanCreate));

    partial void OnIsCreatingChanged(bool value) => OnPropertyChanged(nameof(CanCreate));

    [RelayCommand]
    private void PickSourceFile()
    {
        var file = _dialogs.PickOpenFile("Chọn tệp nguồn", "Tất cả tệp (*.*)|*.*");
        // A cancelled dialog gives null or blank, which leaves the current path in place.
        if (!string.IsNullOrWhiteSpace(file))
            SourcePath = file;
    }

    [RelayCommand]
    private void PickSourceFolder()
    {
        var folder = _dialogs.PickFolder(null);
        if (!string.IsNullOrWhiteSpace(folder))
            SourcePath = folder;
    }

    /// <summary>
    /// Returns the saved .torrent path, or null when the save was cancelled or creation failed.
    /// </summary>
    public async Task<string?> CreateAndSaveAsync()
    {
        ErrorMessage = string.Empty;
        // Trailing separators are trimmed first because Path.GetFileName("C:\Data\Movies\")
        // returns an empty string; after trimming it returns "Movies".
        var sourceName = Path.GetFileName(SourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var savePath = _dialogs.PickSaveFile("Lưu tệp .torrent", "Tệp Torrent (*.torrent)|*.torrent", sourceName + ".torrent");
        // Cancelling the save dialog exits before any progress state changes; only ErrorMessage
        // has been cleared.
        if (string.IsNullOrWhiteSpace(savePath)) return null;

        // Setting IsCreating first turns CanCreate false for the whole run.
        IsCreating = true;
        ProgressPercent = 0;
        StatusText = "Đang tính toán mã băm các mảnh dữ liệu...";
        _cts = new CancellationTokenSource();

        try
        {
            // Both Windows and Unix line ends split the lists; empty lines are dropped and each
            // entry is trimmed.
            var lines = new[] { "\r\n", "\n" };
            var options = new TorrentCreateOptions
            {
                SourcePath = SourcePath,
                OutputTorrentPath = savePath,
                Trackers = TrackersText.Split(lines, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                WebSeeds = WebSeedsText.Split(lines, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                Comment = Comment,
                PieceLengthBytes = PieceSizeOptions[Math.Clamp(SelectedPieceSizeIndex, 0, PieceSizeOptions.Count - 1)].Bytes,
                IsPrivate = IsPrivate,
                StartSeedingImmediately = StartSeedingImmediately
            };

            // Progress<T> posts callbacks to the synchronization context captured when it is
            // constructed, so these property updates reach the UI thread when this runs there.
            var progress = new Progress<TorrentCreationProgress>(p =>
            {
                ProgressPercent = p.Percent;
                StatusText = $"Đang băm: {p.Percent:0.0}% ({Path.GetFileName(p.CurrentFile)})";
            });

            // Cancelling through _cts.Token ends this await with OperationCanceledException, which
            // is handled below.
            var resultPath = await _creator.CreateTorrentAsync(options, progress, _cts.Token);

            // Seeding starts only after the .torrent file is written. A failure while adding is
            // caught below, so the method returns null even though the file already exists.
            if (StartSeedingImmediately)
            {
                // The data's parent folder is the save root, so the engine finds it under the
                // torrent's own name and seeds it.
                var saveRoot = Path.GetDirectoryName(SourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                               ?? _engine.Settings.DefaultSaveDirectory;
                // The category is inferred from the source name alone, because the file list
                // passed is empty.
                var category = MagnetAndTorrentInputParser.InferCategoryFromFiles(Array.Empty<string>(), sourceName);
                AddedTorrent = await _engine.AddTorrentAsync(resultPath, saveRoot, category, isSequential: false, startImmediately: true);
            }

            StatusText = "Đã tạo xong: " + Path.GetFileName(resultPath);
            return resultPath;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Đã hủy tạo tệp .torrent.";
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure is shown through ErrorMessage, and StatusText keeps the last
            // progress text.
            ErrorMessage = ex.Message;
            return null;
        }
        finally
        {
            // The finally block runs on success, cancellation and error alike, so the busy flag is
            // always cleared and the token source is disposed.
            IsCreating = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Only signals the token; the running method itself reports the cancellation and resets its
    /// state.
    /// </summary>
    public void CancelOperation() => _cts?.Cancel();
}
