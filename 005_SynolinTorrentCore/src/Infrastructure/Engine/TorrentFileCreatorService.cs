using MonoTorrent;
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Infrastructure.Engine;

/// <summary>
/// The Create Torrent job: hashes a file or folder into a .torrent with the chosen trackers
/// (one tier each), web seeds, comment, piece size and private flag, and writes it to the output path.
/// </summary>
public sealed class TorrentFileCreatorService
{
    /// <summary>Writes the .torrent and returns its path; hashing progress is reported as it runs.</summary>
    public async Task<string> CreateTorrentAsync(
        TorrentCreateOptions options,
        IProgress<TorrentCreationProgress>? progress,
        CancellationToken cancellationToken)
    {
        var creator = new TorrentCreator
        {
            Comment = string.IsNullOrWhiteSpace(options.Comment) ? null : options.Comment,
            CreatedBy = "Synolin Torrent",
            Private = options.IsPrivate,
            PieceLength = options.PieceLengthBytes
        };
        foreach (var tracker in options.Trackers)
        {
            creator.Announces.Add([tracker]);
        }

        creator.GetrightHttpSeeds.AddRange(options.WebSeeds);
        creator.Hashed += (_, e) => progress?.Report(new TorrentCreationProgress(e.OverallCompletion, e.CurrentFile));

        byte[] data = await creator.CreateAsync(options.SourcePath, cancellationToken);
        string? folder = Path.GetDirectoryName(Path.GetFullPath(options.OutputTorrentPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(options.OutputTorrentPath, data, cancellationToken);
        return options.OutputTorrentPath;
    }
}
