using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

/// <summary>
/// Answers who holds a TCP port, and waits for a port to open or close, so a start can name the
/// program in the way instead of failing blind.
/// </summary>
public interface IPortScanner
{
    Task<bool> IsListeningAsync(int port, CancellationToken ct = default);
    Task<bool> WaitUntilListeningAsync(int port, TimeSpan timeout, CancellationToken ct = default);
    Task<bool> WaitUntilFreeAsync(int port, TimeSpan timeout, CancellationToken ct = default);
    Task<PortOwner> WhoOwnsAsync(int port, CancellationToken ct = default);
    Task<IReadOnlyDictionary<int, PortOwner>> WhoOwnsAsync(IEnumerable<int> ports, CancellationToken ct = default);
}
