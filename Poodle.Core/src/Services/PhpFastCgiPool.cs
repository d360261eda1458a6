/*
 * Keeps a table of php-cgi FastCGI processes keyed by port, guarded by one lock. EnsureAsync
 * registers a Worker under the port before any await, frees the port from a foreign php-cgi,
 * starts the process and waits for it to listen. Start and OnExited restart a process that exits
 * on its own while its Worker is still wanted and still the table's entry for that port. Stop,
 * Retain, StopAll and Dispose clear Wanted before killing, so the exit handler leaves those
 * processes down.
 */
using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// One php-cgi.exe per running PHP version. Each listens on its own port as a
/// FastCGI backend for nginx, so several versions work at once and switching
/// never restarts anything. Our own children only: nothing is found or killed
/// by its image name alone.
/// </summary>
public sealed class PhpFastCgiPool : IDisposable
{
    /// <summary>
    /// Guards _workers and the mutable fields of every Worker, which are also touched from Exited
    /// callbacks.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<int, Worker> _workers = new();
    /// <summary>
    /// Optional callback run on each newly started process; its exceptions are swallowed.
    /// </summary>
    private readonly Action<Process>? _adopt;

    public PhpFastCgiPool(Action<Process>? adopt = null) => _adopt = adopt;

    public IReadOnlyList<int> Ports
    {
        // Lists only ports whose process is running right now, so a worker that is still starting
        // or between restarts is left out.
        get { lock (_gate) return _workers.Values.Where(w => IsAlive(w.Process)).Select(w => w.Port).ToArray(); }
    }

    /// <summary>
    /// Make sure php-cgi is running from <paramref name="phpDirectory"/> on
    /// <paramref name="port"/>. Returns null on success, otherwise why not.
    /// A worker that exits on its own is restarted until it keeps crashing.
    /// </summary>
    public async Task<string?> EnsureAsync(string phpDirectory, int port,
        IPortScanner ports, CancellationToken ct)
    {
        if (!File.Exists(Path.Combine(phpDirectory, "php-cgi.exe")))
            return $"php-cgi.exe is missing in {phpDirectory}.";

        Worker worker;
        lock (_gate)
        {
            // A live worker from the same directory, compared case-insensitively, is kept as is; a
            // dead one or one from another directory is replaced.
            if (_workers.TryGetValue(port, out var existing))
            {
                if (IsAlive(existing.Process) &&
                    string.Equals(existing.Directory, phpDirectory, StringComparison.OrdinalIgnoreCase))
                    return null;

                existing.Wanted = false;             // the switch: quiet exit, no restart
                Kill(existing.Process);
                _workers.Remove(port);
            }

            // Registered before the awaits, so a concurrent Stop or EnsureAsync for this port can
            // supersede it; Start later checks that it is still the current entry.
            worker = new Worker { Directory = phpDirectory, Port = port };
            _workers[port] = worker;
        }

        var owner = await ports.WhoOwnsAsync(port, ct).ConfigureAwait(false);
        if (!owner.IsFree)
        {
            // The port is freed only when its owner's image name is php-cgi; any other owner makes
            // the call fail and unregisters the new worker.
            var name = Path.GetFileNameWithoutExtension(owner.ProcessName ?? string.Empty);
            if (!string.Equals(name, "php-cgi", StringComparison.OrdinalIgnoreCase))
            {
                lock (_gate) _workers.Remove(port);
                return $"Port {port} is used by {(string.IsNullOrEmpty(name) ? "another program" : name)}.";
            }
            try
            {
                using var old = Process.GetProcessById(owner.ProcessId);
                old.Kill(entireProcessTree: true);
            }
            catch { /* already gone */ }
            await ports.WaitUntilFreeAsync(port, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        }

        if (!Start(worker))
            return "php-cgi.exe could not be started.";

        if (await ports.WaitUntilListeningAsync(port, TimeSpan.FromSeconds(6), ct).ConfigureAwait(false))
        {
            PoodleLog.Info($"PHP FastCGI: {Path.GetFileName(phpDirectory)} on 127.0.0.1:{port}.");
            return null;
        }

        int? exited = null;
        // An exit code is reported only when the process has already died; one still running but
        // not listening gets the "did not listen" message and is then stopped.
        lock (_gate) if (!IsAlive(worker.Process)) exited = worker.LastExitCode;
        var reason = exited is { } code
            ? $"php-cgi.exe exited with code {code}."
            : $"php-cgi.exe did not listen on 127.0.0.1:{port}.";
        Stop(port);
        return reason;
    }

    /// <summary>Stop every worker whose port is not in <paramref name="keep"/>.</summary>
    public void Retain(IReadOnlyCollection<int> keep)
    {
        int[] stale;
        // Keys are snapshotted under the lock and stopped outside it, because Stop takes the lock
        // itself.
        lock (_gate) stale = _workers.Keys.Where(p => !keep.Contains(p)).ToArray();
        foreach (var p in stale) Stop(p);
    }

    public void Stop(int port)
    {
        Worker? worker;
        lock (_gate)
        {
            if (!_workers.Remove(port, out worker)) return;
            worker.Wanted = false;
        }
        Kill(worker.Process);
    }

    public void StopAll()
    {
        Worker[] all;
        // The table is emptied in one locked step; the kills run outside the lock.
        lock (_gate) { all = _workers.Values.ToArray(); _workers.Clear(); }
        foreach (var w in all) { w.Wanted = false; Kill(w.Process); }
    }

    private bool Start(Worker worker)
    {
        var startInfo = new ProcessStartInfo(
            Path.Combine(worker.Directory, "php-cgi.exe"),
            $"-b 127.0.0.1:{worker.Port}")
        {
            WorkingDirectory = worker.Directory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // The version's directory goes first on the child's PATH, and PHPRC points php at the
        // php.ini in that same directory.
        startInfo.Environment["PATH"] = path.Length > 0 ? worker.Directory + ";" + path : worker.Directory;
        startInfo.Environment["PHPRC"] = worker.Directory;
        // php-cgi forks this many children, each recycled after the request count below.
        startInfo.Environment["PHP_FCGI_CHILDREN"] = "4";
        startInfo.Environment["PHP_FCGI_MAX_REQUESTS"] = "1000";

        try
        {
            var process = Process.Start(startInfo);
            if (process is null) return false;
            try { _adopt?.Invoke(process); } catch { /* adopting is optional, never fails start */ }
            lock (_gate)
            {
                // If Stop or another EnsureAsync removed or replaced this worker while
                // Process.Start ran, the new process is killed and false is returned.
                var current = _workers.TryGetValue(worker.Port, out var w) && ReferenceEquals(w, worker);
                if (!worker.Wanted || !current)
                {
                    // Stopped while it was starting.
                    Kill(process);
                    process.Dispose();
                    return false;
                }
                worker.Process = process;
                worker.LastExitCode = null;
                // Keeps the times of the last five starts; OnExited compares the oldest against 30
                // seconds to spot a crash loop.
                worker.RecentStarts.Enqueue(DateTime.UtcNow);
                while (worker.RecentStarts.Count > 5) worker.RecentStarts.Dequeue();
            }
            // The handler captures this exact Process instance, so OnExited can tell a stale exit
            // from the current one.
            process.Exited += (_, _) => OnExited(worker, process);
            process.EnableRaisingEvents = true;
            return true;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"PHP FastCGI on {worker.Port}: {ex.Message}");
            return false;
        }
    }

    private void OnExited(Worker worker, Process process)
    {
        bool restart;
        lock (_gate)
        {
            // An exit from a process that is no longer the worker's current one, because it was
            // killed or replaced, only disposes it.
            if (ReferenceEquals(worker.Process, process))
            {
                worker.Process = null;
                try { worker.LastExitCode = process.ExitCode; } catch { /* cannot have exited yet */ }
            }
            else
            {
                try { process.Dispose(); } catch { /* ignore */ }
                return;
            }

            var current = _workers.TryGetValue(worker.Port, out var w) && ReferenceEquals(w, worker);
            // Example: starts at 0, 5, 10, 15 and 20 s, exit at 25 s: five starts, oldest 25 s
            // ago, under 30 s, so no restart.
            restart = worker.Wanted && current;
            // Crashing straight away on five starts in 30s: stop, the user can
            // see php-cgi itself. A switch (not wanted) never counts as a crash.
            if (restart && worker.RecentStarts.Count >= 5 &&
                DateTime.UtcNow - worker.RecentStarts.Peek() < TimeSpan.FromSeconds(30))
            {
                restart = false;
                PoodleLog.Warn($"PHP FastCGI on {worker.Port} keeps exiting; left stopped. " +
                               $"Check {worker.Directory}\\php.ini.");
            }
        }
        try { process.Dispose(); } catch { /* ignore */ }
        // Start runs outside the lock; it re-takes the lock and rechecks Wanted and the current
        // entry itself.
        if (restart) Start(worker);
    }

    private static void Kill(Process? process)
    {
        if (process is null) return;
        try
        {
            // HasExited is checked and errors are swallowed, so calling this on an exited or
            // unavailable process is harmless.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);      // the workers it forks too
        }
        catch { /* already gone */ }
    }

    private static bool IsAlive(Process? process)
    {
        if (process is null) return false;
        // A process whose state cannot be read counts as not alive.
        try { return !process.HasExited; } catch { return false; }
    }

    public void Dispose() => StopAll();

    /// <summary>
    /// One registration per port: Directory and Port are fixed, Process is null before start and
    /// after exit, and Wanted false makes any exit final.
    /// </summary>
    private sealed class Worker
    {
        public required string Directory { get; init; }
        public required int Port { get; init; }
        public Process? Process { get; set; }
        public int? LastExitCode { get; set; }
        public bool Wanted { get; set; } = true;
        public Queue<DateTime> RecentStarts { get; } = new();
    }
}
