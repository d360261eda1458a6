using System.Diagnostics;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Keeps php.ini in a state that lets a site work: the directories Poodle
/// created, the extensions its files were built for, a sane memory limit.
///
/// A missing php.ini otherwise means: error_log = syslog (php-cgi keeps its
/// stderr, so every error goes nowhere and every page is a blank 502),
/// session.save_path unset (WordPress dies on wp-login.php), and no
/// extension_dir (an extension= entry fails to start the whole process).
///
/// Only recognised PHP directives and extension= lines are changed in an
/// existing file, so nothing a user wrote is lost or reordered.
/// </summary>
public static class PhpIniWriter
{
    /// <summary>Extensions WordPress, CMS sites and Composer expect to find.</summary>
    public static readonly string[] Required =
        ["curl", "fileinfo", "gd", "intl", "mbstring", "exif", "mysqli", "openssl",
         "pdo_mysql", "pdo_sqlite", "sqlite3", "zip", "sodium"];

    /// <summary>
    /// Marker language used in the ini to record "the user turned this off in
    /// Poodle", so the app toggle survives a rewrite of php.ini.
    /// Lines carrying this marker are never re-enabled by <see cref="Transform"/>.
    /// </summary>
    public const string UserOffMarker = "; off (Poodle)";

    /// <summary>
    /// Write php.ini from the bundled template when it is missing, otherwise
    /// repair the existing one. Returns what was done.
    /// </summary>
    public static IReadOnlyList<string> Ensure(
        PhpVersion version, string stackRoot, string? errorPage = null)
    {
        var changes = new List<string>();
        var ini = version.IniPath;
        var available = AvailableExtensions(version);
        // Only extensions with a matching DLL are enabled, because an extension= line for a
        // missing DLL stops the whole process from starting.
        var enable = Required.Where(available.Contains).ToArray();

        if (!File.Exists(ini))
        {
            var template = FindTemplate(version.Directory);
            if (template is null)
            {
                changes.Add($"PHP {version.Version} has no php.ini and no php.ini-development to build one from.");
                return changes;
            }
            var text = Transform(File.ReadAllText(template), version, stackRoot, enable,
                fresh: true, errorPage: errorPage);
            // UTF-8 without a byte-order mark, so the first line is not read with stray bytes in
            // front.
            File.WriteAllText(ini, text, new System.Text.UTF8Encoding(false));
            changes.Add($"Wrote php.ini for PHP {version.Version} ({enable.Length} extensions enabled).");
            return changes;
        }

        var original = File.ReadAllText(ini);
        var updated = Transform(original, version, stackRoot, enable,
            fresh: false, errorPage: errorPage);
        // An unchanged file is not rewritten or backed up.
        if (string.Equals(original, updated, StringComparison.Ordinal))
            return changes;

        // The first existing copy is kept, so the backup stays the file as it was before any
        // repair.
        BackupOnce(ini);
        File.WriteAllText(ini, updated, new System.Text.UTF8Encoding(false));
        changes.Add($"Repaired php.ini for PHP {version.Version}.");
        return changes;
    }

    private static string Transform(
        string text,
        PhpVersion version,
        string stackRoot,
        IReadOnlyCollection<string> enable,
        bool fresh,
        string? errorPage)
    {
        var extensionDir = Fwd(version.ExtensionDirectory);
        // Only these keys are rewritten in an existing file; the fresh-only defaults below are set
        // once and user edits survive later repairs.
        var managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["extension_dir"] = $"\"{extensionDir}\"",
        };
        // Always written, so switching version swaps the warning page too.
        managed["auto_prepend_file"] = errorPage is null ? "\"\"" : $"\"{Fwd(errorPage)}\"";
        if (fresh)
        {
            var root = Fwd(stackRoot);
            managed["date.timezone"] = "UTC";
            managed["session.save_path"] = $"\"{root}/sessions\"";
            managed["upload_tmp_dir"] = $"\"{root}/tmp\"";
            managed["sys_temp_dir"] = $"\"{root}/tmp\"";
            managed["error_log"] = $"\"{root}/logs/php_error.log\"";
            managed["upload_max_filesize"] = "128M";
            managed["post_max_size"] = "128M";
            managed["memory_limit"] = "512M";
            managed["max_execution_time"] = "300";
            managed["display_errors"] = "On";
        }

        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wanted = new HashSet<string>(enable, StringComparer.OrdinalIgnoreCase);
        // Line endings are normalised to LF for parsing and written back as CRLF.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var output = new List<string>(lines.Length + 24);

        foreach (var raw in lines)
        {
            var trimmed = raw.TrimStart();
            // Commented-out lines are parsed too, so a disabled directive or extension is turned
            // on in place instead of appended as a duplicate.
            var body = trimmed.TrimStart(';').TrimStart();

            var ext = ExtensionName(body);
            if (ext is not null)
            {
                // Marked lines also land in enabled so the appended block below does not add the
                // extension back.
                if (trimmed.StartsWith(';') && raw.Contains(UserOffMarker, StringComparison.Ordinal))
                {
                    // User turned it off in Poodle: counts as handled,
                    // and stays a commented-out extension= line.
                    enabled.Add(ext);
                    output.Add(raw);
                }
                else if (wanted.Contains(ext))
                {
                    // The first line for an extension becomes the active one; later duplicates are
                    // commented out so it loads only once.
                    if (enabled.Add(ext))
                        output.Add($"extension={ext}");
                    else
                        output.Add(trimmed.StartsWith(';') ? raw : ";" + raw);
                }
                else
                {
                    // Extensions not wanted are left as the user wrote them, enabled or not.
                    output.Add(raw);
                }
                continue;
            }

            var name = DirectiveName(body);
            if (name is not null && managed.TryGetValue(name, out var wantedValue))
            {
                // As with extensions, the first occurrence gets the managed value and later ones
                // are commented out so it is set only once.
                if (written.Add(name))
                    output.Add($"{name} = {wantedValue}");
                else
                    output.Add(trimmed.StartsWith(';') ? raw : ";" + raw);
            }
            else
            {
                output.Add(raw);
            }
        }

        // Whatever the file never mentioned is appended under one marker block at the end.
        var toAdd = managed.Where(kv => !written.Contains(kv.Key)).ToArray();
        var addExt = enable.Where(e => !enabled.Contains(e)).ToArray();
        if (toAdd.Length > 0 || addExt.Length > 0)
        {
            output.Add(string.Empty);
            output.Add("; ---- added by Poodle ----");
            foreach (var (key, value) in toAdd)
                output.Add($"{key} = {value}");
            foreach (var e in addExt)
                output.Add($"extension={e}");
        }

        return string.Join("\r\n", output);
    }

    /// <summary>
    /// The extensions a php.ini names, for the PHP page: one entry per extension, on when any of
    /// its lines is active. Commented lines count only as ";extension=x"; the indented
    /// "; extension=modulename" examples in the stock file are prose, not extensions.
    /// </summary>
    public static IReadOnlyList<PhpExtension> ReadExtensions(string iniPath)
    {
        if (!File.Exists(iniPath)) return [];
        var found = new Dictionary<string, PhpExtension>(StringComparer.OrdinalIgnoreCase);
        var lines = File.ReadAllText(iniPath).Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var (name, active) = ExtensionLine(lines[i]);
            if (name is null) continue;
            if (!found.TryGetValue(name, out var known) || (active && !known.Enabled))
                found[name] = new PhpExtension(name, active, i + 1);
        }
        return found.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Turns one extension on or off in php.ini; returns whether the file changed. Off comments
    /// out every line of it with <see cref="UserOffMarker"/>, so <see cref="Ensure"/> leaves it
    /// off; on re-activates its first line, or appends one when the file never named it. On is
    /// refused for an extension whose DLL this PHP lacks, as <see cref="Ensure"/> never enables one.
    /// </summary>
    public static bool SetExtension(PhpVersion version, string name, bool enabled)
    {
        var iniPath = version.IniPath;
        if (enabled && !AvailableExtensions(version).Contains(name)) return false;
        var lines = File.ReadAllText(iniPath).Replace("\r\n", "\n").Split('\n').ToList();
        var mine = Enumerable.Range(0, lines.Count)
            .Select(i => (Index: i, Line: ExtensionLine(lines[i])))
            .Where(l => string.Equals(l.Line.Name, name, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var changed = false;
        if (enabled)
        {
            if (mine.Any(l => l.Line.Active)) return false;
            if (mine.Length == 0)
                lines.Add($"extension={name}");
            else
                lines[mine[0].Index] = lines[mine[0].Index].TrimStart().TrimStart(';')
                    .Replace(UserOffMarker, string.Empty, StringComparison.Ordinal).TrimEnd();
            changed = true;
        }
        else
        {
            foreach (var (index, _) in mine.Where(l => !lines[l.Index].Contains(UserOffMarker, StringComparison.Ordinal)))
            {
                var trimmed = lines[index].TrimStart();
                lines[index] = (trimmed.StartsWith(';') ? trimmed : ";" + trimmed) + " " + UserOffMarker;
                changed = true;
            }
        }
        if (!changed) return false;
        BackupOnce(iniPath);
        File.WriteAllText(iniPath, string.Join("\r\n", lines), new System.Text.UTF8Encoding(false));
        return true;
    }

    /// <summary>The extension a php.ini line names and whether the line is active.</summary>
    private static (string? Name, bool Active) ExtensionLine(string raw)
    {
        var trimmed = raw.TrimStart();
        var name = ExtensionName(trimmed.TrimStart(';'));
        return name is not null && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
            ? (name, !trimmed.StartsWith(';'))
            : (null, false);
    }

    /// <summary>The extension an extension= line declares ("zip" for "extension=php_zip.dll"), or null.</summary>
    private static string? ExtensionName(string line)
    {
        if (!line.StartsWith("extension", StringComparison.OrdinalIgnoreCase)) return null;
        var rest = line["extension".Length..].TrimStart();
        if (rest.Length == 0 || rest[0] != '=') return null;
        // For example extension="php_gd.dll" ; note gives php_gd.dll, then gd after the suffix and
        // prefix are stripped.
        var value = rest[1..].Trim().Trim('"');

        // Poodle says extension=NAME. Windows php.ini also writes
        // extension=php_NAME.dll, and rewriting it as "extension=NAME" would
        // point php at a nonexistent extensions\NAME.dll and break the site.
        var cut = value.IndexOfAny([' ', '\t', ';']);
        if (cut >= 0) value = value[..cut];
        if (value.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            value = value[..^4];
        if (value.StartsWith("php_", StringComparison.OrdinalIgnoreCase))
            value = value[4..];
        return value.Length > 0 ? value : null;
    }

    /// <summary>The directive an ini line sets, or null for anything else.</summary>
    internal static string? DirectiveName(string line)
    {
        var cut = line.IndexOf('=');
        // Zero excludes lines that start with '=', which have no name.
        if (cut <= 0) return null;
        var name = line[..cut].Trim();
        if (name.Length == 0) return null;
        // Only letters, digits, dots and underscores, so section headers and free comment text are
        // not taken for directives.
        foreach (var ch in name)
            if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '_') return null;
        return name;
    }

    /// <summary>
    /// ext\php_*.dll minus the ones built for a different PHP.
    ///
    /// A user who sets extension_dir to some other bin\ext has that folder's
    /// dlls under the same php_ prefix. Listing them is harmless, but copying
    /// one PHP's php_mysqli.dll next to another PHP's php-cgi.exe resurrects
    /// the load-time crash MySQL already pays a workaround for, so a dll whose
    /// embedded version is not this one never makes it into "available".
    /// </summary>
    private static HashSet<string> AvailableExtensions(PhpVersion version)
    {
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var extDir = version.ExtensionDirectory;
        if (!Directory.Exists(extDir)) return available;

        var wanted = MajorMinor(version.Version);
        try
        {
            foreach (var dll in Directory.EnumerateFiles(extDir, "php_*.dll"))
            {
                // For example php_pdo_mysql.dll gives pdo_mysql, matching the names in Required.
                var name = Path.GetFileNameWithoutExtension(dll)["php_".Length..];
                // With an unparsable version nothing is filtered by build version.
                if (wanted is not null)
                {
                    var built = FileMajorMinor(dll);
                    if (built is not null && built != wanted)
                    {
                        PoodleLog.Warn($"Skipping {Path.GetFileName(dll)}: built for PHP {built}, " +
                                       $"but this is PHP {wanted}.");
                        continue;
                    }
                }
                available.Add(name);
            }
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not list {extDir}: {ex.Message}");
        }
        return available;
    }

    private static string? MajorMinor(string version)
    {
        var parts = version.Split('.');
        // For example 8.3.14 gives 8.3; a version with no numeric minor part gives null.
        return parts.Length >= 2 && int.TryParse(parts[0], out _) && int.TryParse(parts[1], out _)
            ? $"{parts[0]}.{parts[1]}"
            : null;
    }

    /// <summary>
    /// PECL versions dlls with the PHP a dll targets as FileVersion
    /// ("8.4.21-nts-Win32-vs17-x64"). Null when it is not embedded, and a
    /// dll that says nothing is trusted rather than hidden.
    /// </summary>
    internal static string? FileMajorMinor(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // 0.0 is read as no version embedded.
            return info.FileMajorPart == 0 && info.FileMinorPart == 0
                ? null
                : $"{info.FileMajorPart}.{info.FileMinorPart}";
        }
        catch { return null; }
    }

    /// <summary>
    /// The development template is preferred when both exist.
    /// </summary>
    private static string? FindTemplate(string directory) =>
        new[] { "php.ini-development", "php.ini-production" }
            .Select(name => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists);

    internal static void BackupOnce(string path)
    {
        var backup = path + ".poodle.bak";
        if (File.Exists(backup)) return;
        try { File.Copy(path, backup); } catch { /* a read-only ini still gets the new content */ }
    }

    /// <summary>
    /// Forward slashes and no trailing slash, so a path can be joined with /sessions etc.
    /// </summary>
    private static string Fwd(string path) => path.Replace('\\', '/').TrimEnd('/');
}
