using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Poodle.Core.Models;

namespace Poodle.App.Services;

/// <summary>Applies the light, dark, or system theme by swapping themed resource dictionaries at runtime.</summary>
public sealed class ThemeManager
{
    /// <summary>
    /// The Windows personalization key read by SystemPrefersDark to follow the system theme.
    /// </summary>
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static readonly Uri LightUri = new("Themes/Palette.Light.xaml", UriKind.Relative);
    private static readonly Uri DarkUri = new("Themes/Palette.Dark.xaml", UriKind.Relative);

    /// <summary>
    /// The palette dictionary currently merged in. It stays null until the first Apply, which
    /// forces that first swap to run.
    /// </summary>
    private ResourceDictionary? _current;
    /// <summary>
    /// The design dictionary currently merged in. While it is null, ApplyDesign always runs, and
    /// ApplyFontResources has no hero title size to scale.
    /// </summary>
    private ResourceDictionary? _design;

    public AppTheme Applied { get; private set; }
    public bool IsDark { get; private set; }
    /// <summary>The accent currently applied to the brush resources.</summary>
    public AccentOption Accent { get; private set; } = AccentPalette.Resolve(null);

    /// <summary>Raised after a theme swap completes so themed assets can regenerate (icons).</summary>
    public event EventHandler? ThemeChanged;
    /// <summary>Raised after an accent change so accent-derived assets can regenerate (icon).</summary>
    public event EventHandler? AccentChanged;
    /// <summary>Raised after a design change so design-derived assets can regenerate (icon).</summary>
    public event EventHandler? DesignChanged;
    /// <summary>Raised after the navigation bar or layout visibility changes.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>The design currently applied; its corner and spacing tokens feed the whole window.</summary>
    public DesignOption Design { get; private set; } = AppearanceCatalog.ResolveDesign(null);
    /// <summary>The card treatment currently applied to the surface material tokens.</summary>
    public CardStyleOption CardStyle { get; private set; } = AppearanceCatalog.ResolveCardStyle(null);
    /// <summary>
    /// The bar key last written. It is null until the first ApplyBottomBar, so ApplyDashboardShape
    /// treats the bar as neither sidebar nor segmented until then.
    /// </summary>
    private string? _appliedBar;
    private string? _appliedCardStyle;

    public ThemeManager()
    {
        // Follow the system theme while the user has chosen it.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only General preference changes are acted on, and only while the user follows the
            // system. A fixed light or dark choice ignores the event.
            if (Applied != AppTheme.System || e.Category != UserPreferenceCategory.General)
            {
                return;
            }
            // SystemEvents raises this off the UI thread, so the swap is queued onto the
            // dispatcher. Apply re-reads the registry and returns early if the dark flag did not
            // change.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Apply(AppTheme.System)));
        };
    }

    /// <summary>
    /// Shows exactly one navigation bar.
    /// </summary>
    public void ApplyBottomBar(string? key)
    {
        string resolved = AppearanceCatalog.ResolveBottomBar(key).Key;
        ResourceDictionary? resources = Application.Current?.Resources;
        // When no application resources exist yet, _appliedBar is left unset, so a later call
        // still applies. A repeat of the same bar changes nothing and raises no event.
        if (resources is null || resolved == _appliedBar)
        {
            return;
        }
        _appliedBar = resolved;
        // Sidebar and NotSidebar are exact opposites, so exactly one of them is visible.
        bool sidebar = resolved == "sidebar";
        resources["Bar.Sidebar"] = sidebar ? Visibility.Visible : Visibility.Collapsed;
        resources["Bar.NotSidebar"] = sidebar ? Visibility.Collapsed : Visibility.Visible;
        // This runs after _appliedBar is updated because the dashboard size depends on the new
        // bar.
        ApplyDashboardShape(resources);
        resources["Bar.Segmented"] = resolved == "segmented" ? Visibility.Visible : Visibility.Collapsed;
        // Persistent navigation is one pane switch; the tile launcher stays out of it.
        resources["Nav.Persistent"] = resolved is "segmented" or "sidebar" ? Visibility.Visible : Visibility.Collapsed;
        resources["Bar.Tiles"] = resolved == "tiles" ? Visibility.Visible : Visibility.Collapsed;
        resources["Bar.Dock"] = resolved == "dock" ? Visibility.Visible : Visibility.Collapsed;
        resources["Bar.Pills"] = resolved == "pills" ? Visibility.Visible : Visibility.Collapsed;
        resources["Bar.Icons"] = resolved == "icons" ? Visibility.Visible : Visibility.Collapsed;
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The two appearance knobs that are not palettes: the typeface and the type size.
    /// Both write the shared resources that every window style already reads, so the
    /// whole app follows without an edit to a single view.
    /// </summary>
    public void ApplyFonts(string? family, int scalePercent, bool bold)
    {
        // A null or whitespace family becomes empty, which means "bundled and system faces only".
        string chosenFamily = family?.Trim() ?? string.Empty;
        // Out-of-range sizes are pinned, not rejected. For example, 200 becomes 125 and 50 becomes
        // 85.
        int chosenScale = Math.Clamp(scalePercent, 85, 125);

        // Re-raising this would rebuild every font on a no-op save.
        if (_fontsApplied && chosenFamily == _fontFamily && chosenScale == _fontScale && bold == _boldText)
        {
            return;
        }

        // The state is stored before ApplyFontResources reads it. ApplyDesign also calls that
        // method, and it relies on these fields.
        _fontFamily = chosenFamily;
        _fontScale = chosenScale;
        _boldText = bold;
        _fontsApplied = true;
        ApplyFontResources();
    }

    private bool _boldText;
    private bool _fontsApplied;

    /// <summary>
    /// Only keys written here are recorded, so RemoveOwn never deletes a resource that a dictionary
    /// or another method put there. An equal value is not rewritten, which avoids a resource change
    /// notification for every window.
    /// </summary>
    private void SetOwn(ResourceDictionary resources, string key, object value)
    {
        if (_ownKeys.Contains(key) && Equals(resources[key], value))
        {
            return;
        }
        resources[key] = value;
        _ownKeys.Add(key);
    }

    private void RemoveOwn(ResourceDictionary resources, string key)
    {
        // A key that was never written through SetOwn is left alone.
        if (_ownKeys.Remove(key))
        {
            resources.Remove(key);
        }
    }

    private void ApplyFontResources()
    {
        ResourceDictionary? resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        // The bundled Arabic face is referenced by its folder under the application root.
        const string arabic = "./Assets/Fonts/#Noto Sans Arabic";
        try
        {
            // With no chosen face, the bundled Arabic face leads the fallback list. A chosen face
            // goes first, and the same fallbacks follow it.
            string ui = _fontFamily.Length == 0
                ? $"{arabic}, Segoe UI Variable Text, Segoe UI, Tahoma"
                : $"{_fontFamily}, {arabic}, Segoe UI Variable Text, Segoe UI, Tahoma";
            string display = _fontFamily.Length == 0
                ? $"{arabic}, Segoe UI Variable Display, Segoe UI Semibold, Tahoma"
                : $"{_fontFamily}, {arabic}, Segoe UI Variable Display, Segoe UI Semibold, Tahoma";

            // Relative font paths resolve against the application pack root.
            SetOwn(resources, "Font.Ui", new FontFamily(AppRoot, ui));
            SetOwn(resources, "Font.Display", new FontFamily(AppRoot, display));
        }
        catch
        {
            // If the family string cannot be built into a font, the overrides are dropped so the
            // merged defaults show again.
            RemoveOwn(resources, "Font.Ui");
            RemoveOwn(resources, "Font.Display");
        }

        // Type scale: every Fs. and Size. token is rebuilt off its source value so applying
        // the scale twice never compounds it.
        double factor = _fontScale / 100.0;
        // Source sizes are read from the merged Controls dictionary, never from the top-level
        // overrides. Applying 120% twice to a 14 source gives 16.8 both times, not 20.16.
        var snapshot = new List<(string Key, double Value)>();
        foreach (ResourceDictionary dict in resources.MergedDictionaries)
        {
            // Only the merged dictionary whose source names Controls.xaml counts as the source of
            // the Fs. and Size. tokens.
            if ((dict.Source?.OriginalString ?? string.Empty).Contains("Controls.xaml", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string key in dict.Keys.OfType<string>())
                {
                    if ((key.StartsWith("Fs.", StringComparison.Ordinal) || key.StartsWith("Size.", StringComparison.Ordinal))
                        && dict[key] is double value)
                    {
                        snapshot.Add((key, value));
                    }
                }
            }
        }
        // The hero title size lives in the design's own dictionary, so it joins the
        // snapshot and is scaled the same way as the named sizes.
        if (_design?["Size.HeroTitle"] is double heroTitleSize)
        {
            snapshot.Add(("Size.HeroTitle", heroTitleSize));
        }
        foreach ((string key, double size) in snapshot)
        {
            // At 100% the overrides are removed rather than written back, so the merged values
            // show through untouched.
            if (Math.Abs(factor - 1.0) < 0.001)
            {
                RemoveOwn(resources, key);
            }
            else
            {
                // For example, 13 at 85% gives 11.05, which rounds to 11.1 (rounded to one
                // decimal).
                SetOwn(resources, key, Math.Round(size * factor, 1));
            }
        }

        // Bold raises each weight tier by one step. Turning bold off removes the overrides so the
        // styles' own weights return.
        if (_boldText)
        {
            SetOwn(resources, "Weight.Base", FontWeights.SemiBold);
            SetOwn(resources, "Weight.Medium", FontWeights.SemiBold);
            SetOwn(resources, "Weight.Semi", FontWeights.Bold);
        }
        else
        {
            RemoveOwn(resources, "Weight.Base");
            RemoveOwn(resources, "Weight.Medium");
            RemoveOwn(resources, "Weight.Semi");
        }
    }

    private string _fontFamily = string.Empty;
    private int _fontScale = 100;
    private readonly HashSet<string> _ownKeys = new(StringComparer.Ordinal);
    private static readonly Uri AppRoot = new("pack://application:,,,/", UriKind.Absolute);

    /// <summary>
    /// Gives every panel its own material by re-solving the surface tokens for the
    /// chosen card treatment.
    /// </summary>
    public void ApplyCardStyle(string? key)
    {
        // CardStyle is updated even when the key matches, but surfaces are only rebuilt on a real
        // change.
        CardStyle = AppearanceCatalog.ResolveCardStyle(key);
        if (CardStyle.Key == _appliedCardStyle)
        {
            return;
        }
        _appliedCardStyle = CardStyle.Key;
        ResourceDictionary? resources = Application.Current?.Resources;
        if (resources is not null)
        {
            // The event is still raised when there are no application resources yet.
            ApplySurfaceBrushes(resources);
        }
        DesignChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Swaps in the dictionary that owns every per-design token.</summary>
    public void ApplyDesign(string? key)
    {
        DesignOption resolved = AppearanceCatalog.ResolveDesign(key);
        // The first call always runs so the design dictionary gets merged, even when the key
        // resolves to the default.
        if (_design is not null && resolved.Key == Design.Key)
        {
            return;
        }

        Design = resolved;
        // The file name is built from the key with its first letter upper-cased, so "soft" loads
        // Themes/Design.Soft.xaml. The key must not be empty.
        var uri = new Uri($"Themes/Design.{char.ToUpperInvariant(resolved.Key[0])}{resolved.Key[1..]}.xaml", UriKind.Relative);
        ResourceDictionary source;
        try
        {
            source = new ResourceDictionary { Source = uri };
        }
        catch
        {
            // A badly built variant must never leave the window without a design
            // layer; fall back to the classic design.
            source = new ResourceDictionary { Source = new Uri("Themes/Design.Classic.xaml", UriKind.Relative) };
        }

        var merged = Application.Current.Resources.MergedDictionaries;
        // On the first call, any design dictionary already merged in markup is found by its source
        // name, so it is replaced rather than doubled.
        int index = _design is null ? IndexOf(merged, "Design.") : merged.IndexOf(_design);
        if (index >= 0)
        {
            merged[index] = source;
        }
        else
        {
            // With no design dictionary present, it goes right after the palette at index 0, or
            // first if the list is empty.
            merged.Insert(Math.Min(1, merged.Count), source);
        }
        _design = source;
        // The order matters: the hero and studio visibility follow Design, the accent pass
        // re-solves the site palette and surfaces, and the font pass picks up the new design's
        // hero title size.
        ApplyDashboardShape(Application.Current.Resources);
        ApplyAccentBrushes();   // site reads from a different palette, so it must repaint
        ApplyFontResources();
        DesignChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Apply(AppTheme theme)
    {
        Applied = theme;
        // The System choice resolves to light or dark here, so the palette only ever has those two
        // states.
        bool dark = theme switch
        {
            AppTheme.Light => false,
            AppTheme.Dark => true,
            _ => SystemPrefersDark()
        };

        // Re-raising Apply would rebuild every palette brush for a switch that
        // changed nothing.
        if (_current is not null && dark == IsDark)
        {
            return;
        }
        IsDark = dark;

        var next = new ResourceDictionary { Source = dark ? DarkUri : LightUri };
        var merged = Application.Current.Resources.MergedDictionaries;

        // Palette only; the other merged dictionaries keep their places.
        int index = merged.IndexOf(_current!);
        if (index < 0)
        {
            index = IndexOfPalette(merged);
        }
        if (index >= 0)
        {
            merged[index] = next;
        }
        else
        {
            // With no palette present, it goes first so that later dictionaries can override it.
            merged.Insert(0, next);
        }
        _current = next;

        // Re-derive the accent brushes after every palette swap so they follow the
        // new light or dark shades.
        ApplyAccentBrushes();

        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The colour the user picked, or <c>null</c> to restore the brand default.</summary>
    public void ApplyAccent(string? key)
    {
        AccentOption resolved = AccentPalette.Resolve(key);

        // Re-raising AccentChanged would regenerate accent-derived assets for a pick
        // that changed nothing.
        if (resolved.Key == Accent.Key && Application.Current.Resources.Contains("Brush.Brand"))
        {
            return;
        }
        Accent = resolved;
        ApplyAccentBrushes();
        AccentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Derives the accent ramp from the chosen colour.
    /// </summary>
    private void ApplyAccentBrushes()
    {
        ResourceDictionary? resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        // The site palette is written first because ApplySurfaceBrushes reads Color.Card and
        // Color.Border back through TryFindResource.
        ApplyDesignPalette(resources);

        Color accent = Parse(Accent.Hex);
        // Shift moves each channel toward white by the fraction. A channel of 100 at 0.10 becomes
        // 100 + 155 × 0.10 = 115.5, which rounds to 116.
        Color hover = Shift(accent, IsDark ? 0.16 : 0.10);
        Color pressed = Shift(accent, IsDark ? -0.14 : -0.16);
        // The soft wash is the accent itself at low alpha, slightly stronger on dark backgrounds.
        Color soft = Color.FromArgb(IsDark ? (byte)46 : (byte)30, accent.R, accent.G, accent.B);

        resources["Color.Brand"] = accent;
        resources["Color.BrandHover"] = hover;
        resources["Color.BrandPressed"] = pressed;

        Color second = Accent.IsGradient ? Parse(Accent.Hex2) : accent;
        resources["Color.BrandSecond"] = second;

        resources["Brush.Brand"] = !Accent.IsGradient
            ? Frozen(accent)
            : FrozenGradient(accent, second);

        // Solid accents get a lighter second stop so the fill still reads as a gradient.
        Color iconTo = Accent.IsGradient ? second : Shift(accent, IsDark ? 0.08 : 0.22);
        // Flat designs get a solid fill. Site with a solid accent gets the warm variant.
        // Everything else gets a horizontal ramp.
        resources["Brush.BrandFill"] = DesignIsFlat
            ? Frozen(accent)
            : Design.Key == "site" && !Accent.IsGradient
                ? FrozenHorizontal(Warm(accent), Shift(accent, -0.04))
                : FrozenHorizontal(accent, iconTo);

        // The icon tile always stays colourful; only the button wash yields to a flat design.
        resources["Brush.BrandTile"] = Accent.IsGradient
            ? FrozenGradient(accent, second)
            : FrozenGradient(Warm(accent), Shift(accent, -0.04));
        // Action brushes come before card buttons, because the non-site stop button copies
        // Brush.StopAll. BrandFill is set above for the same reason.
        ApplyActionBrushes(resources);
        ApplyCardButtons(resources, accent);
        // The brushes are replaced as well, since frozen brushes do not follow the
        // Color entries.
        resources["Brush.BrandHover"] = Frozen(hover);
        resources["Brush.BrandPressed"] = Frozen(pressed);
        resources["Brush.BrandSoft"] = Frozen(soft);
        // The surface tokens derive from this same colour, so re-solve them.
        ApplySurfaceBrushes(resources);
    }

    private static LinearGradientBrush FrozenGradient(Color from, Color to)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection { new(from, 0), new(to, 1) }
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The three run-all buttons always mean Start all, Stop all, and Restart all, so
    /// their identity colours stay fixed whatever the accent; only the dark theme
    /// overrides them.
    /// </summary>
    private void ApplyActionBrushes(ResourceDictionary resources)
    {
        string[] owned = ["Brush.StartAll", "Brush.StopAll", "Brush.RestartAll", "Brush.CardShadow"];
        // In the light theme the overrides are removed so the colours from the merged dictionaries
        // apply.
        if (!IsDark)
        {
            foreach (string key in owned)
            {
                resources.Remove(key);
            }
            return;
        }
        bool flat = DesignIsFlat;
        Brush Make(string from, string to) => flat
            ? Frozen(Parse(from))
            : FrozenHorizontal(Parse(from), Parse(to));
        resources["Brush.StartAll"] = Make("#16A34A", "#1FB85A");
        resources["Brush.StopAll"] = Make("#DC2626", "#E8424A");
        resources["Brush.RestartAll"] = Make("#2563EB", "#3B7BF2");
        // Bold always gets an opaque shadow, even though it also counts as flat.
        if (Design.Key == "bold")
        {
            resources["Brush.CardShadow"] = Frozen(Color.FromRgb(0x3f, 0x3f, 0x46));
        }
        else if (flat)
        {
            resources.Remove("Brush.CardShadow");
        }
        else
        {
            resources["Brush.CardShadow"] = Frozen(Color.FromArgb(0x59, 0, 0, 0));
        }
    }

    /// <summary>
    /// Re-solves the surface tokens for the chosen card treatment. Each treatment mixes
    /// the material, the edge, the hairline, the shadow, and the sheen differently.
    /// </summary>
    private void ApplySurfaceBrushes(ResourceDictionary resources)
    {
        bool dark = IsDark;
        Color accent = Parse(Accent.Hex);

        // Each live resource falls back to a fixed value when it is missing or has another type,
        // so surfaces can still be solved before the palette loads.
        Color solid = Application.Current?.TryFindResource("Color.Card") is Color liveCard
            ? liveCard
            : (dark ? Color.FromRgb(0x0A, 0x0A, 0x0A) : Colors.White);
        Color solidBorder = Application.Current?.TryFindResource("Color.Border") is Color liveBorder
            ? liveBorder
            : (dark ? Color.FromRgb(0x26, 0x26, 0x26) : Color.FromRgb(0xE4, 0xE4, 0xE7));
        Thickness idle = Application.Current?.TryFindResource("Thickness.Card") is Thickness liveIdle ? liveIdle : new Thickness(1);
        Thickness idleShadow = Application.Current?.TryFindResource("Thickness.CardShadow") is Thickness liveShadow
            ? liveShadow
            : new Thickness(0, 3, 0, -3);

        Color material, border, hairline;
        Color shadow = Colors.Transparent;
        Brush sheen = Brushes.Transparent;
        Thickness inner = new(1), outerShadow = new(0);
        // Any unrecognised card style key takes the default treatment.
        switch (CardStyle.Key)
        {
            case "glass":
                material = dark ? Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF);
                border = dark ? Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1C, 0x00, 0x00, 0x00);
                hairline = dark ? Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF);
                sheen = Sheen(dark ? 18 : 115);
                break;
            case "frosted":
                material = dark ? Color.FromArgb(0xCC, 0x1E, 0x1E, 0x22) : Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF);
                border = dark ? Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x16, 0x00, 0x00, 0x00);
                hairline = dark ? Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xA6, 0xFF, 0xFF, 0xFF);
                sheen = Sheen(dark ? 10 : 64);
                break;
            case "elevated":
                material = solid;
                border = Colors.Transparent;
                hairline = solid;
                inner = new Thickness(0);
                shadow = dark ? Color.FromArgb(0x73, 0, 0, 0) : Color.FromArgb(0x14, 0x1E, 0x29, 0x3B);
                outerShadow = new Thickness(0, 6, 0, -6);
                break;
            case "outline":
                material = dark ? Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF);
                border = dark ? Color.FromRgb(0x3A, 0x3A, 0x41) : Color.FromRgb(0xD4, 0xD8, 0xDF);
                hairline = Colors.Transparent;
                inner = new Thickness(1.5);
                break;
            case "tinted":
                // The tinted material starts from the alternate window colour when there is one,
                // and otherwise from the card colour.
                Color backing = Application.Current?.TryFindResource("Color.WindowAlt") is Color alt ? alt : solid;
                // Blend moves a colour a fraction t toward the second one. At 0.05, a channel
                // going from 240 toward 40 lands on 230.
                material = Blend(backing, accent, dark ? 0.10 : 0.05);
                border = Color.FromArgb(dark ? (byte)0x52 : (byte)0x40, accent.R, accent.G, accent.B);
                hairline = Blend(solid, accent, dark ? 0.05 : 0.02);
                break;
            default:
                material = solid;
                border = dark ? Color.FromArgb(0x0F, 0, 0, 0) : solidBorder;
                hairline = solidBorder;
                inner = idle;
                shadow = dark ? Color.FromArgb(0x0F, 0, 0, 0) : Colors.Transparent;
                outerShadow = new Thickness(0, 1, 0, -1);
                break;
        }

        // The design-level adjustments below run after the card style, so they override its shadow
        // choices.
        if (DesignFloats)
        {
            // Soft, bubble and airy float their panels, so add the drop shadow behind them.
            outerShadow = idleShadow;
            // In the dark theme the card style's own shadow colour is kept.
            if (!dark && Application.Current?.TryFindResource("Brush.CardShadow") as SolidColorBrush is { } glow)
            {
                shadow = glow.Color;
            }
        }

        // Bold draws every surface with slate rules, so its heavy border has to be
        // the slate itself rather than a translucent wash that vanishes into white.
        if (Design.Key == "bold")
        {
            border = dark ? Color.FromRgb(0x71, 0x71, 0x7a) : Color.FromRgb(0x18, 0x18, 0x1b);
            shadow = dark ? Color.FromRgb(0x3f, 0x3f, 0x46) : Color.FromRgb(0x18, 0x18, 0x1b);
            outerShadow = idleShadow;
        }

        // Minimal and studio draw no surface shadow.
        // These checks come last, so no earlier branch can bring a shadow back for these designs.
        if (Design.Key is "minimal" or "studio")
        {
            shadow = Colors.Transparent;
        }
        if (Design.Key == "site")
        {
            shadow = Colors.Transparent;
        }

        resources["Brush.Surface"] = Frozen(material);
        resources["Brush.SurfaceBorder"] = Frozen(border);
        resources["Brush.SurfaceBorderHover"] = Frozen(Color.FromArgb(dark ? (byte)0x80 : (byte)0x66, accent.R, accent.G, accent.B));
        resources["Brush.SurfaceInner"] = Frozen(hairline);
        resources["Brush.SurfaceSheen"] = sheen;
        resources["Brush.SurfaceShadow"] = Frozen(shadow);
        resources["Thickness.Surface"] = inner;
        resources["Thickness.SurfaceShadow"] = outerShadow;
    }

    /// <summary>
    /// Toggles the site and studio layout resources and sizes the dashboard for the
    /// chosen design and navigation bar.
    /// </summary>
    private void ApplyDashboardShape(ResourceDictionary resources)
    {
        bool site = Design.Key == "site";
        // This reads _appliedBar, so callers must update it before calling here.
        bool sidebar = _appliedBar == "sidebar";
        resources["Bar.Hero"] = site ? Visibility.Visible : Visibility.Collapsed;
        resources["Bar.NoHero"] = site ? Visibility.Collapsed : Visibility.Visible;
        bool studio = Design.Key == "studio";
        resources["Dash.Studio"] = studio ? Visibility.Visible : Visibility.Collapsed;
        resources["Dash.NotStudio"] = studio ? Visibility.Collapsed : Visibility.Visible;
        // The sidebar rail sits beside the content, so sidebar layouts get their own size.
        resources["Dash.Width"] = studio && sidebar ? 1040.0 : sidebar ? 1020.0 : site ? 1260.0 : 1160.0;
        resources["Dash.Height"] = studio && sidebar ? 720.0 : sidebar ? 680.0 : _appliedBar == "segmented" ? 590.0 : 660.0;
    }

    /// <summary>
    /// The site design owns its palette; every other design removes those overrides
    /// so the theme palette shows through.
    /// </summary>
    private void ApplyDesignPalette(ResourceDictionary resources)
    {
        string[] owned =
        [
            "Color.Window", "Color.Card", "Color.CardHover", "Color.Border", "Color.Divider",
            "Brush.Window", "Brush.Card", "Brush.CardHover", "Brush.Border", "Brush.Divider",
            "Brush.StoppedBg", "Brush.LogoWell", "Brush.CodeBg", "Brush.CardOutline",
            "Brush.CardOutlineSoft", "Brush.Sidebar", "Brush.Field"
        ];

        // These removals use RemoveOwn, so only the overrides written below are cleared.
        if (Design.Key != "site")
        {
            foreach (string key in owned)
            {
                RemoveOwn(resources, key);
            }
            return;
        }

        // The card sits just lighter than the window so it reads as elevation.
        bool dark = IsDark;
        Color window = Parse(dark ? "#FF0c0c0e" : "#FFf4f4f6");
        Color card = Parse(dark ? "#FF151518" : "#FFffffff");
        Color cardHover = Parse(dark ? "#FF1a1a1e" : "#FFf9f9fa");
        Color border = Parse(dark ? "#FF25252a" : "#FFededf0");
        Color divider = Parse(dark ? "#FF1f1f23" : "#FFf0f0f3");
        Color field = Parse(dark ? "#FF1f1f24" : "#FFf4f4f6");

        SetOwn(resources, "Color.Window", window);
        SetOwn(resources, "Color.Card", card);
        SetOwn(resources, "Color.CardHover", cardHover);
        SetOwn(resources, "Color.Border", border);
        SetOwn(resources, "Color.Divider", divider);

        SetOwn(resources, "Brush.Window", Frozen(window));
        SetOwn(resources, "Brush.Card", Frozen(card));
        SetOwn(resources, "Brush.CardHover", Frozen(cardHover));
        SetOwn(resources, "Brush.Border", Frozen(border));
        SetOwn(resources, "Brush.Divider", Frozen(divider));

        // A stopped state should recede, so it shares the field tone.
        SetOwn(resources, "Brush.StoppedBg", Frozen(field));
        SetOwn(resources, "Brush.LogoWell", Frozen(field));
        SetOwn(resources, "Brush.CodeBg", Frozen(cardHover));

        // The outline card style draws a ring that must be somewhere between the
        // card and the page it stands on, so it gets a border of its own.
        SetOwn(resources, "Brush.CardOutline", Frozen(Parse(dark ? "#FF34343b" : "#FFdddde3")));
        SetOwn(resources, "Brush.CardOutlineSoft", Frozen(border));

        // Only the sidebar design has one, and it reads as part of the page.
        SetOwn(resources, "Brush.Sidebar", Frozen(card));
        SetOwn(resources, "Brush.Field", Frozen(Parse(dark ? "#FF1d1d21" : "#FFf5f5f6")));
    }

    /// <summary>
    /// The dashboard's two action buttons keep the accent themselves rather than
    /// reading the button palette: Site trades the gradient and the red stop button
    /// for quiet tints, and every other design gets its original back.
    /// </summary>
    private void ApplyCardButtons(ResourceDictionary resources, Color accent)
    {
        if (Design.Key == "site")
        {
            Color stop = IsDark
                ? Color.FromRgb(0xf8, 0x71, 0x71)
                : Color.FromRgb(0xdc, 0x26, 0x26);
            resources["Brush.CardStart"] = Frozen(Color.FromArgb(IsDark ? (byte)40 : (byte)26, accent.R, accent.G, accent.B));
            resources["Brush.CardStartText"] = Frozen(IsDark ? Shift(accent, 0.12) : Shift(accent, -0.06));
            resources["Brush.CardStop"] = Frozen(Color.FromArgb(IsDark ? (byte)38 : (byte)20, stop.R, stop.G, stop.B));
            resources["Brush.CardStopText"] = Frozen(stop);
            // Both cards still stand off the page with a small drop shadow.
            var lift = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = IsDark ? 22 : 26,
                ShadowDepth = IsDark ? 3 : 4,
                Direction = 270,
                Opacity = IsDark ? 0.22 : 0.035,
                Color = Colors.Black,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
            };
            lift.Freeze();
            resources["Effect.CardShadow"] = lift;
        }
        else
        {
            // This copies the BrandFill brush that was just set, so it follows the accent and any
            // flat design.
            resources["Brush.CardStart"] = resources["Brush.BrandFill"];
            resources["Brush.CardStartText"] = Brushes.White;
            resources["Brush.CardStop"] = Application.Current?.TryFindResource("Brush.StopAll") as Brush ?? Frozen(Color.FromRgb(0xe5, 0x28, 0x3a));
            resources["Brush.CardStopText"] = Brushes.White;
            resources.Remove("Effect.CardShadow");
        }
    }

    private static Color Warm(Color colour)
    {
        // Lighter and warmer than the base colour.
        Color warm = Shift(colour, 0.18);
        // Each channel is clamped to stay in byte range after the warm offsets are applied on top
        // of the 0.18 lightening.
        return Color.FromRgb(
            (byte)Math.Min(255, warm.R + 8),
            (byte)Math.Min(255, warm.G + 22),
            (byte)Math.Max(0, warm.B - 40));
    }

    /// <summary>
    /// Flat designs use solid fills where other designs use gradients.
    /// </summary>
    private bool DesignIsFlat => Design.Key is "studio" or "minimal" or "bold" or "fluent";

    /// <summary>
    /// A gentle top-to-bottom light that moulds a flat panel into a gradient the way a
    /// glassy surface catches the light: the top edge brighter, the rest of the panel
    /// trailing off. Frozen, so it is safe to share across every panel that uses it.
    /// </summary>
    private static Brush Sheen(int alphaValue)
    {
        // The alpha is pinned to a byte. The sheen fades to transparent at 55% of the panel
        // height.
        byte alpha = (byte)Math.Clamp(alphaValue, 0, 255);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
            GradientStops = new GradientStopCollection { new(Color.FromArgb(alpha, 0xFF, 0xFF, 0xFF), 0), new(Color.FromArgb(0, 0xFF, 0xFF, 0xFF), 0.55) }
        };
        brush.Freeze();
        return brush;
    }

    private static Color Blend(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
    private bool DesignFloats => Design.Key is "soft" or "bubble" or "airy";

    private static LinearGradientBrush FrozenHorizontal(Color from, Color to)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
            GradientStops = { new(from, 0), new(to, 1) }
        };
        brush.Freeze();
        return brush;
    }

    private static int IndexOf(Collection<ResourceDictionary> merged, string marker)
    {
        for (int i = 0; i < merged.Count; i++)
        {
            string? source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    private static SolidColorBrush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }

    private static Color Parse(string hex)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            // An unparseable colour string gives a fixed fallback colour instead of throwing.
            return Color.FromRgb(0xF9, 0x73, 0x16);
        }
    }

    /// <summary>
    /// Moves the colour towards white (positive amount) or black (negative) by that
    /// fraction, which is how the hover and pressed shades are derived.
    /// </summary>
    private static Color Shift(Color colour, double amount)
    {
        static byte Mix(byte channel, double by)
        {
            double target = by >= 0 ? 255 : 0;
            // The absolute value of the amount is the fraction, so 0.16 and -0.16 move the same
            // distance, toward white and toward black respectively.
            return (byte)Math.Clamp(Math.Round(channel + (target - channel) * Math.Abs(by)), 0, 255);
        }
        return Color.FromRgb(Mix(colour.R, amount), Mix(colour.G, amount), Mix(colour.B, amount));
    }

    private static int IndexOfPalette(Collection<ResourceDictionary> merged)
    {
        for (int i = 0; i < merged.Count; i++)
        {
            string? source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains("Palette.", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    public static bool SystemPrefersDark()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A value of 0 means apps use dark. A missing key, a non-integer value or a registry
            // error all count as light.
            return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
        }
        catch
        {
            return false;
        }
    }
}
