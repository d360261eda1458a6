namespace Poodle.Core.Models;

/// <summary>
/// What a check for a newer Poodle found. Error is set instead of throwing so the caller can show
/// it next to the button that asked.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool Available { get; init; }
    public string? LatestVersion { get; init; }
    public string? Error { get; init; }
}
