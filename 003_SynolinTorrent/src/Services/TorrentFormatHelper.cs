/*
 * Turns raw torrent numbers and enum values into short display strings for the UI: sizes and
 * speeds in 1024-based units, remaining time, and Vietnamese labels for statuses, categories,
 * priorities and transfer stages.
 */
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;

namespace Synolin.Torrent.Services;

public static class TorrentFormatHelper
{
    /// <summary>
    /// The unit steps up at each power of 1024, with one decimal up to MB and two for GB. For
    /// example, 1536 gives 1.5 KB and 5,368,709,120 gives 5.00 GB. A negative size shows as --. The
    /// decimal separator follows the current culture.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            return "--";
        }

        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024L * 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.0} MB";
        }

        return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
    }

    /// <summary>
    /// A zero or negative speed shows as 0 KB/s rather than 0 B/s. There is no GB/s step, so 2
    /// GiB/s shows as 2048.00 MB/s.
    /// </summary>
    public static string FormatSpeed(long bytesPerSec)
    {
        if (bytesPerSec <= 0)
        {
            return "0 KB/s";
        }

        if (bytesPerSec < 1024)
        {
            return $"{bytesPerSec} B/s";
        }

        if (bytesPerSec < 1024L * 1024)
        {
            return $"{bytesPerSec / 1024.0:0.0} KB/s";
        }

        return $"{bytesPerSec / (1024.0 * 1024):0.00} MB/s";
    }

    /// <summary>
    /// An unknown, negative or 100-hour-plus estimate shows --. Hours are truncated and followed by
    /// the minutes component, so 90 minutes gives 1g 30p and 75 seconds gives 1p 15g.
    /// </summary>
    public static string FormatEta(TimeSpan? eta)
    {
        if (eta is null || eta.Value.TotalSeconds < 0)
        {
            return "--";
        }

        if (eta.Value.TotalHours >= 100)
        {
            return "--";
        }

        if (eta.Value.TotalHours >= 1)
        {
            return $"{(int)eta.Value.TotalHours}g {eta.Value.Minutes}p";
        }

        if (eta.Value.TotalMinutes >= 1)
        {
            return $"{eta.Value.Minutes}p {eta.Value.Seconds}g";
        }

        return $"{eta.Value.Seconds}g";
    }

    /// <summary>
    /// Statuses without a label fall back to the enum name.
    /// </summary>
    public static string FormatStatus(TorrentItemStatus status)
    {
        return status switch
        {
            TorrentItemStatus.Queued => "Đang chờ",
            TorrentItemStatus.FetchingMetadata => "Đang lấy thông tin",
            TorrentItemStatus.Hashing => "Đang kiểm tra dữ liệu",
            TorrentItemStatus.Downloading => "Đang tải xuống",
            TorrentItemStatus.Seeding => "Đang chia sẻ",
            TorrentItemStatus.Paused => "Tạm dừng",
            TorrentItemStatus.Stopped => "Đã dừng",
            TorrentItemStatus.Completed => "Hoàn tất",
            TorrentItemStatus.Error => "Lỗi",
            _ => status.ToString(),
        };
    }

    /// <summary>
    /// Any value outside the five listed categories gets the last arm's label.
    /// </summary>
    public static string FormatCategory(TorrentCategory category)
    {
        return category switch
        {
            TorrentCategory.Video => "Phim / Video",
            TorrentCategory.Software => "Phần mềm / ISO",
            TorrentCategory.Music => "Nhạc",
            TorrentCategory.Documents => "Tài liệu",
            TorrentCategory.Other => "Khác",
            _ => "Tất cả",
        };
    }

    /// <summary>
    /// Normal and any unlisted priority share the default label.
    /// </summary>
    public static string FormatPriority(TorrentFilePriority priority)
    {
        return priority switch
        {
            TorrentFilePriority.DoNotDownload => "Bỏ qua",
            TorrentFilePriority.Low => "Thấp",
            TorrentFilePriority.High => "Cao",
            TorrentFilePriority.Highest => "Tối đa",
            _ => "Bình thường",
        };
    }

    /// <summary>
    /// Stages other than the three listed share the waiting label.
    /// </summary>
    public static string FormatNodeTransferStage(TorrentNodeTransferStage stage)
    {
        return stage switch
        {
            TorrentNodeTransferStage.Skipped => "Bỏ qua",
            TorrentNodeTransferStage.Completed => "Hoàn tất",
            TorrentNodeTransferStage.Downloading => "Đang tải",
            _ => "Chờ tải",
        };
    }
}
