using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Poodle.Core.Services;

/// <summary>One classified answer — <paramref name="Code"/> is the machine name, the UI words it.</summary>
public sealed record SiteCheck(string Code, string? Detail = null, int? Status = null)
{
    /// <summary>The site itself answers (<c>dns_pending</c> is shown separately).</summary>
    public bool Ok => Code is "ok" or "app_status";
}

/// <summary>
/// Why a public address does <b>not</b> answer.
/// </summary>
public static class PublicSiteDoctor
{
    /// <summary>Names Poodle uses for sites on the machine.</summary>
    private static readonly string[] LocalSuffixes = [".poodle", ".test", ".local", ".localhost", ".invalid", ".example"];

    public static async Task<SiteCheck> CheckAsync(string hostname, string? localName, CancellationToken ct = default)
    {
        // dns_pending is decided by a public resolver, not the OS one — asking Windows resolves
        // what its own cache holds, which is exactly what makes this report "DNS still pending"
        // while every browser already gets a different answer.
        if (await PublicDnsHasAsync(hostname, ct).ConfigureAwait(false) == false)
            return new SiteCheck("dns_pending");
        // The name is public but this machine cannot resolve it, so the local cache or hosts file
        // is out of date.
        if (!await ResolvesHereAsync(hostname, ct).ConfigureAwait(false))
            return new SiteCheck("local_dns_cache");

        try
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/SiteCheck");

            using var response = await http
                .GetAsync($"https://{hostname}/", HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var body = await ReadSomeAsync(response, ct).ConfigureAwait(false);

            // A Cloudflare 5xx that carries a 10xx code means the edge reached nothing —
            // the tunnel is down — instead of a status the application produced itself.
            if (status == 530 || (body.Contains("1033", StringComparison.Ordinal)
                                  && body.Contains("cloudflare", StringComparison.OrdinalIgnoreCase)))
                return new SiteCheck("tunnel_down", Status: status);
            // A 502–504 with a cloudflare Server header means the edge answered but the origin
            // behind the tunnel did not.
            if (status is >= 502 and <= 504
                && response.Headers.Server.ToString().Contains("cloudflare", StringComparison.OrdinalIgnoreCase))
                return new SiteCheck("origin_down", Status: status);

            if (status is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                var target = location.IsAbsoluteUri ? location : new Uri(new Uri("https://" + hostname), location);
                // A redirect to a machine-local name fails for visitors. A redirect anywhere else
                // is accepted as ok.
                if (IsLocalName(target.Host))
                    return new SiteCheck("local_redirect", target.GetLeftPart(UriPartial.Authority), status);
                return new SiteCheck("ok", target.ToString(), status);
            }

            // A page that fetches its assets from an address that does not resolve outside this
            // machine breaks once the website name is published in front of it.
            if (status is >= 200 and < 300 && !string.IsNullOrEmpty(localName)
                && body.Contains("//" + localName, StringComparison.OrdinalIgnoreCase))
                return new SiteCheck("local_links", localName, status);

            // 4xx and 5xx that fit none of the cases above come from the application itself, so
            // the site is reachable.
            return status < 400 ? new SiteCheck("ok", Status: status) : new SiteCheck("app_status", Status: status);
        }
        catch (HttpRequestException ex)
        {
            // The inner message usually names the socket or TLS cause.
            return new SiteCheck("unreachable", ex.InnerException?.Message ?? ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SiteCheck("unreachable", "No answer within 15 seconds.");
        }
    }

    /// <summary>
    /// Clear the Windows DNS client cache so the next lookup asks the resolver again — the first
    /// thing to try when the public name leads somewhere unexpected after a change.
    /// </summary>
    public static async Task<bool> FlushDnsAsync()
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo("ipconfig", "/flushdns")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = System.Diagnostics.Process.Start(info);
            // Process.Start can return null without throwing. That is treated as failure.
            if (process is null) return false;
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch { return false; }
    }

    internal static bool IsLocalName(string host)
        => host is "localhost" or "127.0.0.1" or "::1"
           || LocalSuffixes.Any(suffix => host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>The public DoH JSON API — which, unlike <c>Dns.GetHostAddressesAsync</c>, ignores the local hosts file and the OS cache.</summary>
    private static async Task<bool?> PublicDnsHasAsync(string hostname, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(hostname) + "&type=A");
            request.Headers.Accept.ParseAdd("application/dns-json");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success reply gives null, the same as any exception, so it never blocks the
            // later checks.
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A missing or empty Answer array means the name has no A record yet.
            return document.RootElement.TryGetProperty("Answer", out var answer)
                && answer.ValueKind == JsonValueKind.Array && answer.GetArrayLength() > 0;
        }
        catch { return null; } // cannot tell — the remaining checks still run
    }

    private static async Task<bool> ResolvesHereAsync(string hostname, CancellationToken ct)
    {
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source caps the OS lookup at 5 seconds while still honouring the caller's
            // token.
            limit.CancelAfter(TimeSpan.FromSeconds(5));
            return (await Dns.GetHostAddressesAsync(hostname, limit.Token).ConfigureAwait(false)).Length > 0;
        }
        catch { return false; }
    }

    /// <summary>At most 256 KB of the body — enough for any redirect or local-link signature.</summary>
    private static async Task<string> ReadSomeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[256 * 1024];
            var total = 0;
            // The loop fills the buffer up to 256 KB. Anything longer is dropped.
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
                if (read <= 0) break;
                total += read;
            }
            // A multi-byte character cut off at the cap decodes to a replacement character, which
            // is harmless for the substring checks.
            return Encoding.UTF8.GetString(buffer, 0, total);
        }
        catch { return string.Empty; }
    }
}
