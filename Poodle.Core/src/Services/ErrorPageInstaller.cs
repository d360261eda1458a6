using System.Reflection;
using System.Text;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// Puts Poodle's friendly error page in plain sight for the rest of the stack to point at.
///
/// The script itself lives as an embedded resource
/// (<c>Poodle.Core.Assets.poodle-error-page.php</c>) rather than being inlined here, because it is a sizeable
/// page in its own right.
/// </summary>
public static class ErrorPageInstaller
{
    /// <summary>
    /// The resource for a PHP response -- a framework or a missing document root.
    /// </summary>
    private const string ScriptResource = "Poodle.Core.Assets.poodle-error-page.php";

    /// <summary>
    /// The resource for the Apache level pages -- 404, 403, 500 and the rest.
    /// </summary>
    private const string ServerResource = "Poodle.Core.Assets.poodle-server-error.php";

    /// <summary>The URL path the error pages are served under.</summary>
    public const string AliasPath = "/poodle-status";

    /// <summary>Where the deployed copy lives for a given stack root.</summary>
    public static string PathFor(string stackRoot) => Path.Combine(stackRoot, "poodle", "error-page.php");

    /// <summary>
    /// The folder both pages live in.
    /// </summary>
    public static string FolderFor(string stackRoot) => Path.Combine(stackRoot, "poodle");

    /// <summary>Where the Apache level page lives for a given stack root.</summary>
    public static string ServerPathFor(string stackRoot) => Path.Combine(stackRoot, "poodle", "server-error.php");

    /// <summary>
    /// Writes the current script to the stack root and returns its path, or null when it could not be written.
    /// Rewrites whenever the content differs, so a stale copy from an older Poodle build does not outlive an update.
    /// </summary>
    public static string? Install(string stackRoot, string editorScheme = "")
    {
        // Without a stack root there is nowhere to write.
        if (string.IsNullOrWhiteSpace(stackRoot))
        {
            return null;
        }

        try
        {
            string? script = ReadResource(ScriptResource);
            if (script is null)
            {
                return null;
            }

            // The placeholder is filled before the comparison, so changing the editor makes the
            // content differ and triggers a rewrite.
            script = script.Replace("__POODLE_EDITOR__", Sanitise(editorScheme), StringComparison.Ordinal);

            string path = PathFor(stackRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Identical content is left untouched, so the file is not rewritten on every start.
            if (File.Exists(path) && string.Equals(File.ReadAllText(path), script, StringComparison.Ordinal))
            {
                return path; // already current -- leave the file alone
            }

            // UTF-8 without a BOM, because PHP would send BOM bytes before the script's own
            // output.
            File.WriteAllText(path, script, new UTF8Encoding(false));
            PoodleLog.Info("Wrote the PHP error page to " + path);
            return path;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not write the PHP error page: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the Apache-level page to the stack root and returns its path, or null when that failed.
    /// Same rule as the PHP page: rewritten whenever the content differs.
    /// </summary>
    public static string? InstallServerPage(string stackRoot)
    {
        if (string.IsNullOrWhiteSpace(stackRoot))
        {
            return null;
        }

        try
        {
            string? script = ReadResource(ServerResource);
            if (script is null)
            {
                return null;
            }

            string path = ServerPathFor(stackRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // The server page has no placeholder, so only a changed resource triggers a rewrite.
            if (File.Exists(path) && string.Equals(File.ReadAllText(path), script, StringComparison.Ordinal))
            {
                return path; // already current -- leave the file alone
            }

            File.WriteAllText(path, script, new UTF8Encoding(false));
            PoodleLog.Info("Wrote the Apache error page to " + path);
            return path;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not write the Apache error page: " + ex.Message);
            return null;
        }
    }

    /// <summary>Deletes the PHP page.</summary>
    public static void Remove(string stackRoot)
    {
        try
        {
            // Only the PHP page is removed, and server-error.php stays in place.
            string path = PathFor(stackRoot);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not remove the PHP error page: " + ex.Message);
        }
    }

    private static string? ReadResource(string name)
    {
        // The name must match the manifest resource name exactly, namespace prefix included.
        Assembly assembly = typeof(ErrorPageInstaller).Assembly;
        using Stream? stream = assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            PoodleLog.Warn("The embedded resource " + name + " is missing from this build.");
            return null;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The scheme is pasted into the page verbatim, so only ASCII letters, digits, '+' and '-' are kept,
    /// lower-cased. A result that is empty or longer than 32 characters becomes empty.
    /// </summary>
    private static string Sanitise(string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme))
        {
            return string.Empty;
        }

        // For example, "VS Code!" keeps "VSCode" and returns "vscode".
        string chars = new(scheme.Where(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-').ToArray());

        // A result over 32 characters is emptied, not truncated.
        return chars.Length is > 0 and <= 32 ? chars.ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// The URL scheme an editor's own "open this file" handler is registered under.
    ///
    /// vscode -> vscode:// vscode-insiders -> vscode-insiders:// cursor -> cursor://
    /// vscodium -> vscodium:// phpstorm -> phpstorm://        webstorm -> webstorm://
    /// intellijidea -> idea://                                pycharm -> pycharm://
    /// zed -> zed://                                          windsurf -> windsurf://
    /// </summary>
    public static string SchemeFor(string editorKey)
    {
        // The keys must match EditorLocator's keys, and "intellijidea" maps to "idea". Custom,
        // sublime, notepadpp and explorer get no scheme.
        return editorKey switch
        {
            "vscode" => "vscode",
            "vscode-insiders" => "vscode-insiders",
            "vscodium" => "vscodium",
            "cursor" => "cursor",
            "windsurf" => "windsurf",
            "phpstorm" => "phpstorm",
            "webstorm" => "webstorm",
            "intellijidea" => "idea",
            "pycharm" => "pycharm",
            "zed" => "zed",
            _ => string.Empty, // explorer has no file link to register
        };
    }
}
