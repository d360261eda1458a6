using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// Hands a project folder to an editor installed on this machine.
///
/// Windows, on purpose. The probe looks in <c>%LOCALAPPDATA%\Programs</c>, <c>%ProgramFiles%</c> and the JetBrains Toolbox's own folder, which is where those installers put things.
/// </summary>
public sealed class EditorLocator
{
    private readonly ISettingsStore _settings;

    // volatile because it is read on the UI thread and written by the probe, which
    // may run on a pool thread.
    private volatile IReadOnlyList<EditorInfo>? _cache;

    // One probe at a time, so a call to Available while Warm is still probing does not
    // walk the Toolbox tree a second time.
    private readonly object _probeGate = new();

    public EditorLocator(ISettingsStore settings) => _settings = settings;

    /// <summary>Everything installed, best-recognised first.</summary>
    public IReadOnlyList<EditorInfo> Available
    {
        get
        {
            IReadOnlyList<EditorInfo>? cached = _cache;
            // The volatile read skips the lock once a probe has finished.
            if (cached is not null) { return cached; }

            // The lock and the re-check make concurrent callers share one probe rather than each
            // walking the disk.
            lock (_probeGate)
            {
                // Re-check: whoever got here before us probably finished the job.
                return _cache ??= Probe();
            }
        }
    }

    /// <summary>
    /// Walks the disk on a background thread so the first ribbon open does not stall.
    /// </summary>
    public void Warm() => Task.Run(() => Available);

    /// <summary>Throws the cache away and probes again -- for an editor installed while Poodle is running.</summary>
    public IReadOnlyList<EditorInfo> Refresh()
    {
        // Clearing the cache first makes Available take the locked path and probe again.
        _cache = null;
        return Available;
    }

    /// <summary>
    /// What an open-in-editor action will use: the user's pick, then the first thing
    /// we found. Null only when nothing was found at all, in which case there is nothing sensible to call.
    /// </summary>
    public EditorInfo? Preferred
    {
        get
        {
            string chosen = _settings.Current.EditorPath;
            // A saved editor that is no longer on disk is ignored, and the first editor found is
            // used instead.
            if (!string.IsNullOrWhiteSpace(chosen) && File.Exists(chosen))
            {
                // The saved path is matched against found editors case-insensitively, so custom
                // arguments keep that editor's key and name.
                EditorInfo? known = Available.FirstOrDefault(e =>
                    string.Equals(e.ExecutablePath, chosen, StringComparison.OrdinalIgnoreCase));

                if (known is not null)
                {
                    string? custom = _settings.Current.EditorArguments;
                    // The with-expression makes a copy, so the cached entry keeps its default
                    // arguments.
                    return string.IsNullOrWhiteSpace(custom) ? known : known with { Arguments = custom };
                }

                // An executable that was not found by the probe gets the key "custom" and its file
                // name as the name, e.g. C:\Tools\foo.exe gives "foo".
                string args = string.IsNullOrWhiteSpace(_settings.Current.EditorArguments) ? "{path}" : _settings.Current.EditorArguments;
                return new EditorInfo("custom", Path.GetFileNameWithoutExtension(chosen), chosen, args);
            }

            // The first entry is the first candidate found in Candidates order.
            return Available.Count > 0 ? Available[0] : null;
        }
    }

    /// <summary>
    /// Launches the chosen editor against <paramref name="folder"/>. Returns whether anything started --
    /// a gate needs a result, but "could not" is an answer, not a fault, so nothing is thrown.
    /// </summary>
    public bool Open(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return false;
        }

        EditorInfo? editor = Preferred;
        if (editor is null)
        {
            return false;
        }

        try
        {
            // The arguments come from the editor's template, with the folder quoted.
            Process.Start(new ProcessStartInfo(editor.ExecutablePath, editor.BuildArguments(folder))
            {
                UseShellExecute = true,
                WorkingDirectory = folder,
            });
            return true;
        }
        catch (Exception ex)
        {
            // A launch failure is logged and reported as false rather than thrown.
            PoodleLog.Warn($"Could not open {folder} in {editor.Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks a fixed list of install locations, then the JetBrains Toolbox folder.
    /// </summary>
    private static IReadOnlyList<EditorInfo> Probe()
    {
        var found = new List<EditorInfo>();

        foreach (var (key, name, paths) in Candidates())
        {
            // The first path in the list that exists wins, so the order of each list matters.
            string? path = paths.FirstOrDefault(File.Exists);
            if (path is not null)
            {
                found.Add(new EditorInfo(key, name, path));
            }
        }

        // JetBrains entries are appended after every fixed candidate.
        found.AddRange(FindJetBrains());
        return found;
    }

    private static IEnumerable<(string Key, string Name, string[] Paths)> Candidates()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programsX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Several names each, checked in order: installers differ in where they put the
        // editor, and a guess that misses by three letters misses the editor entirely.
        yield return ("vscode", "Visual Studio Code",
            new[]
            {
                Path.Combine(local, "Programs", "Microsoft VS Code", "Code.exe"),
                Path.Combine(programs, "Microsoft VS Code", "Code.exe"),
                Path.Combine(programsX86, "Microsoft VS Code", "Code.exe"),
            });

        yield return ("vscode-insiders", "VS Code Insiders",
            new[]
            {
                Path.Combine(local, "Programs", "Microsoft VS Code Insiders", "Code - Insiders.exe"),
                Path.Combine(programs, "Microsoft VS Code Insiders", "Code - Insiders.exe"),
            });

        yield return ("cursor", "Cursor",
            new[]
            {
                Path.Combine(local, "Programs", "cursor", "Cursor.exe"),
                Path.Combine(programs, "Cursor", "Cursor.exe"),
            });

        yield return ("windsurf", "Windsurf", new[] { Path.Combine(local, "Programs", "Windsurf", "Windsurf.exe") });

        yield return ("vscodium", "VSCodium",
            new[]
            {
                Path.Combine(local, "Programs", "VSCodium", "VSCodium.exe"),
                Path.Combine(programs, "VSCodium", "VSCodium.exe"),
            });

        yield return ("sublime", "Sublime Text",
            new[]
            {
                Path.Combine(programs, "Sublime Text", "sublime_text.exe"),
                Path.Combine(programs, "Sublime Text 3", "sublime_text.exe"),
                Path.Combine(programsX86, "Sublime Text 3", "sublime_text.exe"),
            });

        yield return ("notepadpp", "Notepad++",
            new[]
            {
                Path.Combine(programs, "Notepad++", "notepad++.exe"),
                Path.Combine(programsX86, "Notepad++", "notepad++.exe"),
            });

        // Zed is looked for under the local app data folder first, then the roaming one.
        yield return ("zed", "Zed", new[] { Path.Combine(local, "Zed", "Zed.exe"), Path.Combine(appData, "Zed", "Zed.exe") });

        // Last on purpose: opening a folder in Explorer is not editing it, but it is what a
        // machine with no editor installed at all actually has.
        yield return ("explorer", "File Explorer",
            new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe") });
    }

    /// <summary>
    /// Toolbox has no single executable to point at and installs a fresh versioned folder per build, so the
    /// only route to the newest one is to look, which is what this does -- a bounded walk of at most five
    /// levels and forty hits.
    /// </summary>
    private static IEnumerable<EditorInfo> FindJetBrains()
    {
        string roots = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetBrains", "Toolbox", "apps");
        if (!Directory.Exists(roots))
        {
            yield break;
        }

        // Only launchers, and only the 64-bit ones -- x86 builds exist but matching them
        // would double the list for no gain.
        var wanted = new Dictionary<string, (string Key, string Name)>(StringComparer.OrdinalIgnoreCase)
        {
            ["phpstorm64.exe"] = ("phpstorm", "PhpStorm"),
            ["webstorm64.exe"] = ("webstorm", "WebStorm"),
            ["idea64.exe"] = ("intellijidea", "IntelliJ IDEA"),
            ["pycharm64.exe"] = ("pycharm", "PyCharm"),
            ["rider64.exe"] = ("rider", "Rider"),
        };

        List<string>? hits = null;

        try
        {
            // The walk goes at most five levels deep and skips folders it cannot read.
            var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 5, IgnoreInaccessible = true };
            // The "*64.exe" pattern narrows the walk before the dictionary lookup, and Take(40)
            // stops the lazy enumeration after 40 matches.
            hits = Directory.EnumerateFiles(roots, "*64.exe", options)
                .Where(f => wanted.ContainsKey(Path.GetFileName(f)))
                .Take(40)
                .ToList();
        }
        catch
        {
            // A Toolbox folder that is half there, or locked -- treat it as not installed.
        }

        // Hits is null only when the enumeration threw.
        if (hits is null)
        {
            yield break;
        }

        // Grouping uses the same case-insensitive comparer as the dictionary, so one group holds
        // every build of one launcher.
        foreach (IGrouping<string, string> group in hits.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            // Of several builds of the same IDE, the one that sorts last is the newest folder name,
            // and Toolbox names them by build number -- close enough to "updated", and no worse than guessing.
            string newest = group.OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase).First();
            // This lookup always succeeds, because every hit passed ContainsKey with the same
            // comparer.
            var (key, name) = wanted[Path.GetFileName(newest)];
            yield return new EditorInfo(key, name, newest);
        }
    }
}
