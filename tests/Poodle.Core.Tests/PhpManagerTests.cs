/*
 * Tests PhpManager and its helpers against a temporary stack holding two PHP versions laid out as
 * unpacked Windows builds. Each version has an empty php.exe and php-cgi.exe, a
 * php.ini-development with extension_dir and gd commented out, and an ext folder with php_gd.dll.
 * The constructor builds this layout and points StackRoot at it, so discovery, ini setup,
 * extension toggling, switching the PHP version Apache loads, and per-project version choice all
 * read the same folders. Settings live in a TestSettingsStore, whose Saves count shows how often a
 * change was saved.
 */
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>A temporary stack holding two fake PHP versions, as Windows would have them.</summary>
public sealed class PhpManagerTests : IDisposable
{
    private readonly string _stack = Directory.CreateTempSubdirectory("poodle-php-").FullName;
    private readonly TestSettingsStore _settings = new();
    private readonly PhpManager _php;

    public PhpManagerTests()
    {
        // The executables are empty, so these folder names, which Folder() rebuilds, are the only
        // place the versions appear.
        foreach (var name in new[] { "php-8.2.10-Win32-vs16-x64", "php-8.3.4-Win32-vs16-x64" })
        {
            // Creating ext also creates its parent; Parent gives back the version folder itself.
            var folder = Directory.CreateDirectory(Path.Combine(_stack, "php", name, "ext")).Parent!.FullName;
            File.WriteAllText(Path.Combine(folder, "php.exe"), "");
            File.WriteAllText(Path.Combine(folder, "php-cgi.exe"), "");
            File.WriteAllText(Path.Combine(folder, "php.ini-development"), "[PHP]\n;extension_dir = \"ext\"\n;extension=gd\n");
            File.WriteAllText(Path.Combine(folder, "ext", "php_gd.dll"), "");
        }
        _settings.Current.StackRoot = _stack;
        _php = new PhpManager(_settings, new EditorLocator(_settings));
    }

    public void Dispose() => Directory.Delete(_stack, recursive: true);

    private string Folder(string version) => Path.Combine(_stack, "php", $"php-{version}-Win32-vs16-x64");

    [Fact]
    public async Task DiscoveryFindsBothVersionsNewestFirst()
    {
        // Results are expected newest first by version number, 8.3.4 before 8.2.10, with Version
        // holding only major.minor, and Active is expected to be that newest one.
        var versions = await _php.DiscoverAsync();

        Assert.Equal(["8.3.4", "8.2.10"], versions.Select(v => v.FullVersion));
        Assert.Equal("8.3", versions[0].Version);
        Assert.Equal(versions[0], _php.Active);
    }

    [Fact]
    public async Task EnsureConfiguredWritesPhpIniWithExtensionDirAndErrorPage()
    {
        // EnsureConfiguredAsync is expected to return exactly two changes, and only the active
        // 8.3.4 folder's php.ini is checked.
        var changes = await _php.EnsureConfiguredAsync();

        Assert.Equal(2, changes.Count);
        var ini = File.ReadAllText(Path.Combine(Folder("8.3.4"), "php.ini"));
        // extension_dir is written as an absolute path with forward slashes, and the commented gd
        // line from the template ends up enabled with a CRLF ending.
        Assert.Contains($"extension_dir = \"{Folder("8.3.4").Replace('\\', '/')}/ext\"", ini);
        Assert.Contains("extension=gd\r\n", ini);
        // The error page written under the stack is hooked in through auto_prepend_file, and its
        // editor placeholder is already replaced in the written file.
        var errorPage = ErrorPageInstaller.PathFor(_stack);
        Assert.Contains($"auto_prepend_file = \"{errorPage.Replace('\\', '/')}\"", ini);
        Assert.DoesNotContain("__POODLE_EDITOR__", File.ReadAllText(errorPage));
        Assert.True(File.Exists(ErrorPageInstaller.ServerPathFor(_stack)));
    }

    [Fact]
    public async Task ExtensionSwitchedOffStaysOffThroughRepairAndOneWithoutItsDllStaysOff()
    {
        // Configures first so php.ini exists; a second configure after gd is switched off must
        // keep it off rather than turn it back on.
        await _php.EnsureConfiguredAsync();
        var php = _php.Active!;
        var ini = php.IniPath;

        Assert.True(PhpIniWriter.SetExtension(php, "gd", enabled: false));
        await _php.EnsureConfiguredAsync();

        Assert.False(PhpIniWriter.ReadExtensions(ini).Single(e => e.Name == "gd").Enabled);
        Assert.True(PhpIniWriter.SetExtension(php, "gd", enabled: true));
        Assert.True(PhpIniWriter.ReadExtensions(ini).Single(e => e.Name == "gd").Enabled);

        // oci8 is listed in php.ini but has no php_oci8.dll in ext, so turning it on is refused
        // and the line stays commented.
        File.AppendAllText(ini, "\r\n;extension=oci8");
        Assert.False(PhpIniWriter.SetExtension(php, "oci8", enabled: true));
        Assert.False(PhpIniWriter.ReadExtensions(ini).Single(e => e.Name == "oci8").Enabled);
    }

    [Fact]
    public async Task SwitchSavesTheChoiceRaisesChangedAndPointsApacheAtIt()
    {
        // Gives 8.2.10, the version switched to, the Apache module DLL that the generated include
        // is expected to load.
        File.WriteAllText(Path.Combine(Folder("8.2.10"), "php8apache2_4.dll"), "");
        var apache = Directory.CreateDirectory(Path.Combine(_stack, "apache", "conf")).Parent!.FullName;
        var httpd = Path.Combine(apache, "conf", "httpd.conf");
        // httpd.conf already loads a PHP module from another path; the switch must comment that
        // line out and add an Include of its own file.
        File.WriteAllText(httpd, "Listen 80\nLoadModule php_module \"C:/old/php8apache2_4.dll\"\n");
        // Apache is found through ApachePath; the conf folder sits beside bin under the same
        // parent.
        _settings.Current.ApachePath = Path.Combine(apache, "bin", "httpd.exe");
        var versions = await _php.DiscoverAsync();
        var raised = 0;
        _php.VersionsChanged += (_, _) => raised++;

        // Given newest-first order, versions[1] is 8.2.10.
        Assert.True(await _php.SwitchAsync(versions[1]));

        Assert.Equal("8.2.10", _php.Active?.FullVersion);
        Assert.Equal("8.2.10", _settings.Current.ActivePhpVersion);
        // A switch gives exactly one save and one VersionsChanged event.
        Assert.Equal(1, _settings.Saves);
        Assert.Equal(1, raised);
        var include = File.ReadAllText(Path.Combine(apache, "conf", "extra", "httpd-poodle-php.conf"));
        Assert.Contains($"PHPIniDir \"{Folder("8.2.10").Replace('\\', '/')}\"", include);
        Assert.Contains("LoadModule php_module", include);
        var conf = File.ReadAllText(httpd);
        Assert.Contains("#LoadModule php_module \"C:/old/", conf);
        Assert.Contains("Include conf/extra/httpd-poodle-php.conf", conf);
    }

    [Fact]
    public async Task PhpForPicksTheVersionComposerJsonRequires()
    {
        await _php.DiscoverAsync();
        // The saved choice is 8.2, but composer.json requires ^8.3, which 8.2 cannot meet, so the
        // project's requirement wins and the reason string mentions 8.3.
        _settings.Current.ActivePhpVersion = "8.2";
        var project = Directory.CreateDirectory(Path.Combine(_stack, "site")).FullName;
        File.WriteAllText(Path.Combine(project, "composer.json"), """{ "require": { "php": "^8.3" } }""");

        var php = new ProjectTools(_settings, _php).PhpFor(project, out var why);

        Assert.Equal("8.3.4", php?.FullVersion);
        Assert.Contains("8.3", why);
    }

    [Fact]
    public void WorkerForGivesEachInstalledBranchItsOwnPort()
    {
        // WorkerFor gives the folder and port of an installed version, and null for a version with
        // no folder or for no version at all.
        Assert.Equal((Folder("8.3.4"), 9803), PhpRuntimes.WorkerFor(_settings.Current, "8.3.4"));
        Assert.Null(PhpRuntimes.WorkerFor(_settings.Current, "7.4"));
        Assert.Null(PhpRuntimes.WorkerFor(_settings.Current, null));
    }
}
