using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Domain.Services;

public static class BandwidthScheduleEvaluator
{
    /// <summary>
    /// True when the user turned the alternative limits on by hand, or when the schedule is on and
    /// <paramref name="localNow"/> falls on one of its days and inside its time window.
    /// </summary>
    public static bool ShouldUseAlternativeLimits(BandwidthScheduleConfig? config, bool manualAltEnabled, DateTime localNow)
    {
        if (manualAltEnabled) return true;
        if (config is null || !config.Enabled) return false;

        bool weekend = localNow.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        if ((config.DayScope == ScheduleDayScope.WeekdaysMonFri && weekend) || (config.DayScope == ScheduleDayScope.WeekendsSatSun && !weekend))
            return false;

        var start = new TimeSpan(config.StartHour, config.StartMinute, 0);
        var end = new TimeSpan(config.EndHour, config.EndMinute, 0);
        TimeSpan now = localNow.TimeOfDay;
        // Equal start and end give an empty window; a start later than the end wraps past
        // midnight, so 22:00 to 06:00 includes 23:30 and 05:00.
        if (start == end) return false;
        return start < end ? now >= start && now < end : now >= start || now < end;
    }
}
