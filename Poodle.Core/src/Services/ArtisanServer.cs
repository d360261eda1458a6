using System.Diagnostics;
using System.IO;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Native;

namespace Poodle.Core.Services;

/// <summary>A running 'artisan serve': the project, the host and port it answers on, and its URL.</summary>
public sealed record ArtisanSession(string ProjectPath, string Host, int Port, string Url);

/// <summary>
/// One 'artisan serve' per Laravel project — a real process the user owns, bound to 0.0.0.0 so
/// the LAN can reach it, on the port WE chose (Laragon-style 8000) rather than an OS-assigned one.
///
/// Lifetimes are strict and deliberately limited: started on demand, assigned to the job object,
/// killed at shutdown or when stopped. Nothing here runs while Poodle is merely open — only a
/// project the user asked to serve is ever started.
/// </summary>
public sealed class ArtisanServer : IDisposable
{
    /// <summary>
    /// Keys are always run through Normalise first, and the comparer ignores case, so differently
    /// spelled paths to one project share one entry.
    /// </summary>
    private readonly Dictionary<string, Running> _running = new(StringComparer.OrdinalIgnoreCase);
    private readonly IPortScanner _ports;
    private readonly JobObject _job;
    private readonly ProjectTools _tools;
    /// <summary>
    /// Start and stop are serialised on this one-slot gate, so two concurrent starts for one
    /// project cannot both pass the lookup and launch two servers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ArtisanServer(IPortScanner ports, JobObject job, ProjectTools tools)
    {
        _ports = ports;
        _job = job;
        _tools = tools;
    }

    /// <summary>
    /// Both the 'artisan' file and the 'public' folder must exist. An empty or whitespace folder is
    /// rejected before any file-system check.
    /// </summary>
    public static bool IsLaravel(string folder)
        => !string.IsNullOrWhiteSpace(folder)
           && File.Exists(Path.Combine(folder, "artisan"))
           && Directory.Exists(Path.Combine(folder, "public"));

    /// <summary>The public folder — what the document root should point at for Laravel.</summary>
    public static string DocumentRootFor(string folder)
    {
        var pub = Path.Combine(folder, "public");
        // A project without a public folder falls back to its own folder rather than a path that
        // does not exist.
        return Directory.Exists(pub) ? pub : folder;
    }

    public ArtisanSession? SessionFor(string projectPath)
        => _running.TryGetValue(Normalise(projectPath), out var r) ? r.Session : null;

    public bool IsRunning(string projectPath)
    {
        var known = _running.TryGetValue(Normalise(projectPath), out var r) ? r : null;
        return known is not null && !known.Process.HasExited;
    }

    public async Task<ArtisanSession?> StartAsync(string projectPath, string? hostName = null,
        int preferredPort = 8000, CancellationToken ct = default)
    {
        if (!IsLaravel(projectPath))
        {
            PoodleLog.Warn($"artisan serve: {projectPath} is not a Laravel project.");
            return null;
        }

        // A missing runtime returns before the gate is taken, so a misconfigured project never
        // blocks other starts.
        var version = _tools.PhpFor(projectPath, out var pinNote);
        if (version is null)
        {
            PoodleLog.Warn($"artisan serve: {pinNote ?? "no PHP runtime is configured."}");
            return null;
        }

        if (pinNote is not null)
            PoodleLog.Info($"artisan serve: {pinNote}");

        var php = version.ExecutablePath;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var key = Normalise(projectPath);

            // A recorded process that has since exited is dropped, so the code below starts a
            // fresh one instead of returning a dead session.
            if (_running.TryGetValue(key, out var existing))
            {
                if (!existing.Process.HasExited)
                    return existing.Session;   // already up — hand back the same session
                _running.Remove(key);
            }

            // Laravel often serves more than one app, so find a FREE port rather than reusing 8000.
            var port = await FindFreePortAsync(preferredPort, ct).ConfigureAwait(false);
            if (port == 0)
            {
                PoodleLog.Warn($"artisan serve: no free port near {preferredPort}");
                return null;
            }

            var psi = new ProcessStartInfo(php, $"artisan serve --host=0.0.0.0 --port={port}")
            {
                WorkingDirectory = projectPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            // The runtime's own folder goes first on PATH, so anything the server runs as bare
            // 'php' gets this same runtime.
            var phpDir = Path.GetDirectoryName(php);
            // The ';' separator is the Windows PATH form. With an empty PATH, the runtime folder
            // alone becomes the PATH.
            var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            psi.Environment["PATH"] = currentPath.Length > 0 ? phpDir + ";" + currentPath : phpDir!;

            var process = Process.Start(psi);
            if (process is null)
                return null;

            // The process joins the job before anything else can fail, so even an early error path
            // leaves no orphaned server.
            _job.Assign(process);   // dies with Poodle, however it dies
            // Both streams are redirected, so they must be drained. Otherwise a full pipe could
            // stall the server while it writes logs.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // On 0.0.0.0 other devices reach the project by the caller's host name; without one
            // the URL uses localhost.
            var host = string.IsNullOrWhiteSpace(hostName) ? "localhost" : hostName.Trim();

            var session = new ArtisanSession(projectPath, host, port, $"http://{host}:{port}");

            // Wait until the port actually answers.
            if (!await _ports.WaitUntilListeningAsync(port, TimeSpan.FromSeconds(20), ct).ConfigureAwait(false))
            {
                PoodleLog.Warn($"artisan serve: nothing listening on {port} after 20s.");
                // A server that never answered is killed and never recorded, so the next start
                // tries again cleanly.
                TryKill(process);
                return null;
            }

            // The process is recorded only once its port answers, so SessionFor never returns a
            // half-started server.
            _running[key] = new Running(process, session);
            PoodleLog.Info($"artisan serve: {Path.GetFileName(projectPath)} on {session.Url}");
            return session;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"artisan serve failed: {ex.Message}");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(string projectPath)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var key = Normalise(projectPath);
            // Stopping a project that is not recorded does nothing.
            if (!_running.Remove(key, out var r))
                return;

            TryKill(r.Process);
            PoodleLog.Info($"artisan serve stopped for {Path.GetFileName(projectPath)}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<int> FindFreePortAsync(int preferred, CancellationToken ct)
    {
        // Privileged ports below 1024 fall back to 8000. The scan covers 40 ports, e.g. 8000
        // through 8039, and 0 means none was free.
        var start = preferred >= 1024 ? preferred : 8000;
        for (var port = start; port < start + 40; port++)
        {
            var owner = await _ports.WhoOwnsAsync(port, ct).ConfigureAwait(false);
            if (owner.IsFree)
                return port;
        }
        return 0;
    }

    private static string Normalise(string path)
    {
        // Trimming the trailing separator makes "C:\app\" and "C:\app" the same key. A path
        // GetFullPath rejects is used unchanged.
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
        catch { return path; }
    }

    private static void TryKill(Process process)
    {
        // The handle is disposed whether the kill succeeded, failed, or the process had already
        // exited.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch { /* already gone, or access denied */ }
        finally { process.Dispose(); }
    }

    public void Dispose()
    {
        foreach (var r in _running.Values)
            TryKill(r.Process);
        _running.Clear();
        _gate.Dispose();
    }

    private sealed record Running(Process Process, ArtisanSession Session);
}
