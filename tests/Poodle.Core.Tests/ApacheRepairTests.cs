/*
 * Builds a throwaway Apache tree whose httpd.conf points at an old root and missing folders, runs
 * ApacheController.RepairAsync over it, and checks the rewritten httpd.conf and vhosts file. A
 * second repair must report no change, so running repair again on a fixed tree leaves it alone.
 * The temporary tree, process monitor and job object belong to one test instance and are released
 * in DisposeAsync.
 */
using Poodle.Core.Models;
using Poodle.Core.Native;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class ApacheRepairTests : IAsyncLifetime
{
    private readonly string _apache = Directory.CreateTempSubdirectory("poodle-apache-").FullName;
    private readonly ProcessMonitor _monitor = new();
    private readonly JobObject _job = new();

    [Fact]
    public async Task BrokenHttpdConfIsRepairedOnce()
    {
        // Only the folder layout matters here, so httpd.exe is an empty file.
        Directory.CreateDirectory(Path.Combine(_apache, "bin"));
        Directory.CreateDirectory(Path.Combine(_apache, "conf", "extra"));
        File.WriteAllText(Path.Combine(_apache, "bin", "httpd.exe"), "");
        var conf = Path.Combine(_apache, "conf", "httpd.conf");
        File.WriteAllText(conf, """
            Define SRVROOT "C:/xampp-old/Apache24"
            ServerRoot "${SRVROOT}"
            Listen 80
            ErrorLog "D:/gone/logs/error.log"
            PHPIniDir "C:/gone/php"
            #Include conf/extra/httpd-vhosts.conf
            """);
        var vhosts = Path.Combine(_apache, "conf", "extra", "httpd-vhosts.conf");
        File.WriteAllText(vhosts, """
            <VirtualHost *:80>
                DocumentRoot "${SRVROOT}/docs/dummy-host.example.com"
                ServerName dummy-host.example.com
            </VirtualHost>
            # kept
            """);
        var store = new TestSettingsStore();
        store.Current.ApachePath = Path.Combine(_apache, "bin", "httpd.exe");
        store.Current.ApachePort = 8081;
        // The test relies on the first built definition being Apache's, taken from ApachePath.
        var definition = StackLocator.BuildDefinitions(store.Current)[0];
        var elevator = new Elevator();
        var apache = new ApacheController(definition, new PortScanner(), _monitor, _job, store, elevator,
            new VirtualHostManager(store, elevator));

        var result = await apache.RepairAsync();

        Assert.True(result.Changed);
        var text = File.ReadAllText(conf);
        // SRVROOT is set to this tree with forward slashes, Listen follows the ApachePort setting,
        // the missing log path becomes relative, the PHPIniDir for a missing folder is commented
        // out, and the vhosts Include is switched on.
        Assert.Contains($"Define SRVROOT \"{_apache.Replace('\\', '/')}\"", text);
        Assert.Contains("Listen 8081", text);
        Assert.Contains("ErrorLog \"logs/error.log\"", text);
        Assert.Contains("#PHPIniDir", text);
        Assert.Contains("\nInclude conf/extra/httpd-vhosts.conf", text);
        // The sample dummy-host virtual host is removed from the vhosts file.
        Assert.DoesNotContain("dummy-host", File.ReadAllText(vhosts));
        // Repair must be repeatable: a config it has already fixed reports no change.
        Assert.False((await apache.RepairAsync()).Changed);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _monitor.DisposeAsync();
        _job.Dispose();
        Directory.Delete(_apache, recursive: true);
    }
}
