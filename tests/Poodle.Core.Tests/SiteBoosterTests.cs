/*
 * Tests that SiteBooster lists a site's PHP and project items and writes the PHP ones into
 * php.ini, and that DatabaseBoost raises an InnoDB pool size given in bytes. Each test instance
 * creates its own temporary folder, and Dispose deletes it, so no files carry over between tests.
 * The first test runs Inspect, then ApplyPhp, then Inspect again. This checks that the write shows
 * up on the next read and that a second apply finds nothing left to write.
 */
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class SiteBoosterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("poodle-boost-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void TurnsOnThePhpItemsInPlaceOnceAndReadsThemBackAsOn()
    {
        // The ini starts with memory_limit set twice and both zend_extension lines commented out,
        // so every PHP item starts off, as the first assertion checks.
        var phpDir = Directory.CreateDirectory(Path.Combine(_root, "php")).FullName;
        Directory.CreateDirectory(Path.Combine(phpDir, "ext"));
        File.WriteAllText(Path.Combine(phpDir, "ext", "php_opcache.dll"), string.Empty);
        var php = new PhpVersion("8.3", phpDir, Path.Combine(phpDir, "php.exe"));
        File.WriteAllText(php.IniPath,
            "[PHP]\r\nmemory_limit = 128M\r\nmemory_limit = 256M\r\n;zend_extension=xdebug\r\n;zend_extension=opcache\r\n[opcache]\r\n;opcache.enable=1\r\n");
        // A Laravel project shows its cache item, with the project folder as its detail.
        var project = Directory.CreateDirectory(Path.Combine(_root, "shop")).FullName;
        // The host's document root is the public subfolder, yet the Laravel item's expected Detail
        // is the project folder one level above it, where artisan sits.
        File.WriteAllText(Path.Combine(project, "artisan"), string.Empty);
        var host = new VirtualHost("shop.poodle", Directory.CreateDirectory(Path.Combine(project, "public")).FullName);

        var before = SiteBooster.Inspect(php, host);
        var applied = new List<string>();
        // ApplyPhp works from the items Inspect returned and appends the key of each item it turns
        // on to applied, in the order asserted below.
        var wrote = SiteBooster.ApplyPhp(php, before, applied);
        var after = SiteBooster.Inspect(php, host);

        Assert.DoesNotContain(before, i => i.IsOn);
        Assert.True(wrote);
        Assert.Equal(["opcache", "opcache_size", "jit", "realpath", "memory"], applied);
        Assert.All(after.Where(i => i.Scope == "php"), i => Assert.True(i.IsOn, i.Key));
        var laravel = Assert.Single(after, i => i.Key == "laravel_cache");
        // The Laravel cache item is listed but is neither on nor available.
        Assert.Equal((false, false, project), (laravel.IsOn, laravel.Available, laravel.Detail));

        var ini = File.ReadAllText(php.IniPath);
        // Set where the file had it, the later copy commented out, other extensions untouched.
        Assert.Contains($"[PHP]\r\nmemory_limit={MachinePower.MemoryLimitMb}M\r\n;memory_limit = 256M\r\n;zend_extension=xdebug\r\nzend_extension=opcache\r\n", ini);
        Assert.Contains("[opcache]\r\nopcache.enable=1\r\n", ini);
        // Writing php.ini is expected to leave a backup copy beside it.
        Assert.True(File.Exists(php.IniPath + ".poodle.bak"));
        // Applying again with items that are already on returns false, because there is nothing
        // left to write.
        Assert.False(SiteBooster.ApplyPhp(php, after, applied));
    }

    [Fact]
    public void DatabasePoolGivenInBytesIsRaisedAndTheNextLineKept()
    {
        var ini = Path.Combine(_root, "my.ini");
        // 128 MB in bytes; the next line's first letter is not a unit.
        File.WriteAllText(ini, "[mysqld]\ninnodb_buffer_pool_size=134217728\nmax_connections=100\n");

        // 134217728 bytes is 128 × 1024 × 1024, so 128 MB. IsOn reports false for it, and Apply
        // rewrites it in megabytes while max_connections=100 stays as it was.
        Assert.False(DatabaseBoost.IsOn(ini));
        Assert.True(DatabaseBoost.Apply(ini));
        Assert.Equal($"[mysqld]\ninnodb_buffer_pool_size={MachinePower.InnoDbPoolMb}M\nmax_connections=100\n", File.ReadAllText(ini));
    }

    [Fact]
    public void WithoutPhpNothingCanBeTurnedOn()
    {
        // Without a PHP version, Inspect still lists five items, all off and unavailable. ApplyPhp
        // against them writes nothing, even though a PHP version is passed.
        var items = SiteBooster.Inspect(null, new VirtualHost("plain.poodle", _root));

        Assert.Equal(5, items.Count);
        Assert.DoesNotContain(items, i => i.Available || i.IsOn);
        Assert.False(SiteBooster.ApplyPhp(new PhpVersion("8.3", _root, "php"), items, []));
    }
}
