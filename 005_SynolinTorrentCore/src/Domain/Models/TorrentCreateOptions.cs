namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// What the Create Torrent job packs: a file or folder, its trackers (one tier each), web seeds,
/// comment, piece size (0 picks one from the total size) and the private flag.
/// </summary>
public sealed class TorrentCreateOptions
{
    public string SourcePath { get; init; } = string.Empty;
    public string OutputTorrentPath { get; init; } = string.Empty;
    public IReadOnlyList<string> Trackers { get; init; } = [];
    public IReadOnlyList<string> WebSeeds { get; init; } = [];
    public string? Comment { get; init; }
    public int PieceLengthBytes { get; init; }
    public bool IsPrivate { get; init; }
    public bool StartSeedingImmediately { get; init; }
}

/// <summary>Hashing progress of a torrent being created: percent of all bytes, and the file being read.</summary>
public sealed record TorrentCreationProgress(double Percent, string CurrentFile);
