namespace Poodle.Core.Models;

/// <summary>
/// Why a managed service's process stopped on its own — the cause that the bare
/// <see cref="ServiceState.Stopped"/> state can't carry through a snapshot. <paramref name="Kind"/> is
/// the service it belongs to; <see cref="Reason"/> is a short explanatory sentence. Pure data.
/// </summary>
public sealed record ServiceFailure(
    ServiceKind Kind,
    string Reason,
    PortOwner? Conflict = null,
    string? LogExcerpt = null,
    string? ServiceName = null)
{
    /// <summary>True when the exit is really a known process holding the service's port.</summary>
    public bool IsPortConflict => Conflict is { IsFree: false };
}
