/*
 * Binds the settings screen to the store's current PoodleSettings. Each property reads straight
 * from that object. A setter writes the new value back, applies it through the theme,
 * localization, PHP, HTTPS or startup services where that applies, and then saves, mostly through
 * Commit. Commit saves and then queues one background-priority empty PropertyChanged, so a burst
 * of changes re-reads all bindings once. Store Changed events mark the bindings stale for
 * EnsureLoadedAsync, and they clear the cached HTTPS status only when the pause reason really
 * changes. Update progress and install-identity events may arrive off the UI thread, so they are
 * marshalled to the dispatcher before bindings are raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// Every setting that has a screen. <see cref="PoodleSettings"/> holds the values; this view
/// model exposes them, saves on every change, and knows how to reset and export.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, ILazyPage
{
    /// <summary>
    /// The store owns the settings object; S re-reads _store.Current on every access instead of
    /// holding a copy, so every getter sees whatever object the store currently holds.
    /// </summary>
    private readonly ISettingsStore _store;
    private readonly ThemeManager _themes;
    private readonly LocalizationService _localization;
    private readonly IUpdateService _updates;
    private readonly IPhpManager _php;
    private readonly SslManager _ssl;
    private readonly EditorLocator _editors;
    private readonly IVirtualHostManager _hosts;
    private readonly HttpsAutomation _https;
    private readonly InstallTelemetryService _installTelemetry;

    /// <summary>
    /// The keys here are what the Language setter stores and hands to the localization service;
    /// "ckb" is also the key UpdateNotes checks when choosing translated release notes.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("en", "English"),
        new("ckb", "کوردی (سۆرانی)"),
        new("badini", "کوردی (بادینی)"),
        new("ar", "العربية")
    ];

    /// <summary>
    /// The full palette, while SolidAccents and BlendAccents split the same catalogue into two rows
    /// for the picker.
    /// </summary>
    public IReadOnlyList<AccentOption> Accents { get; } = AccentPalette.All;

    /// <summary>Solid colours, shown on their own row above the blends.</summary>
    public IReadOnlyList<AccentOption> SolidAccents { get; } = AccentPalette.Solid;

    /// <summary>The halftone blends, shown on their own visibly separate row.</summary>
    public IReadOnlyList<AccentOption> BlendAccents { get; } = AccentPalette.Blends;

    /// <summary>
    /// Arguments are stored first, then commands and choice lists are built, then events are
    /// hooked. The choice lists must exist before SyncAppearanceChoices runs, because it walks
    /// Designs without a null check.
    /// </summary>
    public SettingsViewModel(ISettingsStore store, ThemeManager themes, LocalizationService localization,
        IUpdateService updates, IPhpManager php, SslManager ssl, EditorLocator editors,
        IVirtualHostManager hosts, InstallTelemetryService installTelemetry, HttpsAutomation https)
    {
        _https = https;
        _store = store;
        _themes = themes;
        _localization = localization;
        _updates = updates;
        _php = php;
        _ssl = ssl;
        _editors = editors;
        _hosts = hosts;
        _installTelemetry = installTelemetry;

        BrowseCommand = new RelayCommand(Browse);
        // A null parameter falls back to "orange"; whatever arrives is still resolved by the
        // Accent setter through AccentPalette.Resolve before it is saved.
        PickAccentCommand = new RelayCommand((key) => Accent = key?.ToString() ?? "orange");
        // CustomColor is only a staging value while the user edits hex; this command is what makes
        // it the saved accent.
        UseCustomColorCommand = new RelayCommand(() => Accent = CustomColor);
        // Text such as "Dark" parses to that theme; null or unparseable text selects System
        // instead of throwing.
        PickThemeCommand = new RelayCommand((p) =>
            Theme = Enum.TryParse<AppTheme>(p?.ToString(), out var t) ? t : AppTheme.System);
        // A null or empty section name returns the page to "general", so the settings view always
        // has a page to show.
        SelectSectionCommand = new RelayCommand(p =>
        {
            string? value = p?.ToString();
            Section = string.IsNullOrEmpty(value) ? "general" : value;
        });
        PickDesignCommand = new RelayCommand((key) => Design = key?.ToString() ?? "studio");
        Designs = [.. AppearanceCatalog.Designs.Select(d => new DesignChoice(d))];
        // Card styles and bottom bars share the CardStyleChoice type and differ only by the
        // resource-key prefix each is built with.
        CardStyles = [.. AppearanceCatalog.CardStyles.Select(c => new CardStyleChoice(c, "Str.Card."))];
        PickCardStyleCommand = new RelayCommand((key) => CardStyle = key?.ToString() ?? "solid");
        BottomBars = [.. AppearanceCatalog.BottomBars.Select(c => new CardStyleChoice(c, "Str.Bar."))];
        Looks = [.. AppearanceCatalog.Looks.Select(l => new LookChoice(l))];
        PickLookCommand = new RelayCommand((key) => Look = key?.ToString() ?? "studio");
        // Design and bottom-bar names are translated by the UI, so the language has to re-read them.
        localization.LanguageChanged += (_, _) =>
        {
            foreach (var choice in Designs) choice.RefreshText();
            foreach (var choice in CardStyles) choice.RefreshText();
            foreach (var choice in BottomBars) choice.RefreshText();
            foreach (var choice in Looks) choice.RefreshText();
            _httpsStatus = null;
            OnPropertyChanged(nameof(HttpsStatus));
            OnPropertyChanged(nameof(Language));
        };
        PickBottomBarCommand = new RelayCommand((key) => BottomBar = key?.ToString() ?? "segmented");
        // Non-numeric text falls back to 100; a number goes through the FontScale setter's clamp,
        // so "150" becomes 125 and "70" becomes 85.
        PickFontScaleCommand = new RelayCommand((p) => FontScale = int.TryParse(p?.ToString(), out int s) ? s : 100);
        // An empty font name is what HasCustomFont and the theme manager treat as "follow the
        // design".
        ResetFontCommand = new RelayCommand(() => UiFont = string.Empty);
        // The card picker follows the saved choice, which the Looks themselves can change.
        SyncAppearanceChoices();
        OpenWebsiteCommand = new RelayCommand(() => ShellLauncher.OpenUrl(Website));
        ShowUninstallConfirmCommand = new RelayCommand(() => IsUninstallConfirmOpen = true);
        CancelUninstallCommand = new RelayCommand(() => IsUninstallConfirmOpen = false);
        ConfirmUninstallCommand = new RelayCommand(ConfirmUninstall);

        // One option per ServiceKind value, preselected when the saved AutoStartKindList contains
        // it; each toggle is routed back to SetAutoStart, which rewrites the whole saved list.
        AutoStartOptions = [.. Enum.GetValues<ServiceKind>()
            .Select(kind => new AutoStartOption(kind, DisplayNameFor(kind),
                S.AutoStartKindList.Contains(kind), (item, wanted) => SetAutoStart(item, wanted)))];

        OpenDataFolderCommand = new RelayCommand(() =>
            ShellLauncher.OpenFolder(App.ResolveDataDirectory()));

        // Both HTTPS commands are disabled while a sync runs; the IsHttpsBusy setter re-queries
        // their CanExecute whenever the flag flips.
        SetUpHttpsCommand = new AsyncRelayCommand(SetUpHttpsAsync, () => !_httpsBusy);
        TurnOffHttpsCommand = new AsyncRelayCommand(TurnOffHttpsAsync, () => !_httpsBusy);
        BrowseEditorCommand = new RelayCommand(BrowseEditor);
        RefreshEditorsCommand = new RelayCommand(RefreshEditors);
        // Usable only with a configured update channel. UpdateFeedUrl and RefreshUpdateBindings
        // re-query it when that may have changed.
        UpdateActionCommand = new AsyncRelayCommand(RunUpdateStepAsync, () => _updates.IsConfigured);
        SkipUpdateCommand = new RelayCommand(SkipUpdate, () => _updates.Latest is not null);
        // A null saved reason is stored as empty, so the ordinal comparison in the Changed handler
        // treats null and empty as the same "not paused" state.
        _knownHttpsPause = S.HttpsPausedReason ?? string.Empty;
        // Settings can change from elsewhere (the tray menu, an import), so keep the bindings honest.
        store.Changed += (_, _) => _bindingsStale = true;
        store.Changed += (_, current) =>
        {
            // The HTTPS status is recomputed only when the pause reason truly changes,
            // not on every incidental settings save.
            string paused = current.HttpsPausedReason ?? string.Empty;
            if (string.Equals(paused, _knownHttpsPause, StringComparison.Ordinal))
            {
                return;
            }

            _knownHttpsPause = paused;
            _httpsStatus = null;
            OnPropertyChanged(nameof(HttpsStatus));
            OnPropertyChanged(nameof(IsHttpsPaused));
        };
        // Progress may be raised off the UI thread; OnUpdateProgress moves it onto the dispatcher
        // before touching bindings.
        _updates.Progress += OnUpdateProgress;
        _installTelemetry.IdentityChanged += OnInstallIdentityChanged;
    }

    private PoodleSettings S => _store.Current;

    public RelayCommand BrowseCommand { get; }
    public RelayCommand PickAccentCommand { get; }
    public RelayCommand PickDesignCommand { get; }
    public RelayCommand PickThemeCommand { get; }
    public RelayCommand SelectSectionCommand { get; }

    /// <summary>The settings page currently being shown.</summary>
    public string Section { get => _section; set => Set(ref _section, value); }

    private string _section = "general";

    /// <summary>
    /// These three flags have no backing state; the Theme setter raises all of them after each
    /// change.
    /// </summary>
    public bool IsThemeLight => S.Theme == AppTheme.Light;
    public bool IsThemeDark => S.Theme == AppTheme.Dark;
    public bool IsThemeSystem => S.Theme == AppTheme.System;

    public IReadOnlyList<DesignChoice> Designs { get; }
    public IReadOnlyList<CardStyleChoice> CardStyles { get; }
    public RelayCommand PickCardStyleCommand { get; }
    public RelayCommand PickFontScaleCommand { get; }
    public IReadOnlyList<CardStyleChoice> BottomBars { get; }
    public RelayCommand PickBottomBarCommand { get; }

    /// <summary>
    /// The incoming value is resolved to a catalogue key first. The equality test compares resolved
    /// keys, so picking the current bar again does nothing, not even a re-apply or a save.
    /// </summary>
    public string BottomBar
    {
        get => S.BottomBar;
        set
        {
            // Resolved before comparing so that any spelling the catalogue accepts maps to the one
            // stored key.
            string key = AppearanceCatalog.ResolveBottomBar(value).Key;
            if (string.Equals(S.BottomBar, key, StringComparison.Ordinal))
            {
                return;
            }

            S.BottomBar = key;
            _themes.ApplyBottomBar(key);

            Commit();
            OnPropertyChanged(nameof(BottomBar));
            // Re-marks the strip selections so the bottom-bar strip shows only the saved key as
            // chosen.
            SyncAppearanceChoices();
        }
    }

    public RelayCommand ResetFontCommand { get; }

    /// <summary>
    /// Enumerates the installed font families on a worker thread so the settings page opens
    /// immediately. The settings page picks up the result through <see cref="InstalledFonts"/>,
    /// waiting for it only if it is not ready yet.
    /// </summary>
    public static void WarmInstalledFonts()
    {
        // The ??= keeps it to one warm-up task per process however often this is called; the task
        // and its result are static, so every instance shares them.
        _fontWarmup ??= Task.Run(LoadInstalledFonts);
    }

    /// <summary>The stored result once computed; null until then.</summary>
    private static IReadOnlyList<string>? _installedFonts;
    /// <summary>
    /// Set once by WarmInstalledFonts; InstalledFonts reads it through a local copy.
    /// </summary>
    private static Task<IReadOnlyList<string>>? _fontWarmup;

    /// <summary>Every installed font family, for the custom font picker.</summary>
    public IReadOnlyList<string> InstalledFonts
    {
        get
        {
            // Once any path has produced a list, later reads return it without waiting or
            // enumerating again.
            if (_installedFonts is not null)
            {
                return _installedFonts;
            }

            var warmup = _fontWarmup;
            if (warmup is not null)
            {
                try
                {
                    // Waits up to five seconds on the calling thread. A timeout or an empty result
                    // falls through to a synchronous enumeration; a faulted task throws from
                    // Result and is caught below.
                    if (warmup.Wait(TimeSpan.FromSeconds(5)) && warmup.Result.Count > 0)
                    {
                        return _installedFonts = warmup.Result;
                    }
                }
                catch
                {
                    // Fall through and enumerate here.
                }
            }

            // Also the path when WarmInstalledFonts was never called. The result is cached even if
            // it is empty, so a failed enumeration is not retried on later reads.
            return _installedFonts = LoadInstalledFonts();
        }
    }

    private static IReadOnlyList<string> LoadInstalledFonts()
    {
        try
        {
            // Takes each family's Source name and drops blank names and names starting with '@'.
            // Duplicates that differ only by case, such as "Arial" and "arial", are removed. The
            // rest is sorted by the current culture, ignoring case.
            return [.. System.Windows.Media.Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .Where(name => !string.IsNullOrWhiteSpace(name) && !name.StartsWith('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)];
        }
        catch
        {
            // Any failure while enumerating system fonts yields an empty list, which the getter
            // then caches.
            return [];
        }
    }

    /// <summary>The chosen interface font; empty means follow the design.</summary>
    public string UiFont
    {
        get => S.UiFont;
        set
        {
            // Null becomes empty and surrounding spaces are trimmed, so "  Segoe UI " is stored as
            // "Segoe UI"; the comparison then stops a save when only whitespace differed.
            string clean = value?.Trim() ?? string.Empty;
            if (string.Equals(S.UiFont, clean, StringComparison.Ordinal))
            {
                return;
            }

            S.UiFont = clean;
            ApplyFonts();
            OnPropertyChanged(nameof(UiFont));
            // HasCustomFont derives from the same value, so it is raised alongside.
            OnPropertyChanged(nameof(HasCustomFont));
        }
    }

    public bool HasCustomFont => !string.IsNullOrWhiteSpace(S.UiFont);

    public int FontScale
    {
        get => S.FontScale;
        set
        {
            // Clamped to 85–125 before comparing, so 80 and 85 both store 85; a value that clamps
            // to the current scale changes nothing.
            int clean = Math.Clamp(value, 85, 125);
            if (S.FontScale == clean)
            {
                return;
            }

            S.FontScale = clean;
            ApplyFonts();
            OnPropertyChanged(nameof(FontScale));
            OnPropertyChanged(nameof(IsFontSmall));
            OnPropertyChanged(nameof(IsFontDefault));
            OnPropertyChanged(nameof(IsFontLarge));
            // All four size flags are raised because one scale change can move the selection from
            // one bucket to another.
            OnPropertyChanged(nameof(IsFontLarger));
        }
    }

    /// <summary>
    /// The four buckets cover every stored scale without overlap: below 100 small, exactly 100
    /// default, 101–119 large, 120 and up larger; for example 110 lights only IsFontLarge.
    /// </summary>
    public bool IsFontSmall => S.FontScale < 100;
    public bool IsFontDefault => S.FontScale == 100;
    public bool IsFontLarge => S.FontScale is > 100 and < 120;
    public bool IsFontLarger => S.FontScale >= 120;

    public bool BoldText
    {
        get => S.BoldText;
        set
        {
            if (S.BoldText == value)
            {
                return;
            }

            S.BoldText = value;
            ApplyFonts();
            OnPropertyChanged(nameof(BoldText));
        }
    }

    /// <summary>
    /// Font name, scale and bold are always applied together, so each of the three setters
    /// re-applies the full combination before saving.
    /// </summary>
    private void ApplyFonts()
    {
        _themes.ApplyFonts(S.UiFont, S.FontScale, S.BoldText);
        Commit();
    }

    public string CardStyle
    {
        get => S.CardStyle;
        set
        {
            // Same pattern as BottomBar: resolve to a catalogue key, skip when unchanged, then
            // save, apply, commit and resync the strips.
            var key = AppearanceCatalog.ResolveCardStyle(value).Key;
            if (string.Equals(S.CardStyle, key, StringComparison.Ordinal))
            {
                return;
            }

            S.CardStyle = key;
            _themes.ApplyCardStyle(key);

            Commit();
            OnPropertyChanged(nameof(CardStyle));
            SyncAppearanceChoices();
        }
    }

    // --- About ----------------------------------------------------------

    public AsyncRelayCommand SetUpHttpsCommand { get; }
    public AsyncRelayCommand TurnOffHttpsCommand { get; }
    public RelayCommand BrowseEditorCommand { get; }
    public RelayCommand RefreshEditorsCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand ShowUninstallConfirmCommand { get; }
    public RelayCommand CancelUninstallCommand { get; }
    public RelayCommand ConfirmUninstallCommand { get; }

    /// <summary>
    /// Only the confirm, cancel and show commands change this; ConfirmUninstall closes the prompt
    /// before doing anything else.
    /// </summary>
    public bool IsUninstallConfirmOpen
    {
        get => _isUninstallConfirmOpen;
        private set => Set(ref _isUninstallConfirmOpen, value);
    }

    private bool _isUninstallConfirmOpen;

    /// <summary>
    /// Looks for the uninstaller next to the running program and launches it through a hidden
    /// PowerShell process. That script waits for this process to exit and then runs the uninstaller
    /// elevated with fixed silent switches. Failures are logged and reported rather than thrown.
    /// </summary>
    private void ConfirmUninstall()
    {
        IsUninstallConfirmOpen = false;
        try
        {
            string folder = AppContext.BaseDirectory;
            // Matches unins*.exe in the program folder; when several exist, such as unins000.exe
            // and unins001.exe, the one most recently written is taken.
            string? uninstaller = new DirectoryInfo(folder)
                .EnumerateFiles("unins*.exe")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault()
                ?.FullName;
            // Without an uninstaller nothing is launched; the message comes from resources with an
            // English fallback.
            if (string.IsNullOrWhiteSpace(uninstaller))
            {
                App.ReportProblem(
                    System.Windows.Application.Current.TryFindResource("Str.Settings.UninstallMissing")?.ToString()
                    ?? "The Poodle uninstaller could not be found.");
                return;
            }

            int ownerId = Environment.ProcessId;
            // Wait-Process on this process id holds the script until the app has exited, and only
            // then starts the uninstaller and waits for it.
            string command =
                $"Wait-Process -Id {ownerId} -ErrorAction SilentlyContinue; " +
                $"Start-Process -FilePath '{PsQuote(uninstaller)}' " +
                "-ArgumentList '/PURGE','/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART' -Verb RunAs -Wait";
            var start = new System.Diagnostics.ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = folder
            };
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-WindowStyle");
            start.ArgumentList.Add("Hidden");
            start.ArgumentList.Add("-Command");
            // The whole script is one ArgumentList entry, so Process.Start quotes it as a single
            // -Command argument.
            start.ArgumentList.Add(command);
            System.Diagnostics.Process.Start(start);

            // Closing the main window starts the app's exit, which the waiting script depends on
            // to proceed.
            System.Windows.Application.Current.MainWindow?.Close();

            static string PsQuote(string value) => value.Replace("'", "''");
        }
        catch (Exception ex)
        {
            PoodleLog.Error("Could not start the Poodle uninstaller", ex);
            App.ReportProblem(ex.Message);
        }
    }

    /// <summary>
    /// Re-initializes telemetry with the running version and raises InstallUid afterwards.
    /// ConfigureAwait(true) resumes on the UI context so that notification is raised there.
    /// Failures are only logged as warnings.
    /// </summary>
    private async Task RefreshInstallTelemetryAsync()
    {
        try
        {
            await _installTelemetry.InitializeAsync(CurrentVersion, true)
                .ConfigureAwait(true);
            OnPropertyChanged(nameof(InstallUid));
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not refresh anonymous install analytics: {ex.Message}");
        }
    }

    /// <summary>
    /// The identity event may come from any thread. It is raised directly when there is no
    /// dispatcher or the caller is already on the UI thread, and otherwise queued onto the
    /// dispatcher.
    /// </summary>
    private void OnInstallIdentityChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            OnPropertyChanged(nameof(InstallUid));
        }
        else
        {
            dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(InstallUid))));
        }
    }

    public string Author => "Sam Rivera";
    public string Website => "https://devstack-home.example";
    public string WebsiteLabel => "devstack-home.example";

    /// <summary>The anonymous identifier for this installed copy, or "-" when unavailable.</summary>
    public string InstallUid => _installTelemetry.DisplayUid;

    /// <summary>
    /// The only switch for anonymous feature-count analytics, shown in Settings and Privacy.
    /// Version checks and update downloads remain independent.
    /// </summary>
    public bool UsageAnalyticsEnabled
    {
        // The setting is saved first and then telemetry is refreshed in the background. The
        // discarded task cannot surface an exception, because RefreshInstallTelemetryAsync catches
        // everything.
        get => S.UsageAnalyticsEnabled;
        set
        {
            if (S.UsageAnalyticsEnabled == value)
            {
                return;
            }

            S.UsageAnalyticsEnabled = value;
            Commit();
            OnPropertyChanged(nameof(UsageAnalyticsEnabled));
            _ = RefreshInstallTelemetryAsync();
        }
    }
    public RelayCommand OpenDataFolderCommand { get; }
    public AsyncRelayCommand UpdateActionCommand { get; }
    public RelayCommand SkipUpdateCommand { get; }

    /// <summary>Every editor found on this PC.</summary>
    public IReadOnlyList<Poodle.Core.Services.EditorInfo> Editors => _editors.Available;

    /// <summary>The chosen editor, or null to use the first one found.</summary>
    public Poodle.Core.Services.EditorInfo? SelectedEditor
    {
        // Matches the saved path case-insensitively against the detected editors. A browsed
        // executable that the locator did not detect therefore reads back as null even though
        // EditorPath holds it.
        get
        {
            string? chosen = S.EditorPath;
            if (string.IsNullOrWhiteSpace(chosen))
            {
                return null;
            }

            return Editors.FirstOrDefault(e =>
                string.Equals(e.ExecutablePath, chosen, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            // Null stores an empty path, the "use the first one found" case. Commit raises
            // SelectedEditor at once because its caller name is this property.
            S.EditorPath = value?.ExecutablePath ?? string.Empty;
            Commit();
        }
    }

    /// <summary>The editor that will be used, with its path, for the settings page to show.</summary>
    public string EditorSummary
    {
        get
        {
            // Built from the locator's Preferred editor rather than SelectedEditor, so it still
            // names an editor when no choice has been saved.
            Poodle.Core.Services.EditorInfo? editor = _editors.Preferred;
            return editor is null
                ? "No editor was found. Install Visual Studio Code, or choose one below."
                : $"{editor.Name} — {editor.ExecutablePath}";
        }
    }

    public string EditorPath
    {
        get => S.EditorPath;
        set { S.EditorPath = value; Commit(); }
    }

    public string EditorArguments
    {
        get => S.EditorArguments;
        set { S.EditorArguments = value; Commit(); }
    }

    /// <summary>
    /// A cancelled dialog leaves the settings untouched. Otherwise the path goes through
    /// EditorPath, which saves it, and the two values derived from that path are raised by hand.
    /// </summary>
    private void BrowseEditor()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose an editor",
            Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        EditorPath = dialog.FileName;
        OnPropertyChanged(nameof(SelectedEditor));
        OnPropertyChanged(nameof(EditorSummary));
    }

    private void RefreshEditors()
    {
        // Rescans first, then raises the list and both values that depend on it, because a saved
        // path may only now appear in the list.
        _editors.Refresh();
        OnPropertyChanged(nameof(Editors));
        OnPropertyChanged(nameof(SelectedEditor));
        OnPropertyChanged(nameof(EditorSummary));
    }

    // --- Privacy --------------------------------------------------------

    public bool FriendlyErrors
    {
        get => S.FriendlyErrors;
        set
        {
            if (S.FriendlyErrors == value)
            {
                return;
            }

            S.FriendlyErrors = value;
            Commit();
            OnPropertyChanged(nameof(FriendlyErrors));
            // The value is saved before the PHP configuration rewrite starts; that rewrite runs in
            // the background and reports its own result.
            _ = ApplyErrorPageAsync(value);
        }
    }

    /// <summary>
    /// Rewrites the PHP configuration so the error page setting takes effect after an Apache restart.
    /// </summary>
    private async Task ApplyErrorPageAsync(bool enabled)
    {
        try
        {
            await _php.EnsureConfiguredAsync().ConfigureAwait(true);
            // Reuses the HTTPS message slot to tell the user that Apache needs a restart; errors
            // are logged and shown under "PHP".
            HttpsMessage = enabled
                ? "PHP error pages are on. Restart Apache for it to take effect."
                : "PHP error pages are off. Restart Apache for it to take effect.";
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not apply the PHP error page setting: {ex.Message}");
            App.ReportProblem(ex.Message, "PHP");
        }
    }

    public bool ShareOnNetwork
    {
        get => S.ShareOnNetwork;
        set
        {
            if (S.ShareOnNetwork == value)
            {
                return;
            }

            // Only saved here; nothing is applied to running servers from this setter.
            S.ShareOnNetwork = value;
            Commit();
            OnPropertyChanged(nameof(ShareOnNetwork));
        }
    }

    /// <summary>
    /// Falls back to a readable phrase when LanAccess reports no address. It is never raised by
    /// name, so it refreshes only with the empty-name refreshes.
    /// </summary>
    public string LocalAddress =>
        LanAccess.LocalAddress ?? "not on a network";

    public bool HttpsEnabled
    {
        get => S.HttpsEnabled;
        set
        {
            if (S.HttpsEnabled == value)
            {
                return;
            }

            // Saved before the async work starts. SetUpHttpsAsync and TurnOffHttpsAsync then find
            // the preference already matching, skip their own flip and go straight to
            // SyncHttpsAsync.
            S.HttpsEnabled = value;
            Commit();
            if (value)
            {
                _ = SetUpHttpsAsync();
            }
            else
            {
                _ = TurnOffHttpsAsync();
            }
        }
    }

    /// <summary>
    /// Stored only; it is not applied here.
    /// </summary>
    public bool HttpsTrustAuthority
    {
        get => S.HttpsTrustAuthority;
        set { S.HttpsTrustAuthority = value; Commit(); }
    }

    public bool IsHttpsBusy
    {
        get => _httpsBusy;
        private set
        {
            // Set returns false when the value did not change, and then the commands are left
            // alone.
            if (!Set(ref _httpsBusy, value))
            {
                return;
            }

            SetUpHttpsCommand.RaiseCanExecuteChanged();
            TurnOffHttpsCommand.RaiseCanExecuteChanged();
        }
    }

    public string? HttpsMessage
    {
        get => _httpsMessage;
        private set => Set(ref _httpsMessage, value);
    }

    /// <summary>
    /// Read live from the automation service, not from the saved pause reason the constructor
    /// tracks.
    /// </summary>
    public bool IsHttpsPaused => _https.PausedReason is not null;

    /// <summary>
    /// Computed on first read and cached. The language handler, the pause-reason handler and
    /// SyncHttpsAsync clear the cache and raise this property, so the next read recomputes it.
    /// </summary>
    public string HttpsStatus => _httpsStatus ?? (_httpsStatus = ComputeHttpsStatus());
    private string ComputeHttpsStatus()
    {
        // A pause outranks everything else: the localized prefix, a space, then the reason text.
        string? paused = _https.PausedReason;
        if (paused is not null)
        {
            return Localized("Str.Settings.HttpsPaused",
                "Paused - the web server could not start with HTTPS, so your sites use http:// for now. Press \"Set up or renew\" to try again. Reason:")
                + ' ' + paused;
        }

        // Otherwise the certificate state decides, in order: not configured, configured but
        // untrusted, then trusted, with or without a known expiry.
        SslStatus status = _ssl.GetStatus();
        if (!status.Configured)
        {
            return "Not set up yet.";
        }

        if (!status.Trusted)
        {
            return "The certificate exists, but the local authority is not trusted - browsers will still warn.";
        }

        // The expiry is converted to local time and shown as day, full month name and year.
        return status.Expires is { } expires
            ? $"Trusted. The certificate is valid until {expires.ToLocalTime():d MMMM yyyy}."
            : "Trusted.";
    }

    private async Task SetUpHttpsAsync()
    {
        // Lets the setup button switch HTTPS on when the saved preference is off; this also raises
        // HttpsEnabled so the switch moves.
        if (!S.HttpsEnabled)
        {
            // The setup button also turns HTTPS on when the saved preference is off.
            S.HttpsEnabled = true;
            Commit();
            OnPropertyChanged(nameof(HttpsEnabled));
        }

        await SyncHttpsAsync().ConfigureAwait(true);
    }

    private async Task TurnOffHttpsAsync()
    {
        // The turn-off button also clears the saved preference when it is on.
        if (S.HttpsEnabled)
        {
            S.HttpsEnabled = false;
            Commit();
            OnPropertyChanged(nameof(HttpsEnabled));
        }

        await SyncHttpsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Shared by both buttons and the HttpsEnabled setter. It asks the automation service to bring
    /// the server in line with the saved preference and shows the summary it returns.
    /// </summary>
    private async Task SyncHttpsAsync()
    {
        // Setting busy disables both HTTPS commands until the finally block clears the flag,
        // whatever happens in between.
        IsHttpsBusy = true;
        HttpsMessage = null;
        try
        {
            SslResult result = await _https.SyncAsync(true).ConfigureAwait(true);

            HttpsMessage = result.Summary;
            // A request that ended in failure reads back as Off.
            if (!result.Ok && S.HttpsEnabled)
            {
                S.HttpsEnabled = false;
                Commit();
            }
        }
        catch (Exception ex)
        {
            PoodleLog.Error("HTTPS change failed", ex);
            HttpsMessage = ex.Message;
        }
        finally
        {
            // The cached status, the pause flag and the switch are refreshed after every attempt,
            // because the sync may have changed all three.
            IsHttpsBusy = false;
            _httpsStatus = null;
            OnPropertyChanged(nameof(HttpsStatus));
            OnPropertyChanged(nameof(IsHttpsPaused));
            OnPropertyChanged(nameof(HttpsEnabled));
        }
    }

    // --- Behaviour ------------------------------------------------------

    public bool StartWithWindows
    {
        get => S.StartWithWindows;
        set
        {
            // There is no equality guard, so the startup registration is re-synced even when the
            // value did not change.
            S.StartWithWindows = value;
            StartupRegistration.Sync(value);
            // Not Commit(): that raises PropertyChanged with an empty name, which re-reads
            // every binding.
            SaveNow();
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    /// <summary>
    /// Saved only; it is read elsewhere at startup.
    /// </summary>
    public bool StartMinimized { get => S.StartMinimized; set { S.StartMinimized = value; Commit(); } }

    public bool AutoStartServices
    {
        get => S.AutoStartServices;
        set
        {
            // SetAutoStart can also turn this off when the last service is unticked.
            S.AutoStartServices = value;
            Commit();
            OnPropertyChanged(nameof(AutoStartServices));
        }
    }
    public IReadOnlyList<AutoStartOption> AutoStartOptions { get; }
    /// <summary>
    /// Saved only; no conflict handling runs from here.
    /// </summary>
    public bool AutoResolvePortConflicts
    {
        get => S.AutoResolvePortConflicts;
        set { S.AutoResolvePortConflicts = value; Commit(); }
    }

    public bool MinimizeToTray { get => S.MinimizeToTray; set { S.MinimizeToTray = value; Commit(); } }
    public bool NotificationsEnabled { get => S.NotificationsEnabled; set { S.NotificationsEnabled = value; Commit(); } }

    public string Language
    {
        get => S.Language;
        // The language is applied to the UI before the value is saved.
        set { S.Language = value; _localization.Apply(value); Commit(); }
    }

    // --- Appearance -----------------------------------------------------

    public AppTheme Theme
    {
        get => S.Theme;
        set
        {
            // There is no equality guard: re-picking the same theme re-applies it and raises all
            // five dependent flags, including IsDarkTheme.
            S.Theme = value;
            _themes.Apply(value);
            Commit();
            OnPropertyChanged(nameof(Theme));
            OnPropertyChanged(nameof(IsThemeLight));
            OnPropertyChanged(nameof(IsThemeDark));
            OnPropertyChanged(nameof(IsThemeSystem));
            OnPropertyChanged(nameof(IsDarkTheme));
        }
    }

    public string Accent
    {
        get => S.Accent;
        set
        {
            // Resolved before comparing, so an unknown key maps to whatever AccentPalette.Resolve
            // returns, and the stored key is always one the palette accepts.
            string key = AccentPalette.Resolve(value).Key;
            if (string.Equals(S.Accent, key, StringComparison.Ordinal))
            {
                return;
            }

            S.Accent = key;
            _themes.ApplyAccent(key);
            Commit();
            OnPropertyChanged(nameof(Accent));
            // IsCustomAccent depends on the same key, so it is raised alongside.
            OnPropertyChanged(nameof(IsCustomAccent));
        }
    }

    /// <summary>True while the accent is the user's own colour.</summary>
    public bool IsCustomAccent => AccentPalette.IsCustom(S.Accent);

    /// <summary>Hex for the accent shown and tweaked in the custom row.</summary>
    /// <remarks>
    /// Read once and cached rather than derived on every access: WPF reads this
    /// binding (and its <see cref="CustomColorText"/> mirror) several times per
    /// render pass, and <see cref="AccentPalette.Resolve"/> parses the palette each time.
    /// </remarks>
    public string CustomColor
    {
        // The first read fills the cache from the saved accent's hex. Later accent changes leave
        // the cache as it is.
        get => _customColor ??= AccentPalette.Resolve(S.Accent).Hex;
        set
        {
            // Unparseable or unchanged input only re-raises CustomColorText, which makes that
            // binding re-read the last valid hex. Valid new input replaces the cache but is not
            // saved until UseCustomColorCommand runs.
            string? normal = AccentPalette.NormalizeHex(value);
            if (normal is null || string.Equals(_customColor, normal, StringComparison.OrdinalIgnoreCase))
            {
                OnPropertyChanged(nameof(CustomColorText));
                return;
            }

            _customColor = normal;
            OnPropertyChanged(nameof(CustomColor));
            OnPropertyChanged(nameof(CustomColorText));
        }
    }

    private string? _customColor;

    /// <summary>Same colour, bound separately so partially typed hex is not clobbered mid-edit.</summary>
    public string CustomColorText { get => CustomColor; set => CustomColor = value; }

    /// <summary>
    /// Assigned only in the constructor.
    /// </summary>
    public RelayCommand UseCustomColorCommand { get; private set; }

    public string Design
    {
        get => S.Design;
        set
        {
            // Resolved to a catalogue design whose key is compared and stored, and whose Accent is
            // applied next.
            var design = AppearanceCatalog.ResolveDesign(value);
            if (string.Equals(S.Design, design.Key, StringComparison.Ordinal))
            {
                return;
            }

            S.Design = design.Key;
            // Before the accent, so the accent applied second is the one left standing.
            _themes.ApplyDesign(design.Key);
            // Picking a design selects its own colour too, so the two never disagree.
            Accent = design.Accent;
            Commit();
            OnPropertyChanged(nameof(Design));
            SyncAppearanceChoices();
        }
    }

    /// <summary>Every look on offer.</summary>
    public IReadOnlyList<LookChoice> Looks { get; }

    public RelayCommand PickLookCommand { get; }

    /// <summary>
    /// The look that matches the saved design. Picking one sets its design and bottom bar together.
    /// </summary>
    public string Look
    {
        // Derived from the saved design, not stored, so the look shown always agrees with the
        // design.
        get => AppearanceCatalog.LookForDesign(S.Design).Key;
        set
        {
            // A no-op only when both the design and the bottom bar already match the chosen look.
            // Unlike the Design setter, picking a look leaves the accent as it is.
            var chosen = AppearanceCatalog.ResolveLook(value);
            if (string.Equals(S.Design, chosen.Design, StringComparison.Ordinal)
                && string.Equals(S.BottomBar, chosen.BottomBar, StringComparison.Ordinal))
            {
                return;
            }

            S.Design = chosen.Design;
            // A look carries its bottom bar, and picking one applies it on purpose.
            S.BottomBar = chosen.BottomBar;

            _themes.ApplyDesign(chosen.Design);
            _themes.ApplyBottomBar(chosen.BottomBar);

            // Design, bottom bar and look are all raised because a single look change can move
            // each of them.
            Commit();
            OnPropertyChanged(nameof(Look));
            OnPropertyChanged(nameof(Design));
            OnPropertyChanged(nameof(BottomBar));
            SyncAppearanceChoices();
        }
    }

    /// <summary>
    /// Keeps the choice strips in step with the saved values, so no strip shows two selections.
    /// </summary>
    private void SyncAppearanceChoices()
    {
        if (Looks is not null)
        {
            // Looks are selected by mapping the saved design back to its look, since the look
            // itself is not saved.
            string activeLook = AppearanceCatalog.LookForDesign(S.Design).Key;
            foreach (var choice in Looks)
            {
                // Case-insensitive, so a choice keyed "Studio" still matches a saved "studio".
                choice.IsSelected = string.Equals(choice.Key, activeLook, StringComparison.OrdinalIgnoreCase);
            }
        }

        foreach (var choice in Designs)
        {
            choice.IsSelected = string.Equals(choice.Key, S.Design, StringComparison.OrdinalIgnoreCase);
        }

        if (CardStyles is not null)
        {
            foreach (var choice in CardStyles)
            {
                choice.IsSelected = string.Equals(choice.Key, S.CardStyle, StringComparison.OrdinalIgnoreCase);
            }
        }

        if (BottomBars is not null)
        {
            foreach (var choice in BottomBars)
            {
                choice.IsSelected = string.Equals(choice.Key, S.BottomBar, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public bool IsDarkTheme
    {
        // System follows the theme manager's current darkness, so this can be true while
        // IsThemeSystem is also true.
        get => S.Theme == AppTheme.Dark || (S.Theme == AppTheme.System && _themes.IsDark);
        // Setting can only choose Dark or Light, so flipping this switch from System leaves System
        // behind.
        set { Theme = value ? AppTheme.Dark : AppTheme.Light; OnPropertyChanged(nameof(IsDarkTheme)); }
    }

    /// <summary>
    /// Saved only.
    /// </summary>
    public bool UseMica
    {
        get => S.UseMica;
        set { S.UseMica = value; Commit(); }
    }

    // --- Stack and ports ------------------------------------------------

    public string StackRoot { get => S.StackRoot; set { S.StackRoot = value; Commit(); } }
    public string ApachePath { get => S.ApachePath; set { S.ApachePath = value; Commit(); } }
    public string MySqlPath { get => S.MySqlPath; set { S.MySqlPath = value; Commit(); } }
    public string PhpRoot { get => S.PhpRoot; set { S.PhpRoot = value; Commit(); } }
    public string FileZillaPath { get => S.FileZillaPath; set { S.FileZillaPath = value; Commit(); } }
    public string TomcatPath { get => S.TomcatPath; set { S.TomcatPath = value; Commit(); } }
    public string JavaHome { get => S.JavaHome; set { S.JavaHome = value; Commit(); } }
    public string MailpitPath { get => S.MailpitPath; set { S.MailpitPath = value; Commit(); } }
    public string RedisPath { get => S.RedisPath; set { S.RedisPath = value; Commit(); } }
    public string ProjectRoots { get => S.ProjectRoots; set { S.ProjectRoots = value; Commit(); } }

    /// <summary>
    /// Ports are stored as given, with no range check, unlike the performance intervals below.
    /// </summary>
    public int ApachePort { get => S.ApachePort; set { S.ApachePort = value; Commit(); } }
    public int ApacheSslPort { get => S.ApacheSslPort; set { S.ApacheSslPort = value; Commit(); } }
    public int MySqlPort { get => S.MySqlPort; set { S.MySqlPort = value; Commit(); } }
    public int FileZillaPort { get => S.FileZillaPort; set { S.FileZillaPort = value; Commit(); } }
    public int TomcatPort { get => S.TomcatPort; set { S.TomcatPort = value; Commit(); } }
    public int TomcatShutdownPort { get => S.TomcatShutdownPort; set { S.TomcatShutdownPort = value; Commit(); } }
    public int MailpitSmtpPort { get => S.MailpitSmtpPort; set { S.MailpitSmtpPort = value; Commit(); } }
    public int MailpitWebPort { get => S.MailpitWebPort; set { S.MailpitWebPort = value; Commit(); } }
    public int RedisPort { get => S.RedisPort; set { S.RedisPort = value; Commit(); } }

    // --- Performance ------------------------------------------------------

    public int MonitorIntervalMs { get => S.MonitorIntervalMs; set { S.MonitorIntervalMs = Math.Clamp(value, 500, 60000); Commit(); } }
    /// <summary>
    /// Clamped to 250–60000 ms before saving.
    /// </summary>
    public int LogRefreshMs { get => S.LogRefreshMs; set { S.LogRefreshMs = Math.Clamp(value, 250, 60000); Commit(); } }
    public bool Animations { get => S.Animations; set { S.Animations = value; Commit(); } }

    /// <summary>One switch that lowers the app's constant background cost.</summary>
    public bool LowResourceMode
    {
        get => S.LowResourceMode;
        // The summary text depends on this switch, so it is raised here as well.
        set { S.LowResourceMode = value; Commit(); OnPropertyChanged(nameof(PerformanceSummary)); }
    }

    /// <summary>
    /// Integer division to whole seconds: an effective interval of 2500 ms reads "2s", and anything
    /// under 1000 ms reads "0s".
    /// </summary>
    public string PerformanceSummary =>
        S.LowResourceMode
            ? $"Monitoring every {S.EffectiveMonitorIntervalMs / 1000}s, animations off, live counters reduced."
            : $"Monitoring every {S.EffectiveMonitorIntervalMs / 1000}s.";

    // --- Updates --------------------------------------------------------

    public string UpdateFeedUrl
    {
        get => S.UpdateFeedUrl;
        set
        {
            // Null becomes empty and spaces are trimmed. The effective URL and the action
            // command's CanExecute are then refreshed, because both go through the update service.
            S.UpdateFeedUrl = value?.Trim() ?? string.Empty;
            Commit();
            OnPropertyChanged(nameof(EffectiveFeedUrl));
            UpdateActionCommand.RaiseCanExecuteChanged();
        }
    }

    public string EffectiveFeedUrl
    {
        // Shows the service's feed URL when a channel is configured, otherwise a localized notice.
        get => _updates.IsConfigured
            ? _updates.FeedUrl
            : Localized("Str.Update.NoChannel", "No update channel is set.");
    }

    public bool AutoCheckUpdates { get => S.AutoCheckUpdates; set { S.AutoCheckUpdates = value; Commit(); } }

    public string CurrentVersion => _updates.CurrentVersion;

    public double UpdatePercent
    {
        get => _updatePercent;
        private set => Set(ref _updatePercent, value);
    }

    private double _updatePercent;
    private string? _updateMessage;

    /// <summary>
    /// True in the four working states, which the status text uses for its in-progress messages.
    /// </summary>
    public bool IsUpdateBusy =>
        _updates.State is UpdateState.Checking or UpdateState.Downloading
            or UpdateState.Verifying or UpdateState.Installing;

    public bool HasUpdate => _updates.Latest is not null;

    /// <summary>What is new in the available version, shown before the user installs it.</summary>
    public string? UpdateNotes
    {
        get
        {
            UpdateManifest? latest = _updates.Latest;
            if (latest is null)
            {
                return null;
            }

            // Kurdish notes are used only when the language is exactly "ckb" and those notes are
            // not blank; "badini" and the rest get the default Notes.
            string? notes = string.Equals(S.Language, "ckb", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(latest.NotesCkb)
                ? latest.NotesCkb
                : latest.Notes;

            // Blank notes read as null so the view can hide the section; anything else is trimmed.
            return string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        }
    }

    public string UpdateStatus
    {
        get
        {
            // A stored message, from an error or a progress report, outranks the state text until
            // RunUpdateStepAsync clears it.
            if (!string.IsNullOrEmpty(_updateMessage))
            {
                return _updateMessage;
            }

            return _updates.State switch
            {
                UpdateState.Checking => Localized("Str.Update.Checking", "Checking for updates…"),
                UpdateState.UpToDate => string.Format(Localized("Str.Update.UpToDate", "Poodle {0} is up to date."), CurrentVersion),
                UpdateState.Available => string.Format(Localized("Str.Update.Available", "Version {0} is available."), _updates.Latest?.Version),
                UpdateState.Downloading => string.Format(Localized("Str.Update.Downloading", "Downloading… {0}%"), (int)UpdatePercent),
                UpdateState.Verifying => Localized("Str.Update.Verifying", "Checking the download…"),
                UpdateState.Ready => string.Format(Localized("Str.Update.Ready", "Version {0} is ready to install."), _updates.Latest?.Version),
                UpdateState.Installing => Localized("Str.Update.Installing", "Poodle will close and reopen…"),
                _ => string.Format(Localized("Str.Update.Current", "Poodle {0}"), CurrentVersion)
            };
        }
    }

    public string UpdateActionText
    {
        // Mirrors the switch in RunUpdateStepAsync, so the label names the step the button will
        // actually run.
        get => _updates.State switch
        {
            UpdateState.Available => Localized("Str.Update.Download", "Download Update"),
            UpdateState.Ready => Localized("Str.Update.Install", "Install and Restart"),
            _ => Localized("Str.Update.Check", "Check for Updates")
        };
    }

    /// <summary>
    /// One button runs whichever step the update state calls for: download when available, install
    /// when ready, otherwise a fresh check. Continuations stay on the UI context so the bindings
    /// refreshed in finally are raised there.
    /// </summary>
    private async Task RunUpdateStepAsync()
    {
        // Cleared first so a message left from an earlier step does not hide the new state.
        _updateMessage = null;

        try
        {
            switch (_updates.State)
            {
                case UpdateState.Available:
                    await _updates.DownloadAsync().ConfigureAwait(true);
                    break;

                case UpdateState.Ready:
                    // Shutdown happens only when ApplyAsync returns true; a false result leaves
                    // the app running and the bindings refreshed.
                    if (await _updates.ApplyAsync().ConfigureAwait(true))
                    {
                        // The installer is already running and waiting on our process id,
                        // so shutting down is what lets it carry on.
                        await ShutdownForUpdateAsync().ConfigureAwait(true);
                    }
                    break;

                default:
                    // Only a non-empty error is kept; a clean check leaves the status to the state
                    // text.
                    var result = await _updates.CheckAsync(true).ConfigureAwait(true);
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        _updateMessage = result.Error;
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            _updateMessage = ex.Message;
        }
        finally
        {
            RefreshUpdateBindings();
        }
    }

    /// <summary>
    /// Asks every service to stop before the process ends, so the servers this process
    /// started are not left running across the installer's upgrade.
    /// </summary>
    private static async Task ShutdownForUpdateAsync()
    {
        // Stops services through the main window's MainViewModel when that is its DataContext;
        // otherwise the application shuts down without that step.
        if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel shell)
        {
            await shell.ShutdownAsync().ConfigureAwait(true);
        }

        System.Windows.Application.Current?.Shutdown();
    }

    private void SkipUpdate()
    {
        // No pending version means nothing to skip, which is also why SkipUpdateCommand is
        // disabled then.
        string? version = _updates.Latest?.Version;
        if (version is null)
        {
            return;
        }

        _updates.Skip(version);
        RefreshUpdateBindings();
    }

    private void OnUpdateProgress(object? sender, UpdateProgress progress)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply(progress);
        }
        else
        {
            // BeginInvoke only queues the work, so a report may be applied shortly after the event
            // returns.
            dispatcher.BeginInvoke(new Action(() => Apply(progress)));
        }
    }

    private void Apply(UpdateProgress p)
    {
        // The percent is applied on every report; the message replaces the stored one only when it
        // is non-empty, so an earlier message stays until a new one arrives.
        UpdatePercent = p.Percent;
        if (!string.IsNullOrEmpty(p.Message))
        {
            _updateMessage = p.Message;
        }
        RefreshUpdateBindings();
    }

    /// <summary>
    /// Every value derived from the update service's state is raised together, and both update
    /// commands re-query CanExecute.
    /// </summary>
    private void RefreshUpdateBindings()
    {
        OnPropertyChanged(nameof(UpdateStatus));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(UpdateNotes));
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(IsUpdateBusy));
        OnPropertyChanged(nameof(EffectiveFeedUrl));
        SkipUpdateCommand.RaiseCanExecuteChanged();
        UpdateActionCommand.RaiseCanExecuteChanged();
    }

    private static string Localized(string key, string fallback)
    {
        // A missing resource, a non-string resource or no running application all return the
        // fallback text.
        return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
    }

    // --- Io -------------------------------------------------------------

    private bool _bindingsStale = true;

    /// <summary>
    /// Re-reads every binding once, after the values behind them changed elsewhere.
    /// An empty notification — rather than one per value — because every binding re-reads on one.
    /// </summary>
    public Task EnsureLoadedAsync()
    {
        // Runs synchronously and returns a completed task; a page visit with no outside change
        // since the last one does nothing.
        if (!_bindingsStale)
        {
            return Task.CompletedTask;
        }

        _bindingsStale = false;
        OnPropertyChanged(string.Empty);
        return Task.CompletedTask;
    }

    private void SetAutoStart(ServiceKind kind, bool wanted)
    {
        // Rebuilds the full list from all options, in their order. The toggled kind uses the
        // wanted value and every other kind uses its IsSelected. With MySql on and FileZilla
        // switched on, both names end up joined by a comma.
        ServiceKind[] kinds = AutoStartOptions
            .Where(o => o.Kind == kind ? wanted : o.IsSelected)
            .Select(o => o.Kind)
            .ToArray();

        S.AutoStartKinds = string.Join(",", kinds);
        // Emptying the list turns the whole behaviour off rather than quietly doing nothing.
        if (kinds.Length == 0 && S.AutoStartServices)
        {
            S.AutoStartServices = false;
            OnPropertyChanged(nameof(AutoStartServices));
        }
        Commit();
    }

    /// <summary>
    /// Two kinds get a spelled-out display name; every other kind shows its enum name.
    /// </summary>
    private static string DisplayNameFor(ServiceKind kind) => kind switch
    {
        ServiceKind.MySql => "MySQL",
        ServiceKind.FileZilla => "FileZilla",
        _ => kind.ToString()
    };

    private void SaveNow() => _store.SaveNow();
    private string? _httpsMessage;
    private string? _knownHttpsPause;

    /// <summary>
    /// Saves, then raises the caller's name at once. When called from a property setter, that is
    /// the property itself, so its binding updates immediately while the other bindings wait for
    /// one deferred refresh.
    /// </summary>
    private void Commit([CallerMemberName] string? changed = null)
    {
        _store.Save();
        // The empty name makes WPF re-read every binding, which raises every
        // property — so repeated calls get a single deferred refresh, not one each.
        if (!string.IsNullOrEmpty(changed))
        {
            OnPropertyChanged(changed);
        }

        // A refresh is already queued, so this save's changes will be picked up by it. For
        // example, three setters in one tick give three saves but only one empty-name refresh.
        if (_refreshQueued)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application dispatcher the refresh is raised immediately instead of queued.
        if (dispatcher is null)
        {
            OnPropertyChanged(string.Empty);
            return;
        }

        _refreshQueued = true;
        dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before raising, so a Commit made during the refresh queues a
            // fresh one.
            _refreshQueued = false;
            OnPropertyChanged(string.Empty);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private bool _refreshQueued;
    private string? _httpsStatus;
    private bool _httpsBusy;
    /// <summary>
    /// The command parameter names the setting. Four names get a folder dialog and the rest a file
    /// dialog. Assignment goes through the property, so the choice is saved.
    /// </summary>
    private void Browse(object? target)
    {
        var settingName = target as string;
        // Folder-type settings; a cancelled dialog changes nothing.
        if (settingName is "ProjectRoots" or "StackRoot" or "PhpRoot" or "JavaHome")
        {
            var folder = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder" };
            if (folder.ShowDialog() != true)
            {
                return;
            }

            switch (settingName)
            {
                case "ProjectRoots": ProjectRoots = folder.FolderName; break;
                case "StackRoot": StackRoot = folder.FolderName; break;
                case "PhpRoot": PhpRoot = folder.FolderName; break;
                case "JavaHome": JavaHome = folder.FolderName; break;
            }
            return;
        }

        var file = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the launcher",
            Filter = "Programs and launchers (*.exe;*.bat)|*.exe;*.bat|All files (*.*)|*.*"
        };
        if (file.ShowDialog() != true)
        {
            return;
        }

        // An unknown or null name still shows the file dialog, but the chosen file is assigned
        // nowhere.
        switch (settingName)
        {
            case "ApachePath": ApachePath = file.FileName; break;
            case "MySqlPath": MySqlPath = file.FileName; break;
            case "FileZillaPath": FileZillaPath = file.FileName; break;
            case "TomcatPath": TomcatPath = file.FileName; break;
            case "MailpitPath": MailpitPath = file.FileName; break;
            case "RedisPath": RedisPath = file.FileName; break;
        }
    }
}
