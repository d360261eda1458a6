/*
 * Lists the project folders under the configured roots as ProjectInfo records and streams them as
 * an async sequence. ScanAsync reads the settings once and walks each root's immediate subfolders
 * in fixed-size windows. It runs Identify on every folder in a window in parallel, then yields the
 * non-null results in folder order. Identify asks FrameworkDetector for a framework, maps its key
 * to a ProjectType and builds a localhost URL; Relative and ReadLaravelVersion supply the URL
 * suffix and the version text. Hidden folders, unreadable folders and folders detected as plain
 * folders are skipped.
 */
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using System.Runtime.CompilerServices;

namespace Poodle.Core.Services;

/// <summary>
/// Scans every root with UP TO EIGHT project folders detected in parallel per BATCH only.
/// </summary>
public sealed class ProjectScanner(ISettingsStore settings) : IProjectScanner
{
    public async IAsyncEnumerable<ProjectInfo> ScanAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        // Settings are read once, so the roots and port stay fixed for the whole scan.
        var cfg = settings.Current;
        var port = cfg.ApachePort;
        foreach (var root in Roots(cfg))
        {
            // Missing roots and roots that deny listing are skipped, and the scan goes on with the
            // next root.
            if (!Directory.Exists(root)) continue;
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch (UnauthorizedAccessException) { continue; }

            const int parallel = 8;
            for (var skip = 0; skip < dirs.Length; skip += parallel)
            {
                // Cancellation is checked before each window starts.
                ct.ThrowIfCancellationRequested();
                var window = dirs.Skip(skip).Take(parallel).ToArray();
                var tasks = window.Select(dir => Task.Run(() => Identify(dir, port), ct)).ToArray();
                // WhenAll returns results in task order, so yields follow GetDirectories order;
                // for example, 20 folders run as windows of 8, 8 and 4.
                var finished = await Task.WhenAll(tasks).ConfigureAwait(false);
                foreach (var item in finished)
                {
                    if (item is not null)
                        yield return item;
                }
            }
        }
    }

    /// <summary>
    /// The folders projects live in: the project roots, or the stack's own htdocs when none is set,
    /// as for the default site. New projects go in the first.
    /// </summary>
    public static IReadOnlyList<string> Roots(PoodleSettings cfg) => cfg.ProjectRootList.Count > 0
        ? cfg.ProjectRootList
        : [Path.Combine(PoodlePaths.StackRoot(cfg), "htdocs")];

    private static ProjectInfo? Identify(string dir, int apachePort)
    {
        var name = Path.GetFileName(dir);
        if (name.StartsWith('.')) return null;
        try
        {
            var fw = FrameworkDetector.Identify(dir);
            // The key "folder" means no project was recognised, so the folder is left out.
            if (fw.Key == "folder") return null;

            var encoded = Uri.EscapeDataString(name);
            // Port 80 is left out of the URL because it is the HTTP default.
            var baseUrl = apachePort == 80 ? $"http://localhost/{encoded}" : $"http://localhost:{apachePort}/{encoded}";
            var type = fw.Key switch
            {
                "laravel" => ProjectType.Laravel,
                "wordpress" => ProjectType.WordPress,
                "html" => ProjectType.Static,
                "symfony" or "cakephp"
                    or "php" or "yii" or "codeigniter"
                    or "drupal" or "joomla" => ProjectType.Php,
                _ => ProjectType.Static,
            };
            // A document root of dir/public gives "public", and the URL becomes ".../name/public"
            // with each segment escaped.
            var docRel = Relative(dir, fw.DocumentRoot);
            if (docRel.Length > 0)
                baseUrl += "/" + string.Join("/", docRel.Split('/').Select(Uri.EscapeDataString));

            // Framework is the framework's name; a Laravel version read from composer.json is
            // added to it, e.g. "Laravel 10.0".
            return new ProjectInfo(name, dir, type, baseUrl,
                ReadLaravelVersion(dir) is { } version ? fw.DisplayName + " " + version : fw.DisplayName)
            {
                FrameworkKey = fw.Key,
            };
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Relative(string root, string target)
    {
        try
        {
            var rel = Path.GetRelativePath(root, target);
            // "." means the document root is the folder itself, so nothing is appended to the URL.
            return rel == "." ? string.Empty : rel.Replace('\\', '/');
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string? ReadLaravelVersion(string dir)
    {
        var composerJson = Path.Combine(dir, "composer.json");
        if (!File.Exists(composerJson)) return null;
        try
        {
            using var reader = new StreamReader(composerJson);
            // Only the first 60 lines are searched, and the first line mentioning
            // laravel/framework decides the result.
            for (var i = 0; i < 60; i++)
            {
                var line = reader.ReadLine();
                if (line is null) break;
                var idx = line.IndexOf("laravel/framework", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                var colon = line.IndexOf(':', idx);
                // A line such as "laravel/framework": "^10.0", yields 10.0; a matching line
                // without a colon gives null.
                return colon < 0 ? null : line[(colon + 1)..].Trim().Trim('"', ',', ' ', '^');
            }
        }
        catch
        {
        }
        // This is also reached after read errors, which are swallowed.
        return null;
    }
}
