using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

/// <summary>
/// One row of a job's segment list. For an HLS stream a segment is a media piece rather than a
/// byte range, so the range text is left out.
/// </summary>
public partial class SegmentViewModel : ObservableObject
{
    private DownloadSegment _segment;
    private bool _isHls;

    public SegmentViewModel(DownloadSegment segment, bool isHls)
    {
        _segment = segment;
        _isHls = isHls;
    }

    public int Index => _segment.Index;
    public SegmentStatus Status => _segment.Status;
    public double ProgressPercent => _segment.TotalBytes > 0 ? _segment.DownloadedBytes * 100.0 / _segment.TotalBytes : 0;
    public string RangeText => _isHls ? string.Empty : $"{_segment.StartOffset:N0} – {_segment.EndOffset:N0}";
    public string DownloadedText => _isHls || _segment.TotalBytes <= 0
        ? FormatHelper.FormatBytes(_segment.DownloadedBytes)
        : $"{FormatHelper.FormatBytes(_segment.DownloadedBytes)} / {FormatHelper.FormatBytes(_segment.TotalBytes)}";
    public string SpeedText => FormatHelper.FormatSpeed(_segment.CurrentSpeedBytesPerSec);
    public string? LastError => _segment.LastError;

    public void UpdateFrom(DownloadSegment segment, bool isHls)
    {
        _segment = segment;
        _isHls = isHls;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Re-raises the status so bindings re-read it after the theme resources change.
    /// </summary>
    public void RefreshStatusBinding() => OnPropertyChanged(nameof(Status));
}
