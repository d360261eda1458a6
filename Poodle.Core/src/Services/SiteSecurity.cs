using System.Net.Http;
using System.Text.RegularExpressions;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

public sealed record SecurityItem(string Key, bool IsOk, bool Applies, string? Detail = null);

public sealed record LeakProbe(string Path, int Status, bool Leaked);

/// <summary>
/// The app-security checklist for a host (TLS, exposed secrets, headers, banners, the
/// document-root layout, framework debug mode) and probes of the sensitive paths the server
/// really serves.
/// </summary>
public static class SiteSecurity
{
    private static readonly HttpClient Http;

    static SiteSecurity()
    {
        // No redirects — the probe looks at the raw response only.
        Http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        { Timeout = TimeSpan.FromSeconds(12) };
    }

    /// <summary>The stored project folder, else the folder above a public\ document root.</summary>
    internal static string ProjectFolder(VirtualHost host) =>
        !string.IsNullOrWhiteSpace(host.ProjectPath) && Directory.Exists(host.ProjectPath)
            ? host.ProjectPath
            : Path.GetDirectoryName(host.DocumentRoot.TrimEnd('\\', '/')) ?? host.DocumentRoot;

    /// <summary>The app-level part of the checklist; <paramref name="shieldOn"/> is the shield state.</summary>
    public static IReadOnlyList<SecurityItem> Inspect(VirtualHost host, bool shieldOn)
    {
        var items = new List<SecurityItem>
        {
            new("https", true, true),       // per-host TLS is always on
            new("secrets", shieldOn, true),
            new("headers", shieldOn, true),
            new("banners", shieldOn, true),
        };

        // Where the framework actually points — not where DocumentRoot is assumed to be.
        var project = ProjectFolder(host);
        var exposed = false;
        try
        {
            // IsInside runs first so Describe is only asked about a document root that lies under
            // the project. Any exception leaves exposed false.
            exposed = DocumentRootChooser.IsInside(project, host.DocumentRoot)
                && DocumentRootChooser.Describe(project, host.DocumentRoot).ExposesSource;
        }
        catch { }
        items.Add(new SecurityItem("root", !exposed, true, exposed ? host.DocumentRoot : null));

        var env = Path.Combine(project, ".env");
        // Laravel is recognised only when both artisan and .env exist. Otherwise debug is reported
        // as not applying.
        var isLaravel = File.Exists(Path.Combine(project, "artisan")) && File.Exists(env);
        if (isLaravel)
        {
            var envDebug = LaravelDebugOn(env);
            var cachedDebug = CachedDebugOn(project);
            // Debug counts as safe only when no cached config has debug on (null, meaning no
            // cache, is fine) and either .env has it off or the shield is on. A cached true
            // overrides both .env and the shield.
            var safeDebug = cachedDebug != true && (!envDebug || shieldOn);
            // The detail is "shield" when debug is on in .env but covered by the shield, otherwise
            // the .env path to act on.
            items.Add(new SecurityItem("debug", safeDebug, true, safeDebug && envDebug ? "shield" : env));
        }
        else
        {
            items.Add(new SecurityItem("debug", true, false));
        }
        return items;
    }

    /// <summary>
    /// What the framework's compiled config cache says (<c>bootstrap/cache/config.php</c>) —
    /// <c>true</c> debug, <c>null</c> if the app has no cached config at all.
    /// </summary>
    public static bool? CachedDebugOn(string project)
    {
        try
        {
            var path = Path.Combine(project, "bootstrap", "cache", "config.php");
            if (!File.Exists(path)) return null;
            var match = Regex.Match(File.ReadAllText(path), @"'debug'\s*=>\s*(true|false)", RegexOptions.IgnoreCase);
            // A cache without a 'debug' => true/false entry is treated like no cache at all.
            return match.Success ? match.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase) : null;
        }
        catch { return null; }
    }

    /// <summary>Laravel's <c>APP_DEBUG</c> from its <c>.env</c> (the framework default is false).</summary>
    public static bool LaravelDebugOn(string envFile)
    {
        try
        {
            foreach (var line in File.ReadLines(envFile))
            {
                var entry = line.Trim();
                // The prefix test also matches keys such as APP_DEBUG_X.
                if (!entry.StartsWith("APP_DEBUG", StringComparison.OrdinalIgnoreCase)) continue;
                // A line with no '=' gives IndexOf -1, so the whole line after index 0 is read as
                // the value. Only the first APP_DEBUG line counts.
                var value = entry[(entry.IndexOf('=') + 1)..].Trim().Trim('"', '\'').ToLowerInvariant();
                return value is "true" or "1" or "on" or "yes";
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Set <c>APP_DEBUG=false</c> in the project's <c>.env</c>, keeping a first backup —
    /// <c>config:cache</c> bakes the value in, so the running pool must then be reloaded.
    /// </summary>
    public static bool TurnOffLaravelDebug(string envFile)
    {
        try
        {
            var text = File.ReadAllText(envFile);
            var backup = envFile + ".poodle.bak";
            // The backup is written only once, so later runs keep the very first contents.
            if (!File.Exists(backup)) File.WriteAllText(backup, text);
            // Every existing APP_DEBUG line is rewritten. If none exists, the line is appended
            // after trimming trailing whitespace.
            var changed = Regex.IsMatch(text, @"(?m)^\s*APP_DEBUG\s*=")
                ? Regex.Replace(text, @"(?m)^(\s*APP_DEBUG\s*=).*$", "${1}false")
                : text.TrimEnd() + Environment.NewLine + "APP_DEBUG=false" + Environment.NewLine;
            // If the value was already false, nothing is written and false is returned.
            if (changed == text) return false;
            File.WriteAllText(envFile, changed);
            Logging.PoodleLog.Info("APP_DEBUG=false written to " + envFile);
            return true;
        }
        catch (Exception ex)
        {
            Logging.PoodleLog.Warn("Could not change APP_DEBUG in " + envFile + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Fetch sensitive paths and decide whether each one leaks for real: the response must be a
    /// 200 AND show the content (an HTML error page is not a leak). <paramref name="baseUrl"/> is
    /// the host in the exact mode the UI shows (resolve target or the public name).
    /// </summary>
    public static async Task<IReadOnlyList<LeakProbe>> ProbeAsync(string baseUrl, CancellationToken ct = default)
    {
        var probes = new (string Path, Func<string, bool> Looks)[]
        {
            ("/.env", static b => Regex.IsMatch(b, @"(?m)^\s*(APP_KEY|DB_PASSWORD|DB_HOST|APP_ENV|SECRET|API_KEY)\s*=")),
            ("/.git/config", static b => b.Contains("[core]", StringComparison.Ordinal)),
            ("/composer.json", static b => b.Contains("\"require\"", StringComparison.Ordinal)),
            ("/storage/logs/laravel.log", static b => b.Contains("local.ERROR", StringComparison.Ordinal) || b.Contains("Stack trace", StringComparison.Ordinal)),
            ("/vendor/autoload.php", static b => b.Contains("ComposerAutoloader", StringComparison.Ordinal)),
        };
        var root = baseUrl.TrimEnd('/');
        // All paths are probed at once. Results come back in the same order as the probes array.
        return await Task.WhenAll(probes.Select(async p =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, root + p.Path);
                request.Headers.UserAgent.ParseAdd("Poodle/SecurityCheck");
                using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                // With redirects off, a 3xx goes here and never counts as a leak.
                if (status != 200) return new LeakProbe(p.Path, status, false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The regexes run over the body — a response can still be huge, cap what is checked.
                if (body.Length > 200_000) body = body[..200_000];
                // A 200 counts as a leak only if the body matches the probe's signature.
                return new LeakProbe(p.Path, status, p.Looks(body));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Status 0 means no HTTP answer or a timeout. Caller cancellation also ends up
                // here.
                return new LeakProbe(p.Path, 0, false);
            }
        })).ConfigureAwait(false);
    }
}
