namespace Poodle.Core.Models;

/// <summary>Represents an installed PHP version.</summary>
public sealed record PhpVersion(string Version, string Directory, string ExecutablePath)
{
    /// <summary>Full version string; defaults to the short version.</summary>
    public string FullVersion { get; init; } = Version;

    /// <summary>Path to the php.ini config.</summary>
    public string IniPath => Path.Combine(Directory, "php.ini");

    /// <summary>Path to the ext/ directory.</summary>
    public string ExtensionDirectory => Path.Combine(Directory, "ext");

    /// <summary>Apache LoadModule name hint, e.g. "php8_module". Null if unknown.</summary>
    public string? ApacheModule { get; init; }

    /// <summary>True when an Apache module is known for this version.</summary>
    public bool CanServeApache => ApacheModule != null;

    /// <summary>Human-readable label for UI.</summary>
    public string Label => CanServeApache ? Version : Version + " (CLI only)";

    /// <summary>
    /// Returns the short version so UI bindings and string formatting show "8.3" rather than the
    /// label or full version, even when FullVersion holds a longer string.
    /// </summary>
    public override string ToString() => Version;
}

/// <summary>Represents a PHP extension DLL found or loaded.</summary>
public sealed record PhpExtension(string Name, bool Enabled, int LineNumber);
