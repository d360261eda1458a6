namespace Poodle.Core.Models;

/// <summary>
/// A point-in-time reading of a service. Instances are immutable values; consumers compare snapshots
/// to decide when to re-render.
/// </summary>
public readonly record struct ServiceSnapshot(
    ServiceKind Kind,
    ServiceState State,
    int ProcessId,
    int Port,
    double CpuPercent,
    long WorkingSetBytes,
    TimeSpan Uptime,
    string? Message)
{
    /// <summary>Snapshot for a service that has no live process.</summary>
    public static ServiceSnapshot Stopped(ServiceKind kind, int port) =>
        new(kind, ServiceState.Stopped, 0, port, 0d, 0L, TimeSpan.Zero, null);

    /// <summary>True when the service is Running, Starting or Degraded (i.e. it has a live process).</summary>
    public bool IsActive => State is ServiceState.Running or ServiceState.Starting or ServiceState.Degraded;
}
