namespace Poodle.Core.Services;

/// <summary>
/// One entry of the Tools catalogue, from the feed or the built-in list. Only Id and Name are
/// required; how it installs (winget id or a download page) is optional because some entries
/// are only links.
/// </summary>
public sealed class ToolInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? Summary { get; set; }
    public string? WingetId { get; set; }
    public string? DownloadUrl { get; set; }
    public string? HomeUrl { get; set; }
    public string? IconUrl { get; set; }
    public string? Version { get; set; }

    /// <summary>False for entries such as npm that ride along with another tool and must not remove it.</summary>
    public bool AllowUninstall { get; set; } = true;

    /// <summary>A feed entry without an id or a name cannot be shown or installed, so the feed drops it.</summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(Name);
}
