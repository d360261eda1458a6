using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// Lets other devices on the same network reach the local sites.
///
/// A wildcard DNS service such as sslip.io resolves a name that carries an address to that
/// address, so <c>demo.127-0-0-1.sslip.io</c> is answered with <c>127.0.0.1</c>: no DNS entry
/// has to exist, and nothing has to be written to a hosts file. The webserver's ports are opened
/// to private networks through a Windows Firewall rule.
/// </summary>
public sealed class LanAccess
{
    private const string FirewallRule = "Poodle local sites";

    private readonly IElevator _elevator;
    private static AddressSample? _addressCache;

    public LanAccess(IElevator elevator) => _elevator = elevator;

    /// <summary>
    /// The address other devices would connect to.
    ///
    /// The address the operating system would use to reach a distant destination is taken
    /// first; connecting a UDP socket sends nothing. When that yields no private address, the
    /// physical adapters that are up are searched, preferring one with a gateway.
    /// </summary>
    /// <remarks>
    /// Cached for ten seconds: the choice depends only on the adapters, and readers ask
    /// repeatedly.
    /// </remarks>
    public static string? LocalAddress
    {
        get
        {
            var cached = _addressCache;
            var now = Environment.TickCount64;
            // TickCount64 is monotonic, so a clock change cannot stretch or shrink the ten-second
            // window; unchecked keeps the subtraction from throwing in a checked build.
            if (cached is not null && unchecked(now - cached.At) < 10_000)
                return cached.Address;

            var address = ReadLocalAddress();
            // Two threads may both miss and both read; the record is replaced whole, so a reader
            // sees either the old sample or the new one, never a mix.
            _addressCache = new AddressSample(address, now);
            return address;
        }
    }

    private static string? ReadLocalAddress()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Any address outside the local subnet works here: Connect on a datagram socket only
            // picks a route and a source address, and no packet leaves.
            socket.Connect("10.255.255.255", 65530);
            // The route's source address is accepted only when private; a public or VPN address
            // falls through to the adapter search.
            if (socket.LocalEndPoint is IPEndPoint { Address: var address } && IsPrivate(address))
                return address.ToString();
        }
        catch
        {
            // no route at all - fall through to enumerating adapters
        }
        return FromAdapters();
    }

    /// <summary>The local address in DNS-label form (<c>10-0-0-1</c>).</summary>
    public static string? DashedAddress => LocalAddress?.Replace('.', '-');

    /// <summary>
    /// The wildcard name a site is reachable at, given the host it would otherwise answer to
    /// (<c>demo.localhost</c> becomes <c>demo.10-0-0-1.sslip.io</c>).
    /// </summary>
    public static string? WildcardName(string serverName)
    {
        var dashed = DashedAddress;
        if (dashed is null) return null;
        var labels = serverName.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // The last label is the top-level name and is dropped, the rest are joined with dashes:
        // a.b.localhost becomes a-b, while a single label such as demo is kept whole.
        var subName = string.Join('-', labels.Length > 1 ? labels[..^1] : labels);
        // A name made only of dots leaves no labels, so no wildcard name is offered rather than
        // one starting with a dot.
        return string.IsNullOrWhiteSpace(subName) ? null : $"{subName}.{dashed}.sslip.io";
    }

    /// <summary>
    /// How other devices reach a site, most useful first: the wildcard name, then the bare
    /// address. The port is left out when it is the scheme's default.
    /// </summary>
    public static IReadOnlyList<string> ShareUrls(string serverName, int port, bool https)
    {
        var address = LocalAddress;
        // Without a private address there is nothing another device could reach, so an empty list
        // is returned instead of URLs pointing at loopback.
        if (address is null) return [];
        var scheme = https ? "https" : "http";
        // Example: https on 8443 gives ":8443", https on 443 gives "".
        var portSuffix = (https ? port == 443 : port == 80) ? "" : ":" + port;
        var result = new List<string>();
        var wildcard = WildcardName(serverName);
        if (wildcard is not null) result.Add($"{scheme}://{wildcard}{portSuffix}");
        result.Add($"{scheme}://{address}{portSuffix}");
        return result;
    }

    /// <summary>
    /// Opens the webserver's ports to the local network through Windows Firewall (one elevation
    /// prompt).
    /// </summary>
    public async Task<bool> OpenFirewallAsync(IReadOnlyList<int> ports, CancellationToken ct = default)
    {
        // Ports outside 1-65535 would make netsh reject the whole rule, so they are dropped;
        // duplicates are removed to keep the localport list short.
        var open = ports.Distinct().Where(p => p is > 0 and < 65_536).ToList();
        if (open.Count == 0) return false;
        var list = string.Join(",", open);
        // The rule is recreated so repeats leave one rule (and a changed port list replaces it);
        // it applies to the private and domain profiles.
        var args = $"/c netsh advfirewall firewall delete rule name=\"{FirewallRule}\" >nul 2>&1 & " +
                   $"netsh advfirewall firewall add rule name=\"{FirewallRule}\" " +
                   $"dir=in action=allow protocol=TCP localport={list} profile=private,domain";
        try
        {
            // Both netsh commands run inside one elevated cmd.exe so the user sees a single
            // prompt; "&" runs the add even when the delete finds no rule.
            var ok = await _elevator.RunElevatedAsync("cmd.exe", args, ct).ConfigureAwait(false);
            PoodleLog.Info(ok
                ? $"Opened ports {list} in Windows Firewall for other devices."
                : "The firewall rule was not created - the prompt was probably declined.");
            return ok;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not add the firewall rule: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Removes the rule by name; returns false when the elevated command fails, the prompt is
    /// declined or it throws.
    /// </summary>
    public async Task<bool> CloseFirewallAsync(CancellationToken ct = default)
    {
        try
        {
            return await _elevator
                .RunElevatedAsync("cmd.exe", $"/c netsh advfirewall firewall delete rule name=\"{FirewallRule}\"", ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not remove the firewall rule: {ex.Message}");
            return false;
        }
    }

    private static string? FromAdapters()
    {
        try
        {
            // Virtual, Hyper-V, VMware and VirtualBox adapters are skipped by description because
            // their private addresses are not reachable from other devices.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .Where(adapter => adapter.NetworkInterfaceType
                    is NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.Wireless80211)
                .Where(adapter => !adapter.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase))
                .Where(adapter => !adapter.Description.Contains("hyper-v", StringComparison.OrdinalIgnoreCase))
                .Where(adapter => !adapter.Description.Contains("vmware", StringComparison.OrdinalIgnoreCase))
                .Where(adapter => !adapter.Description.Contains("virtualbox", StringComparison.OrdinalIgnoreCase))
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses,
                    (adapter, address) => new { adapter, address.Address })
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Where(a => IsPrivate(a.Address))
                .Select(a => new { a, hasGateway = a.adapter.GetIPProperties().GatewayAddresses.Count > 0 })
                .OrderByDescending(a => a.hasGateway)
                .Select(a => a.a.Address.ToString())
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the IPv4 private ranges 10/8, 172.16/12 and 192.168/16 count; link-local and loopback
    /// addresses are rejected.
    /// </summary>
    private static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
            || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31);
    }

    private sealed record AddressSample(string Address, long At);
}
