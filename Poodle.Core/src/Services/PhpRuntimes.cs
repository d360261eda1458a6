using System.Text.RegularExpressions;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Looks up PHP runtimes by branch ("8.3"), which is how a site names the PHP it wants.
/// </summary>
public static partial class PhpRuntimes
{
    /// <summary>"8.3.12" gives "8.3"; a blank version gives null, a version with no dot is kept.</summary>
    public static string? Branch(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var parts = version.Trim().Split('.');
        return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : version.Trim();
    }

    /// <summary>
    /// The folder of the newest installed PHP on <paramref name="branch"/>, or null. With
    /// <paramref name="wantCgi"/> only a folder holding php-cgi.exe counts, because a site's
    /// FastCGI worker needs one.
    /// </summary>
    public static string? Find(PoodleSettings settings, string branch, bool wantCgi) =>
        Installed(settings)
            .Where(v => v.Version == Branch(branch))
            .Where(v => !wantCgi || File.Exists(Path.Combine(v.Directory, "php-cgi.exe")))
            .Select(v => v.Directory)
            .FirstOrDefault();

    /// <summary>
    /// The php-cgi worker that serves a site pinned to <paramref name="version"/>: its folder and
    /// its FastCGI port. Null for a site on the global PHP (Apache's module serves it) or for a
    /// branch with no php-cgi.exe installed. Each branch has its own fixed port (8.3 gives 9803),
    /// so the vhosts file and the <see cref="PhpFastCgiPool"/> agree without sharing state.
    /// </summary>
    public static (string Root, int Port)? WorkerFor(PoodleSettings settings, string? version)
    {
        var branch = Branch(version);
        if (branch is null) return null;
        var parts = branch.Split('.');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var major) || !int.TryParse(parts[1], out var minor))
            return null;
        var root = Find(settings, branch, wantCgi: true);
        return root is null ? null : (root, 9000 + major * 100 + minor);
    }

    /// <summary>
    /// The PHP folders under <see cref="PoodleSettings.PhpRoot"/>, or under the stack's php folder
    /// when that is empty, newest first. A folder counts when it holds php.exe; the root itself
    /// counts too, for a single PHP unpacked straight into it. The version comes from the folder
    /// name ("php-8.3.12-Win32-vs16-x64"), else php.exe's file version (major.minor); nothing is run.
    /// </summary>
    internal static IReadOnlyList<PhpVersion> Installed(PoodleSettings settings)
    {
        var root = string.IsNullOrWhiteSpace(settings.PhpRoot)
            ? Path.Combine(PoodlePaths.StackRoot(settings), "php")
            : settings.PhpRoot;
        if (!Directory.Exists(root)) return [];

        var found = new List<(Version Sort, PhpVersion Php)>();
        foreach (var folder in Directory.EnumerateDirectories(root).Prepend(root))
        {
            var exe = Path.Combine(folder, "php.exe");
            if (!File.Exists(exe)) continue;
            var full = VersionNumber().Match(Path.GetFileName(folder)) is { Success: true } m
                ? m.Value
                : PhpIniWriter.FileMajorMinor(exe);
            if (full is null || !Version.TryParse(ComposerPlatform.Pad(full), out var sort))
                continue;
            found.Add((sort, new PhpVersion(Branch(full)!, folder, exe)
            {
                FullVersion = full,
                ApacheModule = ApacheDll(folder) is null ? null : sort.Major >= 8 ? "php_module" : $"php{sort.Major}_module",
            }));
        }
        return found.OrderByDescending(f => f.Sort).Select(f => f.Php).ToArray();
    }

    /// <summary>The Apache module DLL shipped in a thread-safe PHP build (php8apache2_4.dll), or null.</summary>
    internal static string? ApacheDll(string folder) =>
        Directory.EnumerateFiles(folder, "php*apache2_4.dll").FirstOrDefault();

    [GeneratedRegex(@"\d+\.\d+(?:\.\d+)?")]
    private static partial Regex VersionNumber();
}
