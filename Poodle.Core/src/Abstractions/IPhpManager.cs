using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

/// <summary>
/// The installed PHP versions and the one the web server uses. VersionsChanged is raised after a
/// discovery or a switch, so pickers refresh without polling.
/// </summary>
public interface IPhpManager
{
    PhpVersion? Active { get; }
    IReadOnlyList<PhpVersion> Versions { get; }
    event EventHandler? VersionsChanged;
    Task<IReadOnlyList<PhpVersion>> DiscoverAsync(CancellationToken ct = default);
    /// <summary>
    /// Prepares every version's php.ini; returns one line per change so start-up can report them.
    /// </summary>
    Task<IReadOnlyList<string>> EnsureConfiguredAsync(CancellationToken ct = default);
    Task<bool> SwitchAsync(PhpVersion version, CancellationToken ct = default);
}
