using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Centralized rules for remuxing input media into an MP4 or MKV. 
/// </summary>
public static partial class MediaRemuxPlanner
{
    /// <summary>
    /// Only MPEG transport-stream extensions are listed here; .m3u8 is accepted separately by
    /// IsTsOrHlsUrlOrFileName and the HLS flag.
    /// </summary>
    private static readonly HashSet<string> ConvertibleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ts",
        ".m2ts",
        ".mts",
        ".m2t"
    };

    /// <summary>
    /// Gets the target file extension.
    /// </summary>
    public static string GetExtension(MediaContainerFormat format)
    {
        // Any value other than Mkv falls back to MP4, so new enum members produce ".mp4" until
        // handled here.
        return format == MediaContainerFormat.Mkv ? ".mkv" : ".mp4";
    }

    /// <summary>
    /// Gets the target FFmpeg muxer name.
    /// </summary>
    public static string GetFfmpegMuxerName(MediaContainerFormat format)
    {
        return format == MediaContainerFormat.Mkv ? "matroska" : "mp4";
    }

    /// <summary>
    /// Checks if a file path or URL ends with a convertible extension.
    /// </summary>
    public static bool CanConvertToContainer(string filePath, bool isHlsStream = false)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // HLS streams are convertible regardless of the path's extension, because a playlist URL
        // need not end in a TS extension.
        if (isHlsStream)
        {
            return true;
        }

        var extension = Path.GetExtension(filePath);
        return ConvertibleExtensions.Contains(extension);
    }

    /// <summary>
    /// Checks whether a URL or local filename points at a TS/HLS-style source.
    /// Query strings and fragments are ignored so signed media URLs are handled correctly.
    /// </summary>
    public static bool IsTsOrHlsUrlOrFileName(string urlOrPath, bool isHls = false)
    {
        if (isHls)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(urlOrPath))
        {
            return false;
        }

        var value = urlOrPath.Trim();
        string pathPart;
        // Only http and https URIs take the parsed path, because Uri.AbsolutePath drops query and
        // fragment; other inputs are cut at the first '?' or '#' by hand.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            pathPart = uri.AbsolutePath;
        }
        else
        {
            // A local file name containing '?' or '#' is also truncated here, so "clip#1.ts" is
            // read as "clip" and gets no extension.
            var queryOrFragmentIndex = value.IndexOfAny(['?', '#']);
            pathPart = queryOrFragmentIndex >= 0 ? value[..queryOrFragmentIndex] : value;
        }

        var extension = Path.GetExtension(pathPart);
        return ConvertibleExtensions.Contains(extension)
            || extension.Equals(".m3u8", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Per-job overrides or global defaults to decide TS (no-op) or MP4/MKV target.
    /// </summary>
    public static HlsOutputFormat ResolveAutoOutputFormat(
        HlsOutputFormat? jobOverride,
        HlsOutputFormat globalDefault,
        string filePath,
        bool isHlsStream)
    {
        // Non-convertible sources always resolve to Ts, which callers treat as "no remux", even if
        // the job asks for MP4 or MKV.
        if (!CanConvertToContainer(filePath, isHlsStream))
        {
            return HlsOutputFormat.Ts;
        }

        var target = jobOverride ?? globalDefault;
        if (target == HlsOutputFormat.Ts)
        {
            return HlsOutputFormat.Ts;
        }

        // The skip below can only fire for non-HLS inputs, and CanConvertToContainer already
        // limited those to TS extensions, so the match rarely succeeds.
        if (!isHlsStream)
        {
            // Skip remuxing if source already matches target and isn't HLS.
            var ext = Path.GetExtension(filePath ?? string.Empty);
            var targetExt = GetExtension(target == HlsOutputFormat.Mkv ? MediaContainerFormat.Mkv : MediaContainerFormat.Mp4);
            if (ext.Equals(targetExt, StringComparison.OrdinalIgnoreCase))
            {
                return HlsOutputFormat.Ts;
            }
        }

        return target;
    }

    /// <summary>
    /// Converts a downloaded source file name to the selected output container extension
    /// and applies the same Windows-safe sanitizing used by the downloader.
    /// </summary>
    public static string BuildOutputFileName(string inputFileName, MediaContainerFormat targetFormat)
    {
        var extension = GetExtension(targetFormat);

        // The input is sanitized before and after adding the extension, because sanitizing can
        // change the base name or leave it empty.
        var safeInputName = FileCategoryResolver.SanitizeFileName(inputFileName);
        var baseName = string.IsNullOrWhiteSpace(safeInputName)
            ? string.Empty
            : Path.GetFileNameWithoutExtension(safeInputName).TrimEnd('.', ' ');
        // An empty or all-dot name, such as "...", falls back to "converted_video" so the output
        // never becomes a bare extension.
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "converted_video";
        }

        var outputFileName = FileCategoryResolver.SanitizeFileName(baseName + extension);
        return string.IsNullOrWhiteSpace(outputFileName)
            ? "converted_video" + extension
            : outputFileName;
    }

    /// <summary>
    /// Builds the core FFmpeg remux/encode structures.
    /// </summary>
    public static IReadOnlyList<string> BuildFfmpegArguments(string inputPath, string tempOutputPath, MediaContainerFormat targetFormat, bool transcodeAudioToAac = false)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw new ArgumentException("Đường dẫn tệp nguồn trống.", nameof(inputPath));
        }

        if (string.IsNullOrWhiteSpace(tempOutputPath))
        {
            throw new ArgumentException("Đường dẫn tệp đích trống.", nameof(tempOutputPath));
        }

        // The "?" suffix on each -map makes the stream optional, so inputs without audio or video
        // do not make FFmpeg fail.
        var args = new List<string>
        {
            "-hide_banner",
            "-nostdin",
            "-y",
            "-fflags",
            "+genpts+discardcorrupt",
            "-i",
            inputPath,
            "-map",
            "0:v?",
            "-map",
            "0:a?"
        };

        // Only MKV maps subtitle streams with "0:s?"; the MP4 branch maps video and audio only.
        if (targetFormat == MediaContainerFormat.Mkv)
        {
            // Matroska (MKV) supports both subs and DTS video codecs directly.
            args.AddRange(new[] { "-map", "0:s?", "-c", "copy", "-f", GetFfmpegMuxerName(targetFormat) });
        }
        else
        {
            // MP4 (MOV) does not support DVB subs or mpeg2video DTS, exclude subs and copy video/audio.
            if (transcodeAudioToAac)
            {
                // When AAC is requested, only the audio is re-encoded at 192 kbit/s and video
                // stays a stream copy.
                args.AddRange(new[]
                {
                    "-c:v",
                    "copy",
                    "-c:a",
                    "aac",
                    "-b:a",
                    "192k"
                });
            }
            else
            {
                args.AddRange(new[] { "-c", "copy" });
            }

            // +faststart moves the MP4 index to the front after writing, which costs a second pass
            // over the temp file.
            args.AddRange(new[] { "-movflags", "+faststart", "-f", GetFfmpegMuxerName(targetFormat) });
        }

        // Progress goes to stdout as key=value lines that TryParseOutTimeFromProgressLine reads;
        // -nostats keeps stderr free of status lines, and the output path must stay last.
        args.AddRange(new[] { "-progress", "pipe:1", "-nostats", tempOutputPath });
        return args;
    }

    /// <summary>
    /// Parses the FFmpeg stderr footprint for the bounding boundary duration.
    /// </summary>
    public static TimeSpan? TryParseDurationFromStderrLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // Matches lines such as "Duration: 01:02:03.50" anywhere in the line, giving 1 h 2 min 3.5
        // s.
        var match = DurationRegex().Match(line);
        if (!match.Success)
        {
            return null;
        }

        return ParseTimestampGroups(match);
    }

    /// <summary>
    /// Parses live remux progress from FFmpeg's <c>-progress pipe:1</c> output.
    /// Key-value lines are ignored while timestamp/microsecond fields are understood.
    /// </summary>
    public static TimeSpan? TryParseOutTimeFromProgressLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        var trimmed = line.Trim();
        // out_time_us is checked first and is whole microseconds; for example 1500000 gives 1.5 s.
        if (trimmed.StartsWith("out_time_us=", StringComparison.OrdinalIgnoreCase))
        {
            var raw = trimmed["out_time_us=".Length..].Trim();
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds)
                && microseconds >= 0)
            {
                // Negative values return null; FFmpeg can report negative times before the first
                // packet.
                return TimeSpan.FromTicks(microseconds * TimeSpan.TicksPerMicrosecond);
            }

            return null;
        }

        // Both checks use StartsWith, so "out_time_ms=" matches neither prefix and falls through
        // to null.
        if (trimmed.StartsWith("out_time=", StringComparison.OrdinalIgnoreCase))
        {
            var value = trimmed["out_time=".Length..].Trim();
            var match = TimestampRegex().Match(value);
            if (!match.Success)
            {
                return null;
            }

            return ParseTimestampGroups(match);
        }

        return null;
    }

    /// <summary>
    /// Converts absolute processed time into a boundary percent capped at 100.
    /// </summary>
    public static double? CalculateProgressPercent(TimeSpan? processed, TimeSpan? total)
    {
        if (!processed.HasValue || !total.HasValue || total.Value <= TimeSpan.Zero)
        {
            return null;
        }

        // For example 30 s processed of 120 s total gives 25; overshoot past the duration is
        // clamped to 100.
        return Math.Clamp((processed.Value.TotalMilliseconds / total.Value.TotalMilliseconds) * 100d, 0d, 100d);
    }

    private static TimeSpan? ParseTimestampGroups(Match match)
    {
        if (!int.TryParse(match.Groups["h"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(match.Groups["m"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            || !double.TryParse(match.Groups["s"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return null;
        }

        // The regexes allow digits only, so this check only guards direct calls that bypass them.
        if (hours < 0 || minutes < 0 || seconds < 0)
        {
            return null;
        }

        return TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
    }

    [GeneratedRegex(@"Duration:\s*(?<h>\d+):(?<m>\d{2}):(?<s>\d{2}(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex DurationRegex();

    /// <summary>
    /// Anchored with ^ and $, unlike DurationRegex, because the value after "out_time=" is already
    /// isolated and trimmed.
    /// </summary>
    [GeneratedRegex(@"^(?<h>\d+):(?<m>\d{2}):(?<s>\d{2}(?:\.\d+)?)$")]
    private static partial Regex TimestampRegex();
}
