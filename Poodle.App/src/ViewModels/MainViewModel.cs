/*
 * Runs the main window's state. It builds one card view model per orchestrated service, in the
 * user's saved order, and handles bulk start, stop and restart with a single failure banner. It
 * switches between page view models resolved from the service provider and keeps the tray menu,
 * language, theme, update banner and notification inbox in step with settings and service events.
 * Two dispatcher timers carry the periodic work: one ticks the cards while the window is shown and
 * some service is running or busy, and the other refreshes notifications every two minutes and
 * banners on every fifteenth tick. InitializeAsync must follow construction to start monitoring,
 * discovery, timers and background startup, and ShutdownAsync ends with Dispose.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Separator = System.Windows.Controls.Separator;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;

namespace Poodle.App.ViewModels;

/// <summary>
/// Subscribes to the inbox, settings and PHP-manager events and removes those subscriptions in
/// Dispose. The theme, localization and card handlers are attached through lambdas.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly ServiceOrchestrator _orchestrator;
    private readonly ISettingsStore _settings;
    private readonly IPhpManager _php;
    private readonly INotifier _notifier;
    private readonly IPortScanner _ports;
    private readonly IProcessMonitor _monitor;
    private readonly ThemeManager _themes;
    private readonly LocalizationService _localization;
    private readonly System.IServiceProvider _provider;
    /// <summary>
    /// Card heartbeat. UpdateTick starts and stops it and rewrites its interval, so the value given
    /// in the constructor is only the starting point.
    /// </summary>
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Fixed two-minute inbox timer that also counts ticks toward the banner refresh.
    /// </summary>
    private readonly DispatcherTimer _noticeTick;
    /// <summary>
    /// Stays null until AttachTray runs; BuildTrayMenu and UpdateTrayTooltip return early while it
    /// is null.
    /// </summary>
    private TrayIcon? _tray;
    /// <summary>
    /// Created at most once because InitializeAsync assigns it with ??=, and released in Dispose.
    /// </summary>
    private IDisposable? _activateListener;
    /// <summary>
    /// Only the most recent failure is kept; each new ShowFailure replaces the previous one rather
    /// than queueing it.
    /// </summary>
    private ServiceFailure? _failure;

    private string? _updateVersion;
    /// <summary>
    /// These keys are the only ones SetLanguage accepts. MarkLanguage flags whichever entry's Key
    /// equals the localization service's current language.
    /// </summary>
    public IReadOnlyList<LanguageMenuItem> Languages { get; } =
    [
        new LanguageMenuItem("en", "English", "EN"),
        new LanguageMenuItem("ckb", "کوردی", "KU"),
        new LanguageMenuItem("badini", "بادینی", "BA"),
        new LanguageMenuItem("ar", "العربية", "AR"),
    ];
    /// <summary>
    /// True only while InstallUpdateAsync is downloading. It disables the install and dismiss
    /// commands through their CanExecute and makes UpdateLabel show the installing text.
    /// </summary>
    private bool _updating;
    private bool _showRestartPrompt;
    private bool _isNotificationsOpen;
    private object? _currentPage;
    private Page _page;
    private PhpVersion? _selectedPhp;
    private bool _busy;
    private string _busyText;
    /// <summary>
    /// Keeps overlapping inbox ticks from stacking refreshes while an earlier one is still
    /// awaiting.
    /// </summary>
    private bool _noticeRefreshInProgress;
    /// <summary>
    /// Holds the previous NotificationsEnabled value so OnSettingsChanged can detect a switch from
    /// off to on.
    /// </summary>
    private bool _notificationsWereEnabled;
    /// <summary>
    /// Counts inbox ticks. At two minutes per tick, reaching 15 means the banner refreshes about
    /// every 30 minutes.
    /// </summary>
    private int _adTicks;

    /// <summary>
    /// Refilled by clearing and re-adding in InitializeAsync, RefreshPhpVersionsAsync and
    /// OnPhpVersionsChanged. Each of them writes _selectedPhp directly afterwards so that a refresh
    /// never starts a PHP switch.
    /// </summary>
    public ObservableCollection<PhpVersion> PhpVersions { get; } = [];

    /// <summary>
    /// Throws InvalidOperationException if the inbox, ToolInstaller or IElevator is not registered.
    /// SiteFeed is optional and may reach the banner as null. Nothing is started here; timers,
    /// monitoring and discovery wait for InitializeAsync.
    /// </summary>
    public MainViewModel(ServiceOrchestrator orchestrator, ISettingsStore settings, IPhpManager php,
        INotifier notifier, IPortScanner ports, IProcessMonitor monitor, ThemeManager themes,
        LocalizationService localization, System.IServiceProvider provider)
    {
        _orchestrator = orchestrator;
        _settings = settings;
        _php = php;
        _notifier = notifier;
        _ports = ports;
        _monitor = monitor;
        _themes = themes;
        _localization = localization;
        _provider = provider;
        // Snapshot taken before any Changed event, so the first change can be compared against the
        // value at startup.
        _notificationsWereEnabled = _settings.Current.NotificationsEnabled;
        NotificationInbox = (NotificationsViewModel?)_provider.GetService(typeof(NotificationsViewModel))
            ?? throw new System.InvalidOperationException("NotificationsViewModel is not registered.");
        Ad = new AdBannerViewModel(
            (Poodle.Core.Services.SiteFeed?)_provider.GetService(typeof(Poodle.Core.Services.SiteFeed)),
            App.ResolveDataDirectory());
        var toolInstaller = (ToolInstaller?)_provider.GetService(typeof(ToolInstaller))
            ?? throw new System.InvalidOperationException("ToolInstaller is not registered.");
        var elevator = (IElevator?)_provider.GetService(typeof(IElevator))
            ?? throw new System.InvalidOperationException("IElevator is not registered.");

        // Each card receives ShowFailure as its callback, so a failure from a single card's own
        // start lands in the same banner and toast as the bulk commands.
        Cards = new ObservableCollection<ServiceCardViewModel>(
            InSavedOrder(
                _orchestrator.Services.Select(service =>
                    new ServiceCardViewModel(service, _orchestrator, ShowFailure, _settings, toolInstaller,
                        elevator, _notifier)),
                _settings.Current.CardOrder));
        foreach (var card in Cards)
        {
            // Only IsRunning and IsBusy matter here, because they decide whether the heartbeat
            // should run and what RunningSummary counts.
            card.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ServiceCardViewModel.IsRunning)
                    || e.PropertyName == nameof(ServiceCardViewModel.IsBusy))
                {
                    UpdateTick();
                    OnPropertyChanged(nameof(RunningSummary));
                }
            };
        }

        // Background priority lets ticks yield to input and rendering on the UI dispatcher.
        _tick = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = System.TimeSpan.FromMilliseconds(_settings.Current.EffectiveMonitorIntervalMs),
        };
        _tick.Tick += (_, _) => OnTick();

        // Pull fresh headlines from the site every couple of minutes.
        _noticeTick = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = System.TimeSpan.FromMinutes(2),
        };
        _noticeTick.Tick += OnNoticeTick;
        // New inbox items may open the flyout and are mirrored as toasts by OnNotificationsAdded.
        NotificationInbox.NotificationsAdded += OnNotificationsAdded;

        StartAllCommand = new AsyncRelayCommand(StartAllAsync);
        StopAllCommand = new AsyncRelayCommand(StopAllAsync);
        RestartAllCommand = new AsyncRelayCommand(RestartAllAsync);
        // Static hook: any caller holding a folder switches to the Terminal page first, so the
        // terminal view model is the current page before OpenIn runs.
        TerminalRouter.Handler = folder => { Navigate(Page.Terminal); Resolve<TerminalViewModel>().OpenIn(folder); };
        // The parameter's string form is parsed as a Page name, and anything null or unrecognised
        // falls back to Dashboard. For example, "Logs" goes to Page.Logs and "Nope" goes to the
        // dashboard. Enum.TryParse also accepts numeric text.
        NavigateCommand = new RelayCommand(p =>
            Navigate(Enum.TryParse(p?.ToString(), out Page target) ? target : Page.Dashboard));
        // Highlights link straight to the maintainer's channels and donation page.
        OpenWebsiteCommand = new RelayCommand(() => ShellLauncher.OpenUrl("https://devstack.example"));
        OpenDonateCommand = new RelayCommand(() => ShellLauncher.OpenUrl("https://www.devstack.example/donate"));
        // Both update commands are disabled while _updating is true; InstallUpdateAsync re-raises
        // CanExecute around the download.
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync, () => !_updating);
        DismissUpdateCommand = new RelayCommand(DismissUpdate, () => !_updating);
        RestartUpdateNowCommand = new AsyncRelayCommand(RestartUpdateNowAsync);
        RestartUpdateLaterCommand = new RelayCommand(() => ShowRestartPrompt = false);
        BackCommand = new RelayCommand(() => Navigate(Page.Dashboard));
        OpenPhpMyAdminCommand = new RelayCommand(() => OpenPhpMyAdminAsync());
        OpenProjectsFolderCommand = new RelayCommand(() => ShellLauncher.OpenFolder(FirstProjectRoot()));
        DismissFailureCommand = new RelayCommand(() => Failure = null);
        RetryCommand = new AsyncRelayCommand(RetryAsync);
        // These three predicates read Failure, and the Failure setter re-raises them whenever the
        // failure changes.
        ViewConflictProcessCommand = new RelayCommand(ViewConflictProcess,
            () => Failure?.Conflict is { IsFree: false });
        RepairApacheCommand = new AsyncRelayCommand(RepairApacheAsync,
            () => Failure?.Kind == ServiceKind.Apache);
        CopyFailureDetailsCommand = new RelayCommand(CopyFailureDetails,
            () => !string.IsNullOrEmpty(Failure?.LogExcerpt));

        // The switch reflects what the app is, not merely what was last saved — the user may have
        // chosen "Follow Windows" on a light machine, and then the toggle has to show light.
        ToggleThemeCommand = new RelayCommand(ToggleTheme);
        // Refreshes the IsCurrent marks, then ignores a click that lands within 300 ms of the
        // popup closing itself. For example, if the popup closes at time t, a button click at
        // t+120 ms is ignored and the menu stays closed, while a click at t+500 ms opens it.
        ToggleLanguageMenuCommand = new RelayCommand(() =>
        {
            MarkLanguage();
            if (!IsLanguageMenuOpen && System.DateTime.UtcNow - _languageMenuClosedAt
                < System.TimeSpan.FromMilliseconds(300))
            {
                return;
            }

            IsLanguageMenuOpen = !IsLanguageMenuOpen;
        });
        SetLanguageCommand = new RelayCommand(p => SetLanguage(p?.ToString()));
        // Any theme change, including one that follows the system setting, re-reads IsDark for the
        // toggle.
        _themes.ThemeChanged += (_, _) => OnPropertyChanged(nameof(IsDark));

        // The palette receives the builder rather than a fixed list, so its items reflect the
        // card, PHP and host state at whatever moment it calls the builder.
        Palette = new CommandPaletteViewModel(BuildPaletteItems);

        ToggleNotificationsCommand = new RelayCommand(ToggleNotifications);
        CloseNotificationsCommand = new RelayCommand(() => IsNotificationsOpen = false);
        EditLocalDomainCommand = new AsyncRelayCommand(EditLocalDomainAsync);

        // Settings and PHP-version events may arrive off the UI thread, and both handlers go
        // through OnUi before touching bound state.
        _settings.Changed += OnSettingsChanged;
        _php.VersionsChanged += OnPhpVersionsChanged;
        _localization.LanguageChanged += (_, _) =>
        {
            RefreshLabels();
            // The tray menu is drawn once from these strings, so its labels have to be cut again in the new language.
            BuildTrayMenu();
        };
    }

    /// <summary>
    /// The order here is the dashboard order. MoveCard and SwapCards change it in memory, and only
    /// SaveCardOrder persists it.
    /// </summary>
    public ObservableCollection<ServiceCardViewModel> Cards { get; }

    // The persisted card order keeps the dashboard exactly how the user arranged it. An empty or
    // unrecognised value keeps the default order, and anything not in the saved order keeps its place.
    private static IEnumerable<ServiceCardViewModel> InSavedOrder(
        IEnumerable<ServiceCardViewModel> cards, string order)
    {
        // The input is a lazy Select that constructs card view models. Materialising it once keeps
        // a second enumeration from creating duplicate cards.
        var all = cards.ToList();
        if (string.IsNullOrWhiteSpace(order))
        {
            return all;
        }

        // Maps each name to the index of its first occurrence, ignoring case and blank entries.
        // For example, "mysql, Apache,MYSQL" gives mysql=0 and Apache=1; the repeated name keeps
        // its first rank.
        var rank = order.Split(',', System.StringSplitOptions.RemoveEmptyEntries
                | System.StringSplitOptions.TrimEntries)
            .Select((name, i) => (name, i))
            .GroupBy(p => p.name, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().i, System.StringComparer.OrdinalIgnoreCase);

        // A stable two-key sort: unranked kinds get int.MaxValue and the original index breaks
        // ties. For example, defaults A,B,C with saved order "C" give C,A,B.
        return all.Select((card, i) => (card, i))
            .OrderBy(p => rank.TryGetValue(p.card.Kind.ToString(), out var r) ? r : int.MaxValue)
            .ThenBy(p => p.i)
            .Select(p => p.card).ToList();
    }

    // Reordering the ObservableCollection is what the dashboard shows; SaveCardOrder writes it out
    // so the arrangement survives a restart.
    public void MoveCard(int from, int to)
    {
        // Requests that are out of range or move a card onto itself are ignored silently rather
        // than throwing from ObservableCollection.Move.
        if (from == to || from < 0 || to < 0 || from >= Cards.Count || to >= Cards.Count)
        {
            return;
        }

        // Move raises a single Move notification, so bound views reposition the existing item
        // instead of rebuilding it.
        Cards.Move(from, to);
    }

    // Exchanges the cards at two positions: the lower one moves to the higher slot, then the card
    // that was displaced down by one moves back to the lower slot.
    public void SwapCards(int first, int second)
    {
        if (first == second || first < 0 || second < 0 || first >= Cards.Count || second >= Cards.Count)
        {
            return;
        }

        // Worked case: swapping positions 1 and 4 in [a,b,c,d,e]. Move(1,4) gives [a,c,d,e,b],
        // then Move(3,1) gives [a,e,c,d,b].
        var low = Math.Min(first, second);
        var high = Math.Max(first, second);
        Cards.Move(low, high);
        Cards.Move(high - 1, low);
    }

    public void SaveCardOrder()
    {
        // Same comma-separated kind-name format that InSavedOrder parses. An unchanged order,
        // compared ordinally, skips the save.
        var order = string.Join(",", Cards.Select(c => c.Kind.ToString()));
        if (string.Equals(_settings.Current.CardOrder, order, System.StringComparison.Ordinal))
        {
            return;
        }

        _settings.Current.CardOrder = order;
        _settings.Save();
    }

    public NotificationsViewModel NotificationInbox { get; }
    public AdBannerViewModel Ad { get; }

    public AsyncRelayCommand StartAllCommand { get; }
    public AsyncRelayCommand StopAllCommand { get; }
    public AsyncRelayCommand RestartAllCommand { get; }
    public RelayCommand NavigateCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand OpenDonateCommand { get; }

    public AsyncRelayCommand EditLocalDomainCommand { get; }

    public AsyncRelayCommand InstallUpdateCommand { get; }

    /// <summary>
    /// Refreshes the inbox and records the id of the notice it reports as shown. Settings are
    /// written only when that id differs, and any exception is swallowed.
    /// </summary>
    private async Task LoadNoticeAsync()
    {
        try
        {
            var shown = await NotificationInbox.RefreshAsync();
            if (shown is null)
            {
                return;
            }

            if (!string.Equals(_settings.Current.LastNoticeId, shown.Id, System.StringComparison.Ordinal))
            {
                _settings.Current.LastNoticeId = shown.Id;
                _settings.Save();
            }
        }
        catch
        {
            // No notification this time; the next refresh tries again.
        }
    }

    /// <summary>
    /// Waits 5 seconds, then 15 more, so the retries land at about 5 and 20 seconds after startup.
    /// The loop stops at the first refresh that leaves HasError false.
    /// </summary>
    private async Task RetryInitialNotificationsAsync()
    {
        // The first attempt can win the empty-cache race before any network path is ready. Retry
        // briefly, but only while the site itself is failing rather than simply returning no items.
        foreach (var seconds in new[] { 5, 15 })
        {
            await Task.Delay(System.TimeSpan.FromSeconds(seconds)).ConfigureAwait(true);
            await NotificationInbox.RefreshAsync().ConfigureAwait(true);
            if (!NotificationInbox.HasError)
            {
                break;
            }
        }
    }

    /// <summary>
    /// This async void handler must not throw, so the refresh is wrapped. The banner counter sits
    /// before the in-progress guard and advances even on ticks that skip the inbox.
    /// </summary>
    private async void OnNoticeTick(object? sender, System.EventArgs e)
    {
        // Banners rotate on the same heartbeat but on their own schedule.
        if (++_adTicks >= 15)
        {
            _adTicks = 0;
            Ad.RefreshAsync();
        }

        // A tick that arrives while the previous refresh is still awaiting is dropped, not queued.
        if (_noticeRefreshInProgress)
        {
            return;
        }

        _noticeRefreshInProgress = true;
        try
        {
            await NotificationInbox.RefreshAsync().ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Info("Background notification refresh failed: " + ex.Message);
            // The next tick will try again; there is nothing for the user to act on here.
        }
        finally
        {
            _noticeRefreshInProgress = false;
        }
    }

    /// <summary>
    /// The flyout opens only when the event asks for it and the window is actually on screen. Each
    /// item also becomes a toast: Kind "warning", matched exactly, warns, and every other kind,
    /// including null, is informational.
    /// </summary>
    private void OnNotificationsAdded(object? sender, NotificationsAddedEventArgs e)
    {
        if (e.OpenFlyout && IsWindowShown())
        {
            IsNotificationsOpen = true;
        }

        foreach (var item in e.Items)
        {
            // A null body becomes empty so the notifier always receives text.
            var body = item.Body ?? string.Empty;
            var link = item.OpenUrl;
            if (item.Kind == "warning")
            {
                _notifier.Warn(item.Title, body, item.ImageUrl, item.Id, link);
            }
            else
            {
                _notifier.Info(item.Title, body, item.ImageUrl, item.Id, link);
            }
        }
    }

    /// <summary>
    /// Both a tray-hidden window (not visible) and a minimised window count as not shown, and so
    /// does the case where there is no application or main window.
    /// </summary>
    private static bool IsWindowShown()
    {
        var window = System.Windows.Application.Current?.MainWindow;
        return window is not null && window.IsVisible && window.WindowState != System.Windows.WindowState.Minimized;
    }

    public RelayCommand DismissUpdateCommand { get; }

    public AsyncRelayCommand RestartUpdateNowCommand { get; }
    public RelayCommand RestartUpdateLaterCommand { get; }
    /// <summary>
    /// Set only after a download succeeds, from InstallUpdateAsync or the quiet startup check;
    /// RestartUpdateLaterCommand clears it.
    /// </summary>
    public bool ShowRestartPrompt
    {
        get => _showRestartPrompt;
        private set => Set(ref _showRestartPrompt, value);
    }
    /// <summary>
    /// An absent version formats as an empty string within the localized template.
    /// </summary>
    public string UpdateHeadline => string.Format(Localized("Str.Update.Headline", "Poodle {0} is available."), _updateVersion);

    /// <summary>
    /// Dependents are raised only when the value really changes, since Set returns false for an
    /// equal value.
    /// </summary>
    public string? UpdateVersion
    {
        get => _updateVersion;
        private set
        {
            if (!Set(ref _updateVersion, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(UpdateLabel));
            OnPropertyChanged(nameof(UpdateHeadline));
        }
    }
    /// <summary>
    /// True only for a non-empty version string, so both null and "" hide the update banner.
    /// </summary>
    public bool HasUpdate => !string.IsNullOrEmpty(_updateVersion);

    public string UpdateLabel => _updating
        ? Localized("Str.Update.Installing", "Poodle will close and reopen…")
        : string.Format(Localized("Str.Update.Button", "Update to {0}"), _updateVersion);

    /// <summary>
    /// Tells the update service to skip this version only when the service is registered and a
    /// version is known, then clears the banner in every case.
    /// </summary>
    private void DismissUpdate()
    {
        if (_provider.GetService(typeof(Poodle.Core.Abstractions.IUpdateService))
            is Poodle.Core.Abstractions.IUpdateService updates
            && _updateVersion is { Length: > 0 })
        {
            updates.Skip(_updateVersion);
        }

        UpdateVersion = null;
    }

    /// <summary>
    /// Returns silently if no update service is registered. Raising CanExecute and the label before
    /// awaiting disables the button and shows the installing text during the download, and finally
    /// restores both on success, failure or exception.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (_provider.GetService(typeof(Poodle.Core.Abstractions.IUpdateService)) is not Poodle.Core.Abstractions.IUpdateService updates)
        {
            return;
        }

        _updating = true;
        InstallUpdateCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(UpdateLabel));
        try
        {
            // A false result means no download, so a warning toast appears and no restart prompt
            // is shown.
            if (!await updates.DownloadAsync().ConfigureAwait(true))
            {
                _notifier.Warn("Poodle", Localized(
                    "Str.Update.Failed",
                    "The update could not be downloaded."));
                return;
            }

            ShowRestartPrompt = true;
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Update failed: " + ex.Message);
            _notifier.Warn("Poodle", ex.Message);
        }
        finally
        {
            _updating = false;
            InstallUpdateCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(UpdateLabel));
        }
    }

    /// <summary>
    /// Stops every service before applying, and any stop failure shows the first failure and
    /// abandons the apply. When the apply succeeds, ShutdownAsync disposes this instance before the
    /// application shuts down. When it fails, a toast appears and the app keeps running with its
    /// services left stopped.
    /// </summary>
    private async Task RestartUpdateNowAsync()
    {
        var updates = _provider.GetService(typeof(Poodle.Core.Abstractions.IUpdateService))
            as Poodle.Core.Abstractions.IUpdateService;
        if (updates is null)
        {
            return;
        }

        ShowRestartPrompt = false;
        var stopped = await _orchestrator.StopAllAsync().ConfigureAwait(true);
        if (stopped.Count > 0)
        {
            ShowFailure(stopped[0]);
            return;
        }

        if (await updates.ApplyAsync().ConfigureAwait(true))
        {
            await ShutdownAsync().ConfigureAwait(true);
            System.Windows.Application.Current?.Shutdown();
        }
        else
        {
            _notifier.Warn("Poodle", Localized(
                "Str.Update.Failed",
                "The update could not be installed."));
        }
    }

    public RelayCommand BackCommand { get; }
    public RelayCommand OpenPhpMyAdminCommand { get; }
    public RelayCommand OpenProjectsFolderCommand { get; }
    public RelayCommand DismissFailureCommand { get; }
    public AsyncRelayCommand RetryCommand { get; }
    public RelayCommand ViewConflictProcessCommand { get; }
    public AsyncRelayCommand RepairApacheCommand { get; }
    public RelayCommand CopyFailureDetailsCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public RelayCommand ToggleNotificationsCommand { get; }
    public RelayCommand CloseNotificationsCommand { get; }
    public bool IsNotificationsOpen
    {
        get => _isNotificationsOpen;
        private set => Set(ref _isNotificationsOpen, value);
    }

    /// <summary>
    /// This async void command catches its own exceptions. Closing returns at once, while opening
    /// loads the inbox before marking everything read, so items that arrive during the load are
    /// marked too.
    /// </summary>
    private async void ToggleNotifications()
    {
        try
        {
            IsNotificationsOpen = !IsNotificationsOpen;
            if (!IsNotificationsOpen)
            {
                return;
            }

            await NotificationInbox.EnsureLoadedAsync().ConfigureAwait(true);
            NotificationInbox.MarkAllRead();
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Opening notifications failed: " + ex.Message);
            App.ReportProblem(ex.Message);
        }
    }
    public string Version => "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    public RelayCommand ToggleLanguageMenuCommand { get; }
    public RelayCommand SetLanguageCommand { get; }
    /// <summary>
    /// At most one entry ends up current; an unknown language key leaves all of them false.
    /// </summary>
    private void MarkLanguage()
    {
        foreach (var language in Languages)
        {
            language.IsCurrent = language.Key == _localization.Language;
        }
    }

    /// <summary>
    /// Any key not listed, including "en", shows the English name.
    /// </summary>
    public string LanguageName => _localization.Language switch
    {
        "ckb" => "کوردی",
        "badini" => "بادینی",
        "ar" => "العربية",
        _ => "English",
    };

    private bool _isLanguageMenuOpen;
    /// <summary>
    /// Written by the setter when the menu goes from open to closed, and read by
    /// ToggleLanguageMenuCommand's 300 ms check.
    /// </summary>
    private System.DateTime _languageMenuClosedAt;

    public bool IsLanguageMenuOpen
    {
        get => _isLanguageMenuOpen;
        set
        {
            // The toggle button is outside the popup, so an outside click closes the menu before
            // the button can read IsOpen=true. Remember when that close happened and let the same
            // click reopen it after the click has settled.
            if (_isLanguageMenuOpen && !value)
            {
                _languageMenuClosedAt = System.DateTime.UtcNow;
            }

            Set(ref _isLanguageMenuOpen, value);
        }
    }

    /// <summary>
    /// Always closes the menu first, even for a rejected key. The key is compared with the saved
    /// setting, not the live localization language, and the saved setting is updated before Apply
    /// and Save.
    /// </summary>
    private void SetLanguage(string? key)
    {
        IsLanguageMenuOpen = false;
        if (string.IsNullOrWhiteSpace(key)
            || Languages.All(language => language.Key != key))
        {
            return;
        }
        if (string.Equals(_settings.Current.Language, key, System.StringComparison.Ordinal))
        {
            return;
        }

        _settings.Current.Language = key;
        _localization.Apply(key);
        _settings.Save();
        OnPropertyChanged(nameof(LanguageName));
    }

    /// <summary>
    /// For example, two running cards out of five give "2 / 5". It is re-raised whenever a card's
    /// IsRunning or IsBusy changes.
    /// </summary>
    public string RunningSummary => $"{Cards.Count(c => c.IsRunning)} / {Cards.Count}";

    public bool IsDark => _themes.IsDark;
    public System.Windows.FlowDirection FlowDirection => _localization.FlowDirection;

    /// <summary>
    /// CurrentPageKind is the enum and CurrentPage the resolved view model. Dashboard, and any kind
    /// not in Navigate's switch, leaves CurrentPage null.
    /// </summary>
    public Page CurrentPageKind
    {
        get => _page;
        private set => Set(ref _page, value);
    }

    public object? CurrentPage
    {
        get => _currentPage;
        private set => Set(ref _currentPage, value);
    }

    public bool IsDashboard => _page == Page.Dashboard;

    /// <summary>
    /// When the value really changes, it raises every derived property and the three failure
    /// commands' CanExecute, so the banner and its buttons update together.
    /// </summary>
    public ServiceFailure? Failure
    {
        get => _failure;
        private set
        {
            if (!Set(ref _failure, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasFailure));
            OnPropertyChanged(nameof(FailureTitle));
            OnPropertyChanged(nameof(FailureReason));
            OnPropertyChanged(nameof(ConflictSummary));
            OnPropertyChanged(nameof(FailureDetails));
            OnPropertyChanged(nameof(HasFailureDetails));
            OnPropertyChanged(nameof(CanRepairApache));
            ViewConflictProcessCommand.RaiseCanExecuteChanged();
            RepairApacheCommand.RaiseCanExecuteChanged();
            CopyFailureDetailsCommand.RaiseCanExecuteChanged();
        }
    }

    public string? FailureDetails => _failure?.LogExcerpt;
    public bool HasFailureDetails => !string.IsNullOrWhiteSpace(_failure?.LogExcerpt);
    public bool CanRepairApache => _failure?.Kind == ServiceKind.Apache;
    public bool HasFailure => _failure is not null;

    /// <summary>
    /// The service's name is preferred and the Kind name is the fallback. For example, Kind Apache
    /// with a blank name gives "Apache failed to start".
    /// </summary>
    public string FailureTitle => _failure is null
        ? string.Empty
        : $"{(string.IsNullOrWhiteSpace(_failure.ServiceName) ? _failure.Kind.ToString() : _failure.ServiceName)} failed to start";

    public string? FailureReason => _failure?.Reason;

    /// <summary>
    /// Null when there is no conflict or the port is reported free. Otherwise it shows the owning
    /// process name and PID, such as "name  ·  PID 4312".
    /// </summary>
    public string? ConflictSummary
    {
        get
        {
            if (_failure?.Conflict is not { } owner || owner.IsFree)
            {
                return null;
            }

            return $"{owner.ProcessName}  ·  PID {owner.ProcessId}";
        }
    }

    public bool IsBusy
    {
        get => _busy;
        private set => Set(ref _busy, value);
    }

    public string BusyText
    {
        get => _busyText;
        private set => Set(ref _busyText, value);
    }

    /// <summary>
    /// A user selection starts SwitchPhpAsync without awaiting it. Selecting the same version, or
    /// null, does nothing, and refresh code bypasses this setter through the backing field.
    /// </summary>
    public PhpVersion? SelectedPhp
    {
        get => _selectedPhp;
        set
        {
            if (!Set(ref _selectedPhp, value) || value is null)
            {
                return;
            }

            _ = SwitchPhpAsync(value);
        }
    }

    /// <summary>
    /// Order matters here. The single-instance listener lets a second launch show or exit this
    /// window. Reconfigure applies the current settings before the monitor starts and before
    /// services are probed, and the tray menu is built once the monitor is running.
    /// </summary>
    public async Task InitializeAsync()
    {
        _activateListener ??= SingleInstance.Listen(ShowWindow, ExitApplication);

        _orchestrator.Reconfigure(_settings.Current);
        // Start monitoring slightly before discovery: a listener already bound can be attributed
        // immediately and the first card tick does not have to wait for the monitor's cold start.
        await _monitor.StartAsync().ConfigureAwait(true);
        BuildTrayMenu();

        // Probes and PHP discovery are independent, so they run together.
        var servicesReady = _orchestrator.RefreshAllAsync();
        var discoverPhp = _php.DiscoverAsync();
        await servicesReady.ConfigureAwait(true);
        // Card labels are recomputed after the probe so they show the probed state rather than the
        // defaults from construction.
        foreach (var card in Cards)
        {
            card.RefreshLabels();
        }

        var versions = await discoverPhp.ConfigureAwait(true);
        PhpVersions.Clear();
        foreach (var version in versions)
        {
            PhpVersions.Add(version);
        }

        // The backing field is set directly so that adopting the active version does not trigger
        // SwitchPhpAsync.
        _selectedPhp = _php.Active;
        OnPropertyChanged(nameof(SelectedPhp));
        UpdateTick();

        // The timer covers later refreshes, LoadNoticeAsync fetches right away, and the retry loop
        // covers an early failure; none of these are awaited.
        _noticeTick.Start();
        _ = LoadNoticeAsync();
        _ = RetryInitialNotificationsAsync();
        Ad.RefreshAsync();

        // The dashboard appears before the slower startup work finishes, so the window is usable
        // while FinishStartupAsync continues on its own.
        Navigate(Page.Dashboard);
        _ = FinishStartupAsync();
    }

    /// <summary>
    /// Runs the PHP configuration check, the HTTPS sync, auto-start and the update check in that
    /// order. The first two have their own try blocks, so a failure in one is reported and the
    /// later steps still run.
    /// </summary>
    private async Task FinishStartupAsync()
    {
        try
        {
            var changes = await _php.EnsureConfiguredAsync().ConfigureAwait(true);
            foreach (var change in changes)
            {
                Poodle.Core.Logging.PoodleLog.Info("PHP: " + change);
            }
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("PHP setup failed: " + ex.Message);
            App.ReportProblem("PHP: " + ex.Message, title: "PHP");
        }

        try
        {
            var sslResult = await Resolve<Poodle.Core.Services.HttpsAutomation>().SyncAsync(false).ConfigureAwait(true);
            // A result that is not Ok is logged and reported with its summary text; an exception
            // is reported the same way through the catch.
            if (!sslResult.Ok)
            {
                Poodle.Core.Logging.PoodleLog.Warn("Automatic HTTPS: " + sslResult.Summary);
                App.ReportProblem(sslResult.Summary, title: "HTTPS");
            }
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Automatic HTTPS failed: " + ex.Message);
            App.ReportProblem(ex.Message, title: "HTTPS");
        }

        await AutoStartAsync().ConfigureAwait(true);

        if (_settings.Current.AutoCheckUpdates)
        {
            await CheckForUpdatesQuietlyAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Starts only services that are installed and flagged to start automatically, all at once
    /// through StartWithDependenciesAsync. Only the first non-null failure is shown, and the busy
    /// overlay clears in finally either way.
    /// </summary>
    private async Task AutoStartAsync()
    {
        var settings = _settings.Current;
        if (!settings.AutoStartServices)
        {
            return;
        }

        // ToArray fixes the list before the empty check and the parallel start.
        var kinds = _orchestrator.Services
            .Where(s => s.Definition.IsInstalled && settings.StartsAutomatically(s.Kind))
            .Select(s => s.Kind).ToArray();
        if (kinds.Length == 0)
        {
            return;
        }

        IsBusy = true;
        BusyText = Localized("Str.Busy.Starting", "Starting services…");
        try
        {
            var failures = await Task.WhenAll(kinds.Select(
                k => _orchestrator.StartWithDependenciesAsync(k))).ConfigureAwait(true);
            foreach (var failure in failures)
            {
                if (failure is not null)
                {
                    ShowFailure(failure);
                    return;
                }
            }
        }
        finally
        {
            IsBusy = false;
            UpdateTick();
        }
    }

    /// <summary>
    /// Skipped when no update service is registered or it is not configured, and every exception is
    /// only logged. When a version is available the banner is set before the download. If the
    /// download fails the banner stays so the user can install manually; if it succeeds the restart
    /// prompt and a toast follow.
    /// </summary>
    private async Task CheckForUpdatesQuietlyAsync()
    {
        try
        {
            if (_provider.GetService(typeof(Poodle.Core.Abstractions.IUpdateService)) is not Poodle.Core.Abstractions.IUpdateService updates)
            {
                return;
            }
            if (!updates.IsConfigured)
            {
                return;
            }

            var result = await updates.CheckAsync(force: false).ConfigureAwait(true);
            if (!result.Available || result.LatestVersion is null)
            {
                return;
            }

            UpdateVersion = result.LatestVersion;
            if (await updates.DownloadAsync().ConfigureAwait(true))
            {
                ShowRestartPrompt = true;
                _notifier.Info("Poodle", string.Format(
                    Localized("Str.Update.ReadyToast", "Version {0} is ready. Restart Poodle to finish the update."),
                    result.LatestVersion));
            }
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Background update check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Activation shows the window. A balloon click shows the window and then opens the balloon's
    /// link, but only if the link is not blank.
    /// </summary>
    public void AttachTray(TrayIcon tray)
    {
        _tray = tray;
        _tray.Activated += (_, _) => ShowWindow();
        _tray.BalloonClicked += link =>
        {
            ShowWindow();
            if (!string.IsNullOrWhiteSpace(link))
            {
                ShellLauncher.OpenUrl(link);
            }
        };
        BuildTrayMenu();
    }

    /// <summary>
    /// The busy overlay covers the whole operation. Only the first failure is surfaced, and the
    /// success toast appears only when there are none.
    /// </summary>
    private async Task StartAllAsync()
    {
        IsBusy = true;
        BusyText = Localized("Str.Busy.Starting", "Starting services…");
        try
        {
            var failures = await _orchestrator.StartAllAsync().ConfigureAwait(true);
            if (failures.Count > 0)
            {
                ShowFailure(failures[0]);
            }
            else
            {
                _notifier.Info("Poodle", Localized("Str.Toast.AllStarted", "All services started."));
            }
        }
        finally
        {
            IsBusy = false;
            UpdateTick();
        }
    }

    private async Task StopAllAsync()
    {
        IsBusy = true;
        BusyText = Localized("Str.Busy.Stopping", "Stopping services…");
        try
        {
            var failures = await _orchestrator.StopAllAsync().ConfigureAwait(true);
            if (failures.Count > 0)
            {
                ShowFailure(failures[0]);
            }
            else
            {
                _notifier.Info("Poodle", Localized("Str.Toast.AllStopped", "All services stopped."));
            }
        }
        finally
        {
            IsBusy = false;
            UpdateTick();
        }
    }

    /// <summary>
    /// Same flow as StartAllAsync and StopAllAsync, except that a clean restart shows no toast.
    /// </summary>
    private async Task RestartAllAsync()
    {
        IsBusy = true;
        BusyText = Localized("Str.Busy.Restarting", "Restarting services…");
        try
        {
            var failures = await _orchestrator.RestartAllAsync().ConfigureAwait(true);
            if (failures.Count > 0)
            {
                ShowFailure(failures[0]);
            }
        }
        finally
        {
            IsBusy = false;
            UpdateTick();
        }
    }

    /// <summary>
    /// The failure is captured and then cleared, so the banner hides while the retry runs. Only the
    /// failed kind is started, through StartAsync on that one service, and a new failure is shown
    /// again.
    /// </summary>
    private async Task RetryAsync()
    {
        var failure = _failure;
        Failure = null;
        if (failure is null)
        {
            return;
        }

        var issue = await _orchestrator[failure.Kind].StartAsync().ConfigureAwait(true);
        if (issue is not null)
        {
            ShowFailure(issue);
        }

        UpdateTick();
    }

    /// <summary>
    /// Does nothing unless the Apache slot holds an ApacheController. The steps are stop, repair
    /// and test; a TLS-only second pass runs only when ProviderId is "apache" in any case. If the
    /// configuration is still rejected, the raw test output becomes the log excerpt, which enables
    /// the copy command. On success the failure clears, a toast reports whether anything changed,
    /// and the service is started again.
    /// </summary>
    private async Task RepairApacheAsync()
    {
        if (_orchestrator[ServiceKind.Apache] is not ApacheController web)
        {
            return;
        }

        var providerName = web.Definition.DisplayName;
        IsBusy = true;
        BusyText = $"Repairing the {providerName} configuration…";
        try
        {
            await web.StopAsync().ConfigureAwait(true);
            var result = await web.RepairAsync().ConfigureAwait(true);
            var configTest = await web.RunConfigTestAsync().ConfigureAwait(true);

            // When the first repair does not produce a valid configuration, Apache gets a second
            // pass that recovers the TLS-only templates, and the configuration is tested again.
            if (!configTest.Ok && string.Equals(web.Definition.ProviderId, "apache", System.StringComparison.OrdinalIgnoreCase))
            {
                var tlsRecovery = await web.RepairAsync(recoverTlsOnly: true).ConfigureAwait(true);
                // The merged result counts as changed if either pass changed anything, and it
                // lists the first pass's actions before the second's.
                var changed = result.Changed || tlsRecovery.Changed;
                var actions = result.Actions.Concat(tlsRecovery.Actions).ToArray();
                result = new ApacheRepairResult(changed, actions);
                configTest = await web.RunConfigTestAsync().ConfigureAwait(true);
            }

            Poodle.Core.Logging.PoodleLog.Info($"Manual {providerName} repair:\r\n{result.Summary}");

            if (!configTest.Ok)
            {
                ShowFailure(new ServiceFailure(ServiceKind.Apache, $"{providerName} still rejects its configuration.",
                    LogExcerpt: configTest.Raw, ServiceName: providerName));
                return;
            }

            Failure = null;
            _notifier.Info(providerName, result.Changed
                ? $"{providerName} configuration repaired."
                : $"The {providerName} configuration was already valid.");

            var issue = await web.StartAsync().ConfigureAwait(true);
            if (issue is not null)
            {
                ShowFailure(issue);
            }
        }
        finally
        {
            IsBusy = false;
            UpdateTick();
        }
    }

    /// <summary>
    /// Blank excerpts are ignored. Clipboard.SetText can throw when another process holds the
    /// clipboard, and that is logged rather than surfaced.
    /// </summary>
    private void CopyFailureDetails()
    {
        var text = _failure?.LogExcerpt;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(text);
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Could not copy to the clipboard: " + ex.Message);
        }
    }

    /// <summary>
    /// When the conflicting process's executable path is known, the file is revealed; otherwise the
    /// Windows apps settings page opens.
    /// </summary>
    private void ViewConflictProcess()
    {
        if (_failure?.Conflict is not { } owner)
        {
            return;
        }

        if (!string.IsNullOrEmpty(owner.ExecutablePath))
        {
            ShellLauncher.RevealFile(owner.ExecutablePath);
            return;
        }

        // Services running as SYSTEM cannot be resolved without elevation.
        ShellLauncher.OpenUrl("ms-settings:appsfeatures");
    }

    /// <summary>
    /// The choice is based on the live IsDark rather than the saved setting, so toggling from a
    /// system-followed light theme goes to dark. The setting is saved before the theme is applied.
    /// </summary>
    private void ToggleTheme()
    {
        var theme = _themes.IsDark ? AppTheme.Light : AppTheme.Dark;
        _settings.Current.Theme = theme;
        _settings.Save();
        _themes.Apply(theme);
        OnPropertyChanged(nameof(IsDark));
    }

    /// <summary>
    /// Starts Apache with its dependencies if it is not running and stops on failure. The port
    /// comes from the service definition, falling back to settings when it is zero or negative.
    /// Port 80 is left out of the address; port 8080, for example, is appended after localhost.
    /// </summary>
    private async Task OpenPhpMyAdminAsync()
    {
        var apache = _orchestrator[ServiceKind.Apache];
        if (apache.Current.State != ServiceState.Running)
        {
            var issue = await _orchestrator.StartWithDependenciesAsync(ServiceKind.Apache).ConfigureAwait(true);
            if (issue is not null)
            {
                ShowFailure(issue);
                return;
            }
        }

        var apachePort = apache.Definition.Port;
        if (apachePort <= 0)
        {
            apachePort = _settings.Current.ApachePort;
        }
        ShellLauncher.OpenUrl(apachePort == 80
            ? "http://localhost/phpmyadmin/"
            : $"http://localhost:{apachePort}/phpmyadmin/");
    }

    /// <summary>
    /// Closes the notifications flyout, maps the page kind to its view model, and runs hide/show
    /// hooks only when the instance actually changes. Lazy pages start loading without being
    /// awaited, and the Notifications page also makes sure the inbox is loaded.
    /// </summary>
    public void Navigate(Page page)
    {
        var leavingPage = CurrentPageKind;
        var previousPage = CurrentPage;
        // Icon rails and the command palette can navigate from a popover/dialog. Leaving that
        // transient surface open lets it cover the newly-selected workspace.
        IsNotificationsOpen = false;
        CurrentPageKind = page;
        CurrentPage = page switch
        {
            Page.Php => Resolve<PhpViewModel>(),
            Page.Logs => Resolve<LogsViewModel>(),
            Page.Info => Resolve<InfoViewModel>(),
            Page.Tools => Resolve<ToolsViewModel>(),
            Page.Terminal => Resolve<TerminalViewModel>(),
            Page.Frameworks => Resolve<FrameworksViewModel>(),
            Page.PublicServer => OpenSites(SitesViewModel.PublicTab),
            Page.Projects => Resolve<ProjectsViewModel>(),
            Page.Databases => Resolve<DatabasesViewModel>(),
            Page.VirtualHosts => OpenSites(SitesViewModel.LocalTab),
            Page.Notifications => Resolve<NotificationsViewModel>(),
            Page.Settings => Resolve<SettingsViewModel>(),
            _ => null,
        };
        OnPropertyChanged(nameof(IsDashboard));

        // If two page kinds resolve to the same instance, as PublicServer and VirtualHosts can
        // through OpenSites, moving between them only changes the tab and fires no hide/show pair.
        if (!ReferenceEquals(previousPage, CurrentPage))
        {
            (previousPage as IPageActivation)?.OnHidden();
            (CurrentPage as IPageActivation)?.OnShown();
        }

        if (CurrentPage is ILazyPage lazy)
        {
            _ = lazy.EnsureLoadedAsync();
        }
        if (page == Page.Notifications)
        {
            _ = NotificationInbox.EnsureLoadedAsync();
        }

        // The PHP page is the only place that changes the active version. Refreshing when the
        // person returns means a newly installed runtime appears without restarting Poodle or
        // paying discovery cost during startup.
        if (page == Page.Dashboard && leavingPage == Page.Php)
        {
            _ = RefreshPhpVersionsAsync();
        }
    }

    /// <summary>
    /// An exception from discovery is logged at Info and leaves the existing list and selection
    /// untouched, because it is thrown before Clear runs.
    /// </summary>
    private async Task RefreshPhpVersionsAsync()
    {
        try
        {
            var versions = await _php.DiscoverAsync().ConfigureAwait(true);
            PhpVersions.Clear();
            foreach (var version in versions)
            {
                PhpVersions.Add(version);
            }

            _selectedPhp = _php.Active;
            OnPropertyChanged(nameof(SelectedPhp));
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Info("PHP version refresh failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Navigates first so the local-domains tab is on screen before EditFirstAsync runs.
    /// </summary>
    private async Task EditLocalDomainAsync()
    {
        Navigate(Page.VirtualHosts);
        await Resolve<VirtualHostsViewModel>().EditFirstAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The tab is reassigned on every visit. LocalDomains is captured only once, from the first
    /// sites instance's Hosts.
    /// </summary>
    private SitesViewModel OpenSites(string tab)
    {
        var sites = Resolve<SitesViewModel>();
        sites.Tab = tab;
        LocalDomains ??= sites.Hosts;
        return sites;
    }

    public VirtualHostsViewModel? LocalDomains
    {
        get => _localDomains;
        private set => Set(ref _localDomains, value);
    }

    private VirtualHostsViewModel? _localDomains;

    private T Resolve<T>() => (T)_provider.GetService(typeof(T))!;

    /// <summary>
    /// Resolves ten page view models so a caller can create them ahead of time. Terminal is the one
    /// Navigate target not in the list.
    /// </summary>
    public IReadOnlyList<object> PagesToWarm() =>
    [
        Resolve<SitesViewModel>(),
        Resolve<PhpViewModel>(),
        Resolve<DatabasesViewModel>(),
        Resolve<FrameworksViewModel>(),
        Resolve<ToolsViewModel>(),
        Resolve<LogsViewModel>(),
        Resolve<InfoViewModel>(),
        Resolve<SettingsViewModel>(),
        Resolve<ProjectsViewModel>(),
        Resolve<NotificationsViewModel>(),
    ];

    public CommandPaletteViewModel Palette { get; }

    /// <summary>
    /// Returns the fallback when there is no application, when the key is missing, or when the
    /// resource is not a string.
    /// </summary>
    private static string Str(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// An iterator, so state is read while the palette enumerates it. It yields service actions,
    /// bulk actions, pages, other PHP versions, saved sites and a few everyday actions, in that
    /// order.
    /// </summary>
    private IEnumerable<PaletteItem> BuildPaletteItems()
    {
        var go = Str("Str.Palette.GoTo", "Go to");
        var service = Str("Str.Palette.Service", "Service");
        var site = Str("Str.Palette.Site", "Site");

        // Services: start / stop / restart / open, for whatever is currently running or installed.
        foreach (var card in Cards)
        {
            var c = card;
            var name = c.DisplayName;
            // A running card offers stop, restart and open; a stopped card only offers start. Both
            // stop and start go through the same ToggleCommand.
            if (c.IsRunning)
            {
                yield return new PaletteItem(Str("Str.Action.Stop", "Stop") + " " + name, service, "Icon.Stop",
                    () => c.ToggleCommand.Execute(null), $"stop {c.Kind}");
                yield return new PaletteItem(Str("Str.Action.Restart", "Restart") + " " + name, service, "Icon.Restart",
                    () => c.RestartCommand.Execute(null), $"restart {c.Kind}");
                yield return new PaletteItem(Str("Str.Palette.Open", "Open") + " " + name, service, "Icon.External",
                    () => c.OpenCommand.Execute(null), $"open admin browser {c.Kind}");
            }
            else
            {
                yield return new PaletteItem(Str("Str.Action.Start", "Start") + " " + name, service, "Icon.Play",
                    () => c.ToggleCommand.Execute(null), $"start run {c.Kind}");
            }
        }

        // The bulk entries run the same commands as the dashboard buttons, so they get the same
        // busy overlay and failure handling.
        yield return new PaletteItem(Str("Str.Action.StartAll", "Start all"), service, "Icon.Play",
            () => StartAllCommand.Execute(null), "start all");
        yield return new PaletteItem(Str("Str.Action.StopAll", "Stop all"), service, "Icon.Stop",
            () => StopAllCommand.Execute(null), "stop all");
        yield return new PaletteItem(Str("Str.Action.RestartAll", "Restart all"), service, "Icon.Restart",
            () => RestartAllCommand.Execute(null), "restart all");

        // Pages.
        foreach (var (target, key, fallback, icon, keywords) in new (Page, string, string, string, string)[]
        {
            (Page.Dashboard, "Str.Palette.Dashboard", "Dashboard", "Icon.Layers", "home main"),
            (Page.VirtualHosts, "Str.Nav.Hosts", "Local Domains", "Icon.Globe", "domains vhosts sites hosts"),
            (Page.PublicServer, "Str.Nav.PublicServer", "Public Server", "Icon.Link", "tunnel cloudflare ngrok share"),
            (Page.Databases, "Str.Nav.Databases", "Databases", "Icon.Database", "mysql mariadb postgres backup sql"),
            (Page.Php, "Str.Nav.Php", "PHP", "Icon.Sliders", "php versions extensions ini"),
            (Page.Projects, "Str.Nav.Projects", "Projects", "Icon.Folder", "projects htdocs"),
            (Page.Frameworks, "Str.Nav.Frameworks", "Frameworks", "Icon.Code", "laravel wordpress react new project"),
            (Page.Tools, "Str.Nav.Tools", "Tools", "Icon.Terminal", "node git python composer"),
            (Page.Terminal, "Str.Nav.Terminal", "Terminal", "Icon.Console", "terminal console shell powershell cmd bash command artisan"),
            (Page.Logs, "Str.Nav.Logs", "Logs", "Icon.File", "log errors"),
            (Page.Info, "Str.Nav.Info", "Info", "Icon.Info", "help ports"),
            (Page.Notifications, "Str.Notifications.Title", "Notifications", "Icon.Bell", "news"),
            (Page.Settings, "Str.Nav.Settings", "Settings", "Icon.Gear", "preferences options theme language"),
        })
        {
            yield return new PaletteItem(Str(key, fallback), go, icon, () => Navigate(target), keywords);
        }

        // PHP versions — switching is the most handy cross-cutting action.
        var active = SelectedPhp;
        // The active version is skipped by reference identity, so only the exact object held in
        // SelectedPhp is left out.
        foreach (var v in PhpVersions)
        {
            if (ReferenceEquals(v, active))
            {
                continue;
            }

            var captured = v;
            yield return new PaletteItem(Str("Str.Palette.UsePhp", "Use PHP") + " " + v.Label, "PHP",
                "Icon.Sliders", () => SelectedPhp = captured, "php switch version");
        }

        // Local sites — anything you have run under Local Domains.
        IReadOnlyList<VirtualHost> hosts = Array.Empty<VirtualHost>();
        // The stored JSON is read fresh on each build. A JSON null gives an empty list, and
        // entries with a blank ServerName are skipped below.
        try
        {
            hosts = System.Text.Json.JsonSerializer.Deserialize<List<VirtualHost>>(_settings.Current.VirtualHostsJson) ?? new();
        }
        catch
        {
            // Ignore a corrupt registry — the palette still has services, pages and sites are empty.
        }
        foreach (var host in hosts.Where(h => !string.IsNullOrWhiteSpace(h.ServerName)))
        {
            var captured = host;
            yield return new PaletteItem(captured.ServerName, site, "Icon.Globe",
                () => OpenSite(captured), "open site domain browser " + captured.Framework, captured.PreferredUrl);
        }

        // Everyday actions.
        yield return new PaletteItem(Str("Str.Palette.ToggleTheme", "Switch light / dark"),
            Str("Str.Nav.Settings", "Settings"), IsDark ? "Icon.Sun" : "Icon.Moon", ToggleTheme, "theme dark light mode");
        yield return new PaletteItem(Str("Str.Palette.OpenHtdocs", "Open the projects folder"), go,
            "Icon.Folder", () => OpenProjectsFolderCommand.Execute(null), "htdocs www folder explorer");
        yield return new PaletteItem("phpMyAdmin", go, "Icon.Database", () => OpenPhpMyAdminCommand.Execute(null),
            "database admin mysql");
    }

    /// <summary>
    /// Uses the local-domains open command when it accepts the host, and otherwise opens the host's
    /// preferred URL directly.
    /// </summary>
    private void OpenSite(VirtualHost host)
    {
        var vhosts = Resolve<VirtualHostsViewModel>();
        if (vhosts.OpenCommand.CanExecute(host))
        {
            vhosts.OpenCommand.Execute(host);
        }
        else
        {
            ShellLauncher.OpenUrl(host.PreferredUrl);
        }
    }

    /// <summary>
    /// Each heartbeat only lets every card update itself; starting and stopping the timer is
    /// UpdateTick's job.
    /// </summary>
    private void OnTick()
    {
        foreach (var card in Cards)
        {
            card.Tick();
        }
    }

    /// <summary>
    /// The tick and monitor state are recalculated every time, but hide/show hooks fire only on a
    /// real transition. _pageSuspended is true while the window is hidden, so a second hidden
    /// report in the same transition returns early.
    /// </summary>
    public void OnVisibilityChanged()
    {
        UpdateTick();
        var visible = IsWindowShown();
        if (visible == !_pageSuspended)
        {
            // Minimise and tray-show can both arrive during one shell visibility transition.
            return;
        }

        _pageSuspended = !visible;
        if (CurrentPage is not IPageActivation activation)
        {
            return;
        }
        if (visible)
        {
            activation.OnShown();
        }
        else
        {
            activation.OnHidden();
        }
    }
    private bool _pageSuspended;

    // A minimised or tray-hidden window is not watching CPU, so the monitor turns its counters off
    // and slows down while the window is hidden.
    private bool _cardRefreshQueued;

    /// <summary>
    /// Calls from another thread are re-posted to the dispatcher. The heartbeat runs only while the
    /// window is shown and some card is running or busy. Its interval is the configured value or
    /// 15000 ms, whichever is larger: 2000 gives 15000 and 20000 stays 20000. The monitor uses the
    /// configured interval and counters while the window is visible, and 5 seconds without counters
    /// while it is hidden.
    /// </summary>
    private void UpdateTick()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(UpdateTick);
            return;
        }

        var visible = IsWindowShown();
        var active = visible && Cards.Any(c => c.IsRunning || c.IsBusy);
        var activeInterval = System.TimeSpan.FromMilliseconds(_settings.Current.EffectiveMonitorIntervalMs);
        var idleInterval = System.TimeSpan.FromMilliseconds(Math.Max(_settings.Current.EffectiveMonitorIntervalMs, 15000));
        if (_tick.Interval != idleInterval)
        {
            _tick.Interval = idleInterval;
        }
        if (active && !_tick.IsEnabled)
        {
            _tick.Start();
        }
        else if (!active && _tick.IsEnabled)
        {
            _tick.Stop();
        }

        _monitor.SetCountersEnabled(visible);
        _monitor.SetInterval(visible ? activeInterval : System.TimeSpan.FromSeconds(5));
        UpdateTrayTooltip();
    }

    /// <summary>
    /// Sets the banner, raises an error toast titled with the service name or its Kind, and logs
    /// the reason.
    /// </summary>
    private void ShowFailure(ServiceFailure failure)
    {
        Failure = failure;
        _notifier.Error(string.IsNullOrWhiteSpace(failure.ServiceName) ? $"{failure.Kind}" : failure.ServiceName, failure.Reason);
        Poodle.Core.Logging.PoodleLog.Warn("Failure surfaced: " + failure.Reason);
    }

    /// <summary>
    /// Marshals to the UI thread. It detects an off-to-on change of NotificationsEnabled before
    /// overwriting the snapshot, reconfigures the orchestrator, and queues a single card refresh.
    /// </summary>
    private void OnSettingsChanged(object? sender, PoodleSettings settings)
    {
        OnUi(() =>
        {
            var notificationsRestored = settings.NotificationsEnabled && !_notificationsWereEnabled;
            _notificationsWereEnabled = settings.NotificationsEnabled;
            _orchestrator.Reconfigure(settings);
            QueueCardRefresh();
            // Restoring notifications can otherwise wait for the two-minute inbox tick.
            if (notificationsRestored)
            {
                _ = NotificationInbox.RefreshAsync();
            }
        });
    }

    /// <summary>
    /// Coalesces bursts: while a refresh is queued, later calls return early, so several settings
    /// changes before the dispatcher runs produce one refresh. With no dispatcher, the refresh runs
    /// inline.
    /// </summary>
    private void QueueCardRefresh()
    {
        if (_cardRefreshQueued)
        {
            return;
        }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            UpdateTick();
            foreach (var card in Cards)
            {
                card.RefreshLabels();
            }
            return;
        }
        _cardRefreshQueued = true;
        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before the work, so a change that arrives during the refresh
            // queues another one.
            _cardRefreshQueued = false;
            UpdateTick();
            foreach (var card in Cards)
            {
                card.RefreshLabels();
            }
        }));
    }

    /// <summary>
    /// Runs inline on the UI thread or when there is no application; otherwise it posts the action
    /// with BeginInvoke and returns without waiting.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Copies the manager's current list instead of rediscovering, and adopts its active version
    /// without triggering a switch.
    /// </summary>
    private void OnPhpVersionsChanged(object? sender, System.EventArgs e) => OnUi(() =>
    {
        PhpVersions.Clear();
        foreach (var version in _php.Versions) PhpVersions.Add(version);
        _selectedPhp = _php.Active;
        OnPropertyChanged(nameof(SelectedPhp));
    });

    /// <summary>
    /// Re-reads every localized or direction-dependent binding here and on each card after a
    /// language change.
    /// </summary>
    private void RefreshLabels()
    {
        OnPropertyChanged(nameof(FlowDirection));
        OnPropertyChanged(nameof(LanguageName));
        MarkLanguage();
        OnPropertyChanged(nameof(UpdateHeadline));
        OnPropertyChanged(nameof(UpdateLabel));
        foreach (var card in Cards)
        {
            card.RefreshLabels();
        }
    }

    /// <summary>
    /// A failed switch is silent. After a successful one, a toast is shown and Apache is restarted
    /// only if it was running; a stopped Apache stays stopped.
    /// </summary>
    private async Task SwitchPhpAsync(PhpVersion version)
    {
        var switched = await _php.SwitchAsync(version).ConfigureAwait(true);
        if (!switched)
        {
            return;
        }

        _notifier.Info("PHP", string.Format(Localized("Str.Toast.PhpSwitched", "PHP {0} is now active."), version.Version));

        var apache = _orchestrator[ServiceKind.Apache];
        if (apache.Current.State == ServiceState.Running)
        {
            await apache.RestartAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Builds a fresh menu each time and replaces the tray's menu. It is called from
    /// InitializeAsync, AttachTray and every language change, so the static labels follow the
    /// current language.
    /// </summary>
    private void BuildTrayMenu()
    {
        if (_tray is null)
        {
            return;
        }

        var menu = new ContextMenu();

        var header = new MenuItem { Header = "Poodle", IsEnabled = false, FontWeight = System.Windows.FontWeights.SemiBold };
        menu.Items.Add(header);
        menu.Items.Add(new Separator());

        // Each card can be started or stopped on its own, and its label reflects the current
        // status. The labels are settled again whenever the menu opens, since a tray menu is
        // built once and nobody re-reads it while it is showing.
        var cardItems = new List<(MenuItem Item, ServiceCardViewModel Card)>();
        foreach (var card in Cards)
        {
            // The header starts from the card's status at build time; the Opened handler below
            // keeps it current afterwards.
            var item = new MenuItem { Header = $"{card.DisplayName} — {card.StatusText}" };
            item.Click += (_, _) => card.ToggleCommand.Execute(null);
            menu.Items.Add(item);
            cardItems.Add((item, card));
        }
        menu.Opened += (_, _) =>
        {
            foreach (var entry in cardItems)
            {
                entry.Item.Header = $"{entry.Card.DisplayName} — {entry.Card.StatusText}";
            }
        };

        menu.Items.Add(new Separator());

        // Small helper that wraps an action in a click handler, so each entry needs no separate
        // command.
        MenuItem Item(string header, System.Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }

        menu.Items.Add(Item(Localized("Str.Action.StartAll", "Start All"), () => StartAllCommand.Execute(null)));
        menu.Items.Add(Item(Localized("Str.Action.StopAll", "Stop All"), () => StopAllCommand.Execute(null)));
        menu.Items.Add(Item(Localized("Str.Action.RestartAll", "Restart All"), () => RestartAllCommand.Execute(null)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Localized("Str.Tray.Open", "Open Poodle"), ShowWindow));
        menu.Items.Add(Item(Localized("Str.Tray.Exit", "Exit"), ExitApplication));

        _tray.Menu = menu;
        UpdateTrayTooltip();
    }

    /// <summary>
    /// The tooltip is pushed only when its text changes. For example, zero running cards read as
    /// idle and three read as "3 running".
    /// </summary>
    private void UpdateTrayTooltip()
    {
        if (_tray is null)
        {
            return;
        }

        var running = Cards.Count(c => c.IsRunning);
        var text = running == 0 ? "Poodle — idle" : $"Poodle — {running} running";
        if (text == _trayText)
        {
            return;
        }

        _trayText = text;
        _tray.UpdateTooltip(text);
    }
    private string? _trayText;

    /// <summary>
    /// Shows and restores the window, brings it to the front, and then restarts the tick logic and
    /// starts a refresh of every service without awaiting it.
    /// </summary>
    public void ShowWindow()
    {
        var window = Application.Current.MainWindow;
        if (window is null)
        {
            return;
        }

        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();

        // The tick pauses while the window is hidden, so nothing refreshes the statuses shown on
        // the cards. Bring them up to date the instant the window is back in front of the user.
        UpdateTick();
        _orchestrator.RefreshAllAsync();
    }

    /// <summary>
    /// An async void target for the tray and single-instance exit, so exceptions are caught and
    /// logged here.
    /// </summary>
    private async void ExitApplication()
    {
        try
        {
            await ShutdownAsync().ConfigureAwait(true);
            System.Windows.Application.Current?.Shutdown();
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Exit failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Waits at most 6 seconds for stop-all. On timeout the stop keeps running in the background,
    /// and Dispose runs in every case.
    /// </summary>
    public async Task ShutdownAsync()
    {
        try
        {
            var stopped = _orchestrator.StopAllAsync();
            if (await Task.WhenAny(stopped, Task.Delay(System.TimeSpan.FromSeconds(6))).ConfigureAwait(true) != stopped)
            {
                Poodle.Core.Logging.PoodleLog.Warn("A server did not stop in time; the job object will close it.");
            }
        }
        catch (System.Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Warn("Stop-all on exit failed: " + ex.Message);
        }
        Dispose();
    }

    /// <summary>
    /// Opens the first configured project root, or the stack root when none is configured.
    /// </summary>
    private string FirstProjectRoot()
    {
        var roots = _settings.Current.ProjectRootList;
        return roots.Count > 0 ? roots[0] : _settings.Current.StackRoot;
    }

    private static string Localized(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;

    private bool _disposed;

    /// <summary>
    /// Runs once, guarded by _disposed. It stops both timers, removes the event subscriptions,
    /// releases the single-instance listener, and disposes every card.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _tick.Stop();
        _noticeTick.Stop();
        NotificationInbox.NotificationsAdded -= OnNotificationsAdded;
        _settings.Changed -= OnSettingsChanged;
        _php.VersionsChanged -= OnPhpVersionsChanged;
        _activateListener?.Dispose();
        foreach (var card in Cards)
        {
            card.Dispose();
        }
    }
}
