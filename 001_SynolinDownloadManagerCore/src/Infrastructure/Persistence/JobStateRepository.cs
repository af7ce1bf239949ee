using System.Text.Json;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Infrastructure.Persistence;

/// <summary>
/// Everything the download manager restores after a restart.
/// </summary>
public sealed class AppPersistedState
{
    public AppSettings Settings { get; set; } = new();
    public List<DownloadQueueConfig> Queues { get; set; } = DownloadQueueConfig.CreateDefaults();
    public List<DownloadJob> Jobs { get; set; } = [];
}

/// <summary>
/// Keeps AppPersistedState as JSON in %LocalAppData%\SynolinDownloadManager\state.json; a missing
/// file loads as the defaults. Saves go through a temporary file so a crash leaves the old state.
/// </summary>
public sealed class JobStateRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly string _filePath;

    public JobStateRepository(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynolinDownloadManager", "state.json");
    }

    public async Task<AppPersistedState> LoadAsync()
    {
        if (!File.Exists(_filePath)) return new AppPersistedState();
        await using var stream = File.OpenRead(_filePath);
        return await JsonSerializer.DeserializeAsync<AppPersistedState>(stream, JsonOptions).ConfigureAwait(false) ?? new AppPersistedState();
    }

    public async Task SaveAsync(AppPersistedState state)
    {
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var tempPath = _filePath + ".tmp";
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, state, JsonOptions).ConfigureAwait(false);
            }

            File.Move(tempPath, _filePath, true);
        }
        finally
        {
            _saveLock.Release();
        }
    }
}
