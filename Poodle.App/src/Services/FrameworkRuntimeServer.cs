/*
 * Launches and tracks local development servers for framework projects, one session per normalized
 * project folder. StartAsync reuses a live session for the folder, or picks a free port, builds a
 * shell command for the framework, and starts it through the command interpreter with loopback
 * host and port variables. It records the session in the shared map under _gate and waits for the
 * port to accept connections. Output from both streams goes into a bounded buffer, which becomes
 * the failure text if the server never listens. Stop and Dispose remove sessions under the lock
 * and then kill each process tree outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Native;
using Poodle.Core.Services;

namespace Poodle.App.Services;

public sealed class FrameworkRuntimeServer : IDisposable
{
    private readonly IPortScanner _ports;
    /// <summary>
    /// When non-null, each started process is assigned to this job; a failed assignment is ignored
    /// and the process runs unassigned.
    /// </summary>
    private readonly JobObject? _job;
    /// <summary>
    /// Guards _sessions only; killing and disposing processes happen after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys are full paths with trailing separators trimmed and compared case-insensitively, so
    /// "C:\App\" and "c:\app" share one session.
    /// </summary>
    private readonly Dictionary<string, RuntimeProcess> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    public FrameworkRuntimeServer(IPortScanner ports, JobObject? job = null)
    {
        _ports = ports;
        _job = job;
    }

    /// <summary>
    /// Returns success with the port and captured output, or a Failed result with a message; only
    /// cancellation escapes as an exception. A preferredPort of 0 means no preference.
    /// </summary>
    public async Task<FrameworkRuntimeStartResult> StartAsync(
        string projectPath, string framework, int preferredPort = 0, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
            return FrameworkRuntimeStartResult.Failed("The project folder no longer exists.");

        // Trimming separators makes the same folder, written with or without a trailing slash, map
        // to one session key.
        var fullPath = Path.GetFullPath(projectPath).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        lock (_gate)
        {
            // A live process is reused as is; an exited one is disposed and its entry removed so a
            // fresh process can be started below.
            if (_sessions.TryGetValue(fullPath, out var existing) && !existing.Process.HasExited)
                return new FrameworkRuntimeStartResult(true, existing.Port, existing.Output.ToString());
            if (existing != null)
            {
                try { existing.Process.Dispose(); } catch { }
                _sessions.Remove(fullPath);
            }
        }

        // A result of 0 means the preferred port was unusable and the whole scan range was
        // occupied.
        var port = await FindFreePortAsync(framework, preferredPort, ct);
        if (port == 0)
            return FrameworkRuntimeStartResult.Failed("Poodle could not find a free local port for the framework runtime.");

        var command = BuildCommand(projectPath, framework, port);
        if (command == null)
            return FrameworkRuntimeStartResult.Failed($"Poodle does not know how to start the {framework} runtime for this project.");

        var output = new StringBuilder();
        Process? process = null;
        try
        {
            // /d skips AutoRun commands, and /s /c with the command wrapped in outer quotes makes
            // the interpreter strip only those outer quotes, so quoted paths inside the command
            // survive.
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                Arguments = $"/d /s /c \"{command}\"",
                WorkingDirectory = projectPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Managed tool folders are put in front of the inherited PATH so their executables win
            // over same-named ones; with an empty PATH the tool path stands alone.
            var toolPath = ManagedToolPath();
            if (toolPath.Length > 0)
            {
                var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                startInfo.Environment["PATH"] =
                    currentPath.Length == 0 ? toolPath : toolPath + Path.PathSeparator + currentPath;
            }
            // Servers that read PORT and HOST get the chosen port and loopback address from here,
            // which is how nestjs and node scripts receive the port, since their commands forward
            // no arguments. BROWSER=none asks dev servers that honour it not to open a browser.
            startInfo.Environment["PORT"] = port.ToString();
            startInfo.Environment["HOST"] = "127.0.0.1";
            startInfo.Environment["HOSTNAME"] = "127.0.0.1";
            startInfo.Environment["BROWSER"] = "none";
            startInfo.Environment["CI"] = "0";

            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // Both handlers run on pool threads and write into the same builder, which is why
            // Append locks it.
            process.OutputDataReceived += (_, e) => Append(output, e.Data);
            process.ErrorDataReceived += (_, e) => Append(output, e.Data);
            if (!process.Start())
                return FrameworkRuntimeStartResult.Failed("The framework process could not be started.");
            try { _job?.Assign(process); } catch { }
            // Asynchronous reading starts only after the handlers are attached, so no early lines
            // are lost.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var session = new RuntimeProcess
            {
                ProjectPath = fullPath,
                Framework = framework,
                Port = port,
                Process = process,
                Output = output
            };
            // Registered before waiting, so a Stop issued during the wait can find and kill this
            // process.
            lock (_gate) _sessions[fullPath] = session;

            var listening = await _ports.WaitUntilListeningAsync(port, TimeSpan.FromSeconds(25), ct);
            if (!listening)
            {
                // The captured output is preferred as the error text because it usually shows why
                // the server did not start; Stop kills the tree and removes the session.
                var tail = output.ToString().Trim();
                Stop(fullPath);
                return FrameworkRuntimeStartResult.Failed(
                    tail.Length > 0 ? tail : $"The {framework} runtime did not begin listening on port {port}.");
            }
            PoodleLog.Info($"{framework} runtime started on 127.0.0.1:{port} for {projectPath}");
            return new FrameworkRuntimeStartResult(true, port, output.ToString());
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the process tree and rethrows; the map entry stays until Stop or
            // Dispose runs, or until a later StartAsync for the folder finds the process exited
            // and removes it.
            if (process != null) TryKill(process);
            throw;
        }
        catch (Exception ex)
        {
            if (process != null) TryKill(process);
            PoodleLog.Warn($"Framework runtime {framework}: {ex.Message}");
            return FrameworkRuntimeStartResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Normalizes the path the same way as StartAsync; if GetFullPath throws, the raw string is
    /// tried as the key. An unknown folder is a no-op.
    /// </summary>
    public void Stop(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
            return;
        string key;
        try
        {
            key = Path.GetFullPath(projectPath).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch
        {
            key = projectPath;
        }

        RuntimeProcess? session = null;
        lock (_gate)
        {
            if (_sessions.Remove(key, out var removed))
                session = removed;
        }
        if (session == null)
            return;
        TryKill(session.Process);
        try { session.Process.Dispose(); } catch { }
    }

    /// <summary>
    /// The preferred port is used only if it lies in 1024–65535 and nothing listens there.
    /// Otherwise it scans 200 ports up from a framework base. For example, "flask" with 8000 and
    /// 8001 busy returns 8002, and with 8000–8199 all busy it returns 0.
    /// </summary>
    private async Task<int> FindFreePortAsync(string framework, int preferred, CancellationToken ct)
    {
        if (preferred >= 1024 && preferred <= 65535 && !await _ports.IsListeningAsync(preferred, ct).ConfigureAwait(false))
            return preferred;
        var start = framework.ToLowerInvariant() switch
        {
            "django" or "fastapi" or "flask" => 8000,
            "nestjs" or "next" or "nuxt" or "node" => 3000,
            _ => 5173
        };
        for (var port = start; port < start + 200; port++)
        {
            ct.ThrowIfCancellationRequested();
            if (!await _ports.IsListeningAsync(port, ct).ConfigureAwait(false))
                return port;
        }
        return 0;
    }

    /// <summary>
    /// Returns null when the framework is unknown or the project lacks what its command needs.
    /// Python runtimes prefer the project's .venv interpreter, quoted, and otherwise fall back to
    /// "python" on PATH. A Python framework without its entry file falls through to null. FastAPI
    /// checks main.py before app.py.
    /// </summary>
    private static string? BuildCommand(string projectPath, string framework, int port)
    {
        framework = framework.Trim().ToLowerInvariant();
        var venvPython = Path.Combine(projectPath, ".venv", "Scripts", "python.exe");
        var python = File.Exists(venvPython) ? Quote(venvPython) : "python";
        return framework switch
        {
            "django" when File.Exists(Path.Combine(projectPath, "manage.py")) =>
                $"{python} manage.py runserver 127.0.0.1:{port} --noreload",
            "fastapi" when File.Exists(Path.Combine(projectPath, "main.py")) =>
                $"{python} -m uvicorn main:app --host 127.0.0.1 --port {port}",
            "fastapi" when File.Exists(Path.Combine(projectPath, "app.py")) =>
                $"{python} -m uvicorn app:app --host 127.0.0.1 --port {port}",
            "flask" when File.Exists(Path.Combine(projectPath, "app.py")) =>
                $"{python} -m flask --app app run --host 127.0.0.1 --port {port} --no-reload",
            "next" => NpmCommand(projectPath, "dev", $"--hostname 127.0.0.1 --port {port}"),
            "nuxt" => NpmCommand(projectPath, "dev", $"--host 127.0.0.1 --port {port}"),
            "remix" => NpmCommand(projectPath, "dev", $"--host 127.0.0.1 --port {port}"),
            "astro" => NpmCommand(projectPath, "dev", $"--host 127.0.0.1 --port {port}"),
            "angular" => NpmCommand(
                projectPath,
                HasScript(projectPath, "start") ? "start" : "dev",
                $"--host 127.0.0.1 --port {port}"),
            "gatsby" => NpmCommand(
                projectPath,
                HasScript(projectPath, "develop") ? "develop" : "dev",
                $"--host 127.0.0.1 --port {port}"),
            "nestjs" => NpmCommand(
                projectPath,
                HasScript(projectPath, "start:dev") ? "start:dev" : "start",
                null),
            "node" => NpmCommand(
                projectPath,
                HasScript(projectPath, "dev") ? "dev" : "start",
                null),
            "svelte" or "preact" or "react" or "solid" or "vue" =>
                NpmCommand(projectPath, "dev", $"--host 127.0.0.1 --port {port}"),
            "flutter" => $"flutter run -d web-server --web-hostname 127.0.0.1 --web-port {port}",
            _ => null
        };
    }

    private static string? NpmCommand(string projectPath, string script, string? forwardedArguments)
    {
        if (!HasScript(projectPath, script))
        {
            if (script != "start" &&
                HasScript(projectPath, "start"))
            {
                script = "start";
            }
            else if (script != "dev" &&
                HasScript(projectPath, "dev"))
            {
                script = "dev";
            }
            else
            {
                return null;
            }
        }
        return string.IsNullOrWhiteSpace(forwardedArguments)
            ? $"npm run {QuoteScript(script)}"
            : $"npm run {QuoteScript(script)} -- {forwardedArguments}";
    }

    /// <summary>
    /// Names made only of letters, digits, '-', ':' and '_', such as "start:dev", pass through
    /// unquoted; any other name is quoted.
    /// </summary>
    private static string QuoteScript(string script)
    {
        return script.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == ':' || ch == '_')
            ? script
            : Quote(script);
    }

    /// <summary>
    /// True only when package.json has a "scripts" object whose entry for the name is a non-blank
    /// string. A missing file, invalid JSON or a read error gives false. The file is read and
    /// parsed on every call.
    /// </summary>
    private static bool HasScript(string projectPath, string script)
    {
        try
        {
            var path = Path.Combine(projectPath, "package.json");
            if (!File.Exists(path))
                return false;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("scripts", out var scripts) &&
                   scripts.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   scripts.TryGetProperty(script, out var value) &&
                   value.ValueKind == System.Text.Json.JsonValueKind.String &&
                   !string.IsNullOrWhiteSpace(value.GetString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A failure yields an empty string, which StartAsync treats as nothing to prepend to PATH.
    /// </summary>
    private static string ManagedToolPath()
    {
        try { return ToolFolders.PathValue(); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Blank lines are dropped, including the null that marks the end of a stream. Once the buffer
    /// passes 24,000 characters, the oldest 8,000 are removed before appending, so it stays near
    /// 24,000 characters plus one line.
    /// </summary>
    private static void Append(StringBuilder output, string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;
        lock (output)
        {
            if (output.Length > 24_000)
                output.Remove(0, Math.Min(8_000, output.Length));
            output.AppendLine(line);
        }
    }

    private static void TryKill(Process process)
    {
        // The whole tree is killed because the interpreter is only the parent of the real server
        // process; errors, such as a process that has already exited, are ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch { }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any quotes inside it.
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Takes a snapshot and clears the map under the lock, then kills and disposes each process
    /// outside it.
    /// </summary>
    public void Dispose()
    {
        RuntimeProcess[] all;
        lock (_gate)
        {
            all = _sessions.Values.ToArray();
            _sessions.Clear();
        }
        foreach (var session in all)
        {
            TryKill(session.Process);
            try { session.Process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// One record per started runtime; ProjectPath holds the normalized session key, and Output is
    /// the same builder the stream handlers append to.
    /// </summary>
    private sealed class RuntimeProcess
    {
        public required string ProjectPath { get; init; }
        public required string Framework { get; init; }
        public required int Port { get; init; }
        public required Process Process { get; init; }
        public required StringBuilder Output { get; init; }
    }
}
