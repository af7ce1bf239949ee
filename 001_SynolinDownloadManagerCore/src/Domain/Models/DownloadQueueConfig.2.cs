using System.Text.Json.Serialization;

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

    public PostQueueAction PostAction { get; set; }

    public bool IsRunning { get; set; } = false;

    /// <summary>
    /// DateOnly so a scheduled start can be recorded at most once per calendar day.
    /// </summary>
    public DateOnly? LastScheduledStartDate { get; set; }

    /// <summary>
    /// Both queues start with scheduling off. Main has a start time set but no stop time.
    /// </summary>
    public static List<DownloadQueueConfig> CreateDefaults() =>
    [
        new DownloadQueueConfig
        {
            Id = "main",
            Name = "Hàng đợi chính",
            MaxConcurrentJobs = 3,
            EnableSchedule = false,
            StartTime = new TimeSpan(23, 00, 00)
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
