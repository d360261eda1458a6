using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// Installs and manages developer tools through winget, the package manager that
/// ships with Windows.
///
/// Poodle does its part of the job: it drives <c>winget install</c>, shows what it did, and
/// reports the result. winget fetches the actual software from its own source, so Poodle
/// never ships a binary copy of a tool.
/// </summary>
public sealed class ToolInstaller
{
    private bool? _wingetPresent;
    private readonly ProjectTools _projectTools;

    public ToolInstaller(ProjectTools projectTools)
    {
        _projectTools = projectTools;
    }

    private static bool IsComposer(ToolInfo tool) => string.Equals(tool.Id, "composer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when winget is installed. Checking that the file exists is not enough: it has to
    /// actually run.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        // The probe result is cached for the life of this instance, so installing winget later is
        // only noticed by a new instance.
        if (_wingetPresent is { } cached)
            return cached;

        var result = await RunAsync("--version", ProbeTimeout, ct).ConfigureAwait(false);
        _wingetPresent = result.ExitCode == 0;
        if (_wingetPresent == false)
            PoodleLog.Info("winget is not available on this machine; the Tools page will say so.");

        return _wingetPresent.Value;
    }

    /// <summary>What winget currently reports for a tool.</summary>
    public async Task<ToolState> GetStateAsync(ToolInfo tool, CancellationToken ct = default)
    {
        if (IsComposer(tool))
            return new ToolState(_projectTools.HasComposer, null, false);

        var managedPresent = ManagedToolPresent(tool.Id);

        if (string.IsNullOrWhiteSpace(tool.WingetId))
            return new ToolState(managedPresent, null, false);

        var result = await GetListSnapshotAsync(ct).ConfigureAwait(false);
        // A failed list run is treated as not listed, falling back to whether the tool's managed
        // folder has a program.
        if (result.ExitCode != 0 || !result.Output.Contains(tool.WingetId, StringComparison.OrdinalIgnoreCase))
            return new ToolState(managedPresent, null, false);

        var line = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(tool.WingetId, StringComparer.OrdinalIgnoreCase));
        if (line == null)
            return new ToolState(managedPresent, null, false);

        var version = ExtractVersion(line, tool.WingetId);

        // winget prints an Available column only when a newer version exists.
        var updateAvailable = CountVersionColumns(line, tool.WingetId) >= 2;

        // Reaching here means winget list matched the id, so the tool counts as installed even
        // when no managed folder holds it.
        return new ToolState(true, version, updateAvailable);
    }

    public Task<ToolResult> InstallAsync(ToolInfo tool, CancellationToken ct = default)
    {
        if (IsComposer(tool))
            return _projectTools.EnsureComposerAsync(ct);
        return ChangeAsync(tool, "install", ct);
    }

    public Task<ToolResult> InstallWithOverrideAsync(ToolInfo tool, string installerOverride, CancellationToken ct = default)
        => ChangeAsync(tool, "install", ct, installerOverride: installerOverride);

    public Task<ToolResult> UpdateAsync(ToolInfo tool, CancellationToken ct = default)
    {
        if (IsComposer(tool))
            return _projectTools.EnsureComposerAsync(ct);
        return ChangeAsync(tool, "upgrade", ct);
    }

    public Task<ToolResult> UninstallAsync(ToolInfo tool, CancellationToken ct = default)
    {
        if (IsComposer(tool))
            return RemoveComposerAsync();
        return ChangeAsync(tool, "uninstall", ct);
    }

    private Task<ToolResult> RemoveComposerAsync()
    {
        try
        {
            if (File.Exists(_projectTools.ComposerPath))
                File.Delete(_projectTools.ComposerPath);
            return Task.FromResult(new ToolResult(true, "Composer removed."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Failed("Composer could not be removed: " + ex.Message));
        }
    }

    private async Task<ToolResult> ChangeAsync(ToolInfo tool, string verb, CancellationToken ct, string? installerOverride = null)
    {
        if (string.IsNullOrWhiteSpace(tool.WingetId))
        {
            return ToolResult.Failed(
                tool.Name + " has no winget package listed, so it cannot be installed from here.\r\n\r\n" +
                (string.IsNullOrWhiteSpace(tool.DownloadUrl)
                    ? "The catalogue entry gives no download either."
                    : "Download it from: " + tool.DownloadUrl));
        }

        if (!await IsAvailableAsync(ct).ConfigureAwait(false))
        {
            return ToolResult.Failed(
                "winget is not available on this machine.\r\n\r\n" +
                "It comes with App Installer from the Microsoft Store. Install that, reopen Poodle, " +
                "and the Tools page will work.");
        }

        // The tools root is created before the per-tool folder so --location always points at an
        // existing directory; upgrade and uninstall also create it, though only install passes it.
        Directory.CreateDirectory(PoodlePaths.ToolsRoot);
        var destination = PoodlePaths.ToolDirectory(tool.Id);
        Directory.CreateDirectory(destination);

        var baseArguments = verb + " --id " + Quote(tool.WingetId) +
                            " --exact --accept-package-agreements --accept-source-agreements --disable-interactivity";
        var arguments = baseArguments;
        var usesLocation = false;

        if (verb == "install")
        {
            if (string.IsNullOrWhiteSpace(installerOverride))
            {
                arguments += " --location " + Quote(destination);
                usesLocation = true;
            }
            else
            {
                // Embedded double quotes are backslash-escaped so the override stays one argument
                // inside the outer quotes.
                arguments += " --override " + Quote(installerOverride.Replace("\"", "\\\""));
            }
        }

        // Uninstall gets its own, shorter argument list.
        if (verb == "uninstall")
            arguments = "uninstall --id " + Quote(tool.WingetId) + " --exact --disable-interactivity";

        PoodleLog.Info("winget " + verb + ": " + tool.Name);

        var result = await RunAsync(arguments, InstallTimeout, ct).ConfigureAwait(false);

        // When the installer fails with an explicit folder, retry once at the package's
        // default location.
        if (usesLocation && !Succeeded(result) && InstallerFailed(result))
        {
            PoodleLog.Info($"winget install of {tool.Name} into {destination} failed; retrying at the package's default location.");
            // The second result replaces the first, so the summary and any explanation describe
            // the retry, not the failed attempt at the chosen folder.
            result = await RunAsync(baseArguments, InstallTimeout, ct).ConfigureAwait(false);
        }

        var summary = Summarise(result.Output);

        if (Succeeded(result))
        {
            // A change makes the cached list stale, so the next GetStateAsync must run winget list
            // again instead of reporting the old version.
            InvalidateListSnapshot();
            RefreshProcessPath();
            return new ToolResult(true, summary.Length > 0 ? summary : "Done.");
        }

        return ToolResult.Failed(Explain(summary.Length > 0 ? summary : $"winget exited with code {result.ExitCode}."));
    }

    private static bool Succeeded(RunResult result) =>
        result.ExitCode == 0
        // winget reports that nothing needed doing as an error code.
        || result.Output.Contains("0x8A15002B", StringComparison.OrdinalIgnoreCase)
        // Already at this version.
        || result.Output.Contains("0x8A150061", StringComparison.OrdinalIgnoreCase)
        // The same two codes can also arrive as the exit code itself.
        || result.ExitCode is unchecked((int)0x8A15002B) or unchecked((int)0x8A150061);

    // A failure of the installer itself, other than a cancelled administrator prompt or
    // another install already in progress.
    private static bool InstallerFailed(RunResult result) =>
        (result.ExitCode == unchecked((int)0x8A150006)
         || result.Output.Contains("Installer failed with exit code", StringComparison.OrdinalIgnoreCase))
        && !result.Output.Contains("exit code: 1602", StringComparison.OrdinalIgnoreCase)
        && !result.Output.Contains("exit code: 1223", StringComparison.OrdinalIgnoreCase)
        && !result.Output.Contains("exit code: 1618", StringComparison.OrdinalIgnoreCase);

    // The two recognisable installer codes get a sentence of their own; everything else
    // is left exactly as winget wrote it.
    private static string Explain(string output)
    {
        if (output.Contains("exit code: 1618", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows is already installing something else. Wait for it to finish, then try again.\r\n\r\n" + output;
        }
        if (output.Contains("exit code: 1602", StringComparison.OrdinalIgnoreCase)
            || output.Contains("exit code: 1223", StringComparison.OrdinalIgnoreCase))
        {
            return "The administrator prompt was cancelled, so Windows did not install it. Try again and choose Yes.\r\n\r\n" + output;
        }
        return output;
    }

    private static bool ManagedToolPresent(string id) => ToolFolders.HasProgram(id);

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);
    private readonly object _listCacheGate = new();
    private Task<RunResult>? _listCacheTask;
    private DateTimeOffset _listCacheAt;
    private Task<RunResult> GetListSnapshotAsync(CancellationToken ct)
    {
        lock (_listCacheGate)
        {
            // Several tools asking for state within ten seconds share one winget list run. The
            // cached Task is handed out even while it is still running, so concurrent callers
            // await the same process.
            if (_listCacheTask != null && DateTimeOffset.UtcNow - _listCacheAt < TimeSpan.FromSeconds(10))
                return _listCacheTask;
            _listCacheAt = DateTimeOffset.UtcNow;
            // The token of whichever caller starts the list run is the one that governs it; a
            // later caller's token has no effect on the shared task. A faulted or cancelled list
            // task stays cached for the full ten seconds.
            _listCacheTask = RunAsync("list --accept-source-agreements", ProbeTimeout, ct);
            return _listCacheTask;
        }
    }

    private void InvalidateListSnapshot()
    {
        lock (_listCacheGate)
        {
            _listCacheTask = null;
            _listCacheAt = default;
        }
    }

    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);

    private sealed record RunResult(int ExitCode, string Output);

    private static async Task<RunResult> RunAsync(string arguments, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            var startInfo = new ProcessStartInfo("winget.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = Process.Start(startInfo);
            if (process == null)
                return new RunResult(-1, "winget could not be started.");

            // Both streams are read while the process runs; waiting for exit first could stall
            // winget once a pipe buffer fills.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);

            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole tree is killed because winget launches the package installer as a
                // child process. Kill can throw if the process already ended, and that is ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Cancellation by the caller propagates; only the timeout becomes a result, with
                // exit code -1.
                if (ct.IsCancellationRequested) throw;
                return new RunResult(-1, $"The command took longer than {timeout.TotalMinutes:0} minutes and was stopped.");
            }

            var output = await stdout.ConfigureAwait(false);
            var error = await stderr.ConfigureAwait(false);
            // Standard error is appended after standard output, so the success and failure checks
            // search both.
            return new RunResult(process.ExitCode, output + error);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any start failure, such as winget.exe not being found, becomes exit code -1 with the
            // message as output, so IsAvailableAsync reports false instead of throwing.
            return new RunResult(-1, ex.Message);
        }
    }

    /// <summary>
    /// winget runs in its own process, so a tool it installs is not on this process's PATH.
    /// Pull the machine and user PATH back into the process so the tool can be found without
    /// restarting Poodle.
    /// </summary>
    public static void RefreshPath() => RefreshProcessPath();

    private static void RefreshProcessPath()
    {
        static string Read(RegistryKey root, string subKey)
        {
            using var key = root.OpenSubKey(subKey);
            // Values are read unexpanded and expanded later in one place, so a REG_EXPAND_SZ entry
            // like %USERPROFILE%\bin resolves against this process's environment.
            return key?.GetValue("Path", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? string.Empty;
        }

        if (!OperatingSystem.IsWindows()) return;

        try
        {
            var machine = Read(Registry.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
            var user = Read(Registry.CurrentUser, @"Environment");

            var current = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

            // Machine first, then the user value, then what is already in the process.
            // Dedupe keeps the first occurrence.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            foreach (var source in new[] { machine, user, current })
            {
                foreach (var raw in Environment.ExpandEnvironmentVariables(source)
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Quotes around an entry are removed so "C:\a b" and C:\a b count as one
                    // folder when deduplicating.
                    var path = raw.Trim().Trim('"');
                    if (path.Length > 0 && seen.Add(path))
                        parts.Add(path);
                }
            }

            // The managed tool folders go first of all. winget can place a package there
            // without appending to the persisted Path, so without this the tool that was just
            // installed could still fail PATH detection.
            try
            {
                Directory.CreateDirectory(PoodlePaths.ToolsRoot);
                ToolFolders.Invalidate();
                // seen.Add filters out managed folders already present, so they move to the front
                // only if not listed earlier; one already in the list keeps its earlier position.
                var managed = ToolFolders.ProgramFolders().Where(seen.Add).ToList();
                parts.InsertRange(0, managed);
            }
            catch { }

            // An empty result never overwrites PATH, so a failed registry read cannot blank the
            // process PATH.
            if (parts.Count > 0)
                Environment.SetEnvironmentVariable("PATH", string.Join(';', parts));
        }
        catch (Exception ex)
        {
            PoodleLog.Info("PATH refresh after tool install failed: " + ex.Message);
        }
    }

    private static string Quote(string value) => "\"" + value + "\"";

    /// <summary>
    /// winget prints a table row per package; the version is the field right after the
    /// package id. Rather than depend on fixed column positions, take the first field after the
    /// id that looks like a version number.
    /// </summary>
    private static string? ExtractVersion(string? line, string id)
    {
        if (line == null) return null;
        var idIndex = line.IndexOf(id, StringComparison.OrdinalIgnoreCase);
        if (idIndex < 0) return null;

        return line[(idIndex + id.Length)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(field => field.Any(char.IsDigit));
    }

    private static int CountVersionColumns(string line, string id)
    {
        var idIndex = line.IndexOf(id, StringComparison.OrdinalIgnoreCase);
        if (idIndex < 0) return 0;

        return line[(idIndex + id.Length)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(field => field.Length > 0 && char.IsDigit(field[0]));
    }

    /// <summary>
    /// winget is noisy (progress rows, ASCII spinners). Keep the last few meaningful lines so the
    /// result panel shows what happened rather than a wall of animation frames.
    /// </summary>
    private static string Summarise(string output)
    {
        var lines = output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.Contains('█') && !l.Contains('▒') && !l.StartsWith('\\') && !l.StartsWith('-'))
            .Where(l => l.Length > 0)
            .TakeLast(6);
        return string.Join("\r\n", lines);
    }
}
