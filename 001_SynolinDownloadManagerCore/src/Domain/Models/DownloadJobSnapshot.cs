/*
 * Positional record holding one download job's status, byte counts, speed, optional remaining time
 * and segments; the error and log messages default to null.
 */
namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed record DownloadJobSnapshot(
    Guid JobId,
    DownloadStatus Status,
    long TotalBytes,
    long DownloadedBytes,
    double SpeedBytesPerSec,
    TimeSpan? EstimatedRemaining,
    bool SupportsRange,
    IReadOnlyList<DownloadSegment> Segments,
    string? ErrorMessage = null,
    string? LogMessage = null);
