using System.Net;
using System.Net.Http;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// Touches a site URL in the background so the browser's imminent first hit finds the
/// webserver and PHP already warmed up.
///
/// Retries briefly on failures and server errors so a site that opens before its server
/// is ready still gets warmed. Any response below 500 ends the warm-up - the URL exists,
/// which is all the warmup needs. Fire-and-forget by design and never throws.
/// </summary>
public static class LocalWebWarmup
{
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(1.5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
    })
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    public static void Queue(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // The task is discarded on purpose; WarmAsync catches everything, so no exception goes
        // unobserved.
        _ = WarmAsync(uri);
    }

    private static async Task WarmAsync(Uri uri)
    {
        const int attempts = 3;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // ResponseContentRead makes the server render the whole page, which is what warms
                // PHP, rather than returning after the headers.
                using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                // Any status below 500, including 404, means the server answered, so there is
                // nothing left to warm.
                if ((int)response.StatusCode < 500) break;
            }
            catch (Exception ex)
            {
                if (attempt == attempts - 1)
                    PoodleLog.Info($"Warm-up {uri}: {ex.Message}");
            }
            // Delays grow 180, 360 and 540 ms; the last one also runs after the final attempt,
            // costing only a short wait in the background.
            await Task.Delay(180 + attempt * 180).ConfigureAwait(false);
        }
    }
}
