using System.IO;
using System.IO.Compression;

namespace Synolin.DownloadManager.Services;

public sealed record ArchiveExtractionResult(bool Success, string? ExtractedDirectory, string? ErrorMessage);

public static class ArchiveExtractionService
{
    /// <summary>
    /// Only .zip archives are extracted; the framework reads no other archive format.
    /// </summary>
    public static bool IsSupportedArchive(string? path) =>
        !string.IsNullOrWhiteSpace(path) && path.Trim().EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extracts into a folder named after the archive, beside it.
    /// </summary>
    public static async Task<ArchiveExtractionResult> ExtractArchiveAsync(string archivePath, CancellationToken cancellationToken = default)
    {
        var targetDirectory = Path.Combine(Path.GetDirectoryName(archivePath) ?? string.Empty, Path.GetFileNameWithoutExtension(archivePath));
        try
        {
            await ZipFile.ExtractToDirectoryAsync(archivePath, targetDirectory, overwriteFiles: true, cancellationToken).ConfigureAwait(false);
            return new ArchiveExtractionResult(true, targetDirectory, null);
        }
        catch (Exception ex)
        {
            return new ArchiveExtractionResult(false, null, ex.Message);
        }
    }
}
