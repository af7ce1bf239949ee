/*
 * Decides whether partly downloaded segments can be reused by comparing the stored job against a
 * fresh probe. With no resumable part or no segments, both flags are false. A differing ETag or
 * size marks the remote content as changed and blocks reuse. Otherwise reuse depends only on range
 * support.
 */
using System;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

public sealed record ResumeEvaluation(bool CanResumeExistingSegments, bool RemoteContentChanged);

public static class ResumeValidator
{
    public static ResumeEvaluation Evaluate(
        DownloadJob job,
        UrlProbeResult probe,
        bool hasResumablePart)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(probe);

        if (!hasResumablePart || job.Segments.Count == 0)
        {
            return new ResumeEvaluation(false, false);
        }

        // The ETag counts as changed only when both sides are non-blank, using a case-sensitive
        // comparison.
        var eTagChanged = !string.IsNullOrWhiteSpace(job.ETag)
            && !string.IsNullOrWhiteSpace(probe.ETag)
            && !string.Equals(job.ETag, probe.ETag, StringComparison.Ordinal);
        // Sizes are compared only when both are positive, so an unknown length never signals a
        // change.
        var sizeChanged = job.TotalBytes > 0
            && probe.ContentLength > 0
            && job.TotalBytes != probe.ContentLength;
        if (eTagChanged || sizeChanged)
        {
            return new ResumeEvaluation(false, true);
        }

        return new ResumeEvaluation(probe.SupportsRange, false);
    }
}
