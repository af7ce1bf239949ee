using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Infrastructure.Http;

/// <summary>
/// Fetches the update manifest (JSON, see AppUpdateManifest) from <see cref="ManifestUrl"/> and
/// downloads update packages, checking their SHA-256.
/// </summary>
public sealed class AppUpdateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Set from the app's settings (UpdateManifestUrl) before each check; empty means none is set.</summary>
    public string ManifestUrl { get; set; } = string.Empty;

    /// <summary>Returns the manifest, or null and the reason when it cannot be fetched or read.</summary>
    public async Task<(AppUpdateManifest? Manifest, string? Error)> FetchManifestAsync(CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(ManifestUrl, UriKind.Absolute, out Uri? uri))
            return (null, "Chưa cấu hình địa chỉ kiểm tra cập nhật.");

        try
        {
            using HttpResponseMessage response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, $"Máy chủ cập nhật trả về lỗi {(int)response.StatusCode}.");

            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            AppUpdateManifest? manifest = JsonSerializer.Deserialize<AppUpdateManifest>(json);
            return manifest is null || !Version.TryParse(manifest.Version.Trim().TrimStart('v', 'V'), out _)
                ? (null, "Thông tin cập nhật không hợp lệ.")
                : (manifest, null);
        }
        catch (JsonException)
        {
            return (null, "Thông tin cập nhật không hợp lệ.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (null, $"Không kết nối được máy chủ cập nhật: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads <paramref name="url"/> to <paramref name="destinationPath"/>, reporting whole
    /// percents when the size is known. With a hash given, a mismatch deletes the file and throws.
    /// </summary>
    public async Task DownloadPackageAsync(string url, string destinationPath, string? expectedSha256, IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (FileStream target = File.Create(destinationPath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read, lastPercent = -1;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                sha.AppendData(buffer, 0, read);
                received += read;
                int percent = total > 0 ? (int)(received * 100 / total.Value) : 0;
                if (percent != lastPercent) progress?.Report(lastPercent = percent);
            }
        }

        if (!string.IsNullOrWhiteSpace(expectedSha256)
            && !Convert.ToHexString(sha.GetHashAndReset()).Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(destinationPath);
            throw new InvalidDataException("Gói cập nhật tải về không khớp mã SHA-256.");
        }

        progress?.Report(100);
    }
}
