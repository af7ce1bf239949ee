/*
 * Describes one download as it is stored and tracked: source and headers, file paths, byte counts,
 * checksum data, stream and extraction options, and its segments. ProgressPercent is derived from
 * the byte counts and is left out of JSON. InitializeFilePaths fills the target, temporary and
 * state paths from the save directory and file name.
 */
using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class DownloadJob
{
    /// <summary>
    /// A new Guid on each construction; a value read from JSON replaces it.
    /// </summary>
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
    public DownloadCategory Category { get; set; } = DownloadCategory.General;
    public DownloadStatus Status { get; set; } = DownloadStatus.Queued;
    public int MaxConnections { get; set; } = 8;
    public long SpeedLimitBytesPerSec { get; set; }
    /// <summary>
    /// Header names are looked up case-insensitively, so "referer" and "Referer" are the same key.
    /// </summary>
    public Dictionary<string, string> CustomHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// "main" matches the Id of the first queue returned by DownloadQueueConfig.CreateDefaults.
    /// </summary>
    public string QueueId { get; set; } = "main";
    public PostDownloadAction PostAction { get; set; } = PostDownloadAction.None;
    public string ChecksumAlgorithm { get; set; } = "SHA-256";
    public string? ExpectedChecksum { get; set; }
    public string? ComputedChecksum { get; set; }
    public bool? ChecksumMatched { get; set; }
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

    [JsonIgnore]
    public double ProgressPercent
    {
        get
        {
            // Unknown or zero size: report 100 only once Completed, otherwise 0.
            if (TotalBytes <= 0)
            {
                return Status == DownloadStatus.Completed ? 100 : 0;
            }

            // E.g. 250 of 1000 bytes gives 25; the clamp holds an overshoot such as 1100 of 1000
            // at 100.
            return Math.Clamp((double)DownloadedBytes / TotalBytes * 100d, 0, 100);
        }
    }

    public List<DownloadSegment> Segments { get; set; } = [];

    public void InitializeFilePaths()
    {
        // An existing TargetFilePath is kept; it is built only when blank and both parts are
        // present.
        if (string.IsNullOrWhiteSpace(TargetFilePath) && !string.IsNullOrWhiteSpace(SaveDirectory) && !string.IsNullOrWhiteSpace(FileName))
        {
            TargetFilePath = Path.Combine(SaveDirectory, FileName);
        }

        // Temp and state paths are rederived from the target on each call, e.g. C:\D\a.zip gives
        // a.zip.fdmpart and a.zip.fdmstate.json beside it; with no target they stay unchanged.
        if (!string.IsNullOrWhiteSpace(TargetFilePath))
        {
            TempFilePath = TargetFilePath + ".fdmpart";
            StateFilePath = TargetFilePath + ".fdmstate.json";
        }
    }
}
