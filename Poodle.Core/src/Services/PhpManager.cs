using System.Text;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// The installed PHP versions and the one Apache loads. Apache gets PHP from one include file that
/// Poodle owns (conf/extra/httpd-poodle-php.conf), so a switch rewrites that file alone and never
/// edits the user's own lines beyond commenting out a second PHP they would otherwise collide with.
/// </summary>
public sealed class PhpManager : IPhpManager
{
    private const string ConfName = "httpd-poodle-php.conf";
    private const string Include = "Include conf/extra/" + ConfName;

    private readonly ISettingsStore _settings;
    private readonly EditorLocator _editors;
    private IReadOnlyList<PhpVersion> _versions = [];

    public PhpManager(ISettingsStore settings, EditorLocator editors)
    {
        _settings = settings;
        _editors = editors;
    }

    public IReadOnlyList<PhpVersion> Versions => _versions;

    /// <summary>
    /// The saved choice, matched on the full version first and the branch second, so "8.4" and
    /// "8.4.1" both find 8.4.1. With no usable choice the newest version stands in.
    /// </summary>
    public PhpVersion? Active
    {
        get
        {
            var wanted = _settings.Current.ActivePhpVersion;
            return _versions.FirstOrDefault(v => v.FullVersion == wanted)
                   ?? _versions.FirstOrDefault(v => v.Version == PhpRuntimes.Branch(wanted))
                   ?? _versions.FirstOrDefault();
        }
    }

    public event EventHandler? VersionsChanged;

    public async Task<IReadOnlyList<PhpVersion>> DiscoverAsync(CancellationToken ct = default)
    {
        var settings = _settings.Current;
        _versions = await Task.Run(() => PhpRuntimes.Installed(settings), ct).ConfigureAwait(false);
        VersionsChanged?.Invoke(this, EventArgs.Empty);
        return _versions;
    }

    public async Task<IReadOnlyList<string>> EnsureConfiguredAsync(CancellationToken ct = default)
    {
        var versions = _versions.Count > 0 ? _versions : await DiscoverAsync(ct).ConfigureAwait(false);
        var settings = _settings.Current;
        var active = Active;
        return await Task.Run(() =>
        {
            var stack = PoodlePaths.StackRoot(settings);
            // php.ini points session, upload and log paths at these, and PHP does not create them.
            foreach (var folder in new[] { "sessions", "tmp", "logs" })
                Directory.CreateDirectory(Path.Combine(stack, folder));

            string? errorPage = null;
            if (settings.FriendlyErrors)
            {
                errorPage = ErrorPageInstaller.Install(stack, ErrorPageInstaller.SchemeFor(_editors.Preferred?.Key ?? string.Empty));
                ErrorPageInstaller.InstallServerPage(stack);
            }
            else
            {
                ErrorPageInstaller.Remove(stack);
            }

            var changes = new List<string>();
            foreach (var version in versions)
                changes.AddRange(PhpIniWriter.Ensure(version, stack, errorPage));
            // Apache follows the saved choice too, so a fresh stack serves PHP without a switch.
            if (active is not null && PointApache(settings, active))
                changes.Add($"Apache now loads PHP {active.Version}.");
            return (IReadOnlyList<string>)changes;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves the choice and points Apache at it. A CLI-only version is still saved, because the
    /// terminal and Composer use it; Apache then keeps the PHP it had.
    /// </summary>
    public async Task<bool> SwitchAsync(PhpVersion version, CancellationToken ct = default)
    {
        if (!File.Exists(version.ExecutablePath)) return false;
        var settings = _settings.Current;
        try
        {
            await Task.Run(() => PointApache(settings, version), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PoodleLog.Warn($"Could not point Apache at PHP {version.Version}: {ex.Message}");
            return false;
        }

        settings.ActivePhpVersion = version.FullVersion;
        _settings.SaveNow();
        PoodleLog.Info($"PHP {version.FullVersion} is now active.");
        VersionsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Writes the include that loads <paramref name="version"/>'s Apache module and makes sure
    /// httpd.conf includes it. Returns whether a file changed; false when there is no Apache
    /// configured or the version has no module.
    /// </summary>
    private static bool PointApache(PoodleSettings settings, PhpVersion version)
    {
        var bin = Path.GetDirectoryName(settings.ApachePath);
        var dll = PhpRuntimes.ApacheDll(version.Directory);
        if (string.IsNullOrEmpty(bin) || dll is null || version.ApacheModule is null) return false;
        var conf = Path.GetFullPath(Path.Combine(bin, "..", "conf", "httpd.conf"));
        if (!File.Exists(conf)) return false;

        var phpDir = version.Directory.Replace('\\', '/');
        var content = new StringBuilder()
            .AppendLine("# Generated by Poodle: the active PHP. Rewritten on every switch, so edits do not survive.")
            .AppendLine($"LoadModule {version.ApacheModule} \"{dll.Replace('\\', '/')}\"")
            .AppendLine($"PHPIniDir \"{phpDir}\"")
            .AppendLine("AddHandler application/x-httpd-php .php")
            .ToString();

        var changed = false;
        var target = Path.Combine(Path.GetDirectoryName(conf)!, "extra", ConfName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (!File.Exists(target) || File.ReadAllText(target) != content)
        {
            File.WriteAllText(target, content, new UTF8Encoding(false));
            changed = true;
        }

        var confChanged = false;
        var lines = File.ReadAllText(conf).Replace("\r\n", "\n").Split('\n').ToList();
        // A PHP loaded by httpd.conf itself would win over the include (Apache skips a module
        // loaded twice), so its lines are commented out rather than left to shadow the switch.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].TrimStart();
            if (line.StartsWith("PHPIniDir", StringComparison.OrdinalIgnoreCase) ||
                (line.StartsWith("LoadModule", StringComparison.OrdinalIgnoreCase) &&
                 line.Contains("apache2_4.dll", StringComparison.OrdinalIgnoreCase)))
            {
                lines[i] = "#" + lines[i];
                confChanged = true;
            }
        }
        if (!lines.Any(l => l.Trim().Equals(Include, StringComparison.OrdinalIgnoreCase)))
        {
            lines = [.. lines.AsEnumerable().Reverse().SkipWhile(string.IsNullOrWhiteSpace).Reverse(), "", Include, ""];
            confChanged = true;
        }
        if (confChanged)
        {
            // The first Poodle edit keeps the original, which an Apache repair restores from.
            PhpIniWriter.BackupOnce(conf);
            File.WriteAllText(conf, string.Join("\r\n", lines), new UTF8Encoding(false));
        }
        return changed || confChanged;
    }
}
