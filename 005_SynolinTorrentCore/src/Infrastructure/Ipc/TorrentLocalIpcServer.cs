/*
 * Runs a minimal HTTP/1.1 responder on a loopback TcpListener. Start binds and launches a
 * background accept loop, and each client is handled on its own task. A handler reads the headers
 * and the declared body, routes by path and answers with a small JSON body and Connection: close.
 * The events are raised on those handling tasks.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Synolin.Torrent.Core.Domain.Services;

namespace Synolin.Torrent.Core.Infrastructure.Ipc;

/// <summary>
/// Single-instance server on 127.0.0.1 (port from the IpcPort setting, 45795 by default) that a
/// second launch posts to: /api/v1/open-torrent with {"input": magnet, info-hash or .torrent
/// path} and /api/v1/show-main. Unknown routes get 404; a malformed request or an input that is
/// not a magnet or .torrent gets 400.
/// </summary>
public sealed class TorrentLocalIpcServer : IDisposable
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public event Action<string>? TorrentOrMagnetReceived;
    public event Action? ShowMainWindowRequested;

    public int ListeningPort { get; private set; }

    public void Start(int port)
    {
        // A second Start while running is ignored, even with another port; after Dispose the
        // listener is null, so Start can bind again.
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
            // Any accept failure, including cancellation from Dispose, ends the loop.
            try { client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            catch { return; }
            // Not awaited, so a slow client does not hold up the next accept.
            _ = HandleClientAsync(client, token);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each connection gets at most 10 seconds for reading and replying; failures close it
        // without a reply.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        NetworkStream stream = client.GetStream();
        try
        {
            int code = await ReadAndRouteAsync(stream, timeout.Token).ConfigureAwait(false);
            byte[] body = Encoding.UTF8.GetBytes(code == 200 ? "{\"ok\":true}" : "{\"ok\":false}");
            string head = $"HTTP/1.1 {code} {(code == 200 ? "OK" : code == 404 ? "Not Found" : "Bad Request")}\r\n" +
                          $"Content-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token).ConfigureAwait(false);
            await stream.WriteAsync(body, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task<int> ReadAndRouteAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        int length = 0, headerEnd;
        // Reads until the blank line ending the headers; a header block that fills 64 KB, or a
        // stream that closes first, is rejected.
        while ((headerEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (length == buffer.Length) return 400;
            int read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
            if (read == 0) return 400;
            length += read;
        }

        string[] lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split("\r\n");
        string[] requestLine = lines[0].Split(' ');
        // Only the target is checked, never the method, so GET and POST are treated alike.
        if (requestLine.Length != 3 || !requestLine[1].StartsWith('/')) return 400;

        int contentLength = 0;
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // A missing Content-Length means no body; a bad, negative or over-1 MB value rejects
            // the request.
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && (!int.TryParse(line[(colon + 1)..].Trim(), out contentLength) || contentLength < 0 || contentLength > 1024 * 1024))
            {
                return 400;
            }
        }

        var body = new byte[contentLength];
        // Body bytes that arrived with the headers are copied first; with headers ending at offset
        // 100 and 150 bytes read, 46 are already here and the rest are read exactly.
        int have = Math.Min(length - headerEnd - 4, contentLength);
        Array.Copy(buffer, headerEnd + 4, body, 0, have);
        await stream.ReadExactlyAsync(body.AsMemory(have), token).ConfigureAwait(false);

        // Query and trailing slash are dropped, so "/api/v1/show-main/?x=1" matches.
        switch (requestLine[1].Split('?')[0].TrimEnd('/'))
        {
            case "/api/v1/show-main":
                ShowMainWindowRequested?.Invoke();
                return 200;
            case "/api/v1/open-torrent":
                string? input = ReadInput(body);
                if (!MagnetAndTorrentInputParser.TryParseInput(input, out _)) return 400;
                // Handlers get the trimmed raw input, not the parser's normalized form.
                TorrentOrMagnetReceived?.Invoke(input!.Trim());
                return 200;
            default:
                return 404;
        }
    }

    private static string? ReadInput(byte[] body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // Anything but a JSON object with a string "input", an empty body included, yields
            // null, which the parser rejects.
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("input", out JsonElement value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
    }
}
