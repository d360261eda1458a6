/*
 * Runs SiteSecurity's HTTP probe against a local origin, its checklist against a Laravel project
 * on disk, and PublicShield's include against a temporary Apache tree. The shield tests show that
 * a checklist item can pass because of the shield alone, and that the Apache include is added once
 * and then taken out again.
 */
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>The security probe and checklist on a local site that leaks its .env, and the shield that covers it.</summary>
public sealed class SiteSecurityTests : IDisposable
{
    [Fact]
    public async Task ProbeReportsTheLeakedEnvOnly()
    {
        // Only these two paths are given. The assertions expect 200 for composer.json, whose HTML
        // body is not counted as a leak, and 404 for /.git/config, which is not given.
        using var origin = new LocalOrigin(new Dictionary<string, string>
        {
            ["/.env"] = "APP_ENV=production\nAPP_KEY=base64:abc\nDB_PASSWORD=secret\n",
            ["/composer.json"] = "<html><body>Not here</body></html>",
        });

        var probes = await SiteSecurity.ProbeAsync(origin.Url);

        Assert.Equal("/.env", Assert.Single(probes, p => p.Leaked).Path);
        Assert.Equal(200, probes.Single(p => p.Path == "/composer.json").Status);
        Assert.Equal(404, probes.Single(p => p.Path == "/.git/config").Status);
    }

    [Fact]
    public void ShieldCoversLaravelDebugUntilAConfigCacheBakesItIn()
    {
        var project = Directory.CreateDirectory(Path.Combine(_root, "shop")).FullName;
        File.WriteAllText(Path.Combine(project, "artisan"), "");
        File.WriteAllText(Path.Combine(project, ".env"), "APP_DEBUG=true\n");
        // ProjectPath is set to the folder holding artisan and .env, which is above the public
        // document root.
        var host = new VirtualHost("shop.test", Path.Combine(project, "public")) { ProjectPath = project };

        Assert.False(SiteSecurity.Inspect(host, shieldOn: false).Single(i => i.Key == "debug").IsOk);
        // With the shield on, the same APP_DEBUG=true passes, and Detail names the shield as the
        // reason.
        var covered = SiteSecurity.Inspect(host, shieldOn: true).Single(i => i.Key == "debug");
        Assert.True(covered.IsOk);
        Assert.Equal("shield", covered.Detail);

        // A cached config.php with debug set to true makes the item fail even while the shield is
        // on.
        Directory.CreateDirectory(Path.Combine(project, "bootstrap", "cache"));
        File.WriteAllText(Path.Combine(project, "bootstrap", "cache", "config.php"), "<?php return ['app' => ['debug' => true]];");
        Assert.False(SiteSecurity.Inspect(host, shieldOn: true).Single(i => i.Key == "debug").IsOk);
    }

    [Fact]
    public void ShieldIncludeIsAddedToApacheAndTakenBackOut()
    {
        var conf = Directory.CreateDirectory(Path.Combine(_root, "conf")).FullName;
        File.WriteAllText(Path.Combine(conf, "httpd.conf"), "Listen 80\r\n");

        // Apply returns true only when it changes something: the second Apply with true returns
        // false, and turning the shield off returns true again.
        Assert.True(PublicShield.Apply(_root, true));
        Assert.True(PublicShield.IsOn(_root));
        // Turning on the shield does not turn on ApacheSpeed, even though both read the same
        // Apache root.
        Assert.False(ApacheSpeed.IsOn(_root));
        Assert.Contains("Require not env POODLE_PUBLIC", File.ReadAllText(Path.Combine(conf, "extra", PublicShield.FileName)));
        Assert.False(PublicShield.Apply(_root, true));

        Assert.True(PublicShield.Apply(_root, false));
        Assert.False(PublicShield.IsOn(_root));
        // After removal, httpd.conf no longer names the shield's file.
        Assert.DoesNotContain(PublicShield.FileName, File.ReadAllText(Path.Combine(conf, "httpd.conf")));
    }

    private readonly string _root = Directory.CreateTempSubdirectory("poodle-security-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
