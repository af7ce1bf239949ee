/*
 * View model for a dialog that packs a chosen file or folder into a .torrent file and can hand the
 * result to the engine for seeding. The pick commands fill SourcePath through the dialog service,
 * and CanCreate is re-announced whenever SourcePath or IsCreating changes. CreateAndSaveAsync asks
 * for an output path, turns the text fields into creation options, hashes through the creator
 * service while reporting progress, then optionally adds the new torrent to the engine.
 * CancelOperation reaches the running job only through the shared _cts, which exists just for the
 * duration of one run.
 */
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Services;

namespace Synolin.Torrent.ViewModels;

public partial class CreateTorrentViewModel : ObservableObject
{
    private readonly TorrentFileCreatorService _creator;
    private readonly MonoTorrentEngineService _engine;
    private readonly ITorrentDialogService _dialogs;

    /// <summary>
    /// Non-null only while CreateAndSaveAsync is running, so CancelOperation does nothing outside a
    /// run.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _sourcePath = string.Empty;
    /// <summary>
    /// One tracker per line; CreateAndSaveAsync splits this on CRLF or LF.
    /// </summary>
    [ObservableProperty] private string _trackersText = "udp://tracker.opentrackr.org:1337/announce\nudp://open.stealth.si:80/announce";
    [ObservableProperty] private string _webSeedsText = string.Empty;
    [ObservableProperty] private string _comment = string.Empty;
    /// <summary>
    /// Index into PieceSizeOptions, where 0 selects the entry whose byte count is 0.
    /// </summary>
    [ObservableProperty] private int _selectedPieceSizeIndex = 0;
    [ObservableProperty] private bool _isPrivate = false;
    [ObservableProperty] private bool _startSeedingImmediately = true;
    [ObservableProperty] private bool _isCreating = false;
    [ObservableProperty] private double _progressPercent = 0;
    [ObservableProperty] private string _statusText = "Chọn tệp hoặc thư mục để đóng gói thành tệp .torrent";
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// Assigned only when the created torrent is added to the engine.
    /// </summary>
    public TorrentRecord? AddedTorrent { get; private set; }

    /// <summary>
    /// Computed with no backing field, so it needs explicit change notifications to refresh
    /// bindings.
    /// </summary>
    public bool CanCreate => !IsCreating && !string.IsNullOrWhiteSpace(SourcePath);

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
    /// The generated property setters call these hooks, which keeps CanCreate in step with both of
    /// its inputs.
    /// </summary>
    partial void OnSourcePathChanged(string value) => OnPropertyChanged(nameof(CanCreate));

    partial void OnIsCreatingChanged(bool value) => OnPropertyChanged(nameof(CanCreate));

    [RelayCommand]
    private void PickSourceFile()
    {
        // An empty or blank result leaves the current SourcePath untouched.
        var file = _dialogs.PickOpenFile("Chọn tệp nguồn", "Tất cả tệp (*.*)|*.*");
        if (!string.IsNullOrWhiteSpace(file))
        {
            SourcePath = file;
        }
    }

    [RelayCommand]
    private void PickSourceFolder()
    {
        var folder = _dialogs.PickFolder();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            SourcePath = folder;
        }
    }

    public async Task<string?> CreateAndSaveAsync()
    {
        ErrorMessage = string.Empty;
        // Trailing separators are trimmed first, so a folder path like C:\data\ suggests
        // data.torrent rather than just .torrent.
        var defaultName = Path.GetFileName(SourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + ".torrent";
        var savePath = _dialogs.PickSaveFile("Lưu tệp .torrent", "Tệp Torrent (*.torrent)|*.torrent", defaultName);
        // Returns before any state changes if the save dialog gives no path.
        if (string.IsNullOrWhiteSpace(savePath)) return null;

        IsCreating = true;
        ProgressPercent = 0;
        StatusText = "Đang tính toán mã băm các mảnh dữ liệu...";

        _cts = new CancellationTokenSource();

        try
        {
            // Empty lines are dropped and the rest are trimmed, so "a\r\n\n b " yields ["a", "b"].
            var trackers = TrackersText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var webSeeds = WebSeedsText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The clamp keeps a bad index in range, so -1 falls back to entry 0.
            var pieceSize = PieceSizeOptions[Math.Clamp(SelectedPieceSizeIndex, 0, PieceSizeOptions.Count - 1)].Bytes;

            var options = new TorrentCreateOptions
            {
                SourcePath = SourcePath,
                OutputTorrentPath = savePath,
                Trackers = trackers,
                WebSeeds = webSeeds,
                Comment = Comment,
                PieceLengthBytes = pieceSize,
                IsPrivate = IsPrivate,
                StartSeedingImmediately = StartSeedingImmediately
            };

            // Progress<T> posts each report to the context captured here, so the bound properties
            // update on the thread that started the run.
            var progress = new Progress<TorrentCreationProgress>(p =>
            {
                ProgressPercent = p.Percent;
                StatusText = $"Đang băm: {p.Percent:0.0}% ({Path.GetFileName(p.CurrentFile)})";
            });

            var resultPath = await _creator.CreateTorrentAsync(options, progress, _cts.Token);

            if (StartSeedingImmediately)
            {
                // Seeding needs the folder that holds the source data. For a folder, the trim
                // matters because the parent of C:\data\ would otherwise be C:\data itself. The
                // engine default applies when there is no parent, such as at a drive root.
                var saveRoot = !Directory.Exists(SourcePath)
                    ? Path.GetDirectoryName(SourcePath) ?? _engine.Settings.DefaultSaveDirectory
                    : Path.GetDirectoryName(SourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? _engine.Settings.DefaultSaveDirectory;
                
                // The category is inferred from the source name alone, since the file list passed
                // is empty.
                AddedTorrent = await _engine.AddTorrentAsync(resultPath, saveRoot, Core.Domain.Services.MagnetAndTorrentInputParser.InferCategoryFromFiles(Array.Empty<string>(), Path.GetFileName(SourcePath)), isSequential: false, startImmediately: true);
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
            ErrorMessage = ex.Message;
            return null;
        }
        finally
        {
            // This runs on every exit path, re-enabling CanCreate and dropping the token source so
            // that a later cancel has no effect.
            IsCreating = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void CancelOperation()
    {
        // Only the hashing call receives this token; the engine add that follows it does not.
        _cts?.Cancel();
    }
}
