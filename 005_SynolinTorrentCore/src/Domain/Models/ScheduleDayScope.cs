namespace Synolin.Torrent.Core.Domain.Models;

/// <summary>
/// Day-of-week filter applied on top of a slot's time-of-day range.
/// Read by the scheduler engine when evaluating which slot is active for
/// "now". Mirrors IDM's Everyday / Weekdays / Weekends option.
/// </summary>
public enum ScheduleDayScope
{
    /// <summary>
    /// EveryDay places no day-of-week limit on the slot; the other two narrow it.
    /// </summary>
    EveryDay,
    WeekdaysMonFri,
    WeekendsSatSun
}
