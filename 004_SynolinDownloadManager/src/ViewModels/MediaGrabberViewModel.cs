/*
 * Backs the media grabber: it lists the streams the browser extension has already reported, and
 * analyses a page, playlist or .m3u8 URL through the coordinator (HLS variants, the page's own
 * media, yt-dlp). The checked rows become download jobs in BuildJobsForSelection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

public partial class MediaStreamOptionViewModel : ObservableObject
{
    public MediaStreamOptionViewModel(MediaStreamCandidate candidate) => Candidate = candidate;

    public MediaStreamCandidate Candidate { get; }

    [ObservableProperty]
    private bool _isSelected;

    public string SizeText => Candidate.EstimatedSizeBytes > 0 ? FormatHelper.FormatBytes(Candidate.EstimatedSizeBytes) : "—";
}

public partial class MediaGrabberViewModel : ObservableObject
{
    private readonly DownloadCoordinatorService _coordinator;
    private readonly IDesktopDialogService _dialogService;
    private readonly BrowserPageVideoRequest? _request;
    private readonly Dictionary<string, string?> _headers = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private string _pageOrPlaylistUrl = string.Empty;

    [ObservableProperty]
    private string _saveDirectory;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = "Nhập liên kết trang, playlist hoặc .m3u8 rồi nhấn Phân tích.";

    public ObservableCollection<MediaStreamOptionViewModel> Streams { get; } = new();

    public MediaGrabberViewModel(
        DownloadCoordinatorService coordinator,
        IDesktopDialogService dialogService,
        BrowserPageVideoRequest? initialRequest = null)
    {
        _coordinator = coordinator;
        _dialogService = dialogService;
        _request = initialRequest;
        _saveDirectory = coordinator.Settings.ResolveSaveDirectory(DownloadCategory.Video);

        if (initialRequest is not null)
        {
            // The page's session goes along with the analysis, as the browser sent it.
            _pageOrPlaylistUrl = initialRequest.PageUrl;
            if (!string.IsNullOrWhiteSpace(initialRequest.Cookies))
                _headers["Cookie"] = initialRequest.Cookies;
            if (!string.IsNullOrWhiteSpace(initialRequest.UserAgent))
                _headers["User-Agent"] = initialRequest.UserAgent;
        }
        else
        {
            // Opened from the ribbon: the streams the extension has caught so far are offered.
            foreach (var candidate in coordinator.BrowserServer.DetectedStreams.Where(c => !HtmlExtractionAnalyzer.IsAdOrPreviewUrl(c.StreamUrl)))
            {
                Streams.Add(new MediaStreamOptionViewModel(candidate));
            }
        }
    }

    [RelayCommand]
    private async Task AnalyzeUrlAsync()
    {
        var url = PageOrPlaylistUrl.Trim();
        if (IsBusy || string.IsNullOrWhiteSpace(url))
            return;

        IsBusy = true;
        StatusText = "Đang phân tích...";
        try
        {
            var streams = await _coordinator.AnalyzeMediaUrlAsync(
                url,
                status => StatusText = status,
                _headers,
                _request?.Referer,
                extractPlaylist: _request?.IsPlaylist ?? false,
                preferredPlaylistExtension: string.IsNullOrWhiteSpace(_request?.Extension) ? "m4a" : _request.Extension);

            Streams.Clear();
            foreach (var candidate in streams)
            {
                Streams.Add(new MediaStreamOptionViewModel(candidate));
            }

            // A single result is checked for the user.
            if (Streams.Count == 1)
                Streams[0].IsSelected = true;

            StatusText = Streams.Count > 0
                ? $"Tìm thấy {Streams.Count} luồng media."
                : "Không tìm thấy video / nhạc trên trang này.";
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        var selected = _dialogService.PickFolder(SaveDirectory);
        if (!string.IsNullOrWhiteSpace(selected))
            SaveDirectory = selected;
    }

    public IReadOnlyList<DownloadJob> BuildJobsForSelection()
    {
        var jobs = new List<DownloadJob>();
        foreach (var option in Streams.Where(s => s.IsSelected))
        {
            // Jobs built earlier in this batch count as taken paths, so two tracks with one title
            // get distinct files.
            jobs.Add(_coordinator.CreateJobFromMediaCandidate(option.Candidate, SaveDirectory, jobs));
        }

        return jobs;
    }
}
