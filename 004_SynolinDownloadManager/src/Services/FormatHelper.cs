/*
 * Turns byte counts, speeds, remaining times, and status or category values into the short strings
 * shown in the UI. Sizes and speeds step in units of 1024. Status and category get fixed labels;
 * an unlisted status falls back to its enum name and an unlisted category to the last label.
 */
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Services;

public static class FormatHelper
{
    /// <summary>
    /// Negative values mean unknown and show as "--".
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
            // Bands meet exactly at each limit: 1536 bytes gives 1.5 KB, while 1048575 bytes
            // rounds to 1024.0 KB rather than 1.0 MB.
            return $"{bytes / 1024.0:0.0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.0} MB";
        }

        // Everything from 1 GB up stays in GB with two decimals; no larger unit is used.
        return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
    }

    public static string FormatSpeed(double bytesPerSec)
    {
        // Zero or a negative speed is shown as 0 KB/s instead of a byte figure.
        if (bytesPerSec <= 0)
        {
            return "0 KB/s";
        }

        if (bytesPerSec < 1024)
        {
            return $"{bytesPerSec:0} B/s";
        }

        if (bytesPerSec < 1024 * 1024)
        {
            return $"{bytesPerSec / 1024.0:0.0} KB/s";
        }

        return $"{bytesPerSec / (1024.0 * 1024):0.00} MB/s";
    }

    public static string FormatEta(TimeSpan? eta)
    {
        // A time of 100 hours or more is shown as unknown, just like a negative one.
        if (eta is null || eta.Value.TotalSeconds < 0 || eta.Value.TotalHours >= 100)
        {
            return "--";
        }

        if (eta.Value.TotalHours >= 1)
        {
            // Whole hours come from TotalHours, which can exceed 24, and Minutes is the 0–59
            // remainder; 90 minutes gives TotalHours 1.5 and so "1g 30p".
            return $"{(int)eta.Value.TotalHours}g {eta.Value.Minutes}p";
        }

        if (eta.Value.TotalMinutes >= 1)
        {
            return $"{eta.Value.Minutes}p {eta.Value.Seconds}g";
        }

        return $"{eta.Value.Seconds}g";
    }

    public static string FormatStatus(DownloadStatus status) => status switch
    {
        DownloadStatus.Queued => "Đang chờ",
        DownloadStatus.Probing => "Đang kiểm tra",
        DownloadStatus.Downloading => "Đang tải",
        DownloadStatus.Merging => "Đang ghép",
        DownloadStatus.Assembling => "Đang hoàn thiện tệp",
        DownloadStatus.VerifyingChecksum => "Đang kiểm tra mã băm",
        DownloadStatus.Paused => "Tạm dừng",
        DownloadStatus.Completed => "Hoàn tất",
        DownloadStatus.Failed => "Lỗi",
        DownloadStatus.Canceled => "Đã hủy",
        _ => status.ToString(),
    };

    public static string FormatCategory(DownloadCategory category) => category switch
    {
        DownloadCategory.Compressed => "Tệp nén",
        DownloadCategory.Programs => "Chương trình",
        DownloadCategory.Video => "Video",
        DownloadCategory.Music => "Nhạc",
        DownloadCategory.Documents => "Tài liệu",
        DownloadCategory.General => "Chung",
        _ => "Tất cả",
    };
}
