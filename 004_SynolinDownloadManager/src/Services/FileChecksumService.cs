/*
 * Hashes a file on disk and returns the digest as lowercase hex. The algorithm name is upper-cased
 * before matching, so "sha-512" also works, and any unrecognised name falls back to SHA-256.
 */
using System.IO;
using System.Security.Cryptography;

namespace Synolin.DownloadManager.Services;

public static class FileChecksumService
{
    /// <summary>
    /// Returns the lowercase hex hash of the file for "SHA-256", "SHA-512", "MD5" or "SHA-1".
    /// </summary>
    public static async Task<string> ComputeFileHashAsync(string filePath, string algorithm, CancellationToken cancellationToken = default)
    {
        using HashAlgorithm hasher = algorithm.ToUpperInvariant() switch
        {
            "SHA-512" => SHA512.Create(),
            "MD5" => MD5.Create(),
            "SHA-1" => SHA1.Create(),
            _ => SHA256.Create()
        };
        // The file is read asynchronously with a 64 KB (1 << 16) buffer and opened with read
        // sharing, so other readers can keep it open.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        var hash = await hasher.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }
}
