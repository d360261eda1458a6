/*
 * Works out what kind of project a folder holds and which folder a web server should serve for it.
 * Identify checks the input and catches every exception. IdentifyCore tests marker files in a
 * fixed order, and the first match wins: PHP frameworks, Drupal, Flutter, package.json
 * dependencies (through FromPackageJson and Node), Python, then plain PHP. When IdentifyCore gives
 * null, Fallback looks for a static entry page or reports Unknown. Every member is static and
 * holds no state, and each answer is a FrameworkInfo carrying a key, a display name, the served
 * root, an optional note and whether Apache serves it.
 */
using System.Text.Json;

namespace Poodle.Core.Services;

/// <summary>
/// Recognises what a project folder is and where its web entry point lives.
/// </summary>
public static class FrameworkDetector
{
    /// <summary>Everything is wrapped: a folder with odd contents never throws.</summary>
    public static FrameworkInfo Identify(string folder)
    {
        // Every file-system or parsing exception raised anywhere below ends here as Unknown, so
        // the caller gets an answer rather than an exception.
        try
        {
            // A null, blank or missing folder is reported as Unknown with the folder exactly as
            // given, which may be null.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return FrameworkInfo.Unknown(folder);

            // IdentifyCore gives null only when no framework, package or PHP marker matched;
            // Fallback then looks for an index.html or index.htm, or gives Unknown.
            return IdentifyCore(folder) ?? Fallback(folder);
        }
        catch
        {
            return FrameworkInfo.Unknown(folder);
        }
    }

    /// <summary>
    /// The order of the checks decides the answer when several match. A Laravel project, for
    /// example, also has composer.json and often package.json, so testing artisan first keeps it
    /// from being reported as plain PHP or as a Node project.
    /// </summary>
    private static FrameworkInfo? IdentifyCore(string folder)
    {
        // PHP frameworks first - their sub-folder is their entry, and serving the project
        // root instead would expose code that is not meant to be public.
        if (File.Exists(Path.Combine(folder, "artisan")) && Directory.Exists(Path.Combine(folder, "app")))
            return new FrameworkInfo("laravel", "Laravel", PreferEntryRoot(folder, "public"),
                "Serving public\\ - the rest of a Laravel project must never be reachable.");

        // All three markers are required, so a bare bin/console without src and public does not
        // count as Symfony.
        if (File.Exists(Path.Combine(folder, "bin", "console")) && Directory.Exists(Path.Combine(folder, "src"))
            && Directory.Exists(Path.Combine(folder, "public")))
            return new FrameworkInfo("symfony", "Symfony", PreferEntryRoot(folder, "public"),
                "Serving public\\, where Symfony's front controller lives.");

        // Any one of the three markers is enough, and WordPress is served from the project root
        // itself.
        if (File.Exists(Path.Combine(folder, "wp-config.php")) || File.Exists(Path.Combine(folder, "wp-config-sample.php"))
            || Directory.Exists(Path.Combine(folder, "wp-content")))
            return new FrameworkInfo("wordpress", "WordPress", folder);

        // Either spark on its own, or app/Controllers together with public/index.php. A Laravel
        // folder also has app/, but it has already been caught by the artisan check above.
        if (File.Exists(Path.Combine(folder, "spark"))
            || (Directory.Exists(Path.Combine(folder, "app", "Controllers")) && File.Exists(Path.Combine(folder, "public", "index.php"))))
            return new FrameworkInfo("codeigniter", "CodeIgniter", PreferEntryRoot(folder, "public"));

        // Yii and CakePHP name their sub-folder directly rather than through PreferEntryRoot, and
        // their index.php has already been checked to exist.
        if (File.Exists(Path.Combine(folder, "yii")) && File.Exists(Path.Combine(folder, "web", "index.php")))
            return new FrameworkInfo("yii", "Yii", Path.Combine(folder, "web"),
                "Serving web\\, where Yii's front controller lives.");

        if (File.Exists(Path.Combine(folder, "bin", "cake")) && File.Exists(Path.Combine(folder, "webroot", "index.php")))
            return new FrameworkInfo("cakephp", "CakePHP", Path.Combine(folder, "webroot"),
                "Serving webroot\\, where CakePHP's front controller lives.");

        // The administrator folder is required together with at least one of the three other
        // markers.
        if (Directory.Exists(Path.Combine(folder, "administrator"))
            && (File.Exists(Path.Combine(folder, "configuration.php")) || Directory.Exists(Path.Combine(folder, "installation"))
                || File.Exists(Path.Combine(folder, "administrator", "manifests", "files", "joomla.xml"))))
            return new FrameworkInfo("joomla", "Joomla", folder);

        // The layout with a web/ document root is tested before the flat layout below, so a folder
        // holding web/core is served from web/.
        if (File.Exists(Path.Combine(folder, "web", "core", "core.services.yml")))
            return new FrameworkInfo("drupal", "Drupal", Path.Combine(folder, "web"));

        if (File.Exists(Path.Combine(folder, "core", "core.services.yml")))
            return new FrameworkInfo("drupal", "Drupal", folder);

        if (File.Exists(Path.Combine(folder, "pubspec.yaml")))
        {
            var web = Path.Combine(folder, "build", "web");
            // The fifth argument is ServedByApache, so an unbuilt Flutter project is reported at
            // its root but not served.
            return new FrameworkInfo("flutter", "Flutter", Directory.Exists(web) ? web : folder,
                Directory.Exists(web)
                    ? "Serving build\\web\\ - the compiled web output."
                    : "Flutter has not been built for the web yet. Run 'flutter build web' first.",
                Directory.Exists(web));
        }

        var packageJson = Path.Combine(folder, "package.json");
        if (File.Exists(packageJson))
        {
            // A null here means there were no dependencies or a PHP entry page was found, and
            // detection goes on to the Python and PHP checks.
            var fromPackage = FromPackageJson(folder, packageJson);
            if (fromPackage != null) return fromPackage;
        }

        // Python frameworks run on their own development server.
        if (File.Exists(Path.Combine(folder, "manage.py")))
            return new FrameworkInfo("django", "Django", folder,
                "Apache cannot serve Django directly. Use 'python manage.py runserver'.", ServedByApache: false);

        // The two files are joined. When neither exists the text is empty, neither test below
        // matches, and detection falls through.
        if (File.Exists(Path.Combine(folder, "requirements.txt")) || File.Exists(Path.Combine(folder, "pyproject.toml")))
        {
            var text = string.Join("\n", new[] { "app.py", "main.py" }
                .Select(n => Path.Combine(folder, n)).Where(File.Exists).Select(File.ReadAllText));
            // FastAPI is tested first, so a file that mentions both names is reported as FastAPI.
            // The match is a case-insensitive substring, so the word anywhere in the file counts.
            if (text.Contains("FastAPI", StringComparison.OrdinalIgnoreCase))
                return new FrameworkInfo("fastapi", "FastAPI", folder, "Run the ASGI server (usually uvicorn).", false);
            if (text.Contains("Flask", StringComparison.OrdinalIgnoreCase))
                return new FrameworkInfo("flask", "Flask", folder, "Run the Flask development server.", false);
        }

        // Plain PHP or a hand-built site.
        var phpRoot = FindEntryRoot(folder, new[] { "public", "web", "webroot", "www", "html" }, preferPhp: true);
        // A root of the folder itself gets no note. folder/public gives the note "Serving public\
        // - ...".
        if (phpRoot != null)
            return new FrameworkInfo("php", "PHP", phpRoot,
                phpRoot.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : $"Serving {Path.GetRelativePath(folder, phpRoot)}\\ - the folder with the PHP entry page.");

        // A composer.json with no index.php anywhere obvious still counts as PHP, served from the
        // root.
        if (File.Exists(Path.Combine(folder, "composer.json")))
            return new FrameworkInfo("php", "PHP", folder);

        return null;   // let the fallback look for a static folder
    }

    /// <summary>Package based sites - Node, and everything built on it - are identified by their
    /// dependencies, not by a single marker file.</summary>
    private static FrameworkInfo? FromPackageJson(string folder, string packageJson)
    {
        // Missing blocks, an oversized file or broken JSON all give an empty set, which hands
        // detection back to IdentifyCore.
        var dependencies = ReadDependencyNames(packageJson);
        if (dependencies.Count == 0) return null;

        // The web server serves what the build produces, never the source.
        if (dependencies.Contains("next"))  return Node(folder, "next",    "Next.js",        ".next");
        // Meta-frameworks are tested before the libraries they build on, because their
        // package.json also lists those libraries.
        if (dependencies.Contains("nuxt") || dependencies.Contains("nuxt3")) return Node(folder, "nuxt", "Nuxt", ".output");
        if (dependencies.Contains("@angular/core"))  return Node(folder, "angular", "Angular",    "dist");
        if (dependencies.Contains("@sveltejs/kit") || dependencies.Contains("svelte"))
                                                    return Node(folder, "svelte",  "Svelte",     "build");
        if (dependencies.Contains("astro"))         return Node(folder, "astro",   "Astro",      "dist");
        if (dependencies.Contains("@remix-run/react") || dependencies.Contains("react-router") || dependencies.Contains("@react-router/dev"))
                                                    return Node(folder, "remix",   "Remix / React Router", "build");
        if (dependencies.Contains("gatsby"))        return Node(folder, "gatsby",  "Gatsby",     "public");
        if (dependencies.Contains("@solidjs/start") || dependencies.Contains("solid-js"))
                                                    return Node(folder, "solid",   "SolidJS",    "dist");
        if (dependencies.Contains("preact"))        return Node(folder, "preact",  "Preact",     "dist");

        // A server framework is not served by Apache - it runs on its own port.
        if (dependencies.Contains("@nestjs/core"))
            return new FrameworkInfo("nestjs", "NestJS", folder,
                ServedByApache: false, Note: "Run the NestJS server with npm run start:dev.");

        // Vue and React come after Nuxt, Next, Gatsby, Remix, Preact and NestJS, since projects
        // built on those often list vue or react as well.
        if (dependencies.Contains("vue"))           return Node(folder, "vue",     "Vue",        "dist");
        if (dependencies.Contains("react") || dependencies.Contains("react-dom"))
                                                    return Node(folder, "react",   "React",      "dist");

        // Server libraries run their own listener, so the root is reported with ServedByApache
        // false.
        if (dependencies.Contains("express") || dependencies.Contains("fastify") || dependencies.Contains("koa"))
            return new FrameworkInfo("node", "Node.js", folder,
                ServedByApache: false, Note: "Apache cannot serve a Node server. Run it with 'npm start' and use its own port.");

        // No known dependency matched, so a built index.html is looked for in the root first, then
        // in these folders in this order.
        var outputRoot = FindEntryRoot(folder, new[] { "dist", "build", "public", "www", "out" });
        if (outputRoot != null)
            return new FrameworkInfo("html", "Static site", outputRoot,
                outputRoot.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : $"Serving {Path.GetRelativePath(folder, outputRoot)}\\ - the folder with index.html.");

        // A PHP entry page means package.json is only front-end tooling. Returning null lets
        // IdentifyCore go on to its Python and PHP checks.
        if (FindEntryRoot(folder, new[] { "public", "web", "webroot", "www", "html" }, preferPhp: true) != null) return null;
        return new FrameworkInfo("node", "Node.js", folder,
            Note: "No browser entry page was found. Run the project's build/dev command first.",
            ServedByApache: false);
    }

    /// <summary>A node framework: prefer its build output, say so when there isn't one yet.</summary>
    private static FrameworkInfo Node(string folder, string key, string name, string outputFolder)
    {
        // Key-specific folders are put at the front, then comes the framework's own output folder,
        // then dist and build. For remix the list becomes build/client, build, dist, build, which
        // Distinct reduces to build/client, build, dist.
        var candidates = new List<string> { outputFolder, "dist", "build" };
        if (key == "next") candidates.Insert(0, "out");               // next export
        if (key == "nuxt") candidates.Insert(0, Path.Combine(".output", "public"));
        if (key == "remix") candidates.Insert(0, Path.Combine("build", "client"));

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = Path.Combine(folder, candidate);
            // Only a folder holding index.html or index.htm counts as built output, and the first
            // such candidate is served.
            if (HasHtmlEntry(path))
                return new FrameworkInfo(key, name, path, $"Serving {candidate}\\ - the built output.");
        }

        // Angular puts each project in its own folder under dist.
        if (key == "angular")
        {
            var dist = Path.Combine(folder, "dist");
            if (Directory.Exists(dist))
            {
                try
                {
                    // The first sub-folder in enumeration order is taken if it, or its browser
                    // sub-folder, holds an HTML entry.
                    var sub = Directory.EnumerateDirectories(dist).FirstOrDefault(d => HasHtmlEntry(d) || HasHtmlEntry(Path.Combine(d, "browser")));
                    if (sub != null)
                    {
                        // The sub-folder itself is preferred over its browser folder when both
                        // hold an entry page.
                        var inner = HasHtmlEntry(sub) ? sub : Path.Combine(sub, "browser");
                        return new FrameworkInfo(key, name, inner, $"Serving {Path.GetRelativePath(folder, inner)}\\ - the built output.");
                    }
                }
                catch { /* fall through to the not-built answer */ }
            }
        }

        // Nothing built: the project root is reported with ServedByApache false, so the source is
        // never served.
        return new FrameworkInfo(key, name, folder, Note: $"{name} has not been built yet. Run 'npm run build', or use its own dev server.",
            ServedByApache: false);
    }

    /// <summary>Dependency names from package.json, without assuming the file is well formed.</summary>
    private static HashSet<string> ReadDependencyNames(string packageJson)
    {
        // The comparison ignores case, so "React" in the manifest matches the lookup for "react".
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Files over 524,288 bytes are skipped without being read.
            if (new FileInfo(packageJson).Length > 512 * 1024) return names;   // not a real manifest
            using var doc = JsonDocument.Parse(File.ReadAllText(packageJson));
            // Only these two blocks are read, and a block whose value is not a JSON object is
            // ignored.
            foreach (var block in new[] { "dependencies", "devDependencies" })
            {
                if (doc.RootElement.TryGetProperty(block, out var element) && element.ValueKind == JsonValueKind.Object)
                    foreach (var dep in element.EnumerateObject()) names.Add(dep.Name);
            }
        }
        catch { /* a broken manifest yields no dependencies */ }
        return names;
    }

    /// <summary>No framework at all: if there is an entry page somewhere obvious, serve that.</summary>
    private static FrameworkInfo? Fallback(string folder)
    {
        // Only index.html or index.htm counts here, and the folder itself is checked before these
        // sub-folders.
        var root = FindEntryRoot(folder, new[] { "public", "web", "www", "html", "dist", "build", "out" });
        if (root != null)
            return new FrameworkInfo("html", "Static site", root,
                root.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : $"Serving {Path.GetRelativePath(folder, root)}\\ - the folder with the entry page.");
        // Nothing servable was found, so the answer is Unknown rather than null.
        return FrameworkInfo.Unknown(folder);
    }

    /// <summary>
    /// The folder itself is checked before any candidate, so an entry page at the root wins.
    /// Otherwise the first candidate in list order that has one is returned, and null means none
    /// do.
    /// </summary>
    private static string? FindEntryRoot(string folder, IReadOnlyList<string> candidates, bool preferPhp = false)
    {
        if (HasEntry(folder, preferPhp)) return folder;
        foreach (var candidate in candidates)
        {
            var path = Path.Combine(folder, candidate);
            if (HasEntry(path, preferPhp)) return path;
        }
        return null;
    }

    /// <summary>
    /// Only builds the path. It does not check that the sub-folder exists, so a Laravel project
    /// without public\ still gets that path.
    /// </summary>
    private static string PreferEntryRoot(string folder, string relative) => Path.Combine(folder, relative);

    /// <summary>
    /// When preferPhp is true, only index.php counts and HTML pages are ignored. Otherwise
    /// index.html or index.htm counts.
    /// </summary>
    private static bool HasEntry(string folder, bool preferPhp)
        => Directory.Exists(folder) && (preferPhp
            ? File.Exists(Path.Combine(folder, "index.php"))
            : File.Exists(Path.Combine(folder, "index.html")) || File.Exists(Path.Combine(folder, "index.htm")));

    /// <summary>
    /// Gives the same result as HasEntry with preferPhp false.
    /// </summary>
    private static bool HasHtmlEntry(string folder)
        => Directory.Exists(folder)
           && (File.Exists(Path.Combine(folder, "index.html")) || File.Exists(Path.Combine(folder, "index.htm")));
}
