using System.Diagnostics;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Domain.Services;

namespace Synolin.DownloadManager.Core.Infrastructure.Media;

/// <summary>
/// Remuxes a downloaded TS/HLS file into MP4 or MKV by running ffmpeg as MediaRemuxPlanner plans it.
/// ffmpeg is located through the yt-dlp service. The output is written to a temp file and moved in
/// place only after ffmpeg succeeds; an MP4 that fails with copied audio is retried with AAC audio.
/// </summary>
public sealed class MediaRemuxService
{
    private readonly YtDlpIntegrationService _ytDlp;

    public MediaRemuxService(YtDlpIntegrationService ytDlp) => _ytDlp = ytDlp;

    /// <param name="verify">When true, the output is checked to be non-empty and the source is then deleted.</param>
    public async Task<MediaRemuxResult> ConvertAsync(
        string inputPath,
        string? outputDirectory,
        MediaContainerFormat targetFormat,
        bool verify,
        IProgress<MediaRemuxProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("Không tìm thấy tệp nguồn.", inputPath);
        }

        var ffmpeg = _ytDlp.FindFfmpegPath() ?? throw new InvalidOperationException("Không tìm thấy ffmpeg.");
        var outDir = string.IsNullOrWhiteSpace(outputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(inputPath))! : outputDirectory;
        Directory.CreateDirectory(outDir);
        var fileName = MediaRemuxPlanner.BuildOutputFileName(Path.GetFileName(inputPath), targetFormat);
        var outputPath = Path.Combine(outDir, fileName);
        for (var n = 1; File.Exists(outputPath); n++)
        {
            outputPath = Path.Combine(outDir, $"{Path.GetFileNameWithoutExtension(fileName)} ({n}){Path.GetExtension(fileName)}");
        }

        var tempPath = outputPath + ".remux.tmp";
        progress?.Report(new MediaRemuxProgress(0, null, null, "Đang đóng gói..."));
        var error = await RunFfmpegAsync(ffmpeg, inputPath, tempPath, targetFormat, false, progress, cancellationToken).ConfigureAwait(false);
        var usedAac = false;
        if (error != null && targetFormat == MediaContainerFormat.Mp4)
        {
            usedAac = true;
            progress?.Report(new MediaRemuxProgress(0, null, null, "Đang thử lại với âm thanh AAC..."));
            error = await RunFfmpegAsync(ffmpeg, inputPath, tempPath, targetFormat, true, progress, cancellationToken).ConfigureAwait(false);
        }

        if (error != null)
        {
            File.Delete(tempPath);
            throw new InvalidOperationException($"ffmpeg thất bại: {error}");
        }

        File.Move(tempPath, outputPath);
        var outputBytes = new FileInfo(outputPath).Length;
        if (verify)
        {
            if (outputBytes <= 0)
            {
                File.Delete(outputPath);
                throw new InvalidOperationException("Tệp đầu ra rỗng.");
            }

            File.Delete(inputPath);
        }

        progress?.Report(new MediaRemuxProgress(100, null, null, "Hoàn tất"));
        return new MediaRemuxResult(inputPath, outputPath, targetFormat, outputBytes, usedAac);
    }

    /// <summary>Runs ffmpeg once; returns null on success or the last stderr line on failure.</summary>
    private static async Task<string?> RunFfmpegAsync(string ffmpeg, string input, string temp, MediaContainerFormat format, bool aac,
        IProgress<MediaRemuxProgress>? progress, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var arg in MediaRemuxPlanner.BuildFfmpegArguments(input, temp, format, aac))
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Không chạy được ffmpeg.");
        TimeSpan? total = null;
        string? lastError = null;
        var stderr = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                total ??= MediaRemuxPlanner.TryParseDurationFromStderrLine(line);
                if (!string.IsNullOrWhiteSpace(line)) lastError = line.Trim();
            }
        });
        var stdout = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (MediaRemuxPlanner.TryParseOutTimeFromProgressLine(line) is { } done)
                {
                    var percent = MediaRemuxPlanner.CalculateProgressPercent(done, total);
                    progress?.Report(new MediaRemuxProgress(percent, done, total, percent is { } p ? $"Đang đóng gói... {p:0}%" : "Đang đóng gói..."));
                }
            }
        });

        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await Task.WhenAll(stderr, stdout).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            try { File.Delete(temp); } catch { }
            throw;
        }

        return process.ExitCode == 0 && File.Exists(temp) ? null : lastError ?? $"mã thoát {process.ExitCode}";
    }
}
