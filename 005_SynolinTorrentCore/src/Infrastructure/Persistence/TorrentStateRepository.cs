using System.Text.Json;
using Synolin.Torrent.Core.Domain.Models;

namespace Synolin.Torrent.Core.Infrastructure.Persistence;

/// <summary>
/// Everything the torrent client restores after a restart.
/// </summary>
public sealed class TorrentPersistedState
{
    public TorrentAppSettings Settings { get; set; } = new();
    public List<TorrentRecord> Torrents { get; set; } = [];
}

/// <summary>
/// Keeps the state as JSON in state.json under the data folder (by default
/// %LocalAppData%\SynolinTorrent), the app's copies of .torrent files under torrents\ and the
/// engine's cache under engine-cache\. A missing state file loads as the defaults; saves go
/// through a temporary file so a crash leaves the old state.
/// </summary>
public sealed class TorrentStateRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly string _stateFilePath;
    private readonly string _torrentsDirectory;

    public TorrentStateRepository(string? dataDirectory)
    {
        string root = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynolinTorrent");
        _stateFilePath = Path.Combine(root, "state.json");
        _torrentsDirectory = Path.Combine(root, "torrents");
        EngineCacheDirectory = Path.Combine(root, "engine-cache");
    }

    public string EngineCacheDirectory { get; }

    public async Task<TorrentPersistedState> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_stateFilePath)) return new TorrentPersistedState();
        await using var stream = File.OpenRead(_stateFilePath);
        return await JsonSerializer.DeserializeAsync<TorrentPersistedState>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? new TorrentPersistedState();
    }

    public async Task SaveAsync(TorrentPersistedState state, CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
            string tempPath = _stateFilePath + ".tmp";
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken).ConfigureAwait(false);
            }

            File.Move(tempPath, _stateFilePath, true);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>Copies a .torrent file to torrents\{infoHash}.torrent and returns the copy's path.</summary>
    public string PersistTorrentFileCopy(string sourcePath, string infoHash)
    {
        string target = TorrentCopyPath(infoHash);
        if (!string.Equals(Path.GetFullPath(sourcePath), target, StringComparison.OrdinalIgnoreCase))
            File.Copy(sourcePath, target, true);
        return target;
    }

    /// <summary>Writes .torrent bytes (fetched magnet metadata) to torrents\{infoHash}.torrent and returns the path.</summary>
    public string PersistTorrentBytes(ReadOnlySpan<byte> bytes, string infoHash)
    {
        string target = TorrentCopyPath(infoHash);
        File.WriteAllBytes(target, bytes);
        return target;
    }

    private string TorrentCopyPath(string infoHash)
    {
        Directory.CreateDirectory(_torrentsDirectory);
        return Path.GetFullPath(Path.Combine(_torrentsDirectory, infoHash.ToLowerInvariant() + ".torrent"));
    }
}
