using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Poodle.App.Services;
using Poodle.App.ViewModels;
using Poodle.App.Views;
using Poodle.Core.Abstractions;
using Poodle.Core.Data;
using Poodle.Core.Logging;
using Poodle.Core.Native;
using Poodle.Core.Services;

namespace Poodle.App;

public partial class App : Application
{
    private readonly List<(string Title, string Message, string? Link)> _pendingProblems = new();

    // Measured the instant the process begins executing this file, so the log can
    // say exactly how long each phase took.
    private static readonly Stopwatch Boot = Stopwatch.StartNew();

    internal const string InstanceName = "Poodle.SingleInstance.v1";
    private Mutex? _instanceMutex;

    private ServiceProvider? _provider;
    private TrayIcon? _tray;

    public static IServiceProvider Services => ((App)Current)._provider!;

    /// <summary>Forces the fixed appearance picks onto the settings. Returns true
    /// when anything changed so the caller saves them.</summary>
    private static bool LockAppearance(Core.Models.PoodleSettings s)
    {
        var changed = false;
        // Each field is written only when it differs, so changed stays false when the settings
        // already hold every forced value and the caller skips saving.
        void Set<T>(T current, T wanted, Action<T> apply)
        {
            if (EqualityComparer<T>.Default.Equals(current, wanted)) return;
            apply(wanted);
            changed = true;
        }

        var look = Core.Models.AppearanceCatalog.LookForDesign(s.Design);
        Set(s.Design, look.Design, v => s.Design = v);
        Set(s.BottomBar, look.BottomBar, v => s.BottomBar = v);
        Set(s.CardStyle, "solid", v => s.CardStyle = v);
        Set(s.UiFont, string.Empty, v => s.UiFont = v);
        Set(s.FontScale, 100, v => s.FontScale = v);
        Set(s.BoldText, false, v => s.BoldText = v);
        Set(s.WindowTransparency, false, v => s.WindowTransparency = v);
        return changed;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Every build of Poodle shares one instance, so opening any of them hands off to
        // whichever one is running instead of starting a second.
        SingleInstance.ReplaceOtherBuilds();

        // The mutex is created already owned; when created is false another process holds the name
        // and this one must either hand off or continue without owning it.
        _instanceMutex = new Mutex(true, InstanceName, out var created);
        if (!created)
        {
            // Hand off to the running instance and quit this one.
            if (SingleInstance.SignalExisting()) { Shutdown(); return; }
            // The mutex exists but nobody is answering (crashed without cleanup): carry on.
            PoodleLog.Warn("Another Poodle holds the instance lock but is not responding; starting anyway.");
        }

        base.OnStartup(e);
        HookGlobalExceptionHandlers();
        SessionEnding += OnSessionEnding;

        // A modal OS error window (for example "No disk" when a drive path is
        // probed mid-eject) would stall this thread for as long as it stays open,
        // and Poodle always has a way of showing its own result instead.
        Poodle.Core.Native.ErrorDialogs.Suppress();

        try
        {
            StartCore(e);
        }
        catch (Exception ex)
        {
            PoodleLog.Error("Poodle could not start", ex);
            MessageBox.Show(
                "Poodle could not start.\r\n\r\n" + ex.Message + "\r\n\r\nThe full details are in poodle.log, in the Poodle data folder.",
                "Poodle", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void StartCore(StartupEventArgs e)
    {
        var dataDirectory = ResolveDataDirectory();
        try
        {
            Directory.CreateDirectory(dataDirectory);
            // Where the startup optimization profile lives, so the next start can
            // JIT the recorded methods ahead of time.
            System.Runtime.ProfileOptimization.SetProfileRoot(dataDirectory);
            // Profiling is best effort; any failure creating the folder or the profile is ignored
            // and startup goes on.
            System.Runtime.ProfileOptimization.StartProfile("startup.jitprofile");
        }
        catch { }

        PoodleLog.Initialize(dataDirectory);
        PoodleLog.Info("Poodle starting");

        _provider = BuildContainer(dataDirectory);

        var notifier = _provider.GetRequiredService<ToastNotifier>();
        notifier.ProblemRaised += OnProblemRaised;

        var theme = _provider.GetRequiredService<ThemeManager>();
        var localization = _provider.GetRequiredService<LocalizationService>();
        var settingsStore = _provider.GetRequiredService<ISettingsStore>();

        // Painted before anything below can take time, on this thread.
        BootSnapshot.ApplyTo(settingsStore.Current, dataDirectory);
        // The fixed appearance picks are forced before the first paint.
        LockAppearance(settingsStore.Current);
        // LockAppearance above changes the in-memory settings without saving; that save happens
        // later, once the full settings are loaded.
        BootSnapshot.Follow(settingsStore, dataDirectory);
        theme.ApplyDesign(settingsStore.Current.Design);
        theme.Apply(settingsStore.Current.Theme);
        theme.ApplyAccent(settingsStore.Current.Accent);
        theme.ApplyCardStyle(settingsStore.Current.CardStyle);
        theme.ApplyFonts(settingsStore.Current.UiFont, settingsStore.Current.FontScale, settingsStore.Current.BoldText);
        theme.ApplyBottomBar(settingsStore.Current.BottomBar);
        localization.Apply(settingsStore.Current.Language);

        var windowsToast = _provider.GetRequiredService<WindowsToastService>();
        windowsToast.InitializeIdentity();

        var viewModel = _provider.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;

        // Clicking a toast brings Poodle forward and acts on it.
        windowsToast.Activated += arguments => Dispatcher.BeginInvoke(() => OnToastActivated(viewModel, arguments));

        // Both --minimized and /minimized are accepted, case-insensitively.
        var startedMinimized = e.Args.Any(a =>
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/minimized", StringComparison.OrdinalIgnoreCase));

        // A minimized start still shows the window, only minimized and without focus.
        if (!settingsStore.Current.StartMinimized && !startedMinimized) window.Show();
        else
        {
            window.WindowState = WindowState.Minimized;
            window.ShowActivated = false;
            window.Show();
        }
        PoodleLog.Info($"First frame at {Boot.ElapsedMilliseconds} ms");

        // The Windows-toast registration can take a while, so it runs
        // after the window is on screen rather than gating that.
        _ = Task.Run(() => windowsToast.Initialize());

        // Everything below is optional polish. The window is already on screen,
        // so the tray icon and the first page of information land a moment later.
        _ = Dispatcher.InvokeAsync(async () => await InitializeAsync(viewModel), DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs after the window has shown: the data store, the tray icon, and the first
    /// page of information. None of it draws, so none of it should come first.
    /// </summary>
    private async Task InitializeAsync(MainViewModel viewModel)
    {
        try
        {
            var provider = _provider!;
            var database = provider.GetRequiredService<PoodleDatabase>();
            // The database is initialized on the thread pool so its work does not hold the UI
            // thread; ConfigureAwait(true) returns here so the settings and theme calls below run
            // on the dispatcher.
            await Task.Run(() => database.InitializeAsync()).ConfigureAwait(true);

            var settings = provider.GetRequiredService<ISettingsStore>();
            await settings.LoadAsync().ConfigureAwait(true);
            // The snapshot is written only after LoadAsync, so the next start paints from the
            // settings actually stored rather than from defaults.
            BootSnapshot.Write(settings.Current, ResolveDataDirectory());

            _ = Task.Run(() => StartupRegistration.Sync(settings.Current.StartWithWindows));
            provider.GetRequiredService<EditorLocator>().Warm();
            var theme = provider.GetRequiredService<ThemeManager>();
            // Appearance migrations, applied once each: version 2 resets the card style
            // and transparency, version 3 moves to the site design, a segmented bottom bar
            // and the orange accent, version 4 moves to the studio look.
            if (settings.Current.AppearanceVersion < 2)
            {
                settings.Current.CardStyle = "solid";
                settings.Current.WindowTransparency = false;
                settings.Current.AppearanceVersion = 2;
                settings.SaveNow();
            }

            // The fixed appearance picks are saved whenever they had to be forced.
            if (LockAppearance(settings.Current)) settings.SaveNow();

            if (settings.Current.AppearanceVersion < 3)
            {
                settings.Current.Design = "site";
                settings.Current.BottomBar = "segmented";
                settings.Current.Accent = "orange";
                settings.Current.CardStyle = "solid";
                settings.Current.AppearanceVersion = 3;
                settings.SaveNow();
            }

            // Each version block checks and raises AppearanceVersion on its own, so a settings
            // file at version 1 passes through 2, 3 and 4 in one start, saving after each step.
            if (settings.Current.AppearanceVersion < 4)
            {
                var look = Core.Models.AppearanceCatalog.ResolveLook("studio");
                settings.Current.Design = look.Design;
                settings.Current.BottomBar = look.BottomBar;
                settings.Current.AppearanceVersion = 4;
                settings.SaveNow();
            }

            // New installs get one-click local HTTPS. Existing installs get the same default once,
            // then keep whatever they choose later.
            if (settings.Current.HttpsAutoVersion < 1)
            {
                settings.Current.HttpsEnabled = true;
                settings.Current.HttpsAutoVersion = 1;
                settings.SaveNow();
            }

            // The theme is applied a second time because the loaded settings and the migrations
            // above can differ from what was painted at boot.
            theme.ApplyDesign(settings.Current.Design);
            theme.Apply(settings.Current.Theme);
            theme.ApplyAccent(settings.Current.Accent);
            theme.ApplyCardStyle(settings.Current.CardStyle);
            theme.ApplyFonts(settings.Current.UiFont, settings.Current.FontScale, settings.Current.BoldText);
            theme.ApplyBottomBar(settings.Current.BottomBar);

            provider.GetRequiredService<LocalizationService>().Apply(settings.Current.Language);
            provider.GetRequiredService<PortChangeNotifier>().Start();

            var installTelemetry = provider.GetRequiredService<InstallTelemetryService>();
            var appVersion = provider.GetRequiredService<IUpdateService>().CurrentVersion;
            _ = Task.Run(async () =>
            {
                await installTelemetry.InitializeAsync(appVersion).ConfigureAwait(false);
                installTelemetry.StartPresence(appVersion);
            });

            try
            {
                _tray = new TrayIcon("Poodle");
                _tray.GaveUp += (_, _) => MainWindow?.Show();
                // The icon may not be on the taskbar yet while the window is hidden.
                if (!_tray.IsAdded && MainWindow is { IsVisible: false })
                    PoodleLog.Warn("The tray icon could not be added yet; retrying.");
            }
            catch (Exception ex)
            {
                PoodleLog.Error("The tray icon could not be created", ex);
                // Without the tray the app has nothing to double-click to bring
                // it back; never leave the user with a process and no GUI.
                MainWindow?.Show();
            }
            // Tray stays null when creation failed; the notifier and the view model are only given
            // a tray that exists.
            provider.GetRequiredService<ToastNotifier>().Tray = _tray;
            if (_tray != null) viewModel.AttachTray(_tray);

            // Problems raised during this call are still queued, because FlushProblems only opens
            // the gate afterwards.
            await viewModel.InitializeAsync().ConfigureAwait(true);

            FlushProblems();
            PoodleLog.Info($"Ready at {Boot.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            PoodleLog.Error("Startup failed", ex);
            // A failure here skips FlushProblems, so _problemsReady stays false and later problems
            // keep collecting in the queue instead of reaching the notifications page.
            ReportProblem(ex.Message);
        }
    }

    /// <summary>
    /// Handles a click on a toast: brings Poodle forward unless the toast is quiet,
    /// marks its notification read and opens the link it names.
    /// </summary>
    private void OnToastActivated(ViewModels.MainViewModel viewModel, string arguments)
    {
        try
        {
            if (!WindowsToastService.IsQuiet(arguments))
                viewModel.ShowWindow();

            var (link, notification) = WindowsToastService.ParseArguments(arguments);

            if (!string.IsNullOrWhiteSpace(notification))
                _provider?.GetService<ViewModels.NotificationsViewModel>()
                    ?.MarkReadById(notification);

            if (!string.IsNullOrWhiteSpace(link))
                ShellLauncher.OpenUrl(link);
        }
        catch (Exception ex) { PoodleLog.Warn("Toast click could not be handled: " + ex.Message); }
    }

    private static ServiceProvider BuildContainer(string dataDirectory)
    {
        var services = new ServiceCollection();

        services.AddSingleton(new PoodleDatabase(Path.Combine(dataDirectory, "poodle.db")));
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<ISettingsStore>(sp => sp.GetRequiredService<SettingsStore>());

        services.AddSingleton<JobObject>();
        services.AddSingleton<IPortScanner, PortScanner>();
        services.AddSingleton<IProcessMonitor, ProcessMonitor>();
        services.AddSingleton<IElevator, Elevator>();

        services.AddSingleton(sp =>
        {
            var store = sp.GetRequiredService<ISettingsStore>();
            var scanner = sp.GetRequiredService<IPortScanner>();
            var monitor = sp.GetRequiredService<IProcessMonitor>();
            var job = sp.GetRequiredService<JobObject>();
            var elevator = sp.GetRequiredService<IElevator>();
            // Controllers take their definitions by position, so defs must come back in the order
            // Apache, MySQL, FileZilla, Tomcat, Mailpit, Redis with at least six entries; a
            // shorter list throws when the orchestrator is first resolved.
            var defs = StackLocator.BuildDefinitions(store.Current);
            var controllers = new List<IServiceController>
            {
                new ApacheController(defs[0], scanner, monitor, job, store, elevator, sp.GetRequiredService<IVirtualHostManager>()),
                new MySqlController(defs[1], scanner, monitor, job, store, elevator),
                new FileZillaController(defs[2], scanner, monitor, job, store, elevator),
                new TomcatController(defs[3], scanner, monitor, job, store, elevator),
                new MailpitController(defs[4], scanner, monitor, job, store, elevator),
                new RedisController(defs[5], scanner, monitor, job, store, elevator),
            };
            return new ServiceOrchestrator(controllers);
        });

        services.AddSingleton<IPhpManager, PhpManager>();
        services.AddSingleton<IProjectScanner, ProjectScanner>();
        services.AddSingleton<IVirtualHostManager, VirtualHostManager>();
        services.AddSingleton<ConfigFileService>();
        services.AddSingleton<SslManager>();
        services.AddSingleton<HttpsAutomation>();
        services.AddSingleton<LanAccess>();
        services.AddSingleton<EditorLocator>();
        services.AddSingleton<ArtisanServer>();
        services.AddSingleton<FrameworkRuntimeServer>();
        services.AddSingleton<ProjectTools>();
        services.AddSingleton<DatabaseAdmin>();
        services.AddSingleton<SiteFeed>(_ => new SiteFeed());
        services.AddSingleton<ToolInstaller>();
        services.AddSingleton<PublicTunnelService>();
        services.AddSingleton(_ => new CloudflareDnsService(dataDirectory));
        services.AddSingleton<SiteMonitor>(sp =>
        {
            var settings = sp.GetRequiredService<ISettingsStore>();
            return new SiteMonitor(() =>
            {
                // The stats log sits in the logs folder of each configured web server.
                var paths = new List<string>();
                foreach (var binary in new[] { settings.Current.ApachePath, settings.Current.NginxPath })
                {
                    if (string.IsNullOrWhiteSpace(binary)) continue;
                    var dir = Path.GetDirectoryName(binary);
                    if (dir == null) continue;
                    // A binary inside a "bin" folder has its logs one level up: for a binary in
                    // C:\stack\apache\bin the log is C:\stack\apache\logs\poodle-stats.log;
                    // otherwise logs sit beside the binary.
                    var root = Path.GetFileName(dir).Equals("bin", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dir) : dir;
                    paths.Add(Path.Combine(root!, "logs", "poodle-stats.log"));
                }
                return paths;
            });
        });
        services.AddSingleton(sp => new UpdateService(sp.GetRequiredService<ISettingsStore>(), dataDirectory));
        services.AddSingleton<IUpdateService>(sp => sp.GetRequiredService<UpdateService>());
        services.AddSingleton(sp => new InstallTelemetryService(sp.GetRequiredService<ISettingsStore>(), dataDirectory));
        services.AddSingleton<CommandRunner>();

        services.AddSingleton<ThemeManager>();
        services.AddSingleton<LocalizationService>();
        services.AddSingleton<WindowsToastService>(_ => new WindowsToastService(dataDirectory));
        services.AddSingleton<ToastNotifier>();
        services.AddSingleton<INotifier>(sp => sp.GetRequiredService<ToastNotifier>());
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<PhpViewModel>();
        services.AddSingleton<LogsViewModel>();
        services.AddSingleton<InfoViewModel>();
        services.AddSingleton<ToolsViewModel>();
        services.AddSingleton<TerminalViewModel>();
        services.AddSingleton<FrameworksViewModel>();
        services.AddSingleton<PublicServerViewModel>();
        services.AddSingleton<ProjectsViewModel>();
        services.AddSingleton<DatabasesViewModel>();
        services.AddSingleton<VirtualHostsViewModel>();
        services.AddSingleton<MonitorViewModel>();
        services.AddSingleton<SitesViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<NotificationsViewModel>();
        services.AddSingleton<PortChangeNotifier>();

        // ValidateOnBuild is off, so a missing registration only surfaces when that service is
        // first resolved, not here at startup.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = false });
    }

    /// <summary>
    /// A portable.txt beside the executable means "keep everything next to me":
    /// that puts the log, settings and service logs under a "data" folder in
    /// the same directory. Otherwise per-user data goes to LocalAppData.
    /// </summary>
    internal static string ResolveDataDirectory()
    {
        var exeDir = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(exeDir, "portable.txt")))
            return Path.Combine(exeDir, "data");
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Poodle");
    }

    /// Reports a problem from anywhere in the app as a warning notification. Before
    /// start-up has built the services, the problem only goes to the log.
    public static void ReportProblem(string message, string? title = null, string? titleKey = null)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        try
        {
            if (Current is not App app || app._provider == null)
            {
                // Before the notification log exists there is nowhere for it to be stored.
                PoodleLog.Warn("Problem (before start-up): " + message);
                return;
            }

            // Without a title, resolve the key the caller passed (when it did), then the
            // shared default, so the title comes out in the user's language.
            if (string.IsNullOrWhiteSpace(title) && app.Dispatcher.CheckAccess())
                title = (titleKey == null ? null : app.TryFindResource(titleKey) as string)
                    ?? app.TryFindResource("Str.Problem.Title") as string;
            app._provider.GetRequiredService<INotifier>().Warn(
                title ?? "Poodle", message, null, null, null);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("A problem could not be reported: " + ex.Message);
        }
    }

    /// <summary>
    /// Marshalled to the dispatcher so the pending list and the notifications view model are only
    /// touched on the UI thread.
    /// </summary>
    private void OnProblemRaised(string title, string message, string? link) => Dispatcher.BeginInvoke(() =>
    {
        if (!_problemsReady)
        {
            // Until start-up has finished, keep up to 20 problems to show afterwards.
            if (_pendingProblems.Count < 20) _pendingProblems.Add((title, message, link));
            return;
        }
        if (_provider == null) return;
        _provider.GetService<NotificationsViewModel>()?.AddProblem(title, message, link);
    });

    private void FlushProblems()
    {
        // The flag is set before draining so anything raised from here on goes straight to the
        // notifications page rather than into a list that has just been emptied.
        _problemsReady = true;
        var notifications = _provider?.GetService<NotificationsViewModel>();
        if (notifications == null) return;
        foreach (var (title, message, link) in _pendingProblems)
            notifications.AddProblem(title, message, link);
        _pendingProblems.Clear();
    }

    private void HookGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            // Everything is wrapped: by the time this fires the process may already be shutting
            // down, and anything that throws here propagates out of the handler itself.
            try
            {
                PoodleLog.Error("Unhandled UI exception", args.Exception);
                // Marked handled so the app keeps running instead of closing.
                args.Handled = true;

                // Once the dispatcher is shutting down, nothing new is reported; the error has
                // already been logged.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

                var message = args.Exception.Message;
                var now = DateTime.UtcNow;
                // A single repeating fault must not turn into a notification every frame;
                // say it once per minute.
                if (string.Equals(message, _lastUiError, StringComparison.Ordinal) &&
                    now - _lastUiErrorAt < TimeSpan.FromMinutes(1)) return;
                _lastUiError = message;
                _lastUiErrorAt = now;
                ReportProblem(message);
            }
            catch { args.Handled = true; }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            // The process is going down; write the stack while it still can.
            PoodleLog.Emergency("Unhandled process exception", ex);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try { PoodleLog.Error("Unobserved task exception", args.Exception); }
            finally { args.SetObserved(); }
        };
    }

    private string? _lastUiError;
    private DateTime _lastUiErrorAt;
    private bool _problemsReady;

    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        try
        {
            if (_provider == null) return;
            _provider.GetRequiredService<ISettingsStore>().SaveNow();
            _provider.GetRequiredService<InstallTelemetryService>().StopPresence();
            // Stop the servers while there is still time before the session ends.
            _provider.GetRequiredService<ServiceOrchestrator>().StopAllAsync().Wait(TimeSpan.FromSeconds(4));
        }
        catch (Exception ex) { PoodleLog.Warn("Session-end save failed: " + ex.Message); }
    }

    /// <summary>
    /// The teardown runs to completion before OnExit returns, each asynchronous step waited on
    /// from the thread pool so it does not depend on the dispatcher.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (Interop.WindowEffects.FullScreen) Interop.WindowEffects.RestoreTaskbar();
            _tray?.Dispose();

            if (_provider != null)
            {
                try { _provider.GetRequiredService<InstallTelemetryService>().StopPresence(); } catch { }
                // The settings store is disposed first among the services so pending writes go out
                // before the database and the job object below are torn down.
                Task.Run(async () => await _provider.GetRequiredService<SettingsStore>().DisposeAsync()).GetAwaiter().GetResult();
                // The monitor is disposed through IAsyncDisposable by cast, so this line assumes
                // the registered IProcessMonitor implementation supports async disposal; a
                // different implementation would throw here and skip the rest of the teardown up
                // to the log shutdown.
                Task.Run(async () => await ((IAsyncDisposable)_provider.GetRequiredService<IProcessMonitor>()).DisposeAsync()).GetAwaiter().GetResult();
                Task.Run(async () => await _provider.GetRequiredService<PoodleDatabase>().DisposeAsync()).GetAwaiter().GetResult();
                _provider.GetRequiredService<ArtisanServer>().Dispose();
                _provider.GetRequiredService<SiteFeed>().Dispose();
                _provider.GetRequiredService<JobObject>().Dispose();
                Task.Run(async () => await _provider.DisposeAsync()).GetAwaiter().GetResult();
            }
            Task.Run(async () => await PoodleLog.ShutdownAsync()).GetAwaiter().GetResult();
        }
        catch { }
        finally
        {
            // The instance mutex is released last, in finally, so a new launch cannot take the
            // lock while this process is still tearing down, and it is released even when the
            // teardown above throws.
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
