/*
 * Immutable record of what probing a URL returned: the final address, size, range support, ETag
 * and Last-Modified values, and HLS detection, with optional error text and resolved referer and
 * cookie headers.
 */
using System.Text.Json.Serialization;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed record UrlProbeResult(
    string FinalUrl, 
    string? SuggestedFileName, 
    long ContentLength, 
    bool SupportsRange, 
    string? ETag, 
    string? LastModified, 
    string? ContentType, 
    bool IsHlsPlaylist, 
    int HttpStatusCode,
    string? ErrorMessage = null,
    string? ResolvedReferer = null,
    string? ResolvedCookieHeader = null);
