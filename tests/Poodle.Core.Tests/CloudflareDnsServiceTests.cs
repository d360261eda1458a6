/*
 * Drives CloudflareDnsService against a local Python server from stubs/cloudflare-api, started
 * with the one token it should accept. Each test instance starts its own server on a free port,
 * passes its base URL to the service through the POODLE_CLOUDFLARE_API environment variable, and
 * keeps the service's data in a temporary folder. Because the variable is process-wide, the class
 * sits in the ProcessEnvironment collection, whose tests xUnit does not run in parallel.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>CloudflareDnsService against the Cloudflare API stand-in (stubs/cloudflare-api).</summary>
[Collection("ProcessEnvironment")]
public sealed class CloudflareDnsServiceTests : IDisposable
{
    private const string Token = "test-token";
    private readonly Process _api;
    private readonly string _apiBase;
    private readonly string _data = Directory.CreateTempSubdirectory("poodle-dns-").FullName;
    private readonly CloudflareDnsService _dns;

    public CloudflareDnsServiceTests()
    {
        (_api, _apiBase) = LocalOrigin.StartStub("cloudflare-api", "--port", "0", "--token", Token);
        // The first line the stub prints is taken as its base URL.
        Environment.SetEnvironmentVariable("POODLE_CLOUDFLARE_API", _apiBase);
        _dns = new CloudflareDnsService(_data);
    }

    public void Dispose()
    {
        _api.Kill();
        _api.Dispose();
        Directory.Delete(_data, recursive: true);
    }

    /// <summary>
    /// Creates the example.com zone directly on the server, saves the accepted token, and finds the
    /// zone from a mixed-case subdomain, so each record test starts with a zone in hand.
    /// </summary>
    private async Task<DnsZone> SeedZoneAsync()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Token);
        (await http.PostAsJsonAsync(_apiBase + "/zones", new { name = "example.com" })).EnsureSuccessStatusCode();
        Assert.True((await _dns.SaveTokenAsync(Token)).Ok);
        var (result, zone) = await _dns.FindZoneAsync("Shop.Example.com");
        Assert.True(result.Ok, result.Message);
        return zone!;
    }

    [Fact]
    public async Task RefusedTokenIsNotKeptAndReadsAsNoAccess()
    {
        // A token the server rejects is reported as no_access and not kept, so the later lookup
        // has no usable token and fails the same way.
        var refused = await _dns.SaveTokenAsync("wrong");
        var (lookup, zone) = await _dns.FindZoneAsync("shop.example.com");

        Assert.Equal("no_access", refused.Code);
        Assert.Equal("no_access", lookup.Code);
        Assert.Null(zone);
    }

    [Fact]
    public async Task RecordsAreCreatedListedUpdatedAndDeleted()
    {
        var zone = await SeedZoneAsync();

        Assert.True((await _dns.CreateAsync(zone, new DnsRecordInput("A", "www", "203.0.113.7", true, 1))).Ok);
        var record = Assert.Single((await _dns.ListAsync(zone)).Records);
        Assert.Equal("www.example.com", record.Name);
        // ShortName strips the zone suffix back off the full record name.
        Assert.Equal("www", CloudflareDnsService.ShortName(zone, record.Name));

        // The update changes the content, turns proxying off and sets TTL 300; all three are
        // checked through a lookup by full name.
        Assert.True((await _dns.UpdateAsync(zone, record.Id, new DnsRecordInput("A", "www", "203.0.113.8", false, 300))).Ok);
        var updated = Assert.Single((await _dns.RecordsOnAsync(zone, "www.example.com")).Records);
        Assert.Equal(("203.0.113.8", false, 300), (updated.Content, updated.Proxied, updated.Ttl));

        Assert.True((await _dns.DeleteAsync(zone, record.Id)).Ok);
        Assert.Empty((await _dns.ListAsync(zone)).Records);
        // A host under a domain with no zone on the account reads as no_zone.
        Assert.Equal("no_zone", (await _dns.FindZoneAsync("shop.example.org")).Result.Code);
    }

    [Fact]
    public async Task PointingAtTheTunnelKeepsTheOldRecordAndRestoreBringsItBack()
    {
        var zone = await SeedZoneAsync();
        await _dns.CreateAsync(zone, new DnsRecordInput("A", "shop", "203.0.113.7", true, 1));

        // Pointing at tunnel abc keeps a backup of the existing A record, summarised as its type
        // and content.
        Assert.True((await _dns.PointToTunnelAsync(zone, "shop.example.com", "abc")).Ok);
        var pointed = Assert.Single((await _dns.RecordsOnAsync(zone, "shop.example.com")).Records);
        Assert.True(pointed.PointsToTunnel);
        Assert.Equal("A 203.0.113.7", _dns.BackupSummary("shop.example.com"));

        Assert.True((await _dns.RestoreAsync(zone, "shop.example.com")).Ok);
        var restored = Assert.Single((await _dns.RecordsOnAsync(zone, "shop.example.com")).Records);
        Assert.Equal(("A", "203.0.113.7"), (restored.Type, restored.Content));
        // Restoring uses up the backup.
        Assert.False(_dns.HasBackup("shop.example.com"));
    }
}
