namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Represents a tracker associated with a torrent, including its URL, tier, and status information.
/// </summary>
/// <param name="Url">The tracker announce URL.</param>
/// <param name="Tier">The tier number for announce ordering.</param>
/// <param name="Status">The current tracker status.</param>
/// <param name="Message">A human-readable status or error message from the tracker.</param>
/// <param name="MinUpdateSeconds">The minimum update interval in seconds.</param>
public sealed record TrackerEntry(
    string Url,
    int Tier,
    string Status,
    string Message,
    int MinUpdateSeconds);
