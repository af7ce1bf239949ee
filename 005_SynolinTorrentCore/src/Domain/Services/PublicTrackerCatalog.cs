namespace Synolin.Torrent.Core.Domain.Services;

/// <summary>Open public trackers added to non-private torrents to find more peers.</summary>
public static class PublicTrackerCatalog
{
    public static IReadOnlyList<string> DefaultTrackers { get; } =
    [
        "udp://tracker.opentrackr.org:1337/announce",
        "udp://open.stealth.si:80/announce",
        "udp://tracker.torrent.eu.org:451/announce",
        "udp://exodus.desync.com:6969/announce"
    ];
}
