namespace Poodle.Core.Services;

/// <summary>
/// What else, if anything, owns a port Poodle wants: another server stack, recognised by
/// the path of the process that holds the port.
/// </summary>
public static class RivalStacks
{
    /// <summary>Matched, case-insensitively, against any directory segment of a path. `\foo\` only, not `\foof\`.</summary>
    private static readonly (string Segment, string Name)[] Signatures =
    {
        ("\\laragon\\", "Laragon"),
        ("\\xampp\\", "XAMPP"),
        ("\\wamp64\\", "WampServer"),
        ("\\wamp\\", "WampServer"),
        ("\\mamp\\", "MAMP"),
        ("\\usbwebserver\\", "USBWebserver"),
        ("\\uniform server\\", "Uniform Server"),
        ("\\unicontroller\\", "Uniform Server"),
        ("\\ospanel\\", "OpenServer"),
        ("\\open server\\", "OpenServer"),
        ("\\winnmp\\", "WinNMP"),
        ("\\devilbox\\", "Devilbox"),
        ("\\winginx\\", "Winginx"),
        ("\\easyphp\\", "EasyPHP"),
        ("\\appserv\\", "AppServ"),
        ("\\herd\\", "Laravel Herd"),
        ("\\bitnami\\", "Bitnami"),
    };

    /// <summary>
    /// The stack a process path is part of, if there is one. <paramref name="executablePath"/> is
    /// whatever the process reports for itself; the match is on whole path segments, so a file
    /// that happens to be called `laragon.exe` elsewhere is not mistaken for part of Laragon.
    /// </summary>
    public static RivalStack? Identify(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return null;

        string normalized = executablePath.Replace('/', '\\');
        // The trailing separator lets a signature match the last segment too, so "C:\xampp" is
        // found as well as "C:\xampp\php\php.exe".
        if (!normalized.EndsWith('\\')) normalized += '\\';

        // First match in table order wins, so a path holding two signatures is named after the
        // earlier entry.
        foreach (var (segment, name) in Signatures)
        {
            int at = normalized.IndexOf(segment, StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;

            // The root is everything up to and including that directory.
            string root = normalized[..(at + segment.Length - 1)];
            return new RivalStack(name, root);
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="executablePath"/> is inside <paramref name="stackRoot"/> - the same
    /// tree a <see cref="RivalStack"/> reports.
    /// </summary>
    public static bool IsInside(string? executablePath, string? stackRoot)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || string.IsNullOrWhiteSpace(stackRoot)) return false;
        try
        {
            string exe = Path.GetFullPath(executablePath);
            string root = Path.GetFullPath(stackRoot);
            // Without the separator, root "C:\xampp" would also claim "C:\xampp2\...".
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            return exe.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>A message about a port that is held by another stack. No prediction: it states what is happening.</summary>
    public static string Describe(RivalStack stack, int port)
        => $"{stack.Name} is using port {port}."
      + Environment.NewLine + Environment.NewLine
      + $"Poodle will not stop it: {stack.Name} is a separate installation with its own configuration, and shutting it down from here would be interfering with something Poodle does not manage."
      + Environment.NewLine + Environment.NewLine
      + $"Either close {stack.Name}, or give Poodle its own port in Settings → Ports. Both can be installed at once - they just cannot hold the same port at the same moment."
      + (stack.Root is null ? string.Empty : Environment.NewLine + Environment.NewLine + "Found at: " + stack.Root);
}

/// <summary>
/// A server installation found on the machine that Poodle did not put there.
/// </summary>
public sealed record RivalStack(string Name, string? Root)
{
    public override string ToString() => Root is null ? Name : $"{Name} ({Root})";
}
