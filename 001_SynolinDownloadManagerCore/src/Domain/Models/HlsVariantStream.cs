namespace Synolin.DownloadManager.Core.Domain.Models;

/// <summary>
/// Biến thể luồng HLS (độ phân giải khác nhau) từ tệp Master Playlist.
/// </summary>
public sealed record HlsVariantStream(
    Uri Uri,
    long Bandwidth,
    string? Resolution,
    string? Codecs,
    string? Name);
