namespace Poodle.Core.Models;

/// <summary>
/// One accent the user can pick. A blend runs from <see cref="Hex"/> to <see cref="Hex2"/>; a solid
/// colour has the same value in both, so the theme can always read two stops. A custom colour is
/// an option whose key is its own hex, which is why the key alone is enough to store it.
/// </summary>
public sealed class AccentOption
{
    public AccentOption(string key, string name, string hex, string? hex2 = null)
    {
        Key = key;
        Name = name;
        Hex = hex;
        Hex2 = hex2 ?? hex;
        IsGradient = hex2 is not null;
    }

    public string Key { get; }

    /// <summary>The label the settings picker shows.</summary>
    public string Name { get; }

    public string Hex { get; }

    public string Hex2 { get; }

    public bool IsGradient { get; }
}

/// <summary>
/// The accents, a sibling of <see cref="AppearanceCatalog"/>: the designs name their accent by key,
/// and the settings store only a key, so every reader goes through <see cref="Resolve"/>.
/// </summary>
public static class AccentPalette
{
    /// <summary>Solid colours. The first is the fallback for an unknown key.</summary>
    public static IReadOnlyList<AccentOption> Solid { get; } =
    [
        new("orange",  "Orange",  "#F97316"),
        new("amber",   "Amber",   "#F59E0B"),
        new("rose",    "Rose",    "#F43F5E"),
        new("violet",  "Violet",  "#8B5CF6"),
        new("indigo",  "Indigo",  "#6366F1"),
        new("blue",    "Blue",    "#3B82F6"),
        new("sky",     "Sky",     "#0EA5E9"),
        new("teal",    "Teal",    "#14B8A6"),
        new("emerald", "Emerald", "#10B981"),
        new("slate",   "Slate",   "#64748B"),
        new("mono",    "Mono",    "#3F3F46"),
    ];

    /// <summary>Two-colour blends, shown on their own row in the picker.</summary>
    public static IReadOnlyList<AccentOption> Blends { get; } =
    [
        new("sunset", "Sunset", "#F97316", "#EC4899"),
        new("ocean",  "Ocean",  "#0EA5E9", "#14B8A6"),
        new("aurora", "Aurora", "#8B5CF6", "#06B6D4"),
        new("berry",  "Berry",  "#EC4899", "#8B5CF6"),
    ];

    public static IReadOnlyList<AccentOption> All { get; } = [.. Solid, .. Blends];

    /// <summary>
    /// A palette key (any case) gives its option; a hex gives a custom solid option keyed by the
    /// normalised hex; anything else gives the first solid colour, so a stale setting never leaves
    /// the app without an accent.
    /// </summary>
    public static AccentOption Resolve(string? key)
    {
        var known = Find(key);
        if (known is not null) return known;
        var hex = NormalizeHex(key);
        return hex is null ? Solid[0] : new AccentOption(hex, "Custom", hex);
    }

    /// <summary>True when the key is the user's own colour rather than a palette entry.</summary>
    public static bool IsCustom(string? key) => Find(key) is null && NormalizeHex(key) is not null;

    /// <summary>
    /// Accepts "#RGB", "#RRGGBB" or either without the '#', and gives "#RRGGBB" in upper case, so
    /// the same colour typed two ways is stored once; null when the text is no colour.
    /// </summary>
    public static string? NormalizeHex(string? value)
    {
        var text = value?.Trim().TrimStart('#');
        if (text is null || !text.All(Uri.IsHexDigit)) return null;
        if (text.Length == 3) text = string.Concat(text.Select(c => new string(c, 2)));
        return text.Length == 6 ? "#" + text.ToUpperInvariant() : null;
    }

    private static AccentOption? Find(string? key) =>
        All.FirstOrDefault(a => a.Key.Equals(key?.Trim(), StringComparison.OrdinalIgnoreCase));
}
