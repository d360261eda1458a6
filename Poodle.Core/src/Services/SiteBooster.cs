using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// The speed-up of one local site: the opcode cache, its size, the JIT, the path cache and the
/// memory limit in the php.ini that serves it, plus Laravel's own caches. Each item is read back
/// from the file it changes, so the panel shows what PHP will load rather than what was last
/// clicked. Timestamps stay validated on every request, so an edit to a project's code still
/// shows at once.
/// </summary>
public static class SiteBooster
{
    /// <summary>Timed requests after the one that only opens the connection.</summary>
    private const int Samples = 5;

    private const string Marker = "; ---- added by Poodle (boost) ----";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // No redirects and no proxy: the time wanted is the local server's own answer.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/Boost");
        return client;
    }

    /// <summary>
    /// The boost items for <paramref name="host"/> under <paramref name="php"/>. With no PHP or no
    /// php.ini every PHP item is listed as unavailable rather than left out, so the panel can say
    /// why nothing can be done.
    /// </summary>
    public static IReadOnlyList<BoostItem> Inspect(PhpVersion? php, VirtualHost host)
    {
        var ini = php is not null && File.Exists(php.IniPath) ? Read(File.ReadAllText(php.IniPath)) : null;
        // The opcode cache needs its dll, except from PHP 8.5, which has it built in.
        var hasOpcache = ini is not null && (BuiltInOpcache(php!) || File.Exists(Path.Combine(php!.ExtensionDirectory, "php_opcache.dll")));
        var opcacheOn = hasOpcache && (BuiltInOpcache(php!) || ini!.OpcacheLoaded) && !IsOff(ini!.Values.GetValueOrDefault("opcache.enable"));
        var memory = ini?.Values.GetValueOrDefault("memory_limit");

        var items = new List<BoostItem>
        {
            new("opcache", "php", opcacheOn, hasOpcache),
            new("opcache_size", "php", Number(ini, "opcache.memory_consumption") >= MachinePower.OpcacheMb, hasOpcache),
            // PHP 7 has no JIT, so the item cannot be used there.
            new("jit", "php",
                ini?.Values.GetValueOrDefault("opcache.jit") is { } jit && !IsOff(jit) && Megabytes(ini, "opcache.jit_buffer_size") > 0,
                hasOpcache && Version.TryParse(PhpRuntimes.Branch(php!.Version), out var version) && version.Major >= 8),
            new("realpath", "php",
                Megabytes(ini, "realpath_cache_size") >= 16 && Number(ini, "realpath_cache_ttl") >= 600, ini is not null),
            // -1 is no limit at all, which is as high as it gets.
            new("memory", "php", memory == "-1" || Megabytes(ini, "memory_limit") >= MachinePower.MemoryLimitMb, ini is not null),
        };

        // The same project folder SiteSecurity judges.
        var project = SiteSecurity.ProjectFolder(host);
        if (File.Exists(Path.Combine(project, "artisan")))
        {
            // The cached config is what optimize writes and optimize:clear removes. Detail carries
            // the project folder for both.
            items.Add(new BoostItem("laravel_cache", "site",
                File.Exists(Path.Combine(project, "bootstrap", "cache", "config.php")),
                php is not null && Directory.Exists(Path.Combine(project, "vendor")), project));
        }
        return items;
    }

    /// <summary>
    /// The median time, in milliseconds, of <paramref name="serverName"/> answering through
    /// <paramref name="origin"/>; null when it does not answer. The first request only opens the
    /// connection and is not counted.
    /// </summary>
    public static async Task<double?> MeasureAsync(string origin, string serverName)
    {
        var times = new List<double>();
        for (var i = 0; i <= Samples; i++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, origin);
            request.Headers.Host = serverName;
            // Keeps the measurement out of the site's own request count (see SiteMonitor).
            request.Headers.Add("X-Poodle-Probe", "1");
            var watch = Stopwatch.StartNew();
            try
            {
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                if (i > 0) times.Add(watch.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                PoodleLog.Info($"Boost timing failed for {serverName}: {ex.Message}");
                return null;
            }
        }

        times.Sort();
        return times[times.Count / 2];
    }

    /// <summary>
    /// Turns on every available PHP item of <paramref name="items"/> that is off, in one write of
    /// php.ini, and adds their keys to <paramref name="applied"/>. True only when the file was
    /// written, which is when the web server has to restart to read it.
    /// </summary>
    public static bool ApplyPhp(PhpVersion php, IReadOnlyList<BoostItem> items, List<string> applied)
    {
        var wanted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var keys = new List<string>();
        foreach (var item in items.Where(i => i.Available && !i.IsOn))
        {
            // Items outside php.ini (Laravel, the server, the database) are someone else's.
            if (Directives(item.Key, php) is not { } directives) continue;
            foreach (var (name, value) in directives) wanted[name] = value;
            keys.Add(item.Key);
        }
        if (keys.Count == 0 || !File.Exists(php.IniPath)) return false;

        var text = File.ReadAllText(php.IniPath);
        var updated = Write(text, wanted);
        if (string.Equals(text, updated, StringComparison.Ordinal)) return false;

        PhpIniWriter.BackupOnce(php.IniPath);
        File.WriteAllText(php.IniPath, updated, new UTF8Encoding(false));
        applied.AddRange(keys);
        PoodleLog.Info($"Boost: {string.Join(", ", keys)} in {php.IniPath}.");
        return true;
    }

    /// <summary>
    /// Runs <c>php artisan optimize</c> in <paramref name="project"/>, or with
    /// <paramref name="clear"/> <c>optimize:clear</c>, under the site's PHP.
    /// </summary>
    public static async Task<(bool Ok, string Output)> LaravelCacheAsync(PhpVersion php, string project, bool clear = false)
    {
        var result = await ProjectTools.RunAsync(php, project, clear ? "artisan optimize:clear" : "artisan optimize", null,
            TimeSpan.FromMinutes(2), CancellationToken.None).ConfigureAwait(false);
        return (result.Ok, result.Output);
    }

    /// <summary>What each PHP item writes; null for an item that is not a php.ini setting.</summary>
    private static Dictionary<string, string>? Directives(string key, PhpVersion php) => key switch
    {
        "opcache" => BuiltInOpcache(php)
            ? new() { ["opcache.enable"] = "1", ["opcache.validate_timestamps"] = "1", ["opcache.revalidate_freq"] = "0" }
            : new() { ["zend_extension"] = "opcache", ["opcache.enable"] = "1", ["opcache.validate_timestamps"] = "1", ["opcache.revalidate_freq"] = "0" },
        "opcache_size" => new()
        {
            ["opcache.memory_consumption"] = MachinePower.OpcacheMb.ToString(CultureInfo.InvariantCulture),
            ["opcache.interned_strings_buffer"] = "32",
            ["opcache.max_accelerated_files"] = "20000"
        },
        "jit" => new() { ["opcache.jit"] = "tracing", ["opcache.jit_buffer_size"] = MachinePower.JitBuffer },
        "realpath" => new() { ["realpath_cache_size"] = "16M", ["realpath_cache_ttl"] = "600" },
        "memory" => new() { ["memory_limit"] = $"{MachinePower.MemoryLimitMb}M" },
        _ => null
    };

    /// <summary>
    /// Sets each directive on its first line, commented or not, and comments out later active
    /// copies, so PHP reads one value. Directives the file never mentions go under one marker at
    /// the end. Everything else is left as the user wrote it.
    /// </summary>
    private static string Write(string text, IReadOnlyDictionary<string, string> wanted)
    {
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = raw.TrimStart();
            var name = Matching(trimmed.TrimStart(';').TrimStart(), wanted);
            if (name is null)
                output.Add(raw);
            else if (written.Add(name))
                output.Add($"{name}={wanted[name]}");
            else
                output.Add(trimmed.StartsWith(';') ? raw : ";" + raw);
        }

        var missing = wanted.Keys.Where(k => !written.Contains(k)).ToList();
        if (missing.Count > 0)
        {
            if (!output.Contains(Marker)) output.AddRange([string.Empty, Marker]);
            output.AddRange(missing.Select(k => $"{k}={wanted[k]}"));
        }
        return string.Join("\r\n", output);
    }

    /// <summary>
    /// The wanted directive a line sets. zend_extension also loads other extensions (Xdebug),
    /// so only its opcache line counts.
    /// </summary>
    private static string? Matching(string body, IReadOnlyDictionary<string, string> wanted)
    {
        var name = PhpIniWriter.DirectiveName(body);
        if (name is null || !wanted.ContainsKey(name)) return null;
        return name.Equals("zend_extension", StringComparison.OrdinalIgnoreCase)
            && !body.Contains("opcache", StringComparison.OrdinalIgnoreCase) ? null : name;
    }

    private sealed record Ini(Dictionary<string, string> Values, bool OpcacheLoaded);

    /// <summary>The active directives, the last one winning as it does in PHP.</summary>
    private static Ini Read(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var opcache = false;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith(';') || PhpIniWriter.DirectiveName(line) is not { } name) continue;
            // A trailing "; comment" is not part of the value.
            var value = line[(line.IndexOf('=') + 1)..].Split(';')[0].Trim().Trim('"');
            if (name.Equals("zend_extension", StringComparison.OrdinalIgnoreCase))
                opcache |= value.Contains("opcache", StringComparison.OrdinalIgnoreCase);
            else
                values[name] = value;
        }
        return new Ini(values, opcache);
    }

    private static bool BuiltInOpcache(PhpVersion php) =>
        Version.TryParse(PhpRuntimes.Branch(php.Version), out var version) && version >= new Version(8, 5);

    private static bool IsOff(string? value) =>
        value?.Trim().ToLowerInvariant() is "0" or "off" or "false" or "no" or "disable" or "";

    /// <summary>An ini size ("128M", "4096K", "1G" or bytes) in megabytes; 0 when unset or unreadable.</summary>
    private static double Megabytes(Ini? ini, string name)
    {
        var value = ini?.Values.GetValueOrDefault(name);
        if (string.IsNullOrEmpty(value)) return 0;
        var scale = char.ToUpperInvariant(value[^1]) switch { 'G' => 1024.0, 'M' => 1.0, 'K' => 1 / 1024.0, _ => 0 };
        var digits = scale == 0 ? value : value[..^1];
        if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return 0;
        return scale == 0 ? number / 1024 / 1024 : number * scale;
    }

    private static double Number(Ini? ini, string name) =>
        double.TryParse(ini?.Values.GetValueOrDefault(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
