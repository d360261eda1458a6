using System.Diagnostics;
using Poodle.Core.Logging;

namespace Poodle.App.Services;

/// <summary>
/// Hands things to Windows: a URL to the default browser, a folder or a file to Explorer, a folder
/// to a console. Every caller is a button, so a failure is logged and never thrown: a missing
/// browser must not take the page down with it.
/// </summary>
public static class ShellLauncher
{
    /// <summary>Opens a web page or any registered scheme (ms-settings:, mailto:) through the shell.</summary>
    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Start(new ProcessStartInfo(url.Trim()) { UseShellExecute = true });
    }

    /// <summary>Opens a folder in Explorer. A missing folder is only logged: Explorer would open
    /// Documents instead, which looks like the wrong place rather than a missing one.</summary>
    public static void OpenFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!Directory.Exists(folder))
        {
            PoodleLog.Warn($"Could not open {folder}: it does not exist.");
            return;
        }
        Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder } });
    }

    /// <summary>
    /// Opens a console in the folder: Windows Terminal when it is installed (it is an app execution
    /// alias, so it resolves from WindowsApps), otherwise the classic command prompt.
    /// </summary>
    public static void OpenTerminal(string? folder)
    {
        var directory = !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)
            ? folder
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var terminal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "wt.exe");
        if (File.Exists(terminal))
        {
            Start(new ProcessStartInfo(terminal) { ArgumentList = { "-d", directory }, UseShellExecute = true });
            return;
        }
        Start(new ProcessStartInfo("cmd.exe") { WorkingDirectory = directory, UseShellExecute = true });
    }

    /// <summary>Shows the file selected in its Explorer folder; a missing file opens the folder it would be in.</summary>
    public static void RevealFile(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        if (!File.Exists(file))
        {
            OpenFolder(Path.GetDirectoryName(file));
            return;
        }
        // Explorer parses its own command line: the /select switch and the path must be one argument.
        Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\""));
    }

    private static void Start(ProcessStartInfo info)
    {
        try { Process.Start(info)?.Dispose(); }
        catch (Exception ex) { PoodleLog.Warn($"Could not open {info.FileName}: {ex.Message}"); }
    }
}
