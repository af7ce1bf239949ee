using System.Globalization;
using System.Security.Cryptography;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Infrastructure.Http;

/// <summary>
/// AES-128 CBC decryption of HLS segments (#EXT-X-KEY METHOD=AES-128, PKCS7 padding).
/// </summary>
public static class HlsSegmentDecryptor
{
    /// <summary>
    /// Uses the playlist IV ("0x" and 32 hex digits) when given; otherwise the media sequence
    /// number as a 16-byte big-endian value, as the HLS specification says.
    /// </summary>
    public static byte[] BuildIv(string? keyIv, long sequence)
    {
        var iv = new byte[16];
        if (!string.IsNullOrWhiteSpace(keyIv))
        {
            var hex = keyIv.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
            var bytes = Convert.FromHexString(hex.PadLeft(32, '0'));
            Array.Copy(bytes, bytes.Length - 16, iv, 0, 16);
            return iv;
        }

        for (var i = 15; i >= 8; i--)
        {
            iv[i] = (byte)(sequence & 0xFF);
            sequence >>= 8;
        }

        return iv;
    }

    public static byte[] DecryptAes128Cbc(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
    }
}

/// <summary>
/// Some hosts disguise MPEG-TS segments behind a few bytes of another format (for example an
/// image header). When the payload does not start with a TS sync byte but a run of TS packets
/// (0x47 every 188 bytes) starts further in, the bytes before it are dropped. Anything else is
/// returned as it is.
/// </summary>
public static class HlsSegmentPayloadNormalizer
{
    private const byte SyncByte = 0x47;
    private const int PacketSize = 188;

    public static byte[] NormalizeSegmentBytes(byte[] raw)
    {
        if (raw.Length < PacketSize * 2 || raw[0] == SyncByte) return raw;

        var limit = Math.Min(raw.Length - PacketSize * 2, 64 * 1024);
        for (var i = 1; i <= limit; i++)
        {
            if (raw[i] == SyncByte && raw[i + PacketSize] == SyncByte &&
                (i + PacketSize * 2 >= raw.Length || raw[i + PacketSize * 2] == SyncByte))
            {
                return raw[i..];
            }
        }

        return raw;
    }
}

/// <summary>
/// Joins the downloaded part files (init.mp4 first when present, then seg_NNNNNNNN.ts in playlist
/// order) into the target file and removes the temporary folder.
/// </summary>
public static class HlsSegmentMerger
{
    public static async Task<long> MergeAndCleanupAsync(
        string targetFilePath,
        string tempFolder,
        IReadOnlyList<HlsMediaSegment> segments,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var parts = new List<string>();
        var initPath = Path.Combine(tempFolder, "init.mp4");
        if (File.Exists(initPath)) parts.Add(initPath);
        parts.AddRange(segments.Select(s => Path.Combine(tempFolder, $"seg_{s.Sequence.ToString("D8", CultureInfo.InvariantCulture)}.ts")));

        await using (var output = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            foreach (var part in parts)
            {
                if (!File.Exists(part)) throw new FileNotFoundException("Thiếu phân đoạn HLS đã tải.", part);
                await using var input = File.OpenRead(part);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
        }

        Directory.Delete(tempFolder, true);
        return new FileInfo(targetFilePath).Length;
    }
}
