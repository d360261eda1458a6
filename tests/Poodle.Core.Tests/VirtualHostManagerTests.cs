/*
 * Runs VirtualHostManager through add, load, update and remove against a temporary Apache tree
 * whose vhosts file already holds a hand-written host. The host is added with HostsEntry set to
 * false. The test checks that the fields set on add read back from the file, and that removal
 * leaves the earlier text in place.
 */
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class VirtualHostManagerTests : IDisposable
{
    /// <summary>
    /// Existing is a comment followed by one hand-written block; after removal, the file must still
    /// start with it.
    /// </summary>
    private const string Existing = "# Hand-written hosts stay as they are.\n<VirtualHost *:80>\n    ServerName keep.test\n</VirtualHost>\n";

    private readonly string _root = Directory.CreateTempSubdirectory("poodle-vhosts-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Nothing here may ask for elevation: the test host has no hosts-file entry, and the hosts file is only written on Windows.</summary>
    private sealed class NoElevation : IElevator
    {
        public bool IsElevated => false;
        public Task<bool> RunElevatedAsync(string fileName, string arguments, CancellationToken ct = default) =>
            throw new InvalidOperationException("A host without a hosts-file entry asked for elevation.");
    }

    [Fact]
    public async Task AddsReadsUpdatesAndRemovesHostLeavingTheRestOfTheFile()
    {
        var apache = Path.Combine(_root, "apache");
        Directory.CreateDirectory(Path.Combine(apache, "conf", "extra"));
        File.WriteAllText(Path.Combine(apache, "conf", "httpd.conf"), "Listen 80\n");
        var vhosts = Path.Combine(apache, "conf", "extra", "httpd-vhosts.conf");
        File.WriteAllText(vhosts, Existing);
        var site = Directory.CreateDirectory(Path.Combine(_root, "shop", "public")).FullName;
        var settings = new TestSettingsStore(new PoodleSettings
        {
            ApachePath = Path.Combine(apache, "bin", "httpd.exe"),
            StackRoot = _root
        });
        var manager = new VirtualHostManager(settings, new NoElevation());

        // Port 8080 and HTTPS on 8443 are written to the file, and LoadAsync reads them back.
        var host = new VirtualHost("shop.poodle", site, 8080, HostsEntry: false)
        {
            Framework = "laravel",
            ProjectPath = Path.GetDirectoryName(site),
            Https = true,
            HttpsPort = 8443
        };
        Assert.True(await manager.AddAsync(host));
        // A second add with the same server name is refused, even with a different port.
        Assert.False(await manager.AddAsync(host with { Port = 80 }));

        var loaded = Assert.Single(await manager.LoadAsync());
        Assert.Equal(("shop.poodle", 8080, "laravel", true, 8443, false),
            (loaded.ServerName, loaded.Port, loaded.Framework, loaded.Https, loaded.HttpsPort, loaded.HostsEntry));
        // DocumentRoot is written in quotes with forward slashes.
        Assert.Contains($"DocumentRoot \"{site.Replace('\\', '/')}\"", File.ReadAllText(vhosts));

        // Turning Https off and setting the framework to php both read back after the update.
        Assert.True(await manager.UpdateAsync(loaded with { Https = false, Framework = "php" }));
        var updated = Assert.Single(await manager.LoadAsync());
        Assert.Equal(("php", false), (updated.Framework, updated.Https));

        Assert.True(await manager.RemoveAsync(updated));
        Assert.Empty(await manager.LoadAsync());
        var text = File.ReadAllText(vhosts);
        // Existing is trimmed at the end before comparing, because the file's ending may differ
        // once the added block is gone.
        Assert.StartsWith(Existing.TrimEnd(), text);
        Assert.DoesNotContain("shop.poodle", text);
    }
}
