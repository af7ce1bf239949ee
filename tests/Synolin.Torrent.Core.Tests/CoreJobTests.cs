/*
 * Covers the torrent core outside the live engine: state and settings kept across an engine
 * restart, .torrent inspection and input refusal, the magnet/hash/path input parser, the local IPC
 * server, the update client against a one-shot HTTP responder, IP filter parsing, bandwidth
 * schedules, share-ratio stop rules and the file tree builder. Engine tests borrow
 * EngineServiceTests.MakeTorrentAsync to build a real two-file torrent and dispose that helper to
 * remove its folder. Each test works in its own temp folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Synolin.Torrent.Core.Domain.Models;
using Synolin.Torrent.Core.Domain.Services;
using Synolin.Torrent.Core.Infrastructure.Engine;
using Synolin.Torrent.Core.Infrastructure.Http;
using Synolin.Torrent.Core.Infrastructure.Ipc;
using Synolin.Torrent.Core.Infrastructure.Persistence;
using Xunit;

namespace Synolin.Torrent.Core.Tests;

public sealed class CoreJobTests : IDisposable
{
    private const string Magnet = "magnet:?xt=urn:btih:0102030405060708090A0B0C0D0E0F1011121314&dn=Sample";
    private readonly string _dir = Directory.CreateTempSubdirectory("synolin-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Saved_torrents_and_settings_come_back_after_a_restart()
    {
        string stateDir = Path.Combine(_dir, "state");
        // Only the helper's MakeTorrentAsync and temp folder are used here. The helper's own
        // engine is never started.
        var helper = new EngineServiceTests();
        string torrent = await helper.MakeTorrentAsync();
        Guid id;
        using (var engine = new MonoTorrentEngineService(new TorrentStateRepository(stateDir)))
        {
            await engine.InitializeAsync();
            await engine.ApplySettingsAsync(new TorrentAppSettings { ListenPort = 50001, UpdateManifestUrl = "http://127.0.0.1:1/m.json" });
            // b.bin is given DoNotDownload at add time, so the restart check can see that a
            // per-file priority survives saving.
            TorrentRecord rec = await engine.AddTorrentAsync(torrent, Path.Combine(_dir, "dl"), TorrentCategory.Video, false, false,
                new Dictionary<string, TorrentFilePriority> { ["b.bin"] = TorrentFilePriority.DoNotDownload });
            id = rec.Id;
            // State is saved explicitly before the engine is disposed. The restarted engine reads
            // the same state folder.
            await engine.SaveStateAsync();
        }

        // The torrent's source data and .torrent file are removed before the restart, so the
        // record must come back from saved state alone.
        helper.Dispose();
        using var restarted = new MonoTorrentEngineService(new TorrentStateRepository(stateDir));
        // InitializeAsync returns the restored records, and exactly one is expected. Its id, the
        // "pack" name from the folder, its category and the b.bin priority must all match what was
        // added.
        TorrentRecord back = Assert.Single(await restarted.InitializeAsync());
        Assert.Equal((id, "pack", TorrentCategory.Video, TorrentFilePriority.DoNotDownload), (back.Id, back.Name, back.Category, back.FilePriorities["b.bin"]));
        Assert.Equal((50001, "http://127.0.0.1:1/m.json"), (restarted.Settings.ListenPort, restarted.Settings.UpdateManifestUrl));
        TorrentLiveSnapshot snap = Assert.Single(await restarted.PollSnapshotsAsync());
        // After the restart the restored torrent reports Paused.
        Assert.Equal(TorrentItemStatus.Paused, snap.Status);
    }

    [Fact]
    public async Task Created_torrent_is_read_back_with_its_files_and_a_missing_or_malformed_input_is_refused()
    {
        var helper = new EngineServiceTests();
        using var engine = new MonoTorrentEngineService(new TorrentStateRepository(Path.Combine(_dir, "state")));
        try
        {
            TorrentPreviewInfo preview = await engine.InspectInputAsync(await helper.MakeTorrentAsync());
            // 70000 bytes is a.bin's 40000 plus b.bin's 30000, across the 2 files.
            Assert.Equal(("pack", 70000L, 2), (preview.Name, preview.TotalBytes, preview.Files.Count));
            // The magnet is compared without regard to case, so a hash written in either case
            // matches the preview's InfoHash.
            Assert.StartsWith("magnet:?xt=urn:btih:" + preview.InfoHash, preview.MagnetUri, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            helper.Dispose();
        }

        // Both refusals surface as ArgumentException. Here the .torrent path does not exist, and
        // next the btih value is too short and not valid hex.
        await Assert.ThrowsAsync<ArgumentException>(() => engine.AddTorrentAsync(Path.Combine(_dir, "missing.torrent"), _dir, TorrentCategory.Other, false, true));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.AddTorrentAsync("magnet:?xt=urn:btih:XYZ", _dir, TorrentCategory.Other, false, true));
    }

    [Fact]
    public void Input_parser_tells_magnets_hashes_and_torrent_files_apart()
    {
        // A bare 40-character hex hash with surrounding spaces is trimmed and turned into a full
        // magnet URI.
        Assert.True(MagnetAndTorrentInputParser.TryParseInput(" 0102030405060708090A0B0C0D0E0F1011121314 ", out ParsedTorrentInput? hash));
        Assert.Equal((true, "magnet:?xt=urn:btih:0102030405060708090A0B0C0D0E0F1011121314"), (hash.IsMagnet, hash.NormalizedValue));

        string file = Path.Combine(_dir, "x.torrent");
        // The file only has to exist for the parser to accept the path, so a single byte of
        // content is enough.
        File.WriteAllText(file, "d");
        // Quotes around a path are stripped, and NormalizedValue is the bare path.
        Assert.True(MagnetAndTorrentInputParser.TryParseInput("\"" + file + "\"", out ParsedTorrentInput? path));
        Assert.Equal((false, file), (path.IsMagnet, path.NormalizedValue));

        // A magnet without an xt hash is refused, and so is a .torrent path that does not exist.
        Assert.False(MagnetAndTorrentInputParser.TryParseInput("magnet:?dn=no-hash", out _));
        Assert.False(MagnetAndTorrentInputParser.TryParseInput(Path.Combine(_dir, "none.torrent"), out _));

        // The first magnet-like text has a bad hash and is skipped, so the first valid magnet in
        // the text is returned.
        Assert.True(MagnetAndTorrentInputParser.TryExtractMagnetUri("see magnet:?xt=urn:btih:bad and " + Magnet + " here", out string? found));
        Assert.Equal(Magnet, found);
        Assert.False(MagnetAndTorrentInputParser.TryExtractMagnetUri("no link here", out _));
    }

    [Fact]
    public async Task Ipc_server_relays_open_torrent_and_show_main_and_refuses_bad_requests()
    {
        using var server = new TorrentLocalIpcServer();
        var opened = new TaskCompletionSource<string>();
        bool shown = false;
        server.TorrentOrMagnetReceived += s => opened.TrySetResult(s);
        server.ShowMainWindowRequested += () => shown = true;
        // Port 0 lets the OS choose, and ListeningPort reports the port actually bound.
        server.Start(0);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.ListeningPort}") };

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/v1/open-torrent", new StringContent($"{{\"input\":\"{Magnet}\"}}"))).StatusCode);
        // The TaskCompletionSource lets the test await the event whichever thread raises it, and
        // WaitAsync caps the wait at 5 seconds.
        Assert.Equal(Magnet, await opened.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/api/v1/show-main", null)).StatusCode);
        // shown is checked right after the response, so this test relies on the event being raised
        // before the reply is sent.
        Assert.True(shown);

        // Malformed JSON and valid JSON whose input is neither a magnet, a hash nor a path are
        // both 400, and an unknown route is 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/api/v1/open-torrent", new StringContent("{not json"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/api/v1/open-torrent", new StringContent("{\"input\":\"hello\"}"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/v1/other")).StatusCode);
    }

    [Fact]
    public async Task Update_client_reads_a_served_manifest_and_rejects_a_bad_one()
    {
        var client = new AppUpdateClient { ManifestUrl = Serve("200 OK", "{\"version\":\"v1.2.3\",\"url\":\"http://x/a.zip\"}") };
        (AppUpdateManifest? manifest, string? error) = await client.FetchManifestAsync();
        Assert.Equal(("v1.2.3", null), (manifest?.Version, error));
        // The leading "v" in "v1.2.3" is tolerated when comparing against "1.2.0".
        Assert.True(AppUpdateEvaluator.IsNewerVersion("1.2.0", manifest!.Version));

        // Each case must give no manifest and an error: a version that is not a number, a non-JSON
        // body, and a 404.
        foreach ((string status, string body) in new[] { ("200 OK", "{\"version\":\"soon\"}"), ("200 OK", "<html>"), ("404 Not Found", "") })
        {
            // Serve answers only one request, so every case gets a new responder and URL.
            client.ManifestUrl = Serve(status, body);
            (manifest, error) = await client.FetchManifestAsync();
            Assert.Null(manifest);
            Assert.NotNull(error);
        }

        string target = Path.Combine(_dir, "pkg.zip");
        // The served body does not match the expected value passed in, so the download throws
        // InvalidDataException and no file is left at the target.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadPackageAsync(Serve("200 OK", "package"), target, "00", null));
        Assert.False(File.Exists(target));
    }

    // Answers one request on a free port of 127.0.0.1 with the given status and body.
    private static string Serve(string status, string body)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The response is sent in the background so the URL can be returned at once. The listener
        // stops after one reply.
        _ = Task.Run(async () =>
        {
            using TcpClient peer = await listener.AcceptTcpClientAsync();
            NetworkStream stream = peer.GetStream();
            var buffer = new byte[8192];
            int length = 0;
            // Reads until the blank line that ends the headers. The whole request head must fit in
            // the 8192-byte buffer.
            while (!Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n"))
                length += await stream.ReadAsync(buffer.AsMemory(length));
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/manifest.json";
    }

    [Fact]
    public void Ip_filter_reads_single_cidr_range_p2p_and_v6_rules()
    {
        string file = Path.Combine(_dir, "filter.p2p");
        File.WriteAllText(file, "# comment\nSome Org:10.1.0.0-10.1.255.255\n");
        // Five lines in the text plus one in the file: the comment line and "not a rule" are
        // skipped, leaving a single IP, a /12 CIDR, a dash range with a trailing level, an IPv6
        // /32 and the named p2p range.
        IpFilterMatcher m = IpFilterMatcher.Parse("192.168.1.7\n172.16.0.0/12\n203.0.113.10 - 203.0.113.20, level\n2001:db8::/32\nnot a rule", file);

        Assert.Equal(5, m.RuleCount);
        foreach (string blocked in new[] { "192.168.1.7", "172.31.255.255", "203.0.113.15", "10.1.200.1", "[2001:db8::1]", "::ffff:192.168.1.7" })
            Assert.True(m.IsBlocked(blocked), blocked);
        foreach (string allowed in new[] { "192.168.1.8", "172.32.0.0", "203.0.113.21", "10.2.0.1", "2001:db9::1", "tracker.example" })
            Assert.False(m.IsBlocked(allowed), allowed);
    }

    [Fact]
    public void Alternative_limits_follow_the_schedule_days_and_a_window_past_midnight()
    {
        // A 22-to-6 window wraps past midnight, so it covers hours 22–23 and 0–5.
        var night = new BandwidthScheduleConfig { Enabled = true, StartHour = 22, EndHour = 6, DayScope = ScheduleDayScope.WeekdaysMonFri };
        var monday = new DateTime(2026, 12, 21);
        // 23:30 and 05:00 fall inside the wrapped window, while noon does not.
        Assert.True(BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(night, false, monday.AddHours(23.5)));
        Assert.True(BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(night, false, monday.AddHours(5)));
        Assert.False(BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(night, false, monday.AddHours(12)));
        // Five days after the base Monday is a Saturday, which is outside WeekdaysMonFri even at
        // 23:00.
        Assert.False(BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(night, false, monday.AddDays(5).AddHours(23)));
        Assert.False(BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(night with { Enabled = false }, false, monday.AddHours(23)));
        // With the second argument true, alternative limits apply even with no schedule at all.
        Assert.True(BandwidthScheduleEvaluator.ShouldUseAlternativeLimits(null, true, monday));
    }

    [Fact]
    public void Seeding_stops_at_the_ratio_or_after_the_seed_time()
    {
        // 200 over 100 gives a ratio of 2.0.
        Assert.Equal(2.0, ShareRatioPolicyEvaluator.CalculateRatio(0, 200, 100));
        DateTime now = DateTime.UtcNow;
        // Reaching the ratio limit exactly, 1.5 of 1.5, stops seeding. Next, with no ratio limit,
        // 30 minutes seeded against a 30-minute limit also stops.
        Assert.True(ShareRatioPolicyEvaluator.ShouldAutoStopSeeding(true, 1.5, 1.5, null, null, now));
        Assert.True(ShareRatioPolicyEvaluator.ShouldAutoStopSeeding(true, 0.1, null, now.AddMinutes(-30), 30, now));
        // A ratio limit of 0 does not stop seeding here, and 29 minutes is short of 30. With the
        // first argument false, nothing stops even at ratio 9 over limit 1.
        Assert.False(ShareRatioPolicyEvaluator.ShouldAutoStopSeeding(true, 0.1, 0, now.AddMinutes(-29), 30, now));
        Assert.False(ShareRatioPolicyEvaluator.ShouldAutoStopSeeding(false, 9, 1, null, null, now));
    }

    [Fact]
    public void File_tree_sums_folders_and_the_progress_list_hides_skipped_files()
    {
        TorrentFileEntry[] files =
        [
            new(0, "Show/S1/e1.mkv", "e1.mkv", 100, 100, 100, TorrentFilePriority.Normal),
            new(1, "Show/S1/e2.mkv", "e2.mkv", 300, 0, 0, TorrentFilePriority.DoNotDownload),
            new(2, "readme.txt", "readme.txt", 10, 0, 0, TorrentFilePriority.Normal),
        ];
        // With these arguments the top folder starts expanded and the nested season folder does
        // not.
        IReadOnlyList<TorrentFileTreeNode> roots = TorrentFileTreeBuilder.BuildTree(files, 1, true);

        TorrentFileTreeNode show = roots[0], season = show.Children.Single();
        // Show's size is 100 + 300 = 400 bytes even though e2 is skipped. Its progress is the 100
        // downloaded bytes over 400, giving 25%.
        Assert.Equal(("Show", 400L, 25.0, true), (show.Name, show.SizeBytes, show.ProgressPercent, show.DefaultExpanded));
        Assert.Equal((2, false), (season.LeafFileCount, season.DefaultExpanded));
        Assert.Equal("readme.txt", roots[1].Name);
        // With false, the skipped e2 entry is left out, so 2 of the 3 files remain.
        Assert.Equal(2, TorrentFileTreeBuilder.FilterEntriesForProgress(files, false).Count);
    }
}
