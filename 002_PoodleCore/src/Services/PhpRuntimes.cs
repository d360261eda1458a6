namespace Poodle.Core.Services;

/// <summary>
/// Looks up PHP runtimes by branch ("8.3"), which is how a site names the PHP it wants.
/// </summary>
public static partial class PhpRuntimes
{
    /// <summary>"8.3.12" gives "8.3"; a blank version gives null, a version with no dot is kept.</summary>
    public static string? Branch(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var parts = version.Trim().Split('.');
        return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : version.Trim();
    }
}
