/*
 * Mutable description of a detected media stream: its page and stream URLs, format hints, size
 * estimate, request headers and optional playlist, clip and subtitle settings. Every property is
 * settable, so callers can fill it in after construction.
 */
using System;
using System.Collections.Generic;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class MediaStreamCandidate
{
    /// <summary>
    /// Defaults to a new GUID as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string PageUrl { get; set; } = string.Empty;
    public string StreamUrl { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public string? Extension { get; set; }
    public string? Resolution { get; set; }
    public long EstimatedSizeBytes { get; set; }
    public bool IsHls { get; set; }
    public bool HasVideo { get; set; } = true;
    public bool HasAudio { get; set; } = true;
    /// <summary>
    /// Keys compare case-insensitively, so differently cased header names share one entry.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime DetectedAtUtc { get; set; } = DateTime.UtcNow;

    public bool IsYtDlpManaged { get; set; }

    public string? YtDlpFormatSelector { get; set; }

    public bool IsPlaylistTrack { get; set; }

    public string? PlaylistTitle { get; set; }

    public int? PlaylistIndex { get; set; }

    public double? DurationSeconds { get; set; }

    public string? ThumbnailUrl { get; set; }

    public string? ClipSectionRange { get; set; }

    public bool EmbedSubtitles { get; set; }
}
