/*
 * Switches the application's string resources between language dictionaries by replacing one
 * merged ResourceDictionary in place. It also sets the UI culture and raises LanguageChanged so
 * listeners can refresh text and flow direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Poodle.App.Services;

public sealed class LocalizationService
{
    private static readonly Dictionary<string, string> Files =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "Localization/Strings.en.xaml",
            ["ckb"] = "Localization/Strings.ckb.xaml",
            ["badini"] = "Localization/Strings.badini.xaml",
            ["ar"] = "Localization/Strings.ar.xaml"
        };

    private ResourceDictionary? _current;

    public string Language { get; private set; } = "en";

    public bool IsRightToLeft =>
        Language is "ckb" or "badini" or "ar" or "fa";

    public FlowDirection FlowDirection =>
        IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public event EventHandler? LanguageChanged;

    public void Apply(string language)
    {
        // The lookup ignores case; an unknown key falls back to English.
        if (!Files.TryGetValue(language, out var relative))
        {
            language = "en";
            relative = Files["en"];
        }

        // After the first successful apply, asking again for the current language does nothing.
        if (_current != null && Language == language)
            return;
        Language = language;

        var dictionary = new ResourceDictionary
        {
            Source = new Uri(relative, UriKind.Relative)
        };

        var merged = Application.Current.Resources.MergedDictionaries;
        // On the first call this finds a dictionary already merged at startup by its Str.Lang.Name
        // key, so it is replaced rather than stacked; if there is none, the new one is appended.
        _current ??= merged.FirstOrDefault(d => d.Contains("Str.Lang.Name"));
        var index = _current == null ? -1 : merged.IndexOf(_current);
        if (index >= 0)
            merged[index] = dictionary;
        else
            merged.Add(dictionary);
        _current = dictionary;

        // Both Kurdish keys map to the ckb-IQ culture; any other key is used as the culture name
        // directly.
        var culture = language is "ckb" or "badini" ? "ckb-IQ" : language;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        }
        catch (CultureNotFoundException)
        {
            // keep the inherited culture; direction still follows the key
        }

        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
