/*
 * Decides from local time whether a scheduled queue should start or stop. Starting needs the
 * schedule enabled, the queue idle, and no start already recorded for today in
 * LastScheduledStartDate. Stopping applies only to a running queue that has a stop time.
 */
using System;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Domain.Services;

public static class SchedulePolicyEvaluator
{
    public static bool ShouldStartNow(DownloadQueueConfig config, DateTime localNow)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!config.EnableSchedule || config.IsRunning)
        {
            return false;
        }

        var today = DateOnly.FromDateTime(localNow);
        if (config.LastScheduledStartDate == today)
        {
            return false;
        }

        var currentTime = localNow.TimeOfDay;
        var stop = config.StopTime;
        // Without a stop time, start matches only in the minute after StartTime: with 08:00, only
        // 08:00:00 up to 08:00:59.
        return stop.HasValue
            ? IsInsideWindow(currentTime, config.StartTime, stop.Value)
            : currentTime >= config.StartTime && currentTime < config.StartTime.Add(TimeSpan.FromMinutes(1));
    }

    public static bool ShouldStopNow(DownloadQueueConfig config, DateTime localNow)
    {
        ArgumentNullException.ThrowIfNull(config);
        return config.EnableSchedule
            && config.IsRunning
            && config.StopTime is { } stop
            && !IsInsideWindow(localNow.TimeOfDay, config.StartTime, stop);
    }

    private static bool IsInsideWindow(TimeSpan current, TimeSpan start, TimeSpan stop)
    {
        if (start == stop)
        {
            return false;
        }

        // If start is after stop, the window wraps midnight: 22:00–06:00 contains 23:00 and 05:00.
        // Equal times give an empty window.
        return start < stop
            ? current >= start && current < stop
            : current >= start || current < stop;
    }
}
