namespace Poodle.App.ViewModels;

/// <summary>Sizes dos banners AdSense (oficiais Google). 2026-06-07.</summary>
public static class AdBannerSize
{
    /// <summary>Placar/Leaderboard 970×90 — bottom da área de conteúdo.</summary>
    public const double Width  = 970;
    /// <summary>
    /// Height pairs with Width as the 970×90 leaderboard; both are in WPF device-independent units,
    /// so change them together to keep the ad format.
    /// </summary>
    public const double Height = 90;
}
