using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class DownloadJob
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Url { get; set; } = string.Empty;

    public string? PageReferer { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string SaveDirectory { get; set; } = string.Empty;

    public string TargetFilePath { get; set; } = string.Empty;

    public string TempFilePath { get; set; } = string.Empty;

    public string StateFilePath { get; set; } = string.Empty;

    public long TotalBytes { get; set; }

    public long DownloadedBytes { get; set; }

    public bool SupportsRange { get; set; }

    public string? ETag { get; set; }

    public string? LastModified { get; set; }

    public string? MimeType { get; set; }

    public DownloadStatus Status { get; set; }

    public long SpeedLimitBytesPerSec { get; set; }

    public DownloadCategory Category { get; set; } = DownloadCategory.General;

    public int MaxConnections { get; set; } = 8;

    public PostDownloadAction PostAction { get; set; }

    /// <summary>
    /// Header names compare case-insensitively, so "Cookie" and "cookie" are one entry.
    /// </summary>
    public Dictionary<string, string> CustomHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string? ExpectedChecksum { get; set; }

    public string? ComputedChecksum { get; set; }

    public bool? ChecksumMatched { get; set; }

    public string ChecksumAlgorithm { get; set; } = "SHA-256";

    /// <summary>
    /// Matches a DownloadQueueConfig Id; "main" is the Id of the first default queue.
    /// </summary>
    public string QueueId { get; set; } = "main";

    public bool IsHlsStream { get; set; }

    public HlsOutputFormat? TargetTsOutputFormat { get; set; }

    public bool IsYtDlpManaged { get; set; }

    public string? YtDlpFormatSelector { get; set; }

    public string? SelectedHlsVariantUrl { get; set; }

    public string? ThumbnailUrl { get; set; }

    public bool EmbedSubtitles { get; set; }

    public string? ClipSectionRange { get; set; }

    public bool AutoExtractAfterDownload { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime? CompletedAtUtc { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Not serialized; derived each read. With an unknown size (TotalBytes 0) it reports 100 only
    /// when Completed, else 0. Example: 250 of 1000 bytes gives 25.
    /// </summary>
    [JsonIgnore]
    public double ProgressPercent => TotalBytes > 0
        ? Math.Clamp((double)DownloadedBytes / TotalBytes * 100d, 0d, 100d)
        : Status == DownloadStatus.Completed ? 100d : 0d;

    public List<DownloadSegment> Segments { get; set; } = [];

    /// <summary>
    /// Only fills TargetFilePath when it is blank and both parts are present, so an explicit path
    /// is kept; temp and state paths are always rebuilt from the target.
    /// </summary>
    public void InitializeFilePaths()
    {
        if (string.IsNullOrWhiteSpace(TargetFilePath) &&
            !string.IsNullOrWhiteSpace(SaveDirectory) &&
            !string.IsNullOrWhiteSpace(FileName))
        {
            TargetFilePath = Path.Combine(SaveDirectory, FileName);
        }

        if (!string.IsNullOrWhiteSpace(TargetFilePath))
        {
            // Example: "C:\d\a.zip" gives "C:\d\a.zip.fdmpart" and "C:\d\a.zip.fdmstate.json".
            TempFilePath = TargetFilePath + ".fdmpart";
            StateFilePath = TargetFilePath + ".fdmstate.json";
        }
    }
}
