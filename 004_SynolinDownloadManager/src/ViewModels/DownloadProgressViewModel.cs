/*
 * Backs a progress window for one DownloadJobViewModel. It forwards pause, resume, open and
 * refresh actions to the job's own commands, sends speed-limit edits to the coordinator service,
 * and writes the chosen post-download action onto the job model. It listens to the job's
 * PropertyChanged so the title and button state stay current, and Dispose must be called to detach
 * that handler.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Services;

namespace Synolin.DownloadManager.ViewModels;

public partial class DownloadProgressViewModel : ObservableObject, IDisposable
{
    private readonly DownloadCoordinatorService _coordinator;

    public DownloadJobViewModel Job { get; }

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _speedLimitEnabled;

    [ObservableProperty]
    private double _speedLimitKiloBytesPerSec;

    [ObservableProperty]
    private int _selectedPostActionIndex;

    public DownloadProgressViewModel(DownloadJobViewModel job, DownloadCoordinatorService coordinator)
    {
        Job = job;
        _coordinator = coordinator;
        
        // Writing the backing fields rather than the properties keeps the change hooks from
        // firing, so opening the window sends no speed limit to the coordinator.
        _speedLimitEnabled = job.Model.SpeedLimitBytesPerSec > 0;
        // A stored limit is shown in whole kilobytes, e.g. 5000 bytes/s gives 4.88, which rounds
        // to 5. With no limit, the editor starts at 1024.
        _speedLimitKiloBytesPerSec = (job.Model.SpeedLimitBytesPerSec > 0)
            ? Math.Round(job.Model.SpeedLimitBytesPerSec / 1024.0, 0)
            : 1024;
        _selectedPostActionIndex = (int)job.Model.PostAction;

        Job.PropertyChanged += OnJobPropertyChanged;
    }

    public string WindowTitle => $"[{Job.ProgressText}] {Job.FileName}";

    public string PrimaryButtonText => Job.CanPause ? "Tạm dừng" : "Tiếp tục tải";

    public bool CanToggleDownload => Job.CanPause || Job.CanStartOrResume;

    [RelayCommand]
    private void TogglePauseResume()
    {
        if (Job.CanPause)
        {
            Job.PauseCommand.Execute(null);
        }
        else if (Job.CanStartOrResume)
        {
            Job.StartOrResumeCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void OpenFile()
    {
        Job.OpenFileCommand.Execute(null);
    }

    [RelayCommand]
    private void PreviewMedia()
    {
        Job.PreviewMediaCommand.Execute(null);
    }

    [RelayCommand]
    private void RefreshLink()
    {
        Job.RefreshLinkCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenFolder()
    {
        Job.OpenFolderCommand.Execute(null);
    }

    partial void OnSpeedLimitEnabledChanged(bool value)
    {
        ApplySpeedLimit();
    }

    partial void OnSpeedLimitKiloBytesPerSecChanged(double value)
    {
        ApplySpeedLimit();
    }

    partial void OnSelectedPostActionIndexChanged(int value)
    {
        // Any index outside 1 to 3 maps to None.
        Job.Model.PostAction = value switch
        {
            1 => PostDownloadAction.OpenFile,
            2 => PostDownloadAction.OpenFolder,
            3 => PostDownloadAction.ShutdownPc,
            _ => PostDownloadAction.None
        };
    }

    private void ApplySpeedLimit()
    {
        // Zero is sent when the limit is off or not positive, the same value the constructor reads
        // as no limit. Otherwise kilobytes are scaled, e.g. 1.5 becomes 1536 bytes/s.
        var limitBytes = SpeedLimitEnabled && SpeedLimitKiloBytesPerSec > 0 ? (long)(SpeedLimitKiloBytesPerSec * 1024) : 0L;
        _coordinator.UpdateJobSpeedLimit(Job.Model, limitBytes);
    }

    private void OnJobPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These are raised for every job change, whatever its name, because each derived property
        // reads several job values.
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(CanToggleDownload));
    }

    public void Dispose()
    {
        // Without this, the job's event keeps this view model reachable and still raising
        // notifications after the window closes.
        Job.PropertyChanged -= OnJobPropertyChanged;
    }
}
