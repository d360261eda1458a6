namespace Poodle.Core.Models;

/// <summary>The catalog of design keys, looks and card styles. (MSIX-safe: plain in-memory data.)</summary>
public static class AppearanceCatalog
{
    /// <summary>
    /// The resolvers match keys case-insensitively and treat a null key as empty, which matches no
    /// entry. An unmatched key returns the first entry of its list, not these constants. For card
    /// styles that first entry is "glass", so an unknown card key resolves to Glass rather than
    /// this "solid" default. Keep this value present in CardStyles so it resolves to itself.
    /// </summary>
    public const string DefaultCardStyle = "solid";
    /// <summary>
    /// This equals BottomBars[0], so an unknown or null bottom-bar key and this default both land
    /// on Tabs. Reordering BottomBars changes the fallback but not this constant.
    /// </summary>
    public const string DefaultBottomBar = "segmented";
    /// <summary>
    /// This equals Designs[0], which ResolveDesign returns for unknown keys. It is also the design
    /// of Looks[0], so LookForDesign maps it to Studio.
    /// </summary>
    public const string DefaultDesign    = "studio";
    /// <summary>
    /// This equals Looks[0], the fallback of ResolveLook and LookForDesign. Both looks' design and
    /// bottom-bar keys must exist in Designs and BottomBars, or their resolvers fall back silently.
    /// </summary>
    public const string DefaultLook      = "studio";

    /// <summary>Card surface styles. Order defines the picker order.</summary>
    public static IReadOnlyList<CardStyleOption> CardStyles { get; } =
    [
        new("glass",    "Glass"),
        new("frosted",  "Frosted"),
        new("solid",    "Solid"),
        new("elevated", "Elevated"),
        new("outline",  "Outline"),
        new("tinted",   "Tinted"),
    ];

    /// <summary>The dashboard's bottom-bar styles — the single source of truth for the picker.</summary>
    public static IReadOnlyList<CardStyleOption> BottomBars { get; } =
    [
        new("segmented", "Tabs"),
        new("tiles",     "Tiles"),
        new("dock",      "Dock"),
        new("pills",     "Pills"),
        new("icons",     "Icons"),
        new("sidebar",   "Sidebar"),
    ];

    /// <summary>The looks — whole-UI personas. Each fixes a design and a bottom bar.</summary>
    public static IReadOnlyList<LookOption> Looks { get; } =
    [
        new("studio", "Poodle Studio", "studio", "sidebar"),
        new("web",    "Poodle Web",    "site",   "segmented"),
    ];

    /// <summary>The designs, each with its accent palette key. Order defines the picker order.</summary>
    public static IReadOnlyList<DesignOption> Designs { get; } =
    [
        new("studio",  "Poodle Studio", "orange"),
        new("site",    "Poodle Web",    "orange"),
        new("classic", "Classic",       "orange"),
        new("soft",    "Soft",          "indigo"),
        new("minimal", "Minimal",       "slate"),
        new("compact", "Compact",       "blue"),
        new("fluent",  "Fluent",        "sky"),
        new("bubble",  "Bubble",        "violet"),
        new("bold",    "Bold",          "amber"),
        new("airy",    "Airy",          "teal"),
    ];

    /// <summary>Resolves a bottom-bar key to its option; falls back to segmented.</summary>
    public static CardStyleOption ResolveBottomBar(string? key) =>
        BottomBars.FirstOrDefault(c => c.Key.Equals(key ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        ?? BottomBars[0];

    /// <summary>Resolves a card style key to its option; falls back to the first style in the list.</summary>
    public static CardStyleOption ResolveCardStyle(string? key) =>
        CardStyles.FirstOrDefault(c => c.Key.Equals(key ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        ?? CardStyles[0];

    /// <summary>Resolves a look key to its option; falls back to Studio.</summary>
    public static LookOption ResolveLook(string? key) =>
        Looks.FirstOrDefault(l => l.Key.Equals(key ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        ?? Looks[0];

    /// <summary>The look that uses the given design (first match), for labelling a bare `control.design` save.</summary>
    public static LookOption LookForDesign(string? design) =>
        Looks.FirstOrDefault(l => l.Design.Equals(design ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        ?? Looks[0];

    /// <summary>Resolves a design key to its option; falls back to Studio.</summary>
    public static DesignOption ResolveDesign(string? key) =>
        Designs.FirstOrDefault(d => d.Key.Equals(key ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        ?? Designs[0];
}
