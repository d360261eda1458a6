/*
 * Contract for one controllable service. It exposes the service's kind, its definition and its
 * latest snapshot, and raises Changed with each new snapshot. Start, stop and restart each return
 * a nullable failure.
 */
using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

public interface IServiceController
{
    ServiceKind Kind { get; }
    ServiceDefinition Definition { get; }
    ServiceSnapshot Current { get; }
    event EventHandler<ServiceSnapshot> Changed;
    Task<ServiceFailure?> StartAsync(CancellationToken ct = default);
    Task<ServiceFailure?> StopAsync(CancellationToken ct = default);
    Task<ServiceFailure?> RestartAsync(CancellationToken ct = default);
    Task RefreshAsync(CancellationToken ct = default);
    void Reconfigure(ServiceDefinition definition);
}
