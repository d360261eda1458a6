using Microsoft.Win32;

namespace Poodle.Core.Terminal;

/// <summary>
/// The shells a terminal tab can start, found where their installers put them, so the new-tab
/// menu offers only what this machine really has. The order is the menu's order, and the first
/// is the default until the user picks another.
/// </summary>
public static class ShellCatalog
{
    public static IReadOnlyList<ShellInfo> Find()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var system = Environment.SystemDirectory;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        var shells = new List<ShellInfo>();
        void Add(string id, string name, params string[] candidates)
        {
            var path = candidates.FirstOrDefault(p => p.Length > 0 && File.Exists(p));
            if (path is not null) shells.Add(new ShellInfo(id, name, path));
        }

        Add("cmd", "Command Prompt", Environment.GetEnvironmentVariable("ComSpec") ?? "", Path.Combine(system, "cmd.exe"));
        Add("powershell", "Windows PowerShell", Path.Combine(system, @"WindowsPowerShell\v1.0\powershell.exe"));
        Add("pwsh", "PowerShell 7", Path.Combine(programFiles, @"PowerShell\7\pwsh.exe"),
            Path.Combine(local, @"Microsoft\WindowsApps\pwsh.exe"));
        // bin\bash.exe is Git's launcher: it puts Git's tools on the path before starting bash.
        Add("gitbash", "Git Bash", Path.Combine(programFiles, @"Git\bin\bash.exe"),
            Path.Combine(programFilesX86, @"Git\bin\bash.exe"), Path.Combine(local, @"Programs\Git\bin\bash.exe"));
        // wsl.exe ships with Windows even when no Linux is installed; a registered distribution
        // is what makes it a shell.
        using (var distros = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss"))
            if (distros?.SubKeyCount > 0) Add("wsl", "WSL", Path.Combine(system, "wsl.exe"));
        return shells;
    }
}
