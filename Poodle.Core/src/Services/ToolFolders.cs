using System.IO.Enumeration;
using Poodle.Core.Logging;


namespace Poodle.Core.Services;

/// <summary>
/// Locates programs placed in Poodle's <c>tool</c> folder.
///
/// Discovery is by content: any folder under <see cref="PoodlePaths.ToolsRoot"/>
/// that holds a program (.exe, .cmd, .bat or .phar) counts, whatever its
/// name. A scan is cached for a minute, or until the tool folder changes or
/// <see cref="Invalidate"/> is called. Folders whose name marks them as a
/// dependency or scaffolding (<see cref="Skipped"/>) are not descended into.
/// </summary>
public static class ToolFolders
{
    /// <summary>
    /// Walks at most four levels below a tool folder, skipping reparse points
    /// and folders that cannot be read.
    /// </summary>
    public static EnumerationOptions ShallowSearch { get; } = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 4,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Folders under Poodle's tool folder that hold a program, cached with
    /// the tool folder's write time and the time they were read.
    /// </summary>
    private static string[]? _folders;
    /// <summary>
    /// Write time of the tool folder when the cache was filled; MinValue when the folder is missing
    /// or unreadable.
    /// </summary>
    private static DateTime _stamp;
    /// <summary>
    /// Environment.TickCount64 at the read, immune to wall-clock changes.
    /// </summary>
    private static long _readAt;


    public static IReadOnlyList<string> ProgramFolders()
    {
        var path = PoodlePaths.ToolsRoot;
        DateTime stamp;
        try
        {
            // Read before the lock so the file system is not touched while it is held.
            stamp = Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch
        {
            stamp = DateTime.MinValue;
        }
        lock (Gate)
        {
            // NTFS bumps the folder's write time when an entry directly
            // beneath it appears, vanishes or is renamed; the minute's limit
            // covers changes further down.
            if (_folders is not null && _stamp == stamp &&
                Environment.TickCount64 - _readAt < 60_000)
            {
                return _folders;
            }
        }

        // Scanned outside the lock; two callers may both scan, and the later result wins, which is
        // harmless.
        var found = Scan(path);
        lock (Gate)
        {
            _folders = found;
            _stamp = stamp;
            _readAt = Environment.TickCount64;
        }

        return found;
    }

    /// <summary>
    /// A ';'-separated extra value for cmd.exe's PATH: Poodle's program
    /// folders and the runtimes found outside Poodle, so a server can run
    /// a helper by name.
    /// </summary>
    public static string PathValue() =>
        string.Join(Path.PathSeparator, ProgramFolders().Concat(RuntimeFolders()));

    /// <summary>
    /// Runtimes installed outside Poodle: the newest Python 3 under the
    /// user's or the machine's programs folder, and Node.js and Git from
    /// Program Files.
    /// </summary>
    private static IEnumerable<string> RuntimeFolders()
    {
        var folders = new List<string>();
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Stops at the first root with a Python 3, so a per-user install beats a machine-wide
            // one.
            foreach (var root in new[] { Path.Combine(local, "Programs", "Python"), programFiles })
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                    continue;
                var python = Directory.EnumerateDirectories(root, "Python3*")
                    .Where(d => File.Exists(Path.Combine(d, "python.exe")))
                    .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (python is not null)
                {
                    folders.Add(python);
                    // Scripts is where pip puts console commands such as pip.exe.
                    folders.Add(Path.Combine(python, "Scripts"));
                    break;
                }
            }

            foreach (var pinned in new[]
            {
                Path.Combine(programFiles, "nodejs"),
                Path.Combine(programFiles, "Git", "cmd"),
            })
            {
                if (Directory.Exists(pinned))
                    folders.Add(pinned);
            }
        }
        catch
        {
            // PATH quality is never the reason a launch fails.
        }
        return folders;
    }

    /// <summary>Forget the cached scan - call when Settings' paths change.</summary>
    public static void Invalidate()
    {
        lock (Gate)
            _folders = null;
    }

    /// <summary>True when at least one program is present for a bundled tool.</summary>
    public static bool HasProgram(string id)
    {
        var folder = PoodlePaths.ToolDirectory(id);
        if (!Directory.Exists(folder))
            return false;

        try
        {
            using var walk = Walk(folder);
            // True as soon as the first program is met; the rest of the tree is not walked.
            return walk.MoveNext();
        }
        catch
        {
            // An unreadable folder is an absent tool, not a crashed launch.
            return false;
        }
    }

    /// <summary>
    /// Every folder under <paramref name="root"/> that directly holds a
    /// program, once each, in the order the walk meets them.
    /// </summary>
    private static string[] Scan(string root)
    {
        if (!Directory.Exists(root))
            return Array.Empty<string>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new List<string>();
        try
        {
            using var walk = Walk(root);
            while (walk.MoveNext())
            {
                var directory = Path.GetDirectoryName(walk.Current);
                // A folder with several programs is added once, at its first program.
                if (!string.IsNullOrEmpty(directory) && seen.Add(directory))
                    folders.Add(directory);
            }
        }
        catch
        {
            // A folder the user cannot read simply does not offer its tools
        }

        return folders.ToArray();
    }

    /// <summary>
    /// Folder names the walk does not descend into: dependencies,
    /// documentation, logs and data that may hold programs but are never
    /// launched.
    /// </summary>
    private static readonly HashSet<string> Skipped =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".git", ".svn", "share", "include", "doc", "docs",
            "man", "usr", "mingw64", "mingw32", "clangarm64", "libexec", "etc", "data",
            "logs", "log", "tmp", "temp", "cache", "locale", "locales", "legal", "licenses",
            // Language runtimes' own internals.
            "jmods", "__pycache__", "site-packages", "symbols", "pdb", "test", "tests",
        };

    private static IEnumerator<string> Walk(string root) =>
        new FileSystemEnumerable<string>(root, transform: static (ref entry) => entry.ToFullPath(), ShallowSearch)
        {
            // Scripts count as programs too: .cmd, .bat and .phar.
            ShouldIncludePredicate = static (ref entry) =>
                !entry.IsDirectory && IsProgram(entry.FileName),
            ShouldRecursePredicate = static (ref entry) =>
                !Skipped.Contains(entry.FileName.ToString()),
        }.GetEnumerator();

    private static readonly System.Threading.Lock Gate = new();

    private static bool IsProgram(ReadOnlySpan<char> name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".phar", StringComparison.OrdinalIgnoreCase);
}
