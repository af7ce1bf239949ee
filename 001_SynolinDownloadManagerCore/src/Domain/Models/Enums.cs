/*
 * Declares the fixed option sets used for downloads: the lifecycle states of a whole download and
 * of each segment, category filters, follow-up actions after a file or queue, and HLS or container
 * output formats.
 */
namespace Synolin.DownloadManager.Core.Domain.Models;

public enum DownloadStatus
{
    Queued,
    Probing,
    Downloading,
    Merging,
    Assembling,
    VerifyingChecksum,
    Paused,
    Completed,
    Failed,
    Canceled,
    Scheduled,
    Converting
}

public enum SegmentStatus
{
    Pending,
    Connecting,
    Receiving,
    Completed,
    Failed,
    Paused,
    /// <summary>
    /// Downloading is declared after Paused, so its underlying value is 6 rather than sitting next
    /// to Receiving (2).
    /// </summary>
    Downloading
}

public enum DownloadCategory
{
    All,
    Compressed,
    Programs,
    Video,
    Music,
    Documents,
    General
}

public enum PostDownloadAction
{
    None,
    OpenFile,
    OpenFolder,
    ShutdownPc
}

public enum PostQueueAction
{
    None,
    ExitApp,
    ShutdownPc
}

public enum HlsOutputFormat
{
    Auto,
    Ts,
    Mp4,
    Mkv
}

public enum MediaContainerFormat
{
    Mp4,
    Mkv,
}
