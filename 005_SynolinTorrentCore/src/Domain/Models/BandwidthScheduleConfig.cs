namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Time window (local wall-clock time) in which the alternative speed limits apply. A start later
/// than the end wraps past midnight.
/// </summary>
public sealed record BandwidthScheduleConfig
{
    public bool Enabled { get; set; }
    public int StartHour { get; set; } = 8;
    public int StartMinute { get; set; }
    public int EndHour { get; set; } = 17;
    public int EndMinute { get; set; }
    public ScheduleDayScope DayScope { get; set; }
}
