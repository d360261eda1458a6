using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>PublicTunnelService with the cloudflared and ngrok stand-ins (stubs/).</summary>
[Collection("ProcessEnvironment")]
public sealed class PublicTunnelServiceTests : IDisposable
{
    private readonly LocalOrigin _origin = new();
    private readonly PublicTunnelService _tunnel = new();

    public PublicTunnelServiceTests()
    {
        Environment.SetEnvironmentVariable("POODLE_CLOUDFLARED", LocalOrigin.Stub("cloudflared"));
        Environment.SetEnvironmentVariable("POODLE_NGROK", LocalOrigin.Stub("ngrok"));
    }

    public void Dispose()
    {
        _tunnel.StopAsync().GetAwaiter().GetResult();
        _origin.Dispose();
    }

    [Fact]
    public async Task QuickTunnelPublishesTheOriginUntilStopped()
    {
        var changes = 0;
        _tunnel.StateChanged += (_, _) => changes++;

        var result = await _tunnel.StartAsync(PublicTunnelProvider.Cloudflare, _origin.Url, "shop.test");

        Assert.True(result.Ok, result.Message);
        Assert.True(_tunnel.IsRunning);
        Assert.Equal(result.Url, _tunnel.PublicUrl);
        Assert.Equal("shop.test", Assert.Single(_tunnel.PublishedSites).LocalName);
        using var http = new HttpClient();
        Assert.Equal("origin host=shop.test", await http.GetStringAsync(result.Url));

        await _tunnel.StopAsync();

        Assert.False(_tunnel.IsRunning);
        Assert.Empty(_tunnel.PublishedSites);
        Assert.Equal(2, changes);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(result.Url));
    }

    [Fact]
    public async Task NgrokWithoutAuthtokenAsksForOne()
    {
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
        var host = PublicTunnelService.NormalizePublicHostname(typed, out var error);

        Assert.Equal(expected, host);
        Assert.Equal(expected is null, error.Length > 0);
    }
}
