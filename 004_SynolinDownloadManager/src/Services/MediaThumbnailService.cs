using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Media;

namespace Synolin.DownloadManager.Services;

/// <summary>
/// Loads a job's thumbnail: the remote thumbnail URL first (from the job or derived by yt-dlp's
/// rules from its URL), otherwise a frame that ffmpeg extracts from the finished video file.
/// </summary>
public static class MediaThumbnailService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<ImageSource?> LoadForJobAsync(DownloadJob job, string? ffmpegPath)
    {
        var remoteUrl = !string.IsNullOrWhiteSpace(job.ThumbnailUrl)
            ? job.ThumbnailUrl
            : YtDlpIntegrationService.NormalizeThumbnailUrl(null, job.Url) ?? YtDlpIntegrationService.NormalizeThumbnailUrl(null, job.PageReferer);
        try
        {
            if (!string.IsNullOrWhiteSpace(remoteUrl))
            {
                var bytes = await Http.GetByteArrayAsync(remoteUrl).ConfigureAwait(false);
                return Decode(bytes);
            }

            if (!string.IsNullOrWhiteSpace(ffmpegPath) && File.Exists(job.TargetFilePath))
            {
                var framePath = Path.Combine(Path.GetTempPath(), $"synolin_thumb_{job.Id:N}.jpg");
                using var process = Process.Start(new ProcessStartInfo(ffmpegPath)
                {
                    ArgumentList = { "-y", "-ss", "3", "-i", job.TargetFilePath, "-frames:v", "1", "-vf", "scale=320:-1", framePath },
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                });
                if (process is null)
                {
                    return null;
                }

                _ = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync().ConfigureAwait(false);
                if (process.ExitCode == 0 && File.Exists(framePath))
                {
                    var bytes = await File.ReadAllBytesAsync(framePath).ConfigureAwait(false);
                    File.Delete(framePath);
                    return Decode(bytes);
                }
            }
        }
        catch
        {
            // A missing thumbnail only leaves the category icon in place.
        }

        return null;
    }

    private static ImageSource Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        // Frozen so the image can be handed from this worker thread to the UI thread.
        image.Freeze();
        return image;
    }
}
