namespace Poodle.Core.Models;

/// <summary>
/// One downloadable build in the update manifest.
/// </summary>
public sealed class UpdatePackage
{
    /// <summary>Absolute URL the file is served from.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Lowercase hex SHA-256 of the file, without any 0x prefix.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>Expected byte length; 0 when unknown.</summary>
    public long Size { get; set; }

    /// <summary>True when the package has a URL and a 64-character checksum.</summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(Url) && Sha256.Length == 64;
}

/// <summary>
/// What the update feed says is current. One manifest carries both the portable build and the
/// installer.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>Feed format version.</summary>
    public int Schema { get; set; } = 1;

    /// <summary>The release channel.</summary>
    public string Channel { get; set; } = "stable";

    /// <summary>The newest version.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Release date in yyyy-MM-dd, shown next to the version.</summary>
    public string Released { get; set; } = string.Empty;

    /// <summary>Plain-text release notes (English).</summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>Kurdish Sorani for Notes.</summary>
    public string NotesCkb { get; set; } = string.Empty;

    /// <summary>Marks an update that must be installed.</summary>
    public bool Mandatory { get; set; }

    /// <summary>The portable build, or null when not published.</summary>
    public UpdatePackage? App { get; set; }

    /// <summary>The installer, or null when not published.</summary>
    public UpdatePackage? Setup { get; set; }

    /// <summary>The package to take: App when usable, otherwise Setup when usable, else null.</summary>
    public UpdatePackage? Preferred => App is not null && App.IsUsable ? App : (Setup is not null && Setup.IsUsable ? Setup : null);

    /// <summary>True when only the installer is usable.</summary>
    public bool PrefersInstaller => (App is null || !App.IsUsable) && (Setup is not null && Setup.IsUsable);
}
