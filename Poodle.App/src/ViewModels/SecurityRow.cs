using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>One item of the security audit, with its texts looked up for the current language.</summary>
public sealed class SecurityRow
{
    public SecurityRow(SecurityItem item) => Item = item;

    public SecurityItem Item { get; }
    public string Key => Item.Key;
    public bool IsOk => Item.IsOk;
    public bool Applies => Item.Applies;
    /// <summary>
    /// Items that do not apply are never counted as needing a fix, even when they are not ok.
    /// </summary>
    public bool NeedsFix => Item.Applies && !Item.IsOk;

    public string Title => Localized("Str.Sec." + Item.Key, Item.Key);

    /// <summary>
    /// "shield" in Detail takes priority over the ok and bad hints; an item that does not apply
    /// reads as ok. A missing hint key gives an empty hint.
    /// </summary>
    public string Hint => Localized(
        "Str.Sec." + Item.Key + (Item.Detail == "shield" ? ".Shield" : Item.IsOk || !Item.Applies ? ".Ok" : ".Bad"),
        string.Empty);

    /// <summary>
    /// Falls back first to the shared fix label and then to the word "Fix".
    /// </summary>
    public string FixText => Localized("Str.Sec." + Item.Key + ".Fix", Localized("Str.Sec.Fix", "Fix"));

    /// <summary>Looks a key up the way XAML would, tolerating its absence.</summary>
    private static string Localized(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}
