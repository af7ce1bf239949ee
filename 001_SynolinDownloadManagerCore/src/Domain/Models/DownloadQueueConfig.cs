/*
 * Settings for a named download queue: its concurrency limit, optional daily start and stop times,
 * action after finishing, and whether it is running. CreateDefaults returns two queues, "main" and
 * "scheduled", both with scheduling turned off.
 */
namespace Synolin.DownloadManager.Core.Domain.Models;

public sealed class DownloadQueueConfig
{
    public string Id { get; set; } = "main";
    public string Name { get; set; } = "Hàng đợi chính";
    public int MaxConcurrentJobs { get; set; } = 3;
    public bool EnableSchedule { get; set; }
    public TimeSpan StartTime { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Null means no stop time is set.
    /// </summary>
    public TimeSpan? StopTime { get; set; }
    public PostQueueAction PostAction { get; set; } = PostQueueAction.None;
    public bool IsRunning { get; set; }
    /// <summary>
    /// DateOnly so a scheduled start can be recorded at most once per calendar day.
    /// </summary>
    public DateOnly? LastScheduledStartDate { get; set; }

    /// <summary>
    /// These values differ from the property initializers, e.g. main gets a 23:00 StartTime rather
    /// than zero; each call builds a new list, so changing one result leaves later calls
    /// unaffected.
    /// </summary>
    public static List<DownloadQueueConfig> CreateDefaults() =>
    [
        new DownloadQueueConfig
        {
            Id = "main",
            Name = "Hàng đợi chính",
            MaxConcurrentJobs = 3,
            EnableSchedule = false,
            StartTime = new TimeSpan(23, 0, 0)
        },
        new DownloadQueueConfig
        {
            Id = "scheduled",
            Name = "Tải ban đêm",
            MaxConcurrentJobs = 2,
            EnableSchedule = false,
            StartTime = new TimeSpan(1, 0, 0),
            StopTime = new TimeSpan(6, 0, 0)
        }
    ];
}
