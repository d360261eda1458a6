/*
 * Contract for reading and editing the list of virtual hosts. Each add, remove and update reports
 * success as a bool, and two bulk calls rewrite ports or HTTPS settings across the hosts.
 */
using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

public interface IVirtualHostManager
{
    Task<IReadOnlyList<VirtualHost>> LoadAsync(CancellationToken ct = default);
    Task<bool> AddAsync(VirtualHost host, CancellationToken ct = default);
    Task<bool> RemoveAsync(VirtualHost host, CancellationToken ct = default);
    Task<bool> UpdateAsync(VirtualHost host, CancellationToken ct = default);
    Task<bool> SyncPortsAsync(int httpPort, int httpsPort, CancellationToken ct = default);
    Task<bool> SetHttpsForAllAsync(bool https, int httpsPort, CancellationToken ct = default);
}
