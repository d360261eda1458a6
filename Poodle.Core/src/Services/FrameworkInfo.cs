/*
 * Holds a framework's key, display name and document root, with a fallback for plain folders.
 */
namespace Poodle.Core.Services;

public sealed record FrameworkInfo(string Key, string DisplayName, string DocumentRoot, string? Note = null, bool ServedByApache = true)
{
    /// <summary>
    /// Uses the folder itself as document root, with no note and ServedByApache left true.
    /// </summary>
    public static FrameworkInfo Unknown(string folder) => new("folder", "Project", folder);
}
