using System.Diagnostics;
using System.Text.RegularExpressions;
using Poodle.Core.Logging;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Native;

namespace Poodle.Core.Services;

/// <summary>FileZilla Server. The port lives in an XML config. The 1.x config is created
/// by the server on first launch and is then never touched again, so the listen port must be
/// rewritten to match Settings whenever the two disagree.</summary>
public sealed partial class FileZillaController : ServiceControllerBase
{
    public FileZillaController(ServiceDefinition definition, IPortScanner ports, IProcessMonitor monitor, JobObject job, ISettingsStore? settings = null, IElevator? elevator = null)
        : base(definition, ports, monitor, job, elevator)
    {
        UseSettings(settings);
    }

    protected override bool ApplyPort(PoodleSettings settings, int port) { settings.FileZillaPort = port; return true; }

    public override ServiceKind Kind => ServiceKind.FileZilla;

    public FileZillaGeneration Generation => DetectGeneration(Definition.ExecutablePath);

    public static FileZillaGeneration DetectGeneration(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return FileZillaGeneration.Unknown;
        // Spaces are removed and case folded, so "FileZilla Server.exe" gives "filezillaserver"
        // and "filezilla-server.exe" gives "filezilla-server".
        var stem = Path.GetFileNameWithoutExtension(executablePath).Replace(" ", "").ToLowerInvariant();
        return stem switch
        {
            "filezilla-server" => FileZillaGeneration.Modern,
            "filezillaserver" => FileZillaGeneration.Legacy,
            _ => FileZillaGeneration.Unknown,
        };
    }

    private string ConfigDirectory
    {
        get
        {
            // A 1.x install with an explicit config path uses that file's folder as its config
            // directory; otherwise the working or executable folder is used.
            if (Generation == FileZillaGeneration.Modern && !string.IsNullOrWhiteSpace(Definition.ConfigPath))
                return Path.GetDirectoryName(Definition.ConfigPath) ?? Definition.WorkingDirectory ?? ".";
            return Definition.WorkingDirectory ?? Path.GetDirectoryName(Definition.ExecutablePath ?? ".") ?? ".";
        }
    }

    private string ConfigFile
    {
        get
        {
            // An explicit ConfigPath always wins, whatever the generation.
            if (!string.IsNullOrWhiteSpace(Definition.ConfigPath)) return Definition.ConfigPath!;
            return Generation == FileZillaGeneration.Modern ? Path.Combine(ConfigDirectory, "settings.xml") : Path.Combine(ConfigDirectory, "FileZilla Server.xml");
        }
    }

    protected override string BuildArguments()
        => Generation == FileZillaGeneration.Modern ? $"--config-dir \"{ConfigDirectory}\"" : "";

    // FileZilla 0.9 accepts /stop as a switch on the executable itself.
    protected override (string FileName, string Arguments)? GracefulStopCommand()
        => Generation == FileZillaGeneration.Legacy ? (Definition.ExecutablePath!, "/stop") : null;

    protected override TimeSpan GraceBeforeKill => TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Admin ports, held in addition to the FTP port, that differ between the two generations.
    /// </summary>
    protected override IReadOnlyList<int> AdditionalPorts => Generation switch
    {
        FileZillaGeneration.Legacy => [14147],  // the admin interface
        FileZillaGeneration.Modern => [14148],
        _ => [],
    };

    protected override IReadOnlyList<string> WindowsServiceNames =>
        new[] { "FileZilla Server", "filezilla-server", "FileZilla Server FTP server" };

    protected override async Task<ServiceFailure?> ValidateAsync(CancellationToken ct)
    {
        if (Generation == FileZillaGeneration.Unknown)
            return new ServiceFailure(Kind, "This does not look like a FileZilla Server executable.",
                LogExcerpt: "Poodle expects filezilla-server.exe (FileZilla Server 1.x) or \"FileZilla Server.exe\" (0.9.x).\r\n" +
                        $"Currently set to:\r\n{Definition.ExecutablePath}");
        try
        {
            // On a fresh install there is no config yet, and the server generates its own on
            // first launch using the built-in default port (21). Left alone, every install that
            // sets its desired port to anything else collides on the first start: portscan says
            // 21 is free, the server grabs it, and the panel turns into someone else's server.
            if (Generation == FileZillaGeneration.Modern && !File.Exists(ConfigFile) && Definition.Port > 0 && Definition.Port != 21)
            {
                var failure = await BootstrapModernConfigurationAsync(ct).ConfigureAwait(false);
                if (failure is not null) return failure;
            }
            // Runs the synchronous file read and rewrite off the caller's thread; any exception
            // becomes a failure below instead of escaping.
            return await Task.Run(EnsureConfiguration, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("FileZilla configuration check failed: " + ex.Message);
            return new ServiceFailure(Kind, "The FileZilla configuration could not be read.", LogExcerpt: ex.Message);
        }
    }

    /// <summary>Runs the server once, without its service, until settings.xml exists, then
    /// kills it. The server writes its initial configuration on first start whenever the file
    /// is missing, which is exactly what this wants. Only invoked when the config file does
    /// not exist yet.</summary>
    private async Task<ServiceFailure?> BootstrapModernConfigurationAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(ConfigDirectory);
            using var process = Process.Start(new ProcessStartInfo(Definition.ExecutablePath!, $"--config-dir \"{ConfigDirectory}\"")
            {
                WorkingDirectory = Definition.WorkingDirectory ?? Path.GetDirectoryName(Definition.ExecutablePath!) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null) return new ServiceFailure(Kind, "FileZilla could not create its initial configuration.");

            // Draining both pipes while polling keeps the child from blocking on a full buffer;
            // the text is only read if no config appears.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);

            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
            // Polls every 100 ms for up to 8 seconds. Stops as soon as the file appears or the
            // process exits on its own.
            try
            {
                while (!File.Exists(ConfigFile) && !process.HasExited && DateTime.UtcNow < deadline)
                    await Task.Delay(100, ct).ConfigureAwait(false);
            }
            finally
            {
                if (!process.HasExited)
                {
                    // The server is only wanted for writing its config, so it is killed with its whole
                    // tree once the file exists, time runs out or the wait is cancelled.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    try { await process.WaitForExitAsync(ct).ConfigureAwait(false); } catch { }
                }
            }

            if (!File.Exists(ConfigFile))
            {
                string error = string.Empty;
                // Prefers stderr and falls back to stdout. A read failure leaves the message
                // empty, and the config directory is reported instead.
                try { var errText = await stderr.ConfigureAwait(false); var outText = await stdout.ConfigureAwait(false); error = string.IsNullOrWhiteSpace(errText) ? outText : errText; } catch { }
                return new ServiceFailure(Kind, "FileZilla did not create settings.xml.", LogExcerpt: string.IsNullOrWhiteSpace(error) ? "Config directory: " + ConfigDirectory : error.Trim());
            }

            PoodleLog.Info("FileZilla: generated a fresh 1.x configuration in " + ConfigDirectory + ".");
            return null;
        }
        catch (Exception ex) { return new ServiceFailure(Kind, "FileZilla could not initialise its configuration.", LogExcerpt: ex.Message); }
    }

    private ServiceFailure? EnsureConfiguration()
    {
        // A null, zero or negative port falls back to 21, the server's own default.
        var wanted = Definition.Port is > 0 ? Definition.Port : 21;
        var path = ConfigFile;
        Directory.CreateDirectory(ConfigDirectory);

        if (!File.Exists(path))
        {
            // Nothing to rewrite. FileZilla will create its own config on first start, so the
            // only way to land on the port we want is the one our caller already checked.
            PoodleLog.Info("FileZilla: no config yet - letting the server write its own defaults.");
            return null;
        }

        string xml = File.ReadAllText(path);

        var current = ReadListenPort(xml);
        // An unrecognised layout is left as is rather than guessed at; startup still proceeds.
        if (current is null)
        {
            PoodleLog.Warn("FileZilla: no listener port found in the config; leaving it untouched.");
            return null;
        }

        // Equal ports mean no write, so a config that already matches never gets backed up or
        // touched.
        if (current == wanted) return null;

        // The backup is taken before the first rewrite only, so it keeps the state that existed
        // before any port change.
        BackupOnce(path);
        var updated = ReplaceListenPort(xml, current.Value, wanted);
        // Written without a BOM so the file's leading bytes match what it held before the rewrite.
        File.WriteAllText(path, updated, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        PoodleLog.Info($"FileZilla: config listened on {current}, moved to {wanted} to match Settings.");
        return null;
    }

    // --- the config, read and rewritten textually so nothing else in it is disturbed ---

    private static int? ReadListenPort(string xml)
    {
        // 1.x: the control port sits in a listener inside the ftp_server block.
        var modern = ModernFtpPort().Match(xml);
        // Tried first so the FTP listener inside ftp_server wins over any other listener, such as
        // the admin one on its own port.
        if (modern.Success && int.TryParse(modern.Groups["port"].Value, out var modernPort)) return modernPort;

        var modernListener = ListenerAttribute().Match(xml);
        if (modernListener.Success && int.TryParse(modernListener.Groups["port"].Value, out var listenerPort)) return listenerPort;

        var listener = LegacyPortElement().Match(xml);
        if (listener.Success && int.TryParse(listener.Groups["port"].Value, out var port)) return port;
        return null;
    }

    private static string ReplaceListenPort(string xml, int from, int to)
    {
        // 1.x
        var modern = ModernFtpPort().Match(xml);
        if (modern.Success)
        {
            var group = modern.Groups["port"];
            // Splices only the captured digits, so surrounding whitespace, attributes and the rest
            // of the file keep their exact bytes.
            return xml[..group.Index] + to + xml[(group.Index + group.Length)..];
        }

        var modernListener = ListenerAttribute().Match(xml);
        if (modernListener.Success)
        {
            var group = modernListener.Groups["port"];
            return xml[..group.Index] + to + xml[(group.Index + group.Length)..];
        }

        // 0.9: an element named "Listen Port" holding the port as its text
        var listener = LegacyPortElement().Match(xml);
        if (listener.Success)
        {
            var group = listener.Groups["port"];
            return xml[..group.Index] + to + xml[(group.Index + group.Length)..];
        }

        // Fallback when no pattern matched: swaps every element whose whole text is the old port,
        // so any other value equal to it changes too.
        return xml.Replace($">{from}<", $">{to}<", StringComparison.Ordinal);
    }

    private static void BackupOnce(string path)
    {
        var backup = path + ".poodle.bak";
        // An existing backup is never overwritten, so later rewrites cannot replace the earliest
        // copy.
        if (File.Exists(backup)) return;
        try { File.Copy(path, backup); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Lazy matching picks the first port element after the first listener after ftp_server.
    /// </summary>
    [GeneratedRegex("<ftp_server\\b[^>]*>.*?<listener\\b[^>]*>.*?<port>\\s*(?<port>\\d+)\\s*</port>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ModernFtpPort();

    [GeneratedRegex("<listener\\b[^>]*\\bport\\s*=\\s*\"(?<port>\\d+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex ListenerAttribute();

    /// <summary>
    /// Captures digits directly after the element's closing '&gt;', with no whitespace allowed.
    /// </summary>
    [GeneratedRegex("name\\s*=\\s*\"Listen Port\"[^>]*>(?<port>\\d+)<", RegexOptions.IgnoreCase)]
    private static partial Regex LegacyPortElement();
}
