using System;
using System.Collections.Generic;
using System.Linq;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

/// <summary>
/// Pure, side-effect-free policy deciding which queued jobs may start under all concurrency constraints.
/// </summary>
public static class QueueConcurrencyPolicy
{
    /// <summary>
    /// Selects queued jobs that may start without violating the global cap or any queue-specific cap.
    /// </summary>
    /// <param name="jobs">Queued jobs in FIFO priority order.</param>
    /// <param name="queues">Queue configurations used to resolve per-queue limits.</param>
    /// <param name="isJobRunning">Predicate returning whether a job currently owns an active worker.</param>
    /// <param name="globalMaxConcurrent">Maximum number of workers allowed across all queues.</param>
    public static IReadOnlyList<DownloadJob> SelectJobsToStart(
        IEnumerable<DownloadJob> jobs,
        IReadOnlyList<DownloadQueueConfig> queues,
        Func<Guid, bool> isJobRunning,
        int globalMaxConcurrent)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(queues);
        ArgumentNullException.ThrowIfNull(isJobRunning);

        // The jobs are materialized once, because isJobRunning is called for each job in several
        // passes.
        var materializedJobs = jobs.ToList();
        var totalRunning = materializedJobs.Count(j => isJobRunning(j.Id));
        // A non-positive global limit is treated as 1, so at least one job can always run.
        var globalLimit = Math.Max(1, globalMaxConcurrent);
        if (totalRunning >= globalLimit)
        {
            return Array.Empty<DownloadJob>();
        }

        var runningByQueue = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Running jobs count toward their queue only if they appear in jobs, so running work that
        // is not listed is invisible to both caps.
        foreach (var active in materializedJobs.Where(j => isJobRunning(j.Id)))
        {
            runningByQueue[active.QueueId] = runningByQueue.GetValueOrDefault(active.QueueId) + 1;
        }

        var selectedJobs = new List<DownloadJob>();
        foreach (var job in materializedJobs)
        {
            if (totalRunning >= globalLimit)
            {
                break;
            }

            // Order is preserved, so earlier queued jobs win when capacity is short, while a full
            // queue does not block later jobs of other queues.
            if (job.Status != DownloadStatus.Queued || isJobRunning(job.Id))
            {
                continue;
            }

            // A job whose queue id is unknown uses the first queue's limit, or 3 when no queues
            // exist, but it is counted under its own queue id.
            var config = queues.FirstOrDefault(q => q.Id == job.QueueId)
                ?? queues.FirstOrDefault();
            var queueLimit = Math.Max(1, config?.MaxConcurrentJobs ?? 3);
            var queueRunning = runningByQueue.GetValueOrDefault(job.QueueId);
            if (queueRunning >= queueLimit)
            {
                continue;
            }

            selectedJobs.Add(job);
            totalRunning++;
            // The count is updated as jobs are chosen, so jobs selected in this call count against
            // both caps.
            runningByQueue[job.QueueId] = queueRunning + 1;
        }

        return selectedJobs;
    }

    /// <summary>
    /// Returns whether a queue still has queued, downloading, assembling or paused jobs.
    /// </summary>
    public static bool HasRemainingActiveOrQueuedJobs(IEnumerable<DownloadJob> jobs, string queueId)
    {
        ArgumentNullException.ThrowIfNull(jobs);

        // Queue ids are compared with ordinal, case-sensitive ==, although runningByQueue above
        // ignores case.
        return jobs.Any(j =>
            j.QueueId == queueId
            && (j.Status is DownloadStatus.Queued
                or DownloadStatus.Downloading
                or DownloadStatus.Assembling
                or DownloadStatus.Paused));
    }
}
