namespace Poodle.Core.Services;

/// <summary>
/// A notification from the feed. The feed builds an empty one for an entry it cannot read, and
/// <see cref="IsUsable"/> is how it drops those.
/// </summary>
public sealed class Notice
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string? LinkUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? PublishedAt { get; set; }

    /// <summary>"warning", "update" or anything else for a plain notice.</summary>
    public string? Level { get; set; }

    public bool IsUsable => !string.IsNullOrWhiteSpace(Id) &&
        (!string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Body));
}
