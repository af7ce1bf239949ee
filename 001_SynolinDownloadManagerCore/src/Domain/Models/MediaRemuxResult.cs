/*
 * Outcome of a remux: both paths, target format, output size and audio-transcode fallback flag.
 */
namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed record MediaRemuxResult(
    string InputPath,
    string OutputPath,
    MediaContainerFormat TargetFormat,
    long OutputBytes,
    bool UsedAudioTranscodeFallback);
