/*
 * Edits the download queues in place: each row copies one DownloadQueueConfig, and SaveAll writes
 * every row back so SchedulePolicyEvaluator reads the new times on its next tick.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.ViewModels;

public partial class QueueScheduleItemViewModel : ObservableObject
{
    /// <summary>
    /// The live config object; Save writes the edited values straight back into it.
    /// </summary>
    public DownloadQueueConfig Config { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private int _maxConcurrentJobs;
    [ObservableProperty] private bool _enableSchedule;
    [ObservableProperty] private string _startTimeText;
    [ObservableProperty] private bool _hasStopTime;
    [ObservableProperty] private string _stopTimeText;
    [ObservableProperty] private int _selectedPostActionIndex;

    public QueueScheduleItemViewModel(DownloadQueueConfig config)
    {
        Config = config;
        _name = config.Name;
        _maxConcurrentJobs = config.MaxConcurrentJobs;
        _enableSchedule = config.EnableSchedule;
        // The colon is escaped because TimeSpan custom formats need literals escaped; 8.5 hours
        // gives "08:30".
        _startTimeText = config.StartTime.ToString(@"hh\:mm");
        _hasStopTime = config.StopTime.HasValue;
        _stopTimeText = config.StopTime?.ToString(@"hh\:mm") ?? string.Empty;
        // The dropdown index is the enum's numeric value, so PostActionOptions must list actions
        // in PostQueueAction order.
        _selectedPostActionIndex = (int)config.PostAction;
    }

    public void Save()
    {
        if (!string.IsNullOrWhiteSpace(Name))
            Config.Name = Name.Trim();
        // Concurrency is kept between 1 and 32; 0 becomes 1 and 50 becomes 32.
        Config.MaxConcurrentJobs = Math.Clamp(MaxConcurrentJobs, 1, 32);
        Config.EnableSchedule = EnableSchedule;
        // Text that does not read as a time of day keeps the saved value.
        Config.StartTime = ParseTime(StartTimeText) ?? Config.StartTime;
        // Unticking the option clears the stop time. A ticked option with unreadable text keeps
        // the old stop time, which can itself be null.
        Config.StopTime = HasStopTime ? ParseTime(StopTimeText) ?? Config.StopTime : null;
        // An index that names no PostQueueAction value falls back to None.
        Config.PostAction = Enum.IsDefined(typeof(PostQueueAction), SelectedPostActionIndex)
            ? (PostQueueAction)SelectedPostActionIndex
            : PostQueueAction.None;
    }

    /// <summary>
    /// Only times from 00:00 up to, but not including, one day are accepted; "-1:00" and "1.02:00"
    /// both return null.
    /// </summary>
    private static TimeSpan? ParseTime(string? raw) =>
        TimeSpan.TryParse(raw?.Trim(), out var ts) && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1) ? ts : null;
}

public sealed class QueueSchedulerViewModel
{
    public ObservableCollection<QueueScheduleItemViewModel> Queues { get; } = new();

    /// <summary>
    /// Position i here labels the PostQueueAction with numeric value i.
    /// </summary>
    public IReadOnlyList<string> PostActionOptions { get; } = ["Không làm gì", "Thoát ứng dụng", "Tắt máy"];

    public QueueSchedulerViewModel(IEnumerable<DownloadQueueConfig> queues)
    {
        foreach (var queue in queues)
            Queues.Add(new QueueScheduleItemViewModel(queue));
    }

    /// <summary>
    /// Each row writes into its own config object; nothing is persisted here.
    /// </summary>
    public void SaveAll()
    {
        foreach (var item in Queues)
            item.Save();
    }
}
