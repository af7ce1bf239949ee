/*
 * Turns a torrent's flat list of file entries into a folder tree for display, where each folder
 * carries summed sizes, downloaded bytes, file counts and a progress percent, and decides which
 * folders start expanded. It also filters entries for the progress view and maps a node's numbers
 * to a transfer stage. BuildTree makes one pass over the entries, creating each folder the first
 * time its path is seen, then a second pass over the folders to derive progress and expansion.
 */
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Domain.Services;

/// <summary>A folder or file of a torrent's file tree; folder totals are the sums of their files.</summary>
public sealed class TorrentFileTreeNode
{
    public string Name { get; init; } = string.Empty;
    public string FullRelativePath { get; init; } = string.Empty;
    public bool IsFolder { get; init; }
    public int Depth { get; init; }
    public int LeafFileCount { get; set; }
    public bool DefaultExpanded { get; set; }
    public long SizeBytes { get; set; }
    public long DownloadedBytes { get; set; }
    public double ProgressPercent { get; set; }
    public TorrentFilePriority Priority { get; init; } = TorrentFilePriority.Normal;
    public List<TorrentFileTreeNode> Children { get; } = [];
}

/// <summary>Builds the file tree from the flat file list, filters the progress list and labels each node's stage.</summary>
public static class TorrentFileTreeBuilder
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>
    /// Folders open by default when they hold at most <paramref name="autoExpandMaxLeaves"/> files,
    /// and root folders always when <paramref name="expandRootFolders"/> is set.
    /// </summary>
    public static IReadOnlyList<TorrentFileTreeNode> BuildTree(
        IReadOnlyList<TorrentFileEntry> entries, int autoExpandMaxLeaves, bool expandRootFolders)
    {
        var roots = new List<TorrentFileTreeNode>();
        // Keyed by the '/'-joined path and compared case-insensitively, so "A/b" and "a/B" share
        // one node, which keeps the name from the first entry seen.
        var folders = new Dictionary<string, TorrentFileTreeNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            string[] parts = entry.RelativePath.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            List<TorrentFileTreeNode> siblings = roots;
            string path = string.Empty;
            // Every part but the last is a folder; a path with no separator goes straight into the
            // roots.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                path = path.Length == 0 ? parts[i] : path + "/" + parts[i];
                if (!folders.TryGetValue(path, out var folder))
                {
                    folder = new TorrentFileTreeNode { Name = parts[i], FullRelativePath = path, IsFolder = true, Depth = i };
                    folders[path] = folder;
                    siblings.Add(folder);
                }

                // Each folder on the path adds the file's numbers, so a file at "a/b/c.txt" counts
                // in both "a" and "a/b".
                folder.LeafFileCount++;
                folder.SizeBytes += entry.SizeBytes;
                folder.DownloadedBytes += entry.DownloadedBytes;
                siblings = folder.Children;
            }

            // An empty or separator-only path yields no parts; the leaf then keeps the raw path as
            // its name, at depth 0.
            siblings.Add(new TorrentFileTreeNode
            {
                Name = parts.Length > 0 ? parts[^1] : entry.RelativePath,
                FullRelativePath = entry.RelativePath,
                Depth = Math.Max(0, parts.Length - 1),
                LeafFileCount = 1,
                SizeBytes = entry.SizeBytes,
                DownloadedBytes = entry.DownloadedBytes,
                ProgressPercent = entry.ProgressPercent,
                Priority = entry.Priority
            });
        }

        foreach (var folder in folders.Values)
        {
            // For example, 300 of 1200 bytes gives 25.0; a folder holding only zero-size files
            // shows 0.
            folder.ProgressPercent = folder.SizeBytes > 0 ? folder.DownloadedBytes * 100.0 / folder.SizeBytes : 0;
            folder.DefaultExpanded = folder.LeafFileCount <= autoExpandMaxLeaves || (expandRootFolders && folder.Depth == 0);
        }

        return roots;
    }

    /// <summary>The files listed in the progress tab: skipped ones only when <paramref name="showSkipped"/> is set.</summary>
    public static IReadOnlyList<TorrentFileEntry> FilterEntriesForProgress(IReadOnlyList<TorrentFileEntry> entries, bool showSkipped) =>
        showSkipped ? entries : entries.Where(e => e.Priority != TorrentFilePriority.DoNotDownload).ToList();

    public static TorrentNodeTransferStage EvaluateTransferStage(bool isSkipped, long sizeBytes, long downloadedBytes, double progressPercent)
    {
        if (isSkipped) return TorrentNodeTransferStage.Skipped;
        // Either the percent or the byte count can mark completion; a zero-size file is complete
        // only through its percent.
        if (progressPercent >= 100 || (sizeBytes > 0 && downloadedBytes >= sizeBytes)) return TorrentNodeTransferStage.Completed;
        return downloadedBytes > 0 || progressPercent > 0 ? TorrentNodeTransferStage.Downloading : TorrentNodeTransferStage.Pending;
    }
}
