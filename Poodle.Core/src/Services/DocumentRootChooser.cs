using Poodle.Core.Abstractions;

namespace Poodle.Core.Services;

/// <summary>
/// Works out where a framework folder ends and the real web root begins.
///
/// Composer frameworks keep PHP, config, vendor and secrets in the project and serve
/// only public\, so pointing Apache at the project folder exposes those
/// files.
/// </summary>
public static class DocumentRootChooser
{
    /// <summary>The usual document-root names (the convention intact Laravel/Symfony projects use).</summary>
    private static readonly string[] Usual = { "public", "web", "www", "html", "public_html", "webroot", "dist", "build", "out", Path.Combine("build", "web") };

    /// <summary>Files that prove a folder is a real web root.</summary>
    private static readonly string[] EntryFiles = { "index.php", "index.html", "index.htm" };

    /// <summary>Things that only exist in a project and so should never be a web root.</summary>
    private static readonly string[] PrivateMarkers = { ".env", "artisan", "composer.json", "composer.lock", "package.json", ".git", "config", "vendor", "node_modules", "storage", "database" };

    /// <summary>
    /// Every folder that could be this framework's web root, conventional ones first, with the
    /// chosen one (or a sensible guess) flagged <see cref="RootCandidate.Recommended"/>.
    /// </summary>
    public static IReadOnlyList<RootCandidate> Candidates(string projectFolder, FrameworkInfo info)
    {
        var list = new List<RootCandidate>();
        if (string.IsNullOrWhiteSpace(projectFolder) || !Directory.Exists(projectFolder))
        {
            return list;
        }

        // Trailing separators are trimmed so "C:\site\" and "C:\site" count as the same folder in
        // the duplicate check below.
        string project = Path.GetFullPath(projectFolder).TrimEnd('\\', '/');

        // Where the framework points the server.
        string recommended = string.IsNullOrWhiteSpace(info.DocumentRoot)
            ? project
            : Path.GetFullPath(info.DocumentRoot).TrimEnd('\\', '/');

        // The recommended folder is added first, so it leads the list and a conventional folder at
        // the same path is never listed twice.
        Add(recommended);
        Add(project);
        foreach (string rel in Usual)
        {
            Add(Path.Combine(project, rel));
        }

        return list;

        void Add(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            string full = Path.GetFullPath(folder).TrimEnd('\\', '/');
            // Paths are compared ignoring case, as Windows does, and the entry added first wins.
            if (list.Any(c => c.Path.Equals(full, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            list.Add(Describe(project, full, full.Equals(recommended, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>Judge a single folder -- used both for listing and to vet a manual choice.</summary>
    public static RootCandidate Describe(string projectFolder, string folder, bool recommended = false)
    {
        string project = Path.GetFullPath(projectFolder).TrimEnd('\\', '/');
        string full = Path.GetFullPath(folder).TrimEnd('\\', '/');

        // For example, project C:\site with folder C:\site\public gives "public\", and the project
        // folder itself gives "\".
        string relative = full.Equals(project, StringComparison.OrdinalIgnoreCase)
            ? @"\"
            : Path.GetRelativePath(project, full).TrimEnd('\\') + @"\";

        string? entry = null;
        foreach (string name in EntryFiles)
        {
            if (File.Exists(Path.Combine(full, name)))
            {
                entry = name;
                break;
            }
        }

        int privateCount = PrivateMarkers.Count(marker =>
            File.Exists(Path.Combine(full, marker)) || Directory.Exists(Path.Combine(full, marker)));

        // Two or more markers always mark a folder private, while a single marker counts only if
        // it is an .env or artisan file, so a lone config or storage folder is not enough.
        bool looksPrivate = privateCount == 0
            ? false
            : privateCount >= 2 || File.Exists(Path.Combine(full, ".env")) || File.Exists(Path.Combine(full, "artisan"));

        return new RootCandidate(full, relative, entry, recommended, looksPrivate);
    }

    /// <summary>True when <paramref name="folder"/> is the project folder or anywhere beneath it.</summary>
    public static bool IsInside(string projectFolder, string folder)
    {
        // The appended separator stops C:\site from matching C:\site2 as a prefix.
        string project = Path.GetFullPath(projectFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return full.StartsWith(project, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Make a lower-case, dash-separated slug from a folder name.</summary>
    public static string Slug(string folderName)
    {
        var chars = new List<char>();
        string input = (folderName ?? string.Empty).ToLowerInvariant();

        foreach (char c in input)
        {
            // For example, "My Site (v2)" becomes "my-site-v2": runs of other characters collapse
            // to one dash, and leading ones are dropped because the list is still empty.
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                chars.Add(c);
            }
            else if (chars.Count > 0 && chars[^1] != '-')
            {
                chars.Add('-');
            }
        }

        string slug = new string(chars.ToArray()).Trim('-');
        if (slug.Length > 40)
        {
            // Trimming again after the cut stops a 40-character slice from ending in a dash.
            slug = slug[..40].Trim('-');
        }

        // A name with no letters or digits, or a null name, gives "site".
        return slug.Length == 0 ? "site" : slug;
    }
}
