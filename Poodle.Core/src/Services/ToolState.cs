/*
 * Holds whether a tool is installed, its version (which may be null), and whether an update is
 * available.
 */
namespace Poodle.Core.Services;

public sealed record ToolState(bool Installed, string? Version, bool UpdateAvailable);
