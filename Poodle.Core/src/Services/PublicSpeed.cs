using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace Poodle.Core.Services;

/// <summary>
/// Overlay-vs-origin timing for one URL. Measured the way a browser's second
/// visit works, not from a cold tunnel: the first request only warms DNS and TLS
/// and is not counted. The median of the keep-alive samples after that warm-up
/// is what gets reported.
/// </summary>
public sealed record PublicTiming(string Url, double? Ms, int Status, string? Encoding, string? CacheStatus);

public static class PublicSpeed
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // No automatic decompression, so Content-Encoding stays readable and timings cover
        // compressed bytes; redirects are not followed, so a 3xx is measured as is.
        var h = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            AllowAutoRedirect = false
        };
        var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/PublicBoost");
        c.DefaultRequestHeaders.AcceptEncoding.ParseAdd("br, gzip");
        return c;
    }

    public static async Task<PublicTiming> MeasureAsync(string url, int samples = 5, CancellationToken ct = default)
    {
        var times = new List<double>();
        int status = 0;
        string? encoding = null, cache = null;

        // Runs samples + 1 requests; the extra first one is only warm-up and is never timed.
        for (int i = 0; i <= samples; i++)
        {
            // A unique query parameter per request keeps caches from answering a repeated URL.
            var cacheBuster = url + (url.Contains('?') ? '&' : '?') + "_poodle=" + Environment.TickCount64.ToString("x") + i;
            var sw = Stopwatch.StartNew();
            try
            {
                using var res = await Http.GetAsync(cacheBuster, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                sw.Stop();
                status = (int)res.StatusCode;
                // The last response that carries an encoding wins; "none" only when no response
                // had one.
                encoding = res.Content.Headers.ContentEncoding.FirstOrDefault() ?? encoding ?? "none";
                cache = res.Headers.TryGetValues("cf-cache-status", out var c) ? c.FirstOrDefault() : cache;
                if (i > 0) times.Add(sw.Elapsed.TotalMilliseconds); // first request warms DNS/TLS
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logging.PoodleLog.Info($"Public timing failed for {url}: {ex.Message}");
                // A single failed request discards the whole measurement and reports no time with
                // status 0.
                return new PublicTiming(url, null, 0, null, null);
            }
        }

        times.Sort();
        // Upper median: with 5 samples sorted, index 2; with 4, index 2, the higher middle value.
        var median = times.Count == 0 ? (double?)null : times[times.Count / 2];
        return new PublicTiming(url, median, status, encoding, cache);
    }
}
