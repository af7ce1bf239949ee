/*
 * Splits a download into inclusive, contiguous byte ranges for parallel connections. An unknown
 * size gives one open-ended segment with EndOffset -1. No range support, or at most one
 * connection, gives a single segment covering the whole file. Otherwise the number of segments is
 * bounded by the minimum segment size and by at most 32 connections.
 */
using System;
using System.Collections.Generic;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

public static class SegmentPlanner
{
    public const long DefaultMinSegmentSizeBytes = 256L * 1024L;

    public static List<DownloadSegment> CreateInitialSegments(
        long totalBytes,
        bool supportsRange,
        int maxConnections,
        long minSegmentSizeBytes = DefaultMinSegmentSizeBytes)
    {
        if (totalBytes <= 0)
        {
            return
            [
                new DownloadSegment
                {
                    Index = 0,
                    StartOffset = 0,
                    CurrentOffset = 0,
                    EndOffset = -1,
                    Status = SegmentStatus.Pending
                }
            ];
        }

        if (!supportsRange || maxConnections <= 1)
        {
            return
            [
                new DownloadSegment
                {
                    Index = 0,
                    StartOffset = 0,
                    CurrentOffset = 0,
                    EndOffset = totalBytes - 1,
                    Status = SegmentStatus.Pending
                }
            ];
        }

        var safeMinSegmentSize = Math.Max(1, minSegmentSizeBytes);
        var safeMaxConnections = Math.Clamp(maxConnections, 1, 32);
        // With 1,000,000 bytes and the 262,144-byte minimum, this gives 3 segments when 8
        // connections are allowed. A file smaller than the minimum still gets 1.
        var segmentCount = (int)Math.Clamp(
            totalBytes / safeMinSegmentSize,
            1L,
            safeMaxConnections);

        var segments = new List<DownloadSegment>(segmentCount);
        var baseLength = totalBytes / segmentCount;
        // The remainder adds one byte to each leading segment. For 1,000,000 / 3 = 333,333
        // remainder 1, the ranges are 0–333,333, 333,334–666,666 and 666,667–999,999.
        var remainder = totalBytes % segmentCount;
        var cursor = 0L;

        for (var index = 0; index < segmentCount; index++)
        {
            var segmentLength = baseLength + (index < remainder ? 1 : 0);
            segments.Add(new DownloadSegment
            {
                Index = index,
                StartOffset = cursor,
                CurrentOffset = cursor,
                EndOffset = cursor + segmentLength - 1,
                Status = SegmentStatus.Pending
            });
            cursor += segmentLength;
        }

        return segments;
    }
}
