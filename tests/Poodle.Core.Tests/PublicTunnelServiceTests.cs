/*
 * Tests PublicTunnelService against local programs named by environment variables:
 * POODLE_CLOUDFLARED and POODLE_NGROK point at programs from LocalOrigin.Stub, and
 * POODLE_CLOUDFLARE_API points at a local server answering Cloudflare API calls. LocalOrigin
 * answers with text naming the host it was asked for, so a request through the public URL shows
 * which local site replied. These variables are process-wide, so the class sits in the
 * ProcessEnvironment collection. Dispose stops the tunnel, disconnects Cloudflare and kills the
 * API server before deleting the temporary folder.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>PublicTunnelService with the cloudflared, ngrok and Cloudflare API stand-ins (stubs/).</summary>
[Collection("ProcessEnvironment")]
public sealed class PublicTunnelServiceTests : IDisposable
{
    private readonly LocalOrigin _origin = new();
    private readonly PublicTunnelService _tunnel = new();
    private readonly string _cloudflaredHome = Directory.CreateTempSubdirectory("poodle-cloudflared-").FullName;
    /// <summary>
    /// Only the own-domain test sets this, when it starts the API server; elsewhere it stays null
    /// and Dispose skips it.
    /// </summary>
    private Process? _api;

    public PublicTunnelServiceTests()
    {
        Environment.SetEnvironmentVariable("POODLE_CLOUDFLARED", LocalOrigin.Stub("cloudflared"));
        Environment.SetEnvironmentVariable("POODLE_NGROK", LocalOrigin.Stub("ngrok"));
        // Points cloudflared's origin certificate at a path inside the temporary folder, so the
        // login in the own-domain test writes there and not under the user's profile.
        Environment.SetEnvironmentVariable("TUNNEL_ORIGIN_CERT", Path.Combine(_cloudflaredHome, "cert.pem"));
    }

    public void Dispose()
    {
        // StopAsync is blocked on here because IDisposable has no async form.
        _tunnel.StopAsync().GetAwaiter().GetResult();
        _tunnel.DisconnectCloudflare();
        Environment.SetEnvironmentVariable("TUNNEL_ORIGIN_CERT", null);
        _api?.Kill();
        _api?.Dispose();
        _origin.Dispose();
        Directory.Delete(_cloudflaredHome, recursive: true);
    }

    [Fact]
    public async Task QuickTunnelPublishesTheOriginUntilStopped()
    {
        var changes = 0;
        // One start and one stop are expected to raise exactly two StateChanged events.
        _tunnel.StateChanged += (_, _) => changes++;

        var result = await _tunnel.StartAsync(PublicTunnelProvider.Cloudflare, _origin.Url, "shop.test");

        Assert.True(result.Ok, result.Message);
        Assert.True(_tunnel.IsRunning);
        Assert.Equal(result.Url, _tunnel.PublicUrl);
        Assert.Equal("shop.test", Assert.Single(_tunnel.PublishedSites).LocalName);
        using var http = new HttpClient();
        // The request leaves through the public URL and comes back from the local origin naming
        // the site's host.
        Assert.Equal("origin host=shop.test", await http.GetStringAsync(result.Url));

        await _tunnel.StopAsync();

        Assert.False(_tunnel.IsRunning);
        Assert.Empty(_tunnel.PublishedSites);
        Assert.Equal(2, changes);
        // Once stopped, the public URL no longer answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(result.Url));
    }

    [Fact]
    public async Task OwnDomainPublishRoutesTheZonesNameAndRefusesOneOutsideIt()
    {
        const string token = "test-token";
        (_api, var apiBase) = LocalOrigin.StartStub("cloudflare-api", "--port", "0", "--token", token);
        Environment.SetEnvironmentVariable("POODLE_CLOUDFLARE_API", apiBase);
        Environment.SetEnvironmentVariable("POODLE_CLOUDFLARE_TOKEN", token);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // Creates the example.com zone through the API, so the service has exactly one zone to
        // route names under.
        var zone = await (await http.PostAsJsonAsync(apiBase + "/zones", new { name = "example.com" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        string? loginUrl = null;

        // The login callback receives the dashboard URL to open; here it is only captured.
        Assert.True((await _tunnel.ConnectCloudflareAsync(url => loginUrl = url)).Ok);
        NamedSite[] sites = [new("shop.example.com", "shop.test"), new("blog.example.org", "blog.test")];
        // One hostname is inside the example.com zone and one is outside it.
        var result = await _tunnel.StartCustomDomainsAsync(_origin.Url, sites);

        Assert.StartsWith("https://dash.cloudflare.com/", loginUrl);
        Assert.True(result.Ok, result.Message);
        Assert.Equal("https://shop.example.com", Assert.Single(result.Published).Url);
        var refused = Assert.Single(result.Failed);
        // The name outside the zone fails on its own with code wrong_zone, while the overall
        // publish still succeeds.
        Assert.Equal(("blog.example.org", "wrong_zone"), (refused.Hostname, refused.Code));
        Assert.True(_tunnel.IsRunning);
        var records = await http.GetFromJsonAsync<JsonElement>(
            $"{apiBase}/zones/{zone.GetProperty("result").GetProperty("id")}/dns_records?name=shop.example.com");
        var cname = Assert.Single(records.GetProperty("result").EnumerateArray());
        Assert.Equal("CNAME", cname.GetProperty("type").GetString());
        // The DNS record is a proxied CNAME pointing at the named tunnel's cfargotunnel.com host.
        Assert.Equal(_tunnel.NamedTunnelId + ".cfargotunnel.com", cname.GetProperty("content").GetString());
        Assert.True(cname.GetProperty("proxied").GetBoolean());

        await _tunnel.StopAsync();

        Assert.False(_tunnel.IsRunning);
        // The next start meets the stray name the first one left under the zone.
        var again = await _tunnel.StartCustomDomainsAsync(_origin.Url, sites);
        Assert.Equal("https://shop.example.com", Assert.Single(again.Published).Url);
        var stray = Assert.Single(again.Failed);
        Assert.Equal(("blog.example.org", "wrong_zone"), (stray.Hostname, stray.Code));
        await _tunnel.StopAsync();
    }

    [Fact]
    public async Task NgrokWithoutAuthtokenAsksForOne()
    {
        // Without an authtoken, the start fails, sets NeedsAuthtoken and leaves nothing running.
        var result = await _tunnel.StartAsync(PublicTunnelProvider.Ngrok, _origin.Url, "shop.test");

        Assert.False(result.Ok);
        Assert.True(result.NeedsAuthtoken);
        Assert.False(_tunnel.IsRunning);
    }

    [Theory]
    [InlineData("https://Shop.Example.com/path", "shop.example.com")]
    [InlineData("shop.test", null)]
    [InlineData("203.0.113.7", null)]
    [InlineData("", null)]
    public void PublicHostnamesAreNormalized(string typed, string? expected)
    {
        // A URL with scheme, mixed case and a path reduces to its lowercase host; a .test name, an
        // IP address and empty input give null with a non-empty error, while success leaves the
        // error empty.
        var host = PublicTunnelService.NormalizePublicHostname(typed, out var error);

        Assert.Equal(expected, host);
        Assert.Equal(expected is null, error.Length > 0);
    }
}
