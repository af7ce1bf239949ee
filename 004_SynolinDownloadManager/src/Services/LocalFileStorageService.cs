using System.IO;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Services;

public static class LocalFileStorageService
{
    /// <summary>
    /// Returns a path in the directory that no file and no job uses yet, adding " (1)", " (2)" …
    /// before the extension. The directory is created when missing.
    /// </summary>
    public static string AllocateUniqueFilePath(string directory, string fileName) =>
        AllocateUniqueFilePath(directory, fileName, []);

    public static string AllocateUniqueFilePath(string directory, string fileName, IEnumerable<string> takenPaths)
    {
        Directory.CreateDirectory(directory);
        var taken = new HashSet<string>(takenPaths.Where(p => !string.IsNullOrWhiteSpace(p)), StringComparer.OrdinalIgnoreCase);
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var candidate = Path.Combine(directory, fileName);
        for (var i = 1; File.Exists(candidate) || taken.Contains(candidate); i++)
        {
            candidate = Path.Combine(directory, $"{baseName} ({i}){extension}");
        }

        return candidate;
    }

    /// <summary>
    /// Removes the job's partial download and resume state; the finished file is left in place.
    /// </summary>
    public static void DeleteJobArtifacts(DownloadJob job)
    {
        foreach (var path in new[] { job.TempFilePath, job.StateFilePath })
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // A file still held by another process is left behind.
            }
        }
    }
}
