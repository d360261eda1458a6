// Compile-only declarations for the parts that later issues write for real. Each type names the
// issue that replaces it; nothing here runs, and each issue deletes its entries as it lands.
using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Native;

namespace Poodle.Core.Services
{
    /// <summary>Pending: "Public server".</summary>
    public static class PublicShield
    {
        public static bool IsOn(string apacheRoot) => throw new NotImplementedException();
        public static bool Apply(string apacheRoot, bool on) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Public server".</summary>
    public sealed class PublicTunnelService
    {
        public bool IsRunning => throw new NotImplementedException();
        public string? PublicUrl => throw new NotImplementedException();
        public IReadOnlyList<PublishedSite> PublishedSites => throw new NotImplementedException();
        public bool FastOrigin { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool IsCloudflareConnected => throw new NotImplementedException();
        public string? NamedTunnelId => throw new NotImplementedException();
        public event EventHandler? StateChanged { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public static string? NormalizePublicHostname(string? value, out string error) => throw new NotImplementedException();
        public static bool NgrokHasStoredAuthtoken() => throw new NotImplementedException();
        public static string ProviderName(PublicTunnelProvider provider) => throw new NotImplementedException();
        public Task<bool> IsHealthyAsync(PublicTunnelProvider provider) => throw new NotImplementedException();
        public Task<PublicTunnelResult> EnsureReadyAsync(PublicTunnelProvider provider, IProgress<int>? progress) => throw new NotImplementedException();
        public Task<PublicTunnelResult> ConnectCloudflareAsync(Action<string> onLoginUrl) => throw new NotImplementedException();
        public void DisconnectCloudflare() => throw new NotImplementedException();
        public Task<(string? TunnelId, string Detail)> PrepareNamedTunnelAsync() => throw new NotImplementedException();
        public Task<PublicTunnelResult> StartAsync(PublicTunnelProvider provider, string origin, string? publicName = null, string? authtoken = null) => throw new NotImplementedException();
        public Task<PublicTunnelResult> StartCustomDomainAsync(string origin, string localName, string hostname, Action<string>? onStep = null, IReadOnlyList<string>? altHostnames = null) => throw new NotImplementedException();
        public Task<MultiPublishResult> StartCustomDomainsAsync(string origin, IReadOnlyList<NamedSite> routes, int maxNames = 0, Action<string>? onStep = null) => throw new NotImplementedException();
        public Task StopAsync() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Public server".</summary>
    public sealed class CloudflareDnsService
    {
        public CloudflareDnsService(string dataDirectory) => throw new NotImplementedException();
        public static string FullName(DnsZone zone, string name) => throw new NotImplementedException();
        public static string ShortName(DnsZone zone, string name) => throw new NotImplementedException();
        public Task<DnsResult> SaveTokenAsync(string token, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<(DnsResult Result, IReadOnlyList<DnsZone> Zones)> ListZonesAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task<(DnsResult Result, DnsZone? Zone)> FindZoneAsync(string hostname, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<(DnsResult Result, IReadOnlyList<DnsRecord> Records)> ListAsync(DnsZone zone, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<(DnsResult Result, IReadOnlyList<DnsRecord> Records)> RecordsOnAsync(DnsZone zone, string hostname, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<DnsResult> CreateAsync(DnsZone zone, DnsRecordInput input, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<DnsResult> UpdateAsync(DnsZone zone, string recordId, DnsRecordInput input, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<DnsResult> DeleteAsync(DnsZone zone, string recordId, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<DnsResult> PointToTunnelAsync(DnsZone zone, string hostname, string tunnelId, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<DnsResult> RestoreAsync(DnsZone zone, string hostname, CancellationToken ct = default) => throw new NotImplementedException();
        public bool HasBackup(string hostname) => throw new NotImplementedException();
        public string? BackupSummary(string hostname) => throw new NotImplementedException();
    }
}
