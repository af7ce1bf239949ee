/*
 * Opens a torrent's video or audio file in the shell's default player. IsPlayableMedia checks the
 * file against a fixed extension list. PreviewFile picks the finished file or its ".!mt" partial
 * twin and opens a finished, completed file directly. Otherwise it copies at most the first 64 MiB
 * into a preview folder under local app data and opens that copy. CopyLeadingBytes opens the
 * source with ReadWrite and Delete sharing, so the read can go ahead while another handle is still
 * writing the file.
 */
using System.Diagnostics;
using System.IO;

namespace Synolin.DownloadManager.Services;

public static class TorrentMediaPreviewService
{
    /// <summary>
    /// The comparer ignores case, so ".MKV" matches ".mkv".
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".avi", ".mov", ".webm", ".m4v", ".ts", ".flv",
        ".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".opus",
    };

    public static bool IsPlayableMedia(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // Path.GetExtension keeps the leading dot, which matches the set entries; a name with no
        // extension yields an empty string and fails.
        return MediaExtensions.Contains(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Dùng file đã tải xong; nếu đang tải thì mở bản sao phần đầu (tránh xung đột khóa với tiến trình tải torrent).
    /// </summary>
    public static (bool Success, string Message) PreviewFile(string? fullPath, bool isCompleted)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || !IsPlayableMedia(fullPath))
        {
            return (false, "Chỉ hỗ trợ xem trước tệp video hoặc âm thanh.");
        }

        // Partial data is looked for at the full path plus ".!mt"; the finished path wins when
        // both exist.
        var partialPath = fullPath + ".!mt";
        var sourceFile = File.Exists(fullPath) ? fullPath : File.Exists(partialPath) ? partialPath : null;
        if (string.IsNullOrWhiteSpace(sourceFile))
        {
            return (false, "Tệp chưa có dữ liệu trên ổ đĩa để xem trước.");
        }

        // sourceFile can only be fullPath or partialPath, so this is true only when the item is
        // completed and its final file exists. A completed item whose data is still in the partial
        // file takes the copy route.
        if (isCompleted && string.Equals(sourceFile, fullPath, StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
            return (true, $"Đang mở: {Path.GetFileName(fullPath)}");
        }

        var extension = Path.GetExtension(fullPath);
        var previewDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SynolinTorrent", "preview");
        Directory.CreateDirectory(previewDir);
        // The fixed name is reused, so each preview overwrites the previous copy.
        var previewPath = Path.Combine(previewDir, $"preview{extension}");

        // The cap is 64 × 1024 × 1024 = 67,108,864 bytes.
        const long previewBytes = 64L * 1024 * 1024;
        try
        {
            var copied = CopyLeadingBytes(sourceFile, previewPath, previewBytes);
            if (copied <= 0)
            {
                return (false, "Chưa đủ dữ liệu phần đầu để xem trước.");
            }
        }
        catch (IOException)
        {
            // When the copy to the fixed name throws IOException, the copy is retried into a new
            // GUID-named file. An exception from this retry is not caught and reaches the caller.
            previewPath = Path.Combine(previewDir, $"preview_{Guid.NewGuid():N}{extension}");
            var copied = CopyLeadingBytes(sourceFile, previewPath, previewBytes);
            if (copied <= 0)
            {
                return (false, "Chưa đủ dữ liệu phần đầu để xem trước.");
            }
        }

        Process.Start(new ProcessStartInfo(previewPath) { UseShellExecute = true });
        return (true, $"Đang mở bản xem trước: {Path.GetFileName(fullPath)}");
    }

    private static long CopyLeadingBytes(string sourcePath, string destinationPath, long maxBytes)
    {
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A 10 MB partial file copies all 10 MB, and a 100 MB file copies 64 MiB. An empty source
        // returns 0 before the destination file is created.
        var toCopy = Math.Min(maxBytes, source.Length);
        if (toCopy <= 0)
        {
            return 0;
        }

        using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[80 * 1024];
        long copied = 0;
        while (copied < toCopy)
        {
            // Each read asks for at most 80 KiB and never more than the bytes still owed, so the
            // int cast cannot overflow.
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, toCopy - copied));
            if (read <= 0)
            {
                // The loop ends early if the file yields fewer bytes than its reported Length, and
                // the shorter count is returned.
                break;
            }

            destination.Write(buffer, 0, read);
            copied += read;
        }

        return copied;
    }
}
