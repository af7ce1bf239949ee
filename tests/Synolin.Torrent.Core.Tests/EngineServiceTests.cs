/*
 * Runs a real MonoTorrentEngineService over a per-test state folder, using a small two-file
 * torrent built by the Create Torrent job. The tests cover seeding from existing data, file
 * priority, pause, resume and remove, a magnet waiting for metadata, and the IP-filtered peer
 * listener. Each test polls snapshots for its torrent id. Dispose stops the engine before deleting
 * the temp folder, and CoreJobTests uses MakeTorrentAsync to get the same torrent.
 */
using System.Net;
using System.Net.Sockets;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Core.Infrastructure.Persistence;
using Xunit;

namespace Synolin.Torrent.Core.Tests;

public sealed class EngineServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("synolin-torrent-").FullName;
    private readonly MonoTorrentEngineService _engine;

    public EngineServiceTests() => _engine = new MonoTorrentEngineService(new TorrentStateRepository(Path.Combine(_dir, "state")));

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_dir, true);
    }

    // Makes folder "pack" with two files and its .torrent through the Create Torrent job; the data stays under _dir/src.
    internal async Task<string> MakeTorrentAsync()
    {
        string src = Directory.CreateDirectory(Path.Combine(_dir, "src", "pack")).FullName;
        // a.bin holds 40000 bytes and b.bin 30000, 70000 in total. With 16384-byte pieces that is
        // 5 pieces, the last one partly filled.
        File.WriteAllBytes(Path.Combine(src, "a.bin"), Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray());
        File.WriteAllBytes(Path.Combine(src, "b.bin"), Enumerable.Range(0, 30000).Select(i => (byte)(i * 7)).ToArray());
        string path = Path.Combine(_dir, "pack.torrent");
        return await new TorrentFileCreatorService().CreateTorrentAsync(
            new TorrentCreateOptions { SourcePath = src, OutputTorrentPath = path, PieceLengthBytes = 16384 }, null, CancellationToken.None);
    }

    private async Task<TorrentLiveSnapshot> PollAsync(Guid id) => (await _engine.PollSnapshotsAsync()).Single(s => s.Id == id);

    [Fact]
    public async Task Torrent_with_data_on_disk_seeds_and_takes_file_priority()
    {
        // The save path is the folder that already holds "pack", so the existing data is taken as
        // complete and the torrent seeds at 100%.
        TorrentRecord rec = await _engine.AddTorrentAsync(await MakeTorrentAsync(), Path.Combine(_dir, "src"), TorrentCategory.Other, false, true);

        TorrentLiveSnapshot snap = await PollAsync(rec.Id);
        Assert.Equal(("pack", 70000L, TorrentItemStatus.Seeding, 100.0), (snap.Name, snap.TotalBytes, snap.Status, snap.ProgressPercent));
        Assert.Equal(2, snap.Files.Count);

        await _engine.SetFilePriorityAsync(rec.Id, "b.bin", TorrentFilePriority.DoNotDownload);
        snap = await PollAsync(rec.Id);
        Assert.Equal(TorrentFilePriority.DoNotDownload, snap.Files.Single(f => f.RelativePath == "b.bin").Priority);
        // With b.bin skipped only a.bin's 40000 bytes stay selected.
        Assert.Equal(40000, snap.SelectedBytes);
    }

    [Fact]
    public async Task Pause_resume_and_remove_change_the_torrent_state()
    {
        // This save path holds no data, so the torrent starts out Downloading.
        TorrentRecord rec = await _engine.AddTorrentAsync(await MakeTorrentAsync(), Path.Combine(_dir, "empty"), TorrentCategory.Other, false, true);
        Assert.Equal(TorrentItemStatus.Downloading, (await PollAsync(rec.Id)).Status);

        await _engine.PauseAsync(rec.Id);
        Assert.Equal(TorrentItemStatus.Paused, (await PollAsync(rec.Id)).Status);
        await _engine.StartAsync(rec.Id);
        Assert.Equal(TorrentItemStatus.Downloading, (await PollAsync(rec.Id)).Status);

        // After removal the record is gone and no snapshot remains.
        await _engine.RemoveTorrentAsync(rec.Id, true);
        Assert.Null(_engine.GetRecord(rec.Id));
        Assert.Empty(await _engine.PollSnapshotsAsync());
    }

    [Fact]
    public async Task Magnet_is_added_and_waits_for_metadata()
    {
        // Base32 form of the info-hash 0102...14.
        TorrentRecord rec = await _engine.AddTorrentAsync("magnet:?xt=urn:btih:AEBAGBAFAYDQQCIKBMGA2DQPCAIREEYU&dn=Sample", Path.Combine(_dir, "dl"), TorrentCategory.Other, false, true);

        // The name comes from dn, and the hash is compared in upper case against its hex form.
        Assert.Equal(("Sample", "0102030405060708090A0B0C0D0E0F1011121314"), (rec.Name, rec.InfoHash.ToUpperInvariant()));
        Assert.Equal(TorrentItemStatus.FetchingMetadata, (await PollAsync(rec.Id)).Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Incoming_peer_is_dropped_only_when_its_ip_is_blocked(bool blocked)
    {
        var controller = new IpFilteredConnectionController();
        // Parsing the loopback address alone gives one rule that blocks 127.0.0.1. Empty blocks
        // nothing.
        controller.UpdateMatcher(blocked ? IpFilterMatcher.Parse(IPAddress.Loopback.ToString(), null) : IpFilterMatcher.Empty);
        var listener = controller.BuildFactories().CreatePeerConnectionListener(new IPEndPoint(IPAddress.Loopback, 0));
        var received = new TaskCompletionSource<bool>();
        listener.ConnectionReceived += (_, e) => received.TrySetResult(true);
        listener.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(listener.LocalEndPoint);
            if (blocked)
            {
                // The listener closes the socket, so the peer reads end of stream.
                Assert.Equal(0, await client.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
                // The socket was closed without ConnectionReceived being raised.
                Assert.False(received.Task.IsCompleted);
            }
            else
            {
                Assert.True(await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
        }
        finally
        {
            // Stopping in finally frees the listener even when an assertion fails.
            listener.Stop();
        }
    }
}
