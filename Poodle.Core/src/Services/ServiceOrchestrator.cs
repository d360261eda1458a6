using System.Collections.Concurrent;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>Describes a service that was moved off an occupied port.</summary>
public sealed class PortMovedEventArgs : EventArgs
{
    public PortMovedEventArgs(ServiceKind kind, string serviceName, int from, int to, string takenBy)
    {
        Kind = kind;
        ServiceName = serviceName;
        From = from;
        To = to;
        TakenBy = takenBy;
    }

    public ServiceKind Kind { get; }
    public string ServiceName { get; }
    public int From { get; }
    public int To { get; }
    public string TakenBy { get; }
}

/// <summary>
/// Coordinates the managed services:
///
///   * Dependencies are started alongside their dependents, so a service that
///     needs another one does not have to wait for a manual start of it.
///   * Concurrent starts of the same service share one in-flight start.
/// </summary>
public sealed class ServiceOrchestrator
{
    private readonly IReadOnlyList<IServiceController> _services;

    /// <summary>Start (or join an in-flight Start) of one service.</summary>
    private System.Threading.Tasks.Task<ServiceFailure?> StartShared(
        IServiceController controller, CancellationToken ct)
    {
        // Runs the start after a yield, so the caller's first await resumes only after this task
        // is already stored in _starting, and the lock is never held while the controller does any
        // work.
        async System.Threading.Tasks.Task<ServiceFailure?> startAfterYield()
        {
            await System.Threading.Tasks.Task.Yield();
            return await controller.StartAsync(ct).ConfigureAwait(false);
        }
        lock (_startingGate)
        {
            // A completed task is replaced rather than reused, so a start that has finished (or
            // failed) can be retried; only a start still in flight is shared.
            if (_starting.TryGetValue(controller.Kind, out var inFlight)
                && !inFlight.IsCompleted)
            {
                return inFlight;
            }
            var task = startAfterYield();
            // Overwrites any completed entry for this kind; the dictionary keeps at most one task
            // per service.
            _starting[controller.Kind] = task;
            return task;
        }
    }

    /// <summary>In-flight Start tasks keyed by service, so concurrent Starts share one process.</summary>
    private readonly Dictionary<ServiceKind, System.Threading.Tasks.Task<ServiceFailure?>> _starting = [];
    private readonly object _startingGate = new();

    public ServiceOrchestrator(IEnumerable<IServiceController> services)
    {
        _services = services.ToArray();
        foreach (var controller in _services.OfType<ServiceControllerBase>())
            controller.PortMoved += (sender, e) => PortMoved?.Invoke(sender, e);
    }

    /// <summary>Raised when a start moved a service off a port that someone else held.</summary>
    public event EventHandler<PortMovedEventArgs>? PortMoved;

    public IReadOnlyList<IServiceController> Services => _services;

    /// <summary>
    /// Throws InvalidOperationException when no controller of that kind was supplied.
    /// </summary>
    public IServiceController this[ServiceKind kind] =>
        _services.First(s => s.Kind == kind);

    /// <summary>
    /// Services that must be started together with a given service.
    /// </summary>
    private static readonly Dictionary<ServiceKind, ServiceKind[]> Requires = new()
    {
        [ServiceKind.MySql] = [ServiceKind.Apache],
    };

    /// <summary>
    /// Starts the services that the given one depends on, then the service
    /// itself — concurrently. Only installed dependencies that are not already
    /// running or starting are started.
    /// </summary>
    public async Task<ServiceFailure?> StartWithDependenciesAsync(
        ServiceKind kind,
        CancellationToken ct = default)
    {
        var dependencies =
            new List<(ServiceKind Kind, System.Threading.Tasks.Task<ServiceFailure?> Start)>();
        if (Requires.TryGetValue(kind, out var needed))
        {
            foreach (var dependency in needed)
            {
                var controller = this[dependency];
                // A dependency already running or starting, or not installed, is left alone and
                // never reported as a failure.
                if (controller.Current.State is ServiceState.Running
                        or ServiceState.Starting
                    || !controller.Definition.IsInstalled)
                {
                    continue;
                }

                // The dependency start begins before the main service's start, and both run
                // concurrently; neither waits for the other.
                dependencies.Add((dependency, StartShared(controller, ct)));
            }
        }

        // The result of the requested service is what gets returned; dependency failures are only
        // logged.
        var result = await StartShared(this[kind], ct).ConfigureAwait(false);
        if (result is null)
        {
            WarmLocalUi(kind);
        }
        // Dependencies are awaited after the main service, so their failures never hide or replace
        // the main result.
        foreach (var (dependency, start) in dependencies)
        {
            try
            {
                var failure = await start.ConfigureAwait(false);
                if (failure is not null)
                {
                    PoodleLog.Warn($"{dependency} did not start alongside {kind}: {failure.Reason}");
                }
                else
                {
                    WarmLocalUi(dependency);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                PoodleLog.Warn($"{dependency} did not start alongside {kind}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Queues background requests to the local web pages of a service that has
    /// just started, so their first hit is not paid for by the user.
    /// </summary>
    private void WarmLocalUi(ServiceKind kind)
    {
        try
        {
            var apache = this[ServiceKind.Apache].Definition;
            var port = apache.Port;
            // A port of zero or below is treated as 80, the default HTTP port.
            if (port <= 0)
            {
                port = 80;
            }
            var baseUrl = port == 80 ? "http://localhost/" : $"http://localhost:{port}/";

            if (kind == ServiceKind.Apache)
            {
                LocalWebWarmup.Queue(baseUrl);
                LocalWebWarmup.Queue(port == 80
                    ? "http://localhost/phpmyadmin/"
                    : $"http://localhost:{port}/phpmyadmin/");
            }
            else if (kind == ServiceKind.MySql)
            {
                // MySQL warms only the phpMyAdmin page, which is served through Apache's port.
                LocalWebWarmup.Queue(port == 80
                    ? "http://localhost/phpmyadmin/"
                    : $"http://localhost:{port}/phpmyadmin/");
            }
            else if (kind == ServiceKind.Mailpit)
            {
                var web = this[ServiceKind.Mailpit].Definition;
                var sp = web.SecondaryPort;
                // Mailpit's web page lives on its secondary port; nothing is queued when that is
                // zero or below.
                if (sp > 0)
                {
                    LocalWebWarmup.Queue($"http://localhost:{sp}/");
                }
            }
            else if (kind == ServiceKind.Tomcat)
            {
                var tomcat = this[ServiceKind.Tomcat].Definition;
                var tport = tomcat.Port;
                if (tport > 0)
                {
                    LocalWebWarmup.Queue($"http://localhost:{tport}/");
                }
            }
        }
        catch
        {
            // Pre-warm is best-effort; never fail the user's Start action.
        }
    }

    /// <summary>
    /// Starts only if the service is not already running, so callers never
    /// disturb a running service and only bring up what is missing.
    /// </summary>
    public async Task<bool> EnsureRunningAsync(ServiceKind kind, CancellationToken ct = default)
    {
        var controller = this[kind];
        // Only Running counts as up; a service that is Starting joins its in-flight start through
        // StartShared instead.
        if (controller.Current.State == ServiceState.Running)
        {
            return true;
        }

        // A service that is not installed gives false without any start attempt.
        if (!controller.Definition.IsInstalled)
        {
            return false;
        }

        var result = await StartShared(controller, ct).ConfigureAwait(false);
        if (result is null)
        {
            WarmLocalUi(kind);
        }
        return result is null;
    }

    /// <summary>
    /// Starts every installed service. Returns the failures; an empty list
    /// means all requested services started.
    /// </summary>
    public async Task<IReadOnlyList<ServiceFailure>> StartAllAsync(
        CancellationToken ct = default)
    {
        var installed = _services.Where(s => s.Definition.IsInstalled).ToArray();
        // Task.WhenAll keeps input order, so results[i] belongs to installed[i].
        var results = await Task.WhenAll(
            installed.Select(s => StartShared(s, ct))).ConfigureAwait(false);
        for (var i = 0; i < installed.Length; i++)
        {
            if (results[i] is null)
            {
                WarmLocalUi(installed[i].Kind);
            }
        }
        return results.Where(r => r is not null).Cast<ServiceFailure>().ToArray();
    }

    /// <summary>
    /// Stops every service that is active.
    /// </summary>
    public async Task<IReadOnlyList<ServiceFailure>> StopAllAsync(
        CancellationToken ct = default)
    {
        // ToArray snapshots the active services before any stop changes their state.
        var results = await Task.WhenAll(
            _services.Where(s => s.Current.IsActive).ToArray().Select(s => s.StopAsync(ct)))
            .ConfigureAwait(false);
        return results.Where(r => r is not null).Cast<ServiceFailure>().ToArray();
    }

    public async Task<IReadOnlyList<ServiceFailure>> RestartAllAsync(
        CancellationToken ct = default)
    {
        // Captured before stopping, so only the services that were active get started again.
        var running = _services.Where(s => s.Current.IsActive).ToArray();
        // With nothing active, a restart becomes a start of every installed service.
        if (running.Length == 0)
        {
            return await StartAllAsync(ct).ConfigureAwait(false);
        }

        var stopFailures = await StopAllAsync(ct).ConfigureAwait(false);
        // If any stop fails, nothing is started again and only the stop failures are returned.
        if (stopFailures.Count > 0)
        {
            return stopFailures;
        }

        var results = await Task.WhenAll(
            running.Select(s => StartShared(s, ct))).ConfigureAwait(false);
        for (var i = 0; i < running.Length; i++)
        {
            if (results[i] is null)
            {
                WarmLocalUi(running[i].Kind);
            }
        }
        return results.Where(r => r is not null).Cast<ServiceFailure>().ToArray();
    }

    public Task RefreshAllAsync(CancellationToken ct = default) =>
        Task.WhenAll(_services.Select(s => s.RefreshAsync(ct)));

    /// <summary>
    /// Pushes a changed configuration to the services.
    /// </summary>
    public void Reconfigure(PoodleSettings settings)
    {
        // Each built definition is matched to its controller by kind; a kind with no controller
        // throws.
        foreach (var definition in StackLocator.BuildDefinitions(settings, false))
        {
            _services.First(s => s.Kind == definition.Kind).Reconfigure(definition);
        }
    }
}
