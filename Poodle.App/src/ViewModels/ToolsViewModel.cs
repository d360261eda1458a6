/*
 * Builds the Tools page's list of installable tools and lets each one be installed, updated or
 * removed through ToolInstaller. ToolsViewModel.LoadAsync first fills Tools from a fixed curated
 * list. It then appends the SiteFeed entries whose ids are not already present, starting a state
 * lookup for each card without awaiting it. Each ToolCardViewModel holds the latest ToolState from
 * the installer. It sends its commands through RunAsync, which marks the card busy, runs the
 * installer call, shows failure output and re-reads the state. Whenever busy or install state
 * changes, the card raises CanExecuteChanged so the buttons stay in step.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// The Tools page: runtimes and command-line utilities that Poodle does not
/// ship but will install on the user's behalf through winget.
///
/// The catalogue is fetched from the website (<see cref="SiteFeed.GetToolsAsync"/>)
/// on top of a small built-in list, so it keeps working offline and
/// is downloaded only when this page is opened.
/// </summary>
public sealed class ToolsViewModel : ObservableObject, ILazyPage
{
    private readonly SiteFeed _feed;
    private readonly ToolInstaller _installer;

    /// <summary>
    /// Entries hidden from the page without being removed from the built-in lists.
    /// Match on any part of the id, name or package identifier, case-insensitive.
    /// </summary>
    private static readonly string[] Hidden = Array.Empty<string>();

    /// <summary>
    /// Backs IsLoading; while true, RefreshCommand cannot execute, so a second load cannot start
    /// from that command.
    /// </summary>
    private bool _loading;
    private string? _message;
    /// <summary>
    /// Set before the first load begins, so EnsureLoadedAsync starts a load at most once even if
    /// that load fails; RefreshCommand calls LoadAsync directly and is not limited by this flag.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<ToolCardViewModel> Tools { get; } = [];

    public ToolsViewModel(SiteFeed feed, ToolInstaller installer)
    {
        _feed = feed;
        _installer = installer;
        // The can-execute check reads IsLoading, so the IsLoading setter must raise
        // CanExecuteChanged for the button to re-enable.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
    }

    /// <summary>Loads the catalogue the first time the page is shown.</summary>
    public Task EnsureLoadedAsync()
    {
        if (_loaded) return Task.CompletedTask;
        _loaded = true;
        return LoadAsync();
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsLoading
    {
        get => _loading;
        private set
        {
            // Set returns true only when the value changed, so repeated assignments of the same
            // value raise nothing.
            if (Set(ref _loading, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                // ShowEmpty is computed from IsLoading, so its binding has to be told separately.
                OnPropertyChanged(nameof(ShowEmpty));
            }
        }
    }

    public string? Message
    {
        get => _message;
        private set
        {
            if (Set(ref _message, value))
                OnPropertyChanged(nameof(ShowEmpty));
        }
    }

    /// <summary>True once loaded when there is nothing to show.</summary>
    public bool ShowEmpty => !IsLoading && Tools.Count == 0;

    public async Task LoadAsync()
    {
        // Clearing Message first means a notice from an earlier load disappears while reloading.
        IsLoading = true;
        Message = null;

        try
        {
            // Always start from the curated entries (which carry an icon).
            // The feed only adds tools Poodle does not ship itself.
            var builtIn = BuiltInTools().Where(t => !IsHidden(t)).ToArray();
            // Clearing drops the old cards, so a refresh rebuilds every card rather than merging
            // into existing ones.
            Tools.Clear();
            foreach (var tool in builtIn) Tools.Add(new ToolCardViewModel(tool, _installer));
            // Lookups are started without awaiting, so built-in cards appear immediately and
            // update their state as each lookup completes.
            foreach (var card in Tools) _ = card.RefreshStateAsync();

            // ConfigureAwait(true) resumes on the captured context, so Tools, which the page binds
            // to, is changed on the same thread that created it.
            var remote = await _feed.GetToolsAsync().ConfigureAwait(true);
            // Ids are compared case-insensitively, so a feed entry "NodeJS" is skipped when
            // "nodejs" is built in.
            var known = builtIn.Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var tool in remote.Where(t => !IsHidden(t)))
            {
                // Add returns false for an id already seen, which also drops a second feed entry
                // repeating an earlier feed id.
                if (!known.Add(tool.Id)) continue;
                var card = new ToolCardViewModel(tool, _installer);
                Tools.Add(card);
                _ = card.RefreshStateAsync();
            }

            // The empty notice is only reached if no exception escaped the feed call; an exception
            // propagates to the caller after the finally block, leaving any built-in cards already
            // added.
            if (Tools.Count == 0)
            {
                Message = Localized("Str.Tools.Empty",
                    "Nothing to show. The catalogue lives on tools-catalogue.example - if you are offline, or behind a proxy, this page stays empty and nothing else is affected.");
            }
            else if (!await _installer.IsAvailableAsync().ConfigureAwait(true))
            {
                Message = Localized("Str.Tools.NoWinget",
                    "winget is not available on this machine, so machine-wide tools cannot be installed here. Composer still works because Poodle manages its own composer.phar. winget comes with App Installer from the Microsoft Store.");
            }
        }
        finally
        {
            IsLoading = false;
            // Adding or removing cards does not raise ShowEmpty on its own, so it is re-announced
            // once the final count is known.
            OnPropertyChanged(nameof(ShowEmpty));
        }
    }

    /// <summary>
    /// The curated set, including tools Poodle does not ship itself.
    /// </summary>
    private static IReadOnlyList<ToolInfo> BuiltInTools() =>
    [
        new ToolInfo
        {
            // The npm entry below uses the same package identifier as this one, so installing
            // either card installs the same package; AllowUninstall is false there, so
            // ShowUninstall stays false on that card.
            Id = "nodejs", Name = "Node.js LTS", Category = "Runtime",
            Summary = "JavaScript runtime for development. The official package also installs npm and npx.",
            WingetId = "OpenJS.NodeJS.LTS", HomeUrl = "https://nodejs.org/"
        },
        new ToolInfo
        {
            Id = "npm", Name = "npm", Category = "Package manager",
            Summary = "Node package manager. Installing this entry installs Node.js LTS, which includes npm.",
            WingetId = "OpenJS.NodeJS.LTS", HomeUrl = "https://www.npmjs.com/", AllowUninstall = false
        },
        new ToolInfo
        {
            Id = "composer", Name = "Composer", Category = "PHP",
            Summary = "PHP dependency manager. Poodle keeps composer.phar locally so each project can use the right PHP runtime.",
            DownloadUrl = "https://getcomposer.org/download/", HomeUrl = "https://getcomposer.org/"
        },
        new ToolInfo
        {
            Id = "git", Name = "Git", Category = "Version control",
            Summary = "Distributed version control for repositories, package installs and deployment workflows.",
            WingetId = "Git.Git", HomeUrl = "https://git-scm.com/"
        },
        new ToolInfo
        {
            Id = "python", Name = "Python 3", Category = "Runtime",
            Summary = "Python runtime for Django, FastAPI, Flask and scripting workflows.",
            WingetId = "Python.Python.3.14", HomeUrl = "https://www.python.org/"
        },
        new ToolInfo
        {
            Id = "temurin21", Name = "Temurin JDK 21", Category = "Java",
            Summary = "A maintained OpenJDK runtime suitable for Tomcat and Java projects.",
            WingetId = "EclipseAdoptium.Temurin.21.JDK", HomeUrl = "https://adoptium.net/"
        }
    ];

    /// <summary>
    /// Looks the key up in the application's resources and falls back to the given text when there
    /// is no application, the key is missing or the resource is not a string.
    /// </summary>
    private static string Localized(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// A tool is hidden when any entry in Hidden occurs inside its id, name or package identifier;
    /// a null package identifier is matched as an empty string.
    /// </summary>
    private static bool IsHidden(ToolInfo tool)
        => Hidden.Any(needle =>
            tool.Id.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || tool.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || (tool.WingetId ?? string.Empty).Contains(needle, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One tool on the Tools page.</summary>
public sealed class ToolCardViewModel : ObservableObject
{
    private readonly ToolInstaller _installer;
    private bool _busy;
    private string? _output;
    /// <summary>
    /// Until RefreshStateAsync completes, the card counts as not installed with no update, so
    /// Install is enabled and Update and Uninstall are disabled.
    /// </summary>
    private ToolState _state = new(false, null, false);

    public ToolCardViewModel(ToolInfo info, ToolInstaller installer)
    {
        Info = info;
        _installer = installer;

        InstallCommand = new AsyncRelayCommand(() => RunAsync(ct => _installer.InstallAsync(Info, ct)),
            () => !IsBusy && !IsInstalled);
        UpdateCommand = new AsyncRelayCommand(() => RunAsync(ct => _installer.UpdateAsync(Info, ct)),
            () => !IsBusy && UpdateAvailable);
        UninstallCommand = new AsyncRelayCommand(() => RunAsync(ct => _installer.UninstallAsync(Info, ct)),
            () => !IsBusy && ShowUninstall);
        // The command is disabled when HomeUrl is blank, so the empty-string fallback is not
        // reached through CanExecute.
        OpenHomeCommand = new RelayCommand(() => ShellLauncher.OpenUrl(Info.HomeUrl ?? string.Empty),
            () => !string.IsNullOrWhiteSpace(Info.HomeUrl));
    }

    public ToolInfo Info { get; }

    public string Name => Info.Name;
    /// <summary>
    /// A null, empty or whitespace category is shown as "Tool".
    /// </summary>
    public string Category => string.IsNullOrWhiteSpace(Info.Category) ? "Tool" : Info.Category;
    public string Summary => Info.Summary;

    /// <summary>
    /// The icon shown on the card: the catalogue's explicit icon when there
    /// is one, then a known favicon for common tools, otherwise the favicon
    /// of the tool's homepage.
    /// </summary>
    public string? IconUrl => ResolveIconUrl(Info);

    private static string? ResolveIconUrl(ToolInfo info)
    {
        if (!string.IsNullOrWhiteSpace(info.IconUrl)) return info.IconUrl;

        // The id is lowercased before matching, so feed entries with ids in any case, including
        // ones not in the built-in list, get these icons.
        var hardcoded = info.Id.ToLowerInvariant() switch
        {
            "nodejs" => "https://nodejs.org/favicon.ico",
            "npm" => "https://www.npmjs.com/favicon.ico",
            "composer" => "https://getcomposer.org/favicon.ico",
            "git" => "https://git-scm.com/favicon.ico",
            "python" => "https://www.python.org/static/favicon.ico",
            "nginx" => "https://nginx.org/favicon.ico",
            "caddy" => "https://caddyserver.com/favicon.ico",
            "mariadb" => "https://mariadb.org/favicon.ico",
            "postgresql18" => "https://www.postgresql.org/favicon.ico",
            "smtp4dev" => "https://smtp4dev.com/favicon.ico",
            "winscp" => "https://winscp.net/favicon.ico",
            "temurin21" => "https://adoptium.net/favicon.ico",
            _ => null
        };
        if (hardcoded is not null) return hardcoded;

        // Without an absolute HomeUrl there is no icon, and the card gets null.
        if (!Uri.TryCreate(info.HomeUrl, UriKind.Absolute, out var home)) return null;
        // Only scheme, host and port are kept, so a homepage at host/docs/ yields
        // host/favicon.ico.
        return new Uri(home.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/favicon.ico").AbsoluteUri;
    }

    public AsyncRelayCommand InstallCommand { get; }
    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }
    public RelayCommand OpenHomeCommand { get; }

    public bool IsInstalled => _state.Installed;
    public bool UpdateAvailable => _state.UpdateAvailable;
    public bool ShowUninstall => IsInstalled && Info.AllowUninstall;
    /// <summary>
    /// A version reported by the installer wins; otherwise the catalogue's version is shown.
    /// </summary>
    public string? Version => _state.Version ?? Info.Version;

    /// <summary>
    /// Changing busy state re-raises every dependent property and command, so all three action
    /// buttons disable while an action runs.
    /// </summary>
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) RaiseAll(); } }
    public string? Output { get => _output; private set { if (Set(ref _output, value)) OnPropertyChanged(nameof(HasOutput)); } }
    public bool HasOutput => !string.IsNullOrWhiteSpace(_output);

    /// <summary>Refreshes install/update state from winget.</summary>
    public async Task RefreshStateAsync()
    {
        // Replaces the whole state, then RaiseAll tells bindings and commands that the derived
        // values may have changed.
        _state = await _installer.GetStateAsync(Info).ConfigureAwait(true);
        RaiseAll();
    }

    private async Task RunAsync(Func<CancellationToken, Task<ToolResult>> action)
    {
        IsBusy = true;
        Output = null;
        try
        {
            // CancellationToken.None is passed, so an action started here runs until the installer
            // call finishes.
            var result = await action(CancellationToken.None).ConfigureAwait(true);
            // Output is shown only on failure; a successful action clears any earlier error text.
            Output = result.Ok ? null : result.Output;
            // State is re-read only after the installer call returns; if it throws, the catch
            // shows the message and the previous state stays.
            await RefreshStateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Output = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every property derived from _state and every command whose can-execute reads it is raised
    /// here, so a new derived value or command must be added to this list.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(UpdateAvailable));
        OnPropertyChanged(nameof(ShowUninstall));
        OnPropertyChanged(nameof(Version));
        InstallCommand.RaiseCanExecuteChanged();
        UpdateCommand.RaiseCanExecuteChanged();
        UninstallCommand.RaiseCanExecuteChanged();
    }
}
