namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Represents a peer currently connected to the torrent, including endpoint,
/// client name, progress, and speed information.
/// </summary>
/// <param name="Endpoint">The IP address and port (e.g., "192.168.1.1:51413").</param>
/// <param name="IpAddress">The IP address portion of the endpoint.</param>
/// <param name="ClientName">The peer client name and version (if available).</param>
/// <param name="Flags">Connection and state flags.</param>
/// <param name="ProgressPercent">The peer piece download progress.</param>
/// <param name="DownloadSpeedBytesPerSec">Current download speed from this peer in bytes per second.</param>
/// <param name="UploadSpeedBytesPerSec">Current upload speed to this peer in bytes per second.</param>
/// <param name="IsSeeder">Indicates whether the peer is a seeder (has all pieces).</param>
public sealed record PeerEntry(
    string Endpoint,
    string IpAddress,
    string ClientName,
    string Flags,
    double ProgressPercent,
    long DownloadSpeedBytesPerSec,
    long UploadSpeedBytesPerSec,
    bool IsSeeder);
