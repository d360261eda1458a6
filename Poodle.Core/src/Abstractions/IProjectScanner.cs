/*
 * Contract for discovering projects, streamed one at a time and cancellable.
 */
using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

public interface IProjectScanner
{
    IAsyncEnumerable<ProjectInfo> ScanAsync(CancellationToken ct = default);
}
