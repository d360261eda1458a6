using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Composer and artisan, run with the right PHP. This is what makes a project clicked in Explorer usable
/// without ever opening a terminal.
///
/// "install" and "artisan" are *project* commands - they get hosted by the PHP the project needs, because the
/// project's own autoloader is PHP code.
/// </summary>
public sealed class ProjectTools
{
    private readonly ISettingsStore _settings;
    private readonly IPhpManager _php;

    /// <summary>
    /// The project's requirement, read once and read again only when one of its manifest files changes - so
    /// picking a project does not re-read platform_check.php every time.
    /// </summary>
    private readonly Dictionary<string, (long Stamp, PlatformRequirement Requirement)> _requirements =
        new(StringComparer.OrdinalIgnoreCase);

    public ProjectTools(ISettingsStore settings, IPhpManager php)
    {
        _settings = settings;
        _php = php;
    }

    public string ComposerPath => Path.Combine(PoodlePaths.ToolsRoot, "composer", "composer.phar");
    public bool HasComposer => File.Exists(ComposerPath);

    /// <summary>
    /// The PHP a project has to run under.
    ///
    /// When nothing installed fits we do not guess: there are two fixes - install the PHP, or lower the
    /// project's requirement. We give both, with the exact commands.
    /// </summary>
    public PhpVersion? PhpFor(string projectPath, out string? explanation)
    {
        explanation = null;
        var installed = _php.Versions;
        if (installed.Count == 0)
        {
            // An empty install list is reported before the project is read at all.
            explanation = "No PHP runtime is installed.";
            return null;
        }

        var requirement = CachedRequirement(projectPath);
        // Without a readable requirement, any PHP will do: the active one, otherwise the first
        // installed.
        if (requirement is null) return _php.Active ?? installed[0];

        // The ordinal string sort means the fallback below is the lowest satisfying version only
        // as text. For example, "8.10" sorts before "8.2".
        var satisfying = installed.Where(v => requirement.IsSatisfiedBy(v.FullVersion))
                                  .OrderBy(v => v.FullVersion, StringComparer.OrdinalIgnoreCase).ToArray();
        if (satisfying.Length == 0)
        {
            var names = string.Join(", ", installed.Select(v => v.Version));
            explanation =
                $"This project needs PHP {requirement.Required}, and only {names} {(installed.Count == 1 ? "is" : "are")} installed.\r\n\r\n" +
                $"Add it with:\r\n    tools\\add-php.ps1 -Version {Branch(requirement.Required)}\r\n\r\n" +
                $"Or lower the project's requirement:\r\n    composer require php:^8.2 --update-with-dependencies";
            return null;
        }
        
        var active = _php.Active;
        // The active PHP is kept whenever it satisfies the project, with no explanation, so the
        // user's choice wins over the fallback.
        if (active is not null && satisfying.Any(v => v.Version == active.Version)) return active;

        var fallback = satisfying[0];
        // A non-null explanation on success means a substitute was picked. The callers put it in
        // front of the command output.
        explanation = $"Using PHP {fallback.Version}: this project requires {requirement.Required}.";
        return fallback;
    }

    private PlatformRequirement? CachedRequirement(string projectPath)
    {
        // The key drops a trailing separator, so "C:\p" and "C:\p\" share one entry. Case is
        // ignored through the dictionary comparer.
        var key = projectPath.TrimEnd(Path.DirectorySeparatorChar);
        var stamp = RequirementStamp(projectPath);
        lock (_requirements)
        {
            // A cached entry is reused only while the stamp of both manifest files is unchanged. A
            // null requirement is cached as well, so a project without one is not read again on
            // each call.
            if (_requirements.TryGetValue(key, out var hit) && hit.Stamp == stamp) return hit.Requirement;
            var requirement = ComposerPlatform.Read(projectPath);
            _requirements[key] = (stamp, requirement);
            return requirement;
        }
    }

    private static long RequirementStamp(string projectPath)
    {
        long stamp = 17;
        foreach (var file in new[]
        {
            Path.Combine(projectPath, "vendor", "composer", "platform_check.php"),
            Path.Combine(projectPath, "composer.json")
        })
        {
            try
            {
                var info = new FileInfo(file);
                // The 17/31 hash mixes both files' write times in a fixed order. A missing file
                // adds 0, so creating or deleting either one changes the stamp.
                stamp = stamp * 31 + (info.Exists ? info.LastWriteTimeUtc.Ticks : 0);
            }
            catch { stamp = stamp * 31 + 1; }
        }
        return stamp;
    }

    private static string Branch(string version)
    {
        var parts = version.Split('.');
        // Keeps major.minor only, e.g. "8.3.12" gives "8.3". A version with no dot is passed
        // through unchanged.
        return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : version;
    }

    private static readonly string[] Mirrors =
    {
        "https://getcomposer.org/composer-stable.phar",
        "https://getcomposer.org/download/latest-stable/composer.phar"
    };

    /// <summary>Fetched the first time composer is needed. Not installed up front: most computers never use it.</summary>
    public async Task<ToolResult> EnsureComposerAsync(CancellationToken ct = default)
    {
        if (HasComposer) return new ToolResult(true, ComposerPath);

        var directory = Path.GetDirectoryName(ComposerPath)!;
        try
        {
            Directory.CreateDirectory(directory);

            // composer-stable.phar is hosted directly and is the first mirror. Every download is verified by
            // content, so an HTML page or an error response is never written to composer.phar.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle");

            byte[]? bytes = null;
            string? lastError = null;
            foreach (var mirror in Mirrors)
            {
                try
                {
                    var downloaded = await client.GetByteArrayAsync(mirror, ct).ConfigureAwait(false);
                    // A response must be at least 100,000 bytes and look like PHP at the start, so
                    // a short error page or redirect is skipped and the next mirror is tried.
                    if (downloaded.Length < 100_000 || !StartsWithPhp(downloaded))
                    {
                        // Only the last mirror's failure survives into the message shown to the
                        // user.
                        lastError = "the download was not a phar";
                        continue;
                    }
                    bytes = downloaded;
                    break;
                }
                catch (Exception ex) { lastError = ex.Message; }
            }

            if (bytes is null)
                return ToolResult.Failed("Composer could not be downloaded (" + lastError + ").\r\n\r\n"
                    + "Get composer.phar from https://getcomposer.org/download/ and put it in:\r\n" + directory);

            // Written only after a full, verified download, so HasComposer never sees a partial
            // file from a failed mirror.
            await File.WriteAllBytesAsync(ComposerPath, bytes, ct).ConfigureAwait(false);
            PoodleLog.Info("Composer downloaded to " + ComposerPath);
            return new ToolResult(true, "Composer installed at " + ComposerPath);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Composer download failed: " + ex.Message);
            return ToolResult.Failed("Composer could not be downloaded: " + ex.Message +
                "\r\n\r\nGet composer.phar from https://getcomposer.org/download/ and put it in:\r\n" + directory);
        }
    }

    /// <summary>A phar is a PHP script (possibly behind a shebang) - anything else is a redirect or an error page.</summary>
    private static bool StartsWithPhp(byte[] bytes)
    {
        // Only the first 64 bytes are checked. A shebang line counts as PHP without "<?php" being
        // found.
        var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(64, bytes.Length));
        return head.Contains("<?php", StringComparison.Ordinal) || head.StartsWith("#!", StringComparison.Ordinal);
    }

    /// <summary>Hosted by a PHP version that satisfies the project - that is the whole point of this class.</summary>
    public async Task<ToolResult> ComposerAsync(string projectPath, string arguments, CancellationToken ct = default)
    {
        var fetched = await EnsureComposerAsync(ct).ConfigureAwait(false);
        // Composer is fetched before PHP is resolved, so a missing PHP is reported only once the
        // download has succeeded.
        if (!fetched.Ok) return fetched;

        var php = PhpFor(projectPath, out var why);
        if (php is null) return ToolResult.Failed(why ?? "No suitable PHP runtime.");

        // Everything Composer installs outside the project goes under the app's own data folder rather than
        // under the user account - so the whole runtime is one folder that can be carried to another machine.
        var home = Path.Combine(Path.GetDirectoryName(ComposerPath) ?? AppContext.BaseDirectory, "home");
        // The caller's environment entries are applied after PATH, so they override any inherited
        // variable of the same name.
        var environment = new Dictionary<string, string> { ["COMPOSER_HOME"] = home };

        var result = await RunAsync(php, projectPath, $"\"{ComposerPath}\" {arguments}", environment,
                                    TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);

        // Say which PHP did the work: a project-not-installed problem almost always comes down to the wrong one.
        return why is null ? result : result with { Output = why + "\r\n\r\n" + result.Output };
    }

    /// <summary>
    /// Must run under the project's PHP: Laravel's autoloader is PHP.
    /// </summary>
    public async Task<ToolResult> ArtisanAsync(string projectPath, string arguments, CancellationToken ct = default)
    {
        // A clicked folder is not always a Laravel project: it may be a plain PHP one, mid-install with no
        // vendor folder yet, or have no artisan at all. Say what is missing instead of failing silently.
        if (!File.Exists(Path.Combine(projectPath, "artisan")))
            return ToolResult.Failed("This is not a Laravel project - there is no artisan file in it.");

        // PHP is resolved before the vendor check, so a missing suitable PHP is reported ahead of
        // a missing vendor folder.
        var php = PhpFor(projectPath, out var why);
        if (php is null) return ToolResult.Failed(why ?? "No suitable PHP runtime.");
        if (!Directory.Exists(Path.Combine(projectPath, "vendor")))
            return ToolResult.Failed("The project's vendor folder is missing, so artisan cannot load.\r\n" +
                                     "Run \"composer install\" first.");

        // The relative "artisan" path works because the working directory is the project folder.
        var result = await RunAsync(php, projectPath, $"artisan {arguments}", null,
                                    TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);

        return why is null ? result : result with { Output = why + "\r\n\r\n" + result.Output };
    }

    internal static async Task<ToolResult> RunAsync(PhpVersion php, string workingDirectory, string arguments,
        IReadOnlyDictionary<string, string>? environment, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            var info = new ProcessStartInfo(php.ExecutablePath, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // The chosen PHP goes first on PATH: Composer shells out to `php`, and without this it would find
            // a different copy from wherever one was installed system-wide.
            var existing = System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // The chosen PHP's folder is prepended, not substituted, so the rest of the inherited
            // PATH stays reachable. When PATH is empty or unset, the folder alone becomes PATH,
            // which avoids a trailing ";" entry.
            info.Environment["PATH"] = existing.Length > 0 ? php.Directory + ";" + existing : php.Directory;

            if (environment is not null)
                foreach (var (key, value) in environment) info.Environment[key] = value;

            using var process = Process.Start(info);
            if (process is null) return ToolResult.Failed("The process could not be started.");

            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            // The linked source ends the wait on either the caller's token or the timeout. The
            // message then tells them apart by checking the caller's token alone.
            try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // The whole tree is killed because Composer starts further php processes. A
                // failure to kill is ignored, since the result is already decided.
                try { process.Kill(entireProcessTree: true); } catch { }
                return ToolResult.Failed(ct.IsCancellationRequested ? "Cancelled."
                    : $"The command took longer than {timeout.TotalMinutes:0} minutes and was stopped.");
            }

            // Both streams were started reading before the wait so neither pipe fills up and
            // stalls the child. Stdout comes first and stderr is appended after it with no
            // separator; the pair is trimmed as one string.
            var output = (await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false)).Trim();
            // A command that prints nothing still reports something: "Done." on exit code 0,
            // otherwise the code itself.
            if (output.Length == 0) output = process.ExitCode == 0 ? "Done." : $"Exited with code {process.ExitCode}.";
            return new ToolResult(process.ExitCode == 0, output);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn(arguments + ": " + ex.Message);
            return ToolResult.Failed(ex.Message);
        }
    }
}
