using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Reads the system's table of listening TCP sockets (GetExtendedTcpTable on Windows,
/// /proc/net/tcp elsewhere) to tell whether a port is held and by which process. Where no table
/// can be read, a connect to loopback still tells whether the port is taken, only not by whom.
/// </summary>
public sealed class PortScanner : IPortScanner
{
    /// <summary>How often the waits look again.</summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);

    public async Task<bool> IsListeningAsync(int port, CancellationToken ct = default)
    {
        var table = await Task.Run(() => Listeners(withOwners: false), ct).ConfigureAwait(false);
        if (table is not null) return table.ContainsKey(port);
        return await ConnectsAsync(IPAddress.Loopback, port, ct).ConfigureAwait(false)
            || await ConnectsAsync(IPAddress.IPv6Loopback, port, ct).ConfigureAwait(false);
    }

    public Task<bool> WaitUntilListeningAsync(int port, TimeSpan timeout, CancellationToken ct = default)
        => WaitAsync(port, true, timeout, ct);

    public Task<bool> WaitUntilFreeAsync(int port, TimeSpan timeout, CancellationToken ct = default)
        => WaitAsync(port, false, timeout, ct);

    public async Task<PortOwner> WhoOwnsAsync(int port, CancellationToken ct = default)
    {
        var owners = await WhoOwnsAsync([port], ct).ConfigureAwait(false);
        return owners[port];
    }

    public Task<IReadOnlyDictionary<int, PortOwner>> WhoOwnsAsync(IEnumerable<int> ports, CancellationToken ct = default)
        => Task.Run<IReadOnlyDictionary<int, PortOwner>>(() =>
        {
            var table = Listeners(withOwners: true) ?? new Dictionary<int, int>();
            var result = new Dictionary<int, PortOwner>();
            foreach (var port in ports)
            {
                result[port] = table.TryGetValue(port, out var pid) && pid > 0
                    ? Describe(port, pid)
                    : PortOwner.Free(port);
            }
            return result;
        }, ct);

    private async Task<bool> WaitAsync(int port, bool listening, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            if (await IsListeningAsync(port, ct).ConfigureAwait(false) == listening) return true;
            if (deadline.Elapsed >= timeout) return false;
            await Task.Delay(Poll, ct).ConfigureAwait(false);
        }
    }

    private static async Task<bool> ConnectsAsync(IPAddress address, int port, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMilliseconds(300));
            await client.ConnectAsync(address, port, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>The name and path of the process; the path stays null when the process belongs to
    /// another user or an elevated session and cannot be opened.</summary>
    private static PortOwner Describe(int port, int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            string? path = null;
            try { path = process.MainModule?.FileName; } catch { /* not ours to open */ }
            return new PortOwner(port, pid, process.ProcessName, path);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Gone between the table and the lookup; the id is still the best answer.
            return new PortOwner(port, pid, "PID " + pid, null);
        }
    }

    /// <summary>
    /// Listening port → owning process id (0 when not asked for, or not found). Null when this
    /// system has no table Poodle can read.
    /// </summary>
    private static Dictionary<int, int>? Listeners(bool withOwners)
    {
        if (OperatingSystem.IsWindows())
        {
            var table = new Dictionary<int, int>();
            // MIB_TCPROW_OWNER_PID is 24 bytes (port at 8, pid at 20); the IPv6 row is 56 (20, 52).
            ReadWindowsTable(table, AfInet, 24, 8, 20);
            ReadWindowsTable(table, AfInet6, 56, 20, 52);
            return table;
        }
        if (OperatingSystem.IsLinux()) return ReadProcTable(withOwners);
        return null;
    }

    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidListener = 3;

    private static void ReadWindowsTable(Dictionary<int, int> table, int family, int rowSize, int portOffset, int pidOffset)
    {
        var size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidListener, 0);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidListener, 0) != 0) return;
            var count = Marshal.ReadInt32(buffer);
            for (var i = 0; i < count; i++)
            {
                var row = buffer + 4 + i * rowSize;
                // The port is the low 16 bits, in network byte order.
                var raw = Marshal.ReadInt32(row, portOffset);
                var port = ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
                table.TryAdd(port, Marshal.ReadInt32(row, pidOffset));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family,
        int tableClass, uint reserved);

    /// <summary>
    /// /proc/net/tcp{,6} list each socket's local port and inode; state 0A is LISTEN. The owner is
    /// the process with a /proc/&lt;pid&gt;/fd link to "socket:[inode]".
    /// </summary>
    private static Dictionary<int, int> ReadProcTable(bool withOwners)
    {
        var inodes = new Dictionary<string, int>();
        foreach (var file in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(file)) continue;
            foreach (var line in File.ReadLines(file).Skip(1))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 10 || fields[3] != "0A") continue;
                var port = int.Parse(fields[1][(fields[1].LastIndexOf(':') + 1)..], NumberStyles.HexNumber);
                inodes.TryAdd("socket:[" + fields[9] + "]", port);
            }
        }

        var table = inodes.Values.Distinct().ToDictionary(port => port, _ => 0);
        if (!withOwners) return table;
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                foreach (var fd in Directory.EnumerateFileSystemEntries(Path.Combine(dir, "fd")))
                {
                    if (new FileInfo(fd).LinkTarget is { } target && inodes.TryGetValue(target, out var port)
                        && table[port] == 0)
                        table[port] = pid;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { /* another user's, or gone */ }
        }
        return table;
    }
}
