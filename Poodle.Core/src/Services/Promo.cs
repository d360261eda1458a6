namespace Poodle.Core.Services;

/// <summary>
/// The dashboard banner from the feed. A promo is nothing without its picture, so that is the
/// one field the feed insists on.
/// </summary>
public sealed class Promo
{
    public string ImageUrl { get; set; } = string.Empty;
    public string? LinkUrl { get; set; }
    public string? Title { get; set; }

    public bool IsUsable => !string.IsNullOrWhiteSpace(ImageUrl);
}
