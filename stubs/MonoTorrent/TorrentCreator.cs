// Stand-in for the MonoTorrent library (no network): builds a v1 .torrent from a file or folder with SHA-1 piece hashes.
using System.Security.Cryptography;

namespace MonoTorrent;

public sealed class TorrentCreatorEventArgs(string currentFile, double overallCompletion) : EventArgs
{
    public string CurrentFile => currentFile;
    /// <summary>Share of all bytes hashed so far, 0 to 100.</summary>
    public double OverallCompletion => overallCompletion;
}

public sealed class TorrentCreator
{
    public List<List<string>> Announces { get; } = [];
    public List<string> GetrightHttpSeeds { get; } = [];
    public string? Comment { get; set; }
    public string? CreatedBy { get; set; }
    public bool Private { get; set; }
    /// <summary>0 picks <see cref="RecommendedPieceSize"/> for the total size.</summary>
    public int PieceLength { get; set; }

    public event EventHandler<TorrentCreatorEventArgs>? Hashed;

    /// <summary>Aims at about 1500 pieces, between 16 KiB and 16 MiB, a power of two.</summary>
    public static int RecommendedPieceSize(long totalSize)
    {
        int size = 16 * 1024;
        while (size < 16 * 1024 * 1024 && totalSize / size > 1500) size *= 2;
        return size;
    }

    /// <summary>Returns the bencoded .torrent for <paramref name="sourcePath"/> (a file, or a folder taken recursively).</summary>
    public async Task<byte[]> CreateAsync(string sourcePath, CancellationToken token = default)
    {
        // This stub takes a path, returns the encoded bytes and writes only v1 metadata;
        // MonoTorrent's creator reads from a file source, returns a BEncodedDictionary and can
        // also build v2 and hybrid torrents.
        bool isFolder = Directory.Exists(sourcePath);
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
        List<string> files = isFolder
            ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList()
            : File.Exists(root) ? [root] : throw new FileNotFoundException("Source not found.", sourcePath);
        long total = files.Sum(f => new FileInfo(f).Length);
        int pieceLength = PieceLength > 0 ? PieceLength : RecommendedPieceSize(total);

        using var pieces = new MemoryStream();
        var buffer = new byte[pieceLength];
        int filled = 0;
        long hashed = 0;
        foreach (string file in files)
        {
            await using FileStream fs = File.OpenRead(file);
            int read;
            while ((read = await fs.ReadAsync(buffer.AsMemory(filled), token).ConfigureAwait(false)) > 0)
            {
                filled += read;
                hashed += read;
                if (filled == pieceLength)
                {
                    pieces.Write(SHA1.HashData(buffer));
                    filled = 0;
                }
                Hashed?.Invoke(this, new TorrentCreatorEventArgs(file, total == 0 ? 100 : hashed * 100.0 / total));
            }
        }
        if (filled > 0) pieces.Write(SHA1.HashData(buffer.AsSpan(0, filled)));

        var info = new Dictionary<string, object> { ["name"] = Path.GetFileName(root), ["piece length"] = pieceLength, ["pieces"] = pieces.ToArray() };
        if (Private) info["private"] = 1;
        if (isFolder)
            info["files"] = files.Select(f => new Dictionary<string, object>
            {
                ["length"] = new FileInfo(f).Length,
                ["path"] = Path.GetRelativePath(root, f).Split(Path.DirectorySeparatorChar).Cast<object>().ToList()
            }).ToList();
        else
            info["length"] = total;

        var torrent = new Dictionary<string, object> { ["info"] = info, ["creation date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        var tiers = Announces.Where(t => t.Count > 0).ToList();
        if (tiers.Count > 0)
        {
            torrent["announce"] = tiers[0][0];
            torrent["announce-list"] = tiers;
        }
        if (GetrightHttpSeeds.Count > 0) torrent["url-list"] = GetrightHttpSeeds;
        if (!string.IsNullOrEmpty(Comment)) torrent["comment"] = Comment;
        if (!string.IsNullOrEmpty(CreatedBy)) torrent["created by"] = CreatedBy;
        return BEncodedWriter.Encode(torrent);
    }
}
