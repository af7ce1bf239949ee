/*
 * Describes one HLS segment: sequence, duration, URI, optional key, init map and byte range.
 */
using System;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed record HlsMediaSegment(
    long Sequence,
    double DurationSeconds,
    Uri Uri,
    string? KeyMethod,
    Uri? KeyUri,
    string? KeyIv,
    Uri? MapInitUri,
    long? ByteRangeOffset,
    long? ByteRangeLength);
