using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Synolin.DownloadManager.Core.Domain.Models;

namespace Synolin.DownloadManager.Core.Infrastructure.Ipc;

/// <summary>A file download the browser extension hands over (POST /api/v1/download).</summary>
public sealed class BrowserDownloadRequest
{
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? MimeType { get; set; }
    public string? Referer { get; set; }
    public string? Cookies { get; set; }
    public string? UserAgent { get; set; }
    public bool AutoStart { get; set; }
}

/// <summary>A page video or playlist the extension asks to grab (POST /api/v1/page-video).</summary>
public sealed class BrowserPageVideoRequest
{
    public string PageUrl { get; set; } = string.Empty;
    public string? PageTitle { get; set; }
    public List<string>? CapturedStreamUrls { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? Extension { get; set; }
    public string? FormatSelector { get; set; }
    public bool IsPlaylist { get; set; }
    public bool AutoStart { get; set; }
    public string? Referer { get; set; }
    public string? Cookies { get; set; }
    public string? UserAgent { get; set; }
}

/// <summary>
/// Local HTTP server on 127.0.0.1 that the browser extension and a second app instance post to.
/// Routes (all under /api/v1/): ping, show-main, open-extension-setup, download, media, media/clear,
/// page-video. Each raises the matching event; bad request lines, unknown routes and bodies that
/// are not the expected JSON are refused with 400/404.
/// </summary>
public sealed class BrowserIntegrationServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly List<MediaStreamCandidate> _streams = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public event Action<BrowserDownloadRequest>? DownloadRequested;
    public event Action<MediaStreamCandidate>? MediaStreamDetected;
    public event Action? MediaStreamsCleared;
    public event Action<BrowserPageVideoRequest>? PageVideoGrabRequested;
    public event Action? ShowMainWindowRequested;
    public event Action? OpenExtensionSetupRequested;
    public event Action? ExtensionPingReceived;

    public bool IsRunning => _listener != null;
    public int ListeningPort { get; private set; }
    public bool IsExtensionConnected { get; private set; }

    public IReadOnlyList<MediaStreamCandidate> DetectedStreams
    {
        get { lock (_streams) return _streams.ToArray(); }
    }

    public void Start(int port)
    {
        if (_listener != null) return;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listener = listener;
        ListeningPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        _ = AcceptLoopAsync(listener, _cts.Token);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch { return; }
            _ = HandleClientAsync(client, token);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var stream = client.GetStream();
        try
        {
            var (code, body) = await ReadAndRouteAsync(stream, timeout.Token).ConfigureAwait(false);
            var payload = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {code} {(code == 200 ? "OK" : code == 404 ? "Not Found" : "Bad Request")}\r\n" +
                       $"Content-Type: application/json\r\nContent-Length: {payload.Length}\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token).ConfigureAwait(false);
            await stream.WriteAsync(payload, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task<(int Code, string Body)> ReadAndRouteAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[65536];
        int length = 0, headerEnd;
        while ((headerEnd = IndexOfHeaderEnd(buffer, length)) < 0)
        {
            if (length == buffer.Length) return (400, "{\"error\":\"headers too large\"}");
            var read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
            if (read == 0) return (400, "{\"error\":\"incomplete request\"}");
            length += read;
        }

        var lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal) || !requestLine[1].StartsWith('/'))
        {
            return (400, "{\"error\":\"malformed request\"}");
        }

        var contentLength = 0;
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && (!int.TryParse(line[(colon + 1)..].Trim(), out contentLength) || contentLength < 0 || contentLength > 16 * 1024 * 1024))
            {
                return (400, "{\"error\":\"bad content length\"}");
            }
        }

        var body = new byte[contentLength];
        var bodyBytesRead = Math.Min(length - headerEnd - 4, contentLength);
        Array.Copy(buffer, headerEnd + 4, body, 0, bodyBytesRead);
        await stream.ReadExactlyAsync(body.AsMemory(bodyBytesRead), token).ConfigureAwait(false);
        var path = requestLine[1].Split('?')[0].TrimEnd('/');
        try
        {
            return Route(path, Encoding.UTF8.GetString(body)) ? (200, "{\"ok\":true}") : (404, "{\"error\":\"unknown route\"}");
        }
        catch (JsonException)
        {
            return (400, "{\"error\":\"invalid json\"}");
        }
    }

    private bool Route(string path, string body)
    {
        switch (path)
        {
            case "/api/v1/ping":
                IsExtensionConnected = true;
                ExtensionPingReceived?.Invoke();
                return true;
            case "/api/v1/show-main":
                ShowMainWindowRequested?.Invoke();
                return true;
            case "/api/v1/open-extension-setup":
                OpenExtensionSetupRequested?.Invoke();
                return true;
            case "/api/v1/download":
                var download = Parse<BrowserDownloadRequest>(body, r => r.Url);
                IsExtensionConnected = true;
                DownloadRequested?.Invoke(download);
                return true;
            case "/api/v1/media":
                var candidate = Parse<MediaStreamCandidate>(body, c => c.StreamUrl);
                IsExtensionConnected = true;
                lock (_streams) _streams.Add(candidate);
                MediaStreamDetected?.Invoke(candidate);
                return true;
            case "/api/v1/media/clear":
                lock (_streams) _streams.Clear();
                MediaStreamsCleared?.Invoke();
                return true;
            case "/api/v1/page-video":
                var video = Parse<BrowserPageVideoRequest>(body, r => r.PageUrl);
                IsExtensionConnected = true;
                PageVideoGrabRequested?.Invoke(video);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Deserializes the body; a null body or a blank required URL counts as malformed JSON.</summary>
    private static T Parse<T>(string body, Func<T, string> requiredUrl) where T : class
    {
        var value = JsonSerializer.Deserialize<T>(body, JsonOptions);
        return value != null && !string.IsNullOrWhiteSpace(requiredUrl(value)) ? value : throw new JsonException("missing url");
    }

    private static int IndexOfHeaderEnd(byte[] buffer, int length) =>
        buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);

    public void Dispose()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
    }
}
