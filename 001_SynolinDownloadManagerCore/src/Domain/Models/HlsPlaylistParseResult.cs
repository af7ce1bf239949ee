/*
 * Holds a parsed HLS playlist: master flag, variants, segments, media sequence and end-list flag.
 */
using System.Collections.Generic;

namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed record HlsPlaylistParseResult(
    bool IsMasterPlaylist,
    IReadOnlyList<HlsVariantStream> Variants,
    IReadOnlyList<HlsMediaSegment> Segments,
    long MediaSequence,
    bool IsEndList);
