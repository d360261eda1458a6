namespace Poodle.Core.Models;

/// <summary>A discovered project in a projects directory.</summary>
public sealed record ProjectInfo(
    string    Name,
    string    Path,
    ProjectType Type,
    string    Url,
    string?   Framework     = null)
{
    /// <summary>WAMP-compatible folder grouping key shown in the Projects menu.</summary>
    public string FrameworkKey { get; init; } = "folder";

    /// <summary>Short type label for display.</summary>
    public string TypeLabel => Type switch
    {
        ProjectType.Laravel   => "Laravel",
        ProjectType.WordPress => "WordPress",
        ProjectType.Php       => "PHP",
        ProjectType.Static    => "Static",
        _                     => "Project"
    };
}
