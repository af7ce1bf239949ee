/*
 * Builds the two HttpClient kinds used for HLS work and applies caller headers to requests. The
 * binary client leaves decompression off and allows 64 connections per server, with pooled
 * connections recycled after five minutes; the text client decompresses gzip, deflate and Brotli.
 * ApplyCustomHeaders ends by setting Accept-Encoding to identity, so a caller that wants
 * compression, such as FetchStringAsync, has to clear that afterwards.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Synolin.DownloadManager.Core.Infrastructure.Http;

internal static class HttpClientFactoryHelper
{
    public const string DefaultUserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SynolinDownloadManager/1.0";

    /// <summary>
    /// Without a timeout argument the client waits up to ten minutes per request; connecting alone
    /// is limited to 20 seconds.
    /// </summary>
    public static HttpClient CreateBinaryClient(TimeSpan? timeout = null)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 64
        };

        return new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromMinutes(10)
        };
    }

    public static HttpClient CreateTextClient(TimeSpan? timeout = null)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        };

        return new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Entries with a blank key or value are ignored. Range, Host and Content-Length are never
    /// copied, so a Range set later by the caller cannot clash.
    /// </summary>
    public static void ApplyCustomHeaders(HttpRequestMessage request, IDictionary<string, string>? customHeaders, string? referer = null)
    {
        bool hasUserAgent = false;
        if (customHeaders is not null)
        {
            foreach (var header in customHeaders)
            {
                if (!string.IsNullOrWhiteSpace(header.Key) && !string.IsNullOrWhiteSpace(header.Value))
                {
                    // A caller's User-Agent also suppresses the default one added below.
                    if (header.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                        hasUserAgent = true;

                    // Skip dynamic/conflicting headers
                    if (!header.Key.Equals("Range", StringComparison.OrdinalIgnoreCase) &&
                        !header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
                        !header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
        }

        // A Referer supplied in the custom headers takes precedence over the referer argument.
        if (!string.IsNullOrWhiteSpace(referer) && !request.Headers.Contains("Referer"))
        {
            request.Headers.TryAddWithoutValidation("Referer", referer);
        }

        if (!hasUserAgent)
        {
            request.Headers.TryAddWithoutValidation("User-Agent", DefaultUserAgent);
        }

        // Any Accept-Encoding from the custom headers is replaced, so servers are asked for the
        // body as stored.
        request.Headers.AcceptEncoding.Clear();
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
    }
}
