/*
 * Exercises the media remux service and the browser integration server end to end. The remux tests
 * have ffmpeg build a real MPEG-TS clip, or write a junk file, into a per-test temp folder, then
 * check the output path, the progress reports and whether the source survives. The server tests
 * start a BrowserIntegrationServer on a free loopback port. They post to every route and check
 * that each raises its event in order, then send raw TCP requests to check that malformed ones get
 * 400 or 404 and raise nothing. Dispose deletes the temp folder with everything left in it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Synolin.DownloadManager.Core.Domain.Models;
using Synolin.DownloadManager.Core.Infrastructure.Ipc;
using Synolin.DownloadManager.Core.Infrastructure.Media;
using Xunit;

namespace Synolin.DownloadManager.Core.Tests;

public sealed class MediaAndIpcTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("synolin-media-").FullName;
    /// <summary>
    /// The remux service is built over a YtDlpIntegrationService, and both ConvertAsync tests share
    /// this one instance.
    /// </summary>
    private readonly MediaRemuxService _remux = new(new YtDlpIntegrationService());

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ConvertAsync_RemuxesTsToMp4AndDeletesVerifiedSource()
    {
        var input = Path.Combine(_dir, "clip.ts");
        // Needs ffmpeg on the PATH. The lavfi sources make a 2 second 64x64 test pattern at 10 fps
        // and a sine tone, encoded as H.264/AAC in MPEG-TS, so the input has a real duration for
        // progress to measure.
        using (var p = Process.Start("ffmpeg", new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=64x64:rate=10",
                   "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "libx264", "-c:a", "aac", "-f", "mpegts", input })!)
        {
            await p.WaitForExitAsync();
        }

        var reports = new List<MediaRemuxProgress>();
        // SyncProgress calls the callback inline, so every report is already in the list when
        // ConvertAsync returns. Progress<T> would post reports through the captured context and
        // could deliver them after the assertions.
        var result = await _remux.ConvertAsync(input, null, MediaContainerFormat.Mp4, true, new SyncProgress(reports.Add));

        // The output keeps the input's folder and base name and only swaps the extension, so
        // clip.ts becomes clip.mp4.
        Assert.Equal(Path.Combine(_dir, "clip.mp4"), result.OutputPath);
        Assert.True(result.OutputBytes > 0 && File.Exists(result.OutputPath));
        Assert.False(File.Exists(input));
        Assert.Contains(reports, r => r.ProcessedDuration > TimeSpan.Zero && r.TotalDuration > TimeSpan.Zero);
    }

    [Fact]
    public async Task ConvertAsync_BrokenInputFailsAndKeepsSource()
    {
        var input = Path.Combine(_dir, "broken.ts");
        // 4096 ASCII 'x' bytes hold no media stream, so the conversion has to fail.
        File.WriteAllBytes(input, Encoding.ASCII.GetBytes(new string('x', 4096)));

        await Assert.ThrowsAsync<InvalidOperationException>(() => _remux.ConvertAsync(input, null, MediaContainerFormat.Mp4, true, null));
        // After the failure the folder holds only the original file, so no partial output is left
        // behind and the source is kept even though deletion was requested.
        Assert.Equal(new[] { input }, Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task Server_AnswersEachRouteAndRaisesItsEvent()
    {
        using var server = StartServer();
        var raised = new List<string>();
        server.ExtensionPingReceived += () => raised.Add("ping");
        server.ShowMainWindowRequested += () => raised.Add("show-main");
        server.OpenExtensionSetupRequested += () => raised.Add("open-extension-setup");
        server.DownloadRequested += r => raised.Add("download " + r.Url + " " + r.FileSize);
        server.MediaStreamDetected += c => raised.Add("media " + c.StreamUrl);
        // DetectedStreams.Count is read inside the handler, so the expected "media/clear 0" shows
        // the list is already empty when the event fires, even though the stream from the previous
        // post was added.
        server.MediaStreamsCleared += () => raised.Add("media/clear " + server.DetectedStreams.Count);
        server.PageVideoGrabRequested += r => raised.Add("page-video " + r.CapturedStreamUrls![0]);
        // The trailing slash on the base address makes the relative routes below resolve under
        // /api/v1/.
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.ListeningPort}/api/v1/") };

        foreach (var (route, json) in new[]
                 {
                     ("ping", "{}"), ("show-main", "{}"), ("open-extension-setup", "{}"),
                     ("download", "{\"url\":\"https://example.com/a.zip\",\"fileSize\":42}"),
                     ("media", "{\"streamUrl\":\"https://example.com/v.m3u8\"}"),
                     ("media/clear", "{}"),
                     ("page-video", "{\"pageUrl\":\"https://example.com/watch\",\"capturedStreamUrls\":[\"https://example.com/v.mp4\"]}")
                 })
        {
            var response = await client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        // The order of the raised events must match the order of the posts, and each handler sees
        // the parsed url, fileSize, streamUrl and first captured stream URL.
        Assert.Equal(new[]
        {
            "ping", "show-main", "open-extension-setup", "download https://example.com/a.zip 42",
            "media https://example.com/v.m3u8", "media/clear 0", "page-video https://example.com/v.mp4"
        }, raised);
        Assert.True(server.IsExtensionConnected);
    }

    [Fact]
    public async Task Server_RefusesMalformedRequests()
    {
        using var server = StartServer();
        var raised = false;
        server.DownloadRequested += _ => raised = true;

        // A request line with no method, path or version is refused with 400.
        Assert.StartsWith("HTTP/1.1 400", await SendRawAsync(server.ListeningPort, "GARBAGE\r\n\r\n"));
        // Content-Length 5 covers exactly "{url:", which is not valid JSON, so the body is refused
        // before any DownloadRequested is raised.
        Assert.StartsWith("HTTP/1.1 400", await SendRawAsync(server.ListeningPort,
            "POST /api/v1/download HTTP/1.1\r\nContent-Length: 5\r\n\r\n{url:"));
        Assert.StartsWith("HTTP/1.1 404", await SendRawAsync(server.ListeningPort, "POST /api/v1/nothing HTTP/1.1\r\n\r\n"));
        Assert.False(raised);
    }

    private static BrowserIntegrationServer StartServer()
    {
        // Binding port 0 makes the OS pick a free port, which is read and released before the
        // server binds to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var settings = new AppSettings { BrowserBridgePort = ((IPEndPoint)probe.LocalEndpoint).Port };
        probe.Stop();
        var server = new BrowserIntegrationServer();
        server.Start(settings.BrowserBridgePort);
        return server;
    }

    private static async Task<string> SendRawAsync(int port, string request)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        // ReadToEndAsync only finishes when the server closes the connection, so each raw request
        // gets its whole response back as one string.
        return await new StreamReader(stream).ReadToEndAsync();
    }

    private sealed class SyncProgress(Action<MediaRemuxProgress> report) : IProgress<MediaRemuxProgress>
    {
        public void Report(MediaRemuxProgress value) => report(value);
    }
}
