/*
 * Starts and stops a real Redis through a ServiceOrchestrator holding the six controllers, each
 * built from the definition at its position in the BuildDefinitions result. redis-server.exe and
 * redis-cli.exe in the stack are links to the binaries under /usr/bin. Each test gets a free
 * loopback port for Redis and its own ProcessMonitor and JobObject. DisposeAsync stops whatever
 * the last built orchestrator started, then releases the monitor and the job before deleting the
 * stack. The tests cover a clean start and stop, a port held by this process with and without
 * automatic port moving, Redis unpacked after the orchestrator was built, and Apache found only
 * after saved settings load.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Poodle.Core.Abstractions;
using Poodle.Core.Data;
using Poodle.Core.Models;
using Poodle.Core.Native;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>
/// Redis started and stopped through the controllers joined to the orchestrator as App.cs joins
/// them, from a stack folder holding Debian's redis-server and redis-cli under the Windows names.
/// </summary>
public sealed class ServiceLifecycleTests : IAsyncLifetime
{
    private readonly string _stack = Directory.CreateTempSubdirectory("poodle-stack-").FullName;
    private readonly TestSettingsStore _store = new();
    private readonly ProcessMonitor _monitor = new();
    private readonly JobObject _job = new();
    /// <summary>
    /// Holds the last orchestrator that Orchestrator() built, so DisposeAsync can stop its
    /// services.
    /// </summary>
    private ServiceOrchestrator? _orchestrator;

    public ServiceLifecycleTests()
    {
        var redis = Directory.CreateDirectory(Path.Combine(_stack, "redis")).FullName;
        File.CreateSymbolicLink(Path.Combine(redis, "redis-server.exe"), "/usr/bin/redis-server");
        File.CreateSymbolicLink(Path.Combine(redis, "redis-cli.exe"), "/usr/bin/redis-cli");
        _store.Current.StackRoot = _stack;
        // Asks the system for a port that is free now, so each test's Redis gets its own port.
        _store.Current.RedisPort = FreePort();
        // Off here so a held port is reported as a failure; the port-moving test turns it back on.
        _store.Current.AutoResolvePortConflicts = false;
    }

    private ServiceOrchestrator Orchestrator(ISettingsStore? settings = null)
    {
        var store = settings ?? _store;
        var scanner = new PortScanner();
        var elevator = new Elevator();
        // Definitions are taken by position, 0 for Apache through 5 for Redis. The store can be
        // swapped so the Apache test can use one loaded from the database.
        var defs = StackLocator.BuildDefinitions(store.Current);
        return _orchestrator = new ServiceOrchestrator(new List<IServiceController>
        {
            new ApacheController(defs[0], scanner, _monitor, _job, store, elevator, new VirtualHostManager(store, elevator)),
            new MySqlController(defs[1], scanner, _monitor, _job, store, elevator),
            new FileZillaController(defs[2], scanner, _monitor, _job, store, elevator),
            new TomcatController(defs[3], scanner, _monitor, _job, store, elevator),
            new MailpitController(defs[4], scanner, _monitor, _job, store, elevator),
            new RedisController(defs[5], scanner, _monitor, _job, store, elevator),
        });
    }

    [Fact]
    public async Task RedisStartsOnItsPortAndStops()
    {
        var port = _store.Current.RedisPort;
        var orchestrator = Orchestrator();

        // A null result means the start worked; otherwise the result describes the failure.
        Assert.Null(await orchestrator.StartWithDependenciesAsync(ServiceKind.Redis));
        var redis = orchestrator[ServiceKind.Redis];
        Assert.Equal(ServiceState.Running, redis.Current.State);
        Assert.Equal(port, redis.Current.Port);
        // Redis answers a raw PING with +PONG, which shows the server on that port is the one just
        // started.
        Assert.Equal("+PONG", await PingAsync(port));

        // StopAllAsync returns the failures, so an empty result means every stop worked, and the
        // port is no longer listening.
        Assert.Empty(await orchestrator.StopAllAsync());
        Assert.Equal(ServiceState.Stopped, redis.Current.State);
        Assert.False(await new PortScanner().IsListeningAsync(port));
    }

    [Fact]
    public async Task HeldPortFailsTheStartNamingTheHolder()
    {
        // This process holds the port, so the reported conflict must carry this process's id.
        using var holder = new TcpListener(IPAddress.Loopback, _store.Current.RedisPort);
        holder.Start();
        var orchestrator = Orchestrator();

        var failure = await orchestrator.StartWithDependenciesAsync(ServiceKind.Redis);

        Assert.NotNull(failure);
        Assert.True(failure.IsPortConflict);
        Assert.Equal(Environment.ProcessId, failure.Conflict!.Value.ProcessId);
        Assert.Equal(ServiceState.Error, orchestrator[ServiceKind.Redis].Current.State);
    }

    [Fact]
    public async Task HeldPortMovesToAFreeOneAndIsSaved()
    {
        var port = _store.Current.RedisPort;
        // With auto-resolve on, the held port is expected to lead to a higher port that is saved,
        // announced through PortMoved and written into the Redis definition.
        _store.Current.AutoResolvePortConflicts = true;
        using var holder = new TcpListener(IPAddress.Loopback, port);
        holder.Start();
        var orchestrator = Orchestrator();
        PortMovedEventArgs? moved = null;
        orchestrator.PortMoved += (_, e) => moved = e;

        Assert.Null(await orchestrator.StartWithDependenciesAsync(ServiceKind.Redis));

        var now = _store.Current.RedisPort;
        Assert.True(now > port);
        Assert.True(_store.Saves > 0);
        Assert.Equal((port, now), (moved!.From, moved.To));
        Assert.Equal(now, orchestrator[ServiceKind.Redis].Definition.Port);
        Assert.Equal("+PONG", await PingAsync(now));
    }

    [Fact]
    public async Task RedisUnpackedLaterIntoAVersionFolderIsFoundOnReconfigure()
    {
        // With the linked redis folder removed, the orchestrator is built while Redis is not
        // installed.
        Directory.Delete(Path.Combine(_stack, "redis"), recursive: true);
        var orchestrator = Orchestrator();
        Assert.False(orchestrator[ServiceKind.Redis].Definition.IsInstalled);

        // Copies, not links: the stack search skips reparse points.
        var unpacked = Directory.CreateDirectory(Path.Combine(_stack, "redis", "Redis-7.2.4-Windows-x64")).FullName;
        File.Copy("/usr/bin/redis-server", Path.Combine(unpacked, "redis-server.exe"));
        File.Copy("/usr/bin/redis-cli", Path.Combine(unpacked, "redis-cli.exe"));
        // Reconfigure searches again, and the definition is then expected to find the executables
        // one level down, in the version folder.
        orchestrator.Reconfigure(_store.Current);

        Assert.Null(await orchestrator.StartWithDependenciesAsync(ServiceKind.Redis));
        Assert.Equal("+PONG", await PingAsync(_store.Current.RedisPort));
    }

    [Fact]
    public async Task ApacheFoundAfterTheSavedSettingsLoadTakesANewSite()
    {
        var apache = Path.Combine(_stack, "apache", "httpd-2.4.62", "Apache24");
        Directory.CreateDirectory(Path.Combine(apache, "bin"));
        Directory.CreateDirectory(Path.Combine(apache, "conf", "extra"));
        File.WriteAllText(Path.Combine(apache, "bin", "httpd.exe"), "");
        File.WriteAllText(Path.Combine(apache, "conf", "httpd.conf"), "Listen 80\n");
        // A real database in the stack: the first store saves StackRoot and is disposed before the
        // second store opens.
        await using var database = new PoodleDatabase(Path.Combine(_stack, "poodle.db"));
        await database.InitializeAsync();
        await using (var earlier = new SettingsStore(database))
        {
            earlier.Current.StackRoot = _stack;
            earlier.SaveNow();
        }

        // Built as App.BuildContainer builds it, before the saved settings load.
        await using var store = new SettingsStore(database);
        // The orchestrator is built from the second store's defaults before LoadAsync; the
        // Reconfigure after loading is what lets it see the saved StackRoot and the nested Apache.
        var orchestrator = Orchestrator(store);
        await store.LoadAsync();
        orchestrator.Reconfigure(store.Current);
        var site = Directory.CreateDirectory(Path.Combine(_stack, "www", "shop")).FullName;

        // HostsEntry false leaves the hosts file alone; the site must land in the nested Apache's
        // httpd-vhosts.conf.
        Assert.True(await new VirtualHostManager(store, new Elevator()).AddAsync(new VirtualHost("shop.test", site, HostsEntry: false)));
        Assert.Contains("ServerName shop.test", File.ReadAllText(Path.Combine(apache, "conf", "extra", "httpd-vhosts.conf")));
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener closes on return, which frees the
        // port for Redis.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static async Task<string> PingAsync(int port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync("PING\r\n"u8.ToArray());
        var buffer = new byte[64];
        // Waits at most five seconds for a reply, so a silent server fails the test instead of
        // hanging it; +PONG fits easily in the 64-byte buffer.
        var read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return Encoding.ASCII.GetString(buffer, 0, read).Trim();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Only the last built orchestrator is stopped, and the monitor is disposed before the job.
        if (_orchestrator is not null) await _orchestrator.StopAllAsync();
        await _monitor.DisposeAsync();
        _job.Dispose();
        Directory.Delete(_stack, recursive: true);
    }
}
