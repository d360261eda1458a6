using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>Lists, adds and removes the virtual hosts Poodle serves.</summary>
public sealed class VirtualHostsViewModel : ObservableObject, ILazyPage
{
    private readonly IVirtualHostManager _hosts;
    private readonly ISettingsStore _settings;
    private readonly ServiceOrchestrator _orchestrator;
    private readonly INotifier _notifier;
    private readonly ArtisanServer _artisan;
    private readonly IPhpManager _php;
    private readonly ProjectTools _tools;
    private readonly ToolInstaller _toolInstaller;
    private readonly CommandRunner _commandRunner;
    private readonly FrameworkRuntimeServer _runtime;
    private readonly SslManager _ssl;
    private readonly HttpsAutomation _https;
    private readonly LanAccess _lan;
    private readonly EditorLocator _editors;

    private string? _toolOutput, _error, _detected, _platformWarning;
    private bool _isLaravel;
    private bool _useLan;
    private VirtualHost? _editing;
    private bool _editLan;
    private string? _shareUrl;
    private ImageSource? _shareQr;
    private bool _loaded;
    private string? _shareName;
    private bool _shareCopied;
    private PhpChoice? _selectedPhp;
    private PhpChoice? _editPhp;
    private int _reloadGeneration;

    public ObservableCollection<VirtualHost> Hosts { get; } = [];
    public ObservableCollection<VirtualHost> VisibleHosts { get; } = [];
    public ObservableCollection<PhpChoice> PhpChoices { get; } = [];

    public VirtualHostsViewModel(
        IVirtualHostManager hosts,
        ISettingsStore settings,
        ServiceOrchestrator orchestrator,
        INotifier notifier,
        ArtisanServer artisan,
        IPhpManager php,
        ProjectTools tools,
        ToolInstaller toolInstaller,
        CommandRunner commandRunner,
        FrameworkRuntimeServer runtime,
        SslManager ssl,
        LanAccess lan,
        EditorLocator editors,
        HttpsAutomation https)
    {
        _https = https;
        _hosts = hosts;
        _settings = settings;
        _orchestrator = orchestrator;
        _notifier = notifier;
        _artisan = artisan;
        _php = php;
        _tools = tools;
        _toolInstaller = toolInstaller;
        _commandRunner = commandRunner;
        _runtime = runtime;
        _ssl = ssl;
        _lan = lan;
        _editors = editors;
        _useLan = settings.Current.ShareOnNetwork;
        settings.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(AutoHttps));
            OnPropertyChanged(nameof(HttpsPaused));
        };

        // Needs at least three characters in each field before Add can run. NormalizeHostName
        // repeats the length rule after trimming.
        AddCommand = new AsyncRelayCommand(AddAsync, () => ServerName.Length > 2 && DocumentRoot.Length > 2);
        RemoveCommand = new AsyncRelayCommand(async (parameter, token) =>
        {
            if (parameter is not VirtualHost host) return;
            // Stops any runtime started for the project before the host goes, so it is not left
            // serving a site that no longer exists.
            if (!string.IsNullOrWhiteSpace(host.ProjectPath)) _runtime.Stop(host.ProjectPath);
            Error = null;
            // Returning here skips the reload and the restart. Error already holds the reason from
            // GuardAsync.
            if (!await GuardAsync(() => _hosts.RemoveAsync(host, token))) return;
            // Reloads before restarting Apache, so the list already shows the removal while the
            // restart is still running.
            await ReloadAsync();
            // Removing one site while another is live kills that one too, because
            // Apache rebuilds the whole set. Put the rest back.
            var apache = _orchestrator[ServiceKind.Apache];
            if (apache.Current.State == ServiceState.Running) await apache.RestartAsync(token);
        });
        OpenCommand = new AsyncRelayCommand((p, token) => OpenHostAsync(p as VirtualHost, token));
        OpenEditorCommand = new RelayCommand(p => OpenInEditor((p as VirtualHost)?.EditorTarget));
        OpenFolderCommand = new RelayCommand(p => OpenProjectFolder((p as VirtualHost)?.EditorTarget));
        TerminalCommand = new RelayCommand(p => TerminalRouter.Open((p as VirtualHost)?.EditorTarget));
        BrowseCommand = new RelayCommand(Browse);
        ShareCommand = new AsyncRelayCommand((p, token) => ToggleShareAsync(p as VirtualHost, token));
        InstallHostCommand = new AsyncRelayCommand((p, token) => InstallHostAsync(p as VirtualHost, token));
        EditCommand = new RelayCommand(p => BeginEdit(p as VirtualHost));
        CancelEditCommand = new RelayCommand(_ => Editing = null);
        SaveEditCommand = new AsyncRelayCommand((_, token) => SaveEditAsync(token));
        PublishCommand = new RelayCommand(p => { if (p is VirtualHost host) PublishRequested?.Invoke(this, host); });
        ShowShareCommand = new RelayCommand(p => { if (p is VirtualHost host) ShowShareFor(host); });
        DismissShareCommand = new RelayCommand(_ => { ShareUrl = null; ShareQr = null; ShareName = null; ShareCopied = false; });
        CopyShareUrlCommand = new RelayCommand(_ => _ = CopyShareUrlAsync());

        ComposerInstallCommand = new AsyncRelayCommand(
            () => RunToolAsync("composer install", ct => _tools.ComposerAsync(_projectPath, "install --no-interaction", ct)),
            CanRunTools);
        MigrateCommand = new AsyncRelayCommand(
            () => RunToolAsync("artisan migrate", ct => _tools.ArtisanAsync(_projectPath, "migrate --force", ct)),
            CanRunTools);
        KeyGenerateCommand = new AsyncRelayCommand(
            () => RunToolAsync("artisan key:generate", ct => _tools.ArtisanAsync(_projectPath, "key:generate", ct)),
            CanRunTools);
        StorageLinkCommand = new AsyncRelayCommand(
            () => RunToolAsync("artisan storage:link", ct => _tools.ArtisanAsync(_projectPath, "storage:link", ct)),
            CanRunTools);
    }

    public AsyncRelayCommand AddCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }
    public AsyncRelayCommand OpenCommand { get; }
    public RelayCommand OpenEditorCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand TerminalCommand { get; }

    public RelayCommand BrowseCommand { get; }

    // ---- Sharing on the network --------------------------------------------------
    // Sharing turns the host on for the network and hands back an address a phone
    // can open.

    public AsyncRelayCommand ShareCommand { get; }
    public AsyncRelayCommand InstallHostCommand { get; }

    // ---- Editing a host ----------------------------------------------------------
    // Apache only reads its hosts when it starts, so Save writes the change and then
    // restarts Apache if it was running.

    public RelayCommand EditCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public AsyncRelayCommand SaveEditCommand { get; }
    public RelayCommand ShowShareCommand { get; }

    /// <summary>Hands a host to Publish through <see cref="PublishRequested"/>.</summary>
    public RelayCommand PublishCommand { get; }
    public event EventHandler<VirtualHost>? PublishRequested;
    public RelayCommand DismissShareCommand { get; }
    public RelayCommand CopyShareUrlCommand { get; }

    /// <summary>Which host <see cref="ShareUrl"/> is for, so the dialog can say so.</summary>
    public string? ShareName
    {
        get => _shareName;
        private set => Set(ref _shareName, value);
    }

    /// <summary>True for a couple of seconds after Copy, so the label can say so.</summary>
    public bool ShareCopied
    {
        get => _shareCopied;
        private set => Set(ref _shareCopied, value);
    }

    private async Task CopyShareUrlAsync()
    {
        var url = ShareUrl;
        if (string.IsNullOrEmpty(url)) return;
        // A clipboard failure, for example another process holding it open, ends silently and
        // never shows "copied".
        try { Clipboard.SetText(url); } catch { return; }

        ShareCopied = true;
        // Captured before the delay. If another address has been shown in the meantime, the flag
        // is left for that one, and a second Copy restarts its own timer.
        await Task.Delay(1600).ConfigureAwait(true);
        // Resets only when the dialog still shows the address that was copied. A dismissed or
        // replaced dialog has already cleared or reset the flag.
        if (ShareUrl == url) ShareCopied = false;
    }

    // Laravel tools, run in the adopted project.

    public AsyncRelayCommand ComposerInstallCommand { get; }
    public AsyncRelayCommand MigrateCommand { get; }
    public AsyncRelayCommand KeyGenerateCommand { get; }
    public AsyncRelayCommand StorageLinkCommand { get; }

    private string _filter = string.Empty;

    /// <summary>What the filter box is holding. Applied to the visible list as it changes.</summary>
    public string Filter
    {
        get => _filter;
        set
        {
            if (Set(ref _filter, value)) ApplyFilter();
        }
    }

    public bool HasHosts => Hosts.Count > 0;

    public string HostCountText => Hosts.Count == 0
        ? string.Empty
        : VisibleHosts.Count == Hosts.Count ? Hosts.Count.ToString() : $"{VisibleHosts.Count} / {Hosts.Count}";

    /// <summary>Output of the last tool that ran.</summary>
    public string? ToolOutput
    {
        get => _toolOutput;
        private set => Set(ref _toolOutput, value);
    }

    private bool _toolBusy;
    public bool IsToolBusy
    {
        get => _toolBusy;
        private set { if (Set(ref _toolBusy, value)) RaiseToolCommands(); }
    }

    private string _serverName = string.Empty;

    /// <summary>The host name the new virtual host answers to, e.g. myshop.local.</summary>
    public string ServerName
    {
        get => _serverName;
        set
        {
            if (Set(ref _serverName, value))
            {
                AddCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(LanHint));
            }
        }
    }

    private string _documentRoot = string.Empty;

    /// <summary>The folder that becomes the host's DocumentRoot.</summary>
    public string DocumentRoot
    {
        get => _documentRoot;
        set { if (Set(ref _documentRoot, value)) AddCommand.RaiseCanExecuteChanged(); }
    }

    private string _framework = "folder";

    /// <summary>Which framework the chosen folder looks like it holds.</summary>
    public string Framework
    {
        get => _framework;
        private set => Set(ref _framework, value);
    }

    /// <summary>One line naming what was found beside the folder, or null when nothing was.</summary>
    public string? Detected
    {
        get => _detected;
        private set
        {
            if (!Set(ref _detected, value)) return;
            OnPropertyChanged(nameof(ShowDetectedOptions));
            OnPropertyChanged(nameof(ShowDetailsSection));
        }
    }

    public bool ShowDetectedOptions => Detected is not null;

    /// <summary>Shared by the add and edit forms.</summary>
    public bool ShowDetailsSection => ShowDetectedOptions || IsEditing;

    public bool IsLaravel { get => _isLaravel; private set => Set(ref _isLaravel, value); }

    /// <summary>Whether new sites and the Publish button arrive with a working https.</summary>
    public bool AutoHttps => _settings.Current.HttpsEnabled;

    /// <summary>True when https was asked for but something has stopped it.</summary>
    public bool HttpsPaused =>
        _settings.Current.HttpsEnabled && !string.IsNullOrEmpty(_settings.Current.HttpsPausedReason);

    /// <summary>
    /// Whether a new host answers on this machine's network addresses as well as
    /// 127.0.0.1.
    /// </summary>
    public bool UseLan
    {
        get => _useLan;
        set { if (Set(ref _useLan, value)) OnPropertyChanged(nameof(LanHint)); }
    }

    /// <summary>A phone address for the choice being made right now, or null when there is
    /// no address to give - not on a network, or nothing typed yet.</summary>
    public string? LanHint
    {
        get
        {
            if (!UseLan) return null;
            if (LanAccess.LocalAddress is null)
                return "This machine is not on a network right now, so there is nothing to share it on.";

            var serverName = ServerName.Trim();
            if (serverName.Length < 3) return null;

            var web = _orchestrator[ServiceKind.Apache].Definition;
            var https = AutoHttps;
            int port = https
                ? (web.SecondaryPort > 0 ? web.SecondaryPort : _settings.Current.ApacheSslPort)
                : (web.Port > 0 ? web.Port : _settings.Current.ApachePort);

            var urls = LanAccess.ShareUrls(serverName, port, https);
            return urls.Count == 0 ? null : $"On a phone, open:  {urls[0]}";
        }
    }

    /// <summary>The host being edited, or null while nothing is being edited.</summary>
    public VirtualHost? Editing
    {
        get => _editing;
        private set
        {
            if (!Set(ref _editing, value)) return;
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(ShowDetailsSection));
        }
    }

    public bool IsEditing => Editing is not null;

    private string _editName = string.Empty;
    private string _editDocumentRoot = string.Empty;

    public string EditName
    {
        get => _editName;
        set => Set(ref _editName, value);
    }

    public string EditDocumentRoot
    {
        get => _editDocumentRoot;
        set => Set(ref _editDocumentRoot, value);
    }

    public bool EditLan
    {
        get => _editLan;
        set => Set(ref _editLan, value);
    }

    private void BeginEdit(VirtualHost? host)
    {
        if (host is null) return;
        Error = null;
        ShareUrl = null;
        ShareQr = null;
        Editing = host;
        EditName = host.ServerName;
        EditDocumentRoot = host.DocumentRoot;
        EditLan = host.Lan;
        RefreshPhpChoices();
        EditPhp = ChoiceFor(host.PhpVersion);
    }

    /// <summary>Which PHP serves the site being added, or null for the global one.</summary>
    public PhpChoice? SelectedPhp
    {
        get => _selectedPhp;
        set => Set(ref _selectedPhp, value);
    }

    /// <summary>Which PHP serves the host being edited, or null for the global one.</summary>
    public PhpChoice? EditPhp
    {
        get => _editPhp;
        set => Set(ref _editPhp, value);
    }

    /// <summary>Whether choosing at all is worth showing - one installed version means
    /// there is nothing to choose between.</summary>
    public bool CanChoosePhp => PhpChoices.Count > 2;

    /// <summary>
    /// Rebuilds the list and keeps both selections on the same <i>branches</i>. A
    /// selection holds only a branch (<c>"8.5"</c>), so keeping it means finding the
    /// entry for that branch in the rebuilt list.
    /// </summary>
    private void RefreshPhpChoices()
    {
        // Capture what is selected *now*, by branch - because rebuilding the list is
        // exactly what would lose it.
        var addingBranch = _selectedPhp?.Version;   // a branch, or null for "Global"
        var editingBranch = _editPhp?.Version;

        // The settings value is reduced to a branch, e.g. "8.5.10" gives "8.5". When settings hold
        // nothing usable, the active runtime's version is used as it is.
        var globalBranch = PhpRuntimes.Branch(_settings.Current.ActivePhpVersion) ?? _php.Active?.Version;
        var globalName = Localized("Str.Hosts.PhpGlobal", "Global PHP");
        var globalLabel = string.IsNullOrEmpty(globalBranch) ? globalName : $"{globalName} ({globalBranch})";

        PhpChoices.Clear();
        PhpChoices.Add(new PhpChoice(null, globalLabel));
        // Versions can repeat a branch, such as two 8.5 builds. Distinct keeps one entry per
        // branch.
        foreach (var branch in _php.Versions.Select(v => PhpRuntimes.Branch(v.Version))
                     .OfType<string>().Distinct()
                     .Where(b =>
                     {
                         // Only branches with a php-cgi.exe, so a host is never
                         // pointed at a version that cannot serve PHP.
                         var root = PhpRuntimes.Find(_settings.Current, b, wantCgi: false);
                         return root is not null && File.Exists(Path.Combine(root, "php-cgi.exe"));
                     })
                     .OrderByDescending(b => Version.TryParse(b, out var v) ? v : new Version(0, 0)))
        {
            PhpChoices.Add(new PhpChoice(branch, $"PHP {branch}"));
        }

        // Writes the backing fields directly and raises the change events afterwards. Going
        // through the setters while the list is only half rebuilt would push selections into a
        // combo box whose items are changing.
        _selectedPhp = ChoiceFor(addingBranch);
        _editPhp = ChoiceFor(editingBranch);
        // Raised after PhpChoices is complete, so the bindings resolve against the new entries and
        // not the removed ones.
        OnPropertyChanged(nameof(SelectedPhp));
        OnPropertyChanged(nameof(EditPhp));
        OnPropertyChanged(nameof(CanChoosePhp));
    }

    private PhpChoice ChoiceFor(string? version)
    {
        // A site's version is stored as a full number too - normalise it, or a value
        // of "8.5.10" would match nothing and quietly fall back to "Global PHP".
        var branch = PhpRuntimes.Branch(version);
        // First the matching branch. Then the first entry, which is always the Global choice after
        // a rebuild. The last fallback only applies when the list is empty, for example before the
        // first rebuild.
        return PhpChoices.FirstOrDefault(c => c.Version == branch)
               ?? PhpChoices.FirstOrDefault()
               ?? new PhpChoice(null, "Global PHP");
    }

    private static string Localized(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>Opens a folder picker for the host being edited. Runs on the dispatcher.</summary>
    public void BrowseForEdit()
    {
        var folder = PickFolder(EditDocumentRoot);
        if (folder is not null) EditDocumentRoot = folder;
    }

    private async Task SaveEditAsync(CancellationToken ct)
    {
        var original = Editing;
        if (original is null) return;
        Error = null;

        // Normalized before comparing, so "MyShop" and "myshop.poodle" count as the same name in
        // the rename and duplicate checks below.
        var name = NormalizeHostName(EditName, out var nameProblem);
        var root = EditDocumentRoot.Trim();

        if (name is null)
        {
            Error = nameProblem;
            return;
        }
        if (!Directory.Exists(root))
        {
            Error = "That folder does not exist. Pick the folder Apache should serve.";
            return;
        }

        // Case-insensitive, so changing only the case of a name is not a rename and goes through
        // UpdateAsync.
        var renamed = !string.Equals(name, original.ServerName, StringComparison.OrdinalIgnoreCase);
        // Runs only on a rename. Without that condition the host being edited would match its own
        // entry.
        if (renamed && Hosts.Any(h => string.Equals(h.ServerName, name, StringComparison.OrdinalIgnoreCase)))
        {
            Error = $"{name} already exists.";
            return;
        }

        // A folder picked afresh is re-identified; a name edit keeps what the project
        // already told us.
        var framework = root.Equals(original.DocumentRoot, StringComparison.OrdinalIgnoreCase)
            ? original.Framework
            : FrameworkDetector.Identify(original.ProjectPath is null ? root : original.ProjectPath).Key;

        // The running Apache ports win over the stored ones. The stored ports are kept when Apache
        // reports 0.
        var web = _orchestrator[ServiceKind.Apache].Definition;
        var updated = original with
        {
            ServerName = name,
            DocumentRoot = root,
            Framework = framework,
            Port = web.Port > 0 ? web.Port : original.Port,
            HttpsPort = web.SecondaryPort > 0 ? web.SecondaryPort : original.HttpsPort,
            Https = AutoHttps,
            Lan = EditLan,
            PhpVersion = EditPhp?.Version
        };

        // The same pass the host was given when it was added - this host's names joined to
        // every other https host's, one certificate.
        if (updated.Https)
        {
            // Leaves the entry under the old name out and adds the updated one, so a rename does
            // not keep the old name on the certificate.
            var names = CertificateNames(Hosts.Where(h => !h.ServerName.Equals(original.ServerName,
                    StringComparison.OrdinalIgnoreCase)).Append(updated));
            // Awaited before anything is saved, so an https failure only switches Https off for
            // this host and never stops the save.
            var result = await _https.CoverAsync(names, false, ct).ConfigureAwait(true);
            if (!result.Ok)
            {
                // Keep what was asked for - but the pause has to show, and it gets to
                // the notification tray too.
                updated = updated with { Https = false };
                _notifier.Warn("Local Domain", result.Message);
            }
        }

        // Open the door before the host starts answering on the network.
        if (updated.Lan)
            await _lan.OpenFirewallAsync([_settings.Current.ApachePort, updated.HttpsPort], ct)
                .ConfigureAwait(true);

        // Apply the whole change before judging it. Renaming changes both the host and its
        // source file, so the list is reloaded on failure to show what is really there.
        bool saved;
        if (renamed)
        {
            // A rename is a remove followed by an add. When the add fails, the old host is already
            // gone, which is why the list is reloaded below.
            saved = await GuardAsync(() => _hosts.RemoveAsync(original, ct)).ConfigureAwait(true);
            if (saved) saved = await GuardAsync(() => _hosts.AddAsync(updated, ct)).ConfigureAwait(true);
        }
        else
        {
            saved = await GuardAsync(() => _hosts.UpdateAsync(updated, ct)).ConfigureAwait(true);
        }

        if (!saved)
        {
            // ??= keeps the message GuardAsync set from the exception and only fills in a general
            // one when the write just returned false.
            Error ??= $"{original.ServerName} could not be saved.";
            await ReloadAsync().ConfigureAwait(true);
            return;
        }

        // Editing is cleared only after a successful save, so a failed save keeps the form open
        // with what was typed.
        Editing = null;
        await ReloadAsync().ConfigureAwait(true);

        // Apache has to reload before the address it is now serving answers to it.
        var apache = _orchestrator[ServiceKind.Apache];
        // Restarts only when Apache is already running. A stopped Apache is not started by saving.
        if (apache.Current.State == ServiceState.Running)
            await apache.RestartAsync(ct).ConfigureAwait(true);

        // Newly shared - show the address it now answers on, like adding one does.
        if (updated.Lan) ShowShareFor(updated);
    }

    // ---- Share dialog ------------------------------------------------------------

    /// <summary>The address to open, or null with no dialog.</summary>
    public string? ShareUrl
    {
        get => _shareUrl;
        private set { if (Set(ref _shareUrl, value)) OnPropertyChanged(nameof(ShowShare)); }
    }

    /// <summary>The same address as a QR code to scan with a phone camera.</summary>
    public ImageSource? ShareQr
    {
        get => _shareQr;
        private set => Set(ref _shareQr, value);
    }

    public bool ShowShare => ShareUrl is not null;

    /// <summary>Shows the address <paramref name="host"/> answers on - its network address
    /// when it is shared, otherwise its own URL - with the port that is in use.</summary>
    private void ShowShareFor(VirtualHost host)
    {
        var web = _orchestrator[ServiceKind.Apache].Definition;
        // Whether https is really served decides the scheme, not only the host's Https flag.
        var https = _https.IsServed(host);
        int port = https
            ? (web.SecondaryPort > 0 ? web.SecondaryPort : host.HttpsPort)
            : (web.Port > 0 ? web.Port : host.Port);

        // A host that is not shared, or has no LAN address, falls back to its own URL, so the
        // dialog always has something to show.
        var urls = host.Lan ? LanAccess.ShareUrls(host.ServerName, port, https) : Array.Empty<string>();
        var url = urls.Count > 0 ? urls[0] : EffectiveHostUrl(host);

        ShareCopied = false;
        ShareName = host.ServerName;
        ShareUrl = url;
        // The QR code holds exactly the address shown in ShareUrl.
        ShareQr = QrImage.Create(url, 4);
    }

    /// <summary>Prepares this host's project for its current framework, brings its https
    /// and firewall in line with the settings, saves it and then restarts or starts
    /// Apache.</summary>
    private async Task InstallHostAsync(VirtualHost? host, CancellationToken ct)
    {
        if (host is null) return;

        Error = null;
        try
        {
            // Hosts without a project folder, or whose folder has gone, skip preparation and are
            // only resaved with the current settings.
            if (!string.IsNullOrWhiteSpace(host.ProjectPath) && Directory.Exists(host.ProjectPath))
            {
                var prepared = await PrepareProjectForHostAsync(host.ProjectPath, host.ProxyPort, ct).ConfigureAwait(true);
                // A null result means preparation failed and has already set Error and ToolOutput.
                if (prepared is null) return;
                host = host with
                {
                    Framework = prepared.Value.Info.Key,
                    DocumentRoot = prepared.Value.Info.DocumentRoot,
                    ProxyPort = prepared.Value.ProxyPort
                };
            }

            // The certificate covers every host, not just this one.
            host = host with { Https = AutoHttps };
            if (host.Https)
            {
                // Swaps the repaired host into the full list, so the certificate covers every
                // other host as well.
                var names = CertificateNames(Hosts.Select(h =>
                    h.ServerName.Equals(host.ServerName, StringComparison.OrdinalIgnoreCase) ? host : h));
                var result = await _https.CoverAsync(names, false, ct).ConfigureAwait(true);
                if (!result.Ok)
                {
                    // Keep the request - but the pause has to show, and it gets to the
                    // tray too.
                    host = host with { Https = false };
                    _notifier.Warn("Local Domain", result.Message);
                }
            }

            // Repair is also a natural moment to let this site out of the machine too.
            if (host.Lan)
                await _lan.OpenFirewallAsync([host.Port, host.HttpsPort], ct).ConfigureAwait(true);

            // Not wrapped in GuardAsync. An exception here is caught by the catch at the end of
            // this method.
            if (!await _hosts.UpdateAsync(host, ct).ConfigureAwait(true))
            {
                Error = $"{host.ServerName} could not be installed/repaired.";
                return;
            }

            var apache = _orchestrator[ServiceKind.Apache];
            if (apache.Current.State == ServiceState.Running)
            {
                var failure = await apache.RestartAsync(ct).ConfigureAwait(true);
                if (failure is not null)
                {
                    Error = failure.Reason;
                    return;
                }
            }
            else if (!await _orchestrator.EnsureRunningAsync(ServiceKind.Apache, ct).ConfigureAwait(true))
            {
                Error = $"{apache.Definition.DisplayName} could not be started after installing {host.ServerName}.";
                return;
            }

            ShowShareFor(host);
            _notifier.Info("Local Domain", $"{host.ServerName} was installed/repaired successfully.");
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    private async Task ToggleShareAsync(VirtualHost? host, CancellationToken ct)
    {
        if (host is null) return;
        Error = null;

        // Checked before anything is written, so a machine with no network leaves the host's Lan
        // flag unchanged.
        if (LanAccess.LocalAddress is null)
        {
            Error = "This machine is not on a network right now, so there is nothing to share it on.";
            return;
        }

        // Toggles the stored flag, so the same command both shares and stops sharing.
        var updated = host with { Lan = !host.Lan };
        if (!await GuardAsync(() => _hosts.UpdateAsync(updated, ct)).ConfigureAwait(true))
        {
            // ??= keeps a message that GuardAsync set from an exception.
            Error ??= $"{host.ServerName} could not be updated.";
            return;
        }

        if (updated.Lan)
        {
            if (updated.Https)
            {
                // Same rule as every other host change - this name gets joined to the
                // hosts the certificate already covers, not issued on its own, so a
                // certificate covering only this site never replaces the shared one.
                var names = CertificateNames(Hosts.Select(h =>
                    h.ServerName.Equals(host.ServerName, StringComparison.OrdinalIgnoreCase) ? updated : h));
                // The result is not checked here. The host's Https flag stays as stored even when
                // coverage fails.
                await _https.CoverAsync(names, false, ct).ConfigureAwait(true);
            }

            // Open the door before Apache starts answering on the network, so what the
            // dialog advertises first works.
            await _lan.OpenFirewallAsync([_settings.Current.ApachePort, updated.HttpsPort], ct).ConfigureAwait(true);
        }

        // Reloaded before restarting Apache, so the list reflects the new Lan flag while Apache
        // comes back.
        await ReloadAsync().ConfigureAwait(true);

        var apache = _orchestrator[ServiceKind.Apache];
        if (apache.Current.State == ServiceState.Running)
            await apache.RestartAsync(ct).ConfigureAwait(true);

        if (!updated.Lan)
        {
            // Stopping sharing closes the dialog. ShareName and ShareCopied keep their old values
            // until the next ShowShareFor.
            ShareUrl = null;
            ShareQr = null;
            _notifier.Info("Virtual host", $"{updated.ServerName} is no longer shared on the network.");
            return;
        }

        // A site is only reachable by the *name* Apache serves it under, and the phone
        // has to ask for that name - the server's own IP alone serves the first host
        // in the list. So show the real URL to open, not just the bare address.
        ShowShareFor(updated);
    }

    /// <summary>The names the shared certificate has to cover for <paramref name="hosts"/>.</summary>
    private static List<string> CertificateNames(IEnumerable<VirtualHost> hosts) => HttpsAutomation.CertificateNames(hosts);

    /// <summary>The editor the editor buttons will open, so the buttons can name it.</summary>
    public string EditorName => _editors.Preferred?.Name ?? "an editor";

    /// <summary>
    /// What is wrong with a project for its <c>composer.json</c>'s <c>php</c>
    /// constraint, or null when it runs on the PHP it is given. Recomputed
    /// once a tool has finished.
    /// </summary>
    public string? PlatformWarning
    {
        get => _platformWarning;
        private set => Set(ref _platformWarning, value);
    }

    private bool _runArtisan = true;
    private bool _openBrowser = true;
    private string _projectPath = string.Empty;

    /// <summary>After a Laravel site is added, also start <c>php artisan serve</c> in it.</summary>
    public bool RunArtisan { get => _runArtisan; set => Set(ref _runArtisan, value); }

    /// <summary>Open the site in the default browser once it is set up.</summary>
    public bool OpenBrowser { get => _openBrowser; set => Set(ref _openBrowser, value); }

    public string? Error
    {
        get => _error;
        // Every change to Error is also reported to the app, including clearing it, which is
        // reported as an empty string tagged with the Hosts page.
        private set { if (Set(ref _error, value)) App.ReportProblem(value ?? string.Empty, null, "Str.Nav.Hosts"); }
    }

    /// <summary>Loads the host list.</summary>
    public async Task EnsureLoadedAsync()
    {
        _loaded = true;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Runs a write against the host list, turning a failure into <see cref="Error"/>
    /// instead of letting the async void handler swallow it. Cancellation still
    /// propagates - that is the window closing, not a problem to report.
    /// </summary>
    private async Task<bool> GuardAsync(Func<Task<bool>> write)
    {
        try
        {
            // ConfigureAwait(true) keeps the Error assignment below on the UI thread that the
            // bindings read from.
            return await write().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Turns what someone typed into a host name Apache and a browser will both accept,
    /// or explains why not. People type <c>myshop</c>, <c>MyShop.poodle</c> or
    /// <c>http://myshop.poodle/</c>; none of those should be an error.
    /// </summary>
    internal static string? NormalizeHostName(string? input, out string? problem)
    {
        problem = null;
        var name = (input ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        // Compared against lower-case prefixes only, which works because the input was lower-cased
        // just before.
        if (name.StartsWith("http://", StringComparison.Ordinal)) name = name[7..];
        if (name.StartsWith("https://", StringComparison.Ordinal)) name = name[8..];
        name = name.TrimEnd('/');

        // Catches ports ("myshop:8080") and paths ("a/b"), which would have to be removed by hand.
        // A name is never guessed out of them.
        if (name.Length < 3 || name.Any(char.IsWhiteSpace) || name.Contains(':') || name.Contains('/'))
        {
            problem = "That is not a usable host name. Use something like myshop.poodle (no spaces, no port).";
            return null;
        }

        // Unicode names become punycode - the form Apache and browsers agree on.
        string ascii;
        // IdnMapping throws on labels it cannot map. The catch turns that into a message instead
        // of an exception.
        try { ascii = new IdnMapping().GetAscii(name); }
        catch { problem = "That host name contains characters a browser cannot use. Use letters, digits and dashes, like myshop.poodle."; return null; }

        // A bare name with no dot gets the local-dev suffix.
        if (!ascii.Contains('.') && !ascii.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            ascii = LocalDomain.Complete(ascii);

        // Checked again after the suffix is added. A name is rejected when it still has no dot,
        // when .NET does not see it as a DNS host, or when it is localhost, whether typed as
        // "localhost" or "localhost." after trimming.
        if (!ascii.Contains('.') || Uri.CheckHostName(ascii) != UriHostNameType.Dns
            || ascii.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            problem = "Use a name like myshop.poodle.";
            return null;
        }
        return ascii;
    }

    /// <summary>Used when something else decided the host should be edited.</summary>
    public async Task EditFirstAsync()
    {
        await EnsureLoadedAsync().ConfigureAwait(true);
        // Opens the editor only when exactly one host exists. With none or several, there is no
        // host that is clearly meant.
        if (Hosts.Count == 1) BeginEdit(Hosts[0]);
    }

    private async Task ReloadAsync()
    {
        // Framework detection reads the document root and, when there is one, its project -
        // not work for the UI thread, and done synchronously on load it could stall the
        // whole window on a slow network share. Run it off the UI thread and write the
        // results back.
        RefreshPhpChoices();

        // Each reload takes a new generation number before its first await. Only the reload still
        // holding the latest number may write to Hosts, so a slow load that started earlier is
        // dropped instead of overwriting a newer list.
        var generation = Interlocked.Increment(ref _reloadGeneration);
        // The load and the detection below both await, so two reloads can overlap. The generation
        // check after them decides which one wins.
        var loaded = await _hosts.LoadAsync().ConfigureAwait(true);

        // Hosts marked PublicOnly are left out here, so Hosts, the duplicate-name checks and the
        // certificate name lists never include them.
        var identified = await Task.Run(() => loaded
            .Where(h => !h.PublicOnly)
            .Select(WithFramework)
            .ToList()).ConfigureAwait(true);

        // A slower earlier reload must not clobber a newer one.
        if (generation != _reloadGeneration) return;

        // Runs on the UI thread because ConfigureAwait(true) came back here. ObservableCollection
        // changes have to happen on the dispatcher that the bound list belongs to.
        Hosts.Clear();
        foreach (var host in identified)
            Hosts.Add(host);
        // VisibleHosts is rebuilt from Hosts, so it has to follow the Clear/Add above or it would
        // keep showing the old list.
        ApplyFilter();
        OnPropertyChanged(nameof(HasHosts));
        OnPropertyChanged(nameof(EditorName));
    }

    /// <summary>A host whose stored framework is missing is identified now; one whose
    /// framework was set at creation already says what it is.</summary>
    private static VirtualHost WithFramework(VirtualHost host)
    {
        // These generic keys mean no specific framework is stored yet, so the host is identified
        // again. Any other key is trusted as it is.
        if (!string.IsNullOrWhiteSpace(host.Framework) && host.Framework.ToLowerInvariant() is not ("folder" or "project" or "unknown"))
            return host;

        // Prefers the project folder when it still exists, because a document root such as public/
        // may not show which framework it belongs to.
        var info = FrameworkDetector.Identify(
            !string.IsNullOrWhiteSpace(host.ProjectPath) && Directory.Exists(host.ProjectPath)
                ? host.ProjectPath : host.DocumentRoot);

        // A detection result of "folder" keeps the stored value (possibly "project" or empty)
        // instead of replacing it with "folder".
        return info.Key == "folder" ? host : host with { Framework = info.Key };
    }

    private void ApplyFilter()
    {
        VisibleHosts.Clear();
        // An empty or blank filter shows every host. A term matches the name, the folder or the
        // framework, ignoring case.
        var term = _filter.Trim();
        foreach (var host in Hosts)
        {
            if (term.Length == 0
                || host.ServerName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || host.DocumentRoot.Contains(term, StringComparison.OrdinalIgnoreCase)
                || host.Framework.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                VisibleHosts.Add(host);
            }
        }
        // HostCountText compares the two counts, e.g. "3 / 7" while filtered and "7" when nothing
        // is filtered out.
        OnPropertyChanged(nameof(HostCountText));
    }

    private async Task AddAsync()
    {
        Error = null;

        // The folder is checked before the name, so a missing folder is reported first when both
        // are wrong.
        if (!Directory.Exists(DocumentRoot))
        {
            Error = "That folder does not exist. Pick the folder Apache should serve.";
            return;
        }

        var name = NormalizeHostName(ServerName, out var nameProblem);
        if (name is null)
        {
            Error = nameProblem;
            return;
        }
        // Compared against the normalized name, so typing "MyShop" finds an existing
        // "myshop.poodle".
        if (Hosts.Any(h => h.ServerName.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Error = $"{name} already exists.";
            return;
        }

        // Captured now, because the awaits below can let the settings or the checkbox change
        // before the host is built.
        var wantsHttps = AutoHttps;
        var wantsLan = UseLan;
        var proxyPort = 0;

        if (_projectPath.Length > 0)
        {
            // Preparation may change DocumentRoot and Framework, e.g. to the project's public
            // folder, so the host is built only after it returns.
            var prepared = await PrepareProjectForHostAsync(_projectPath, preferredProxyPort: 0, ct: CancellationToken.None).ConfigureAwait(true);
            if (prepared is null) return;
            Framework = prepared.Value.Info.Key;
            DocumentRoot = prepared.Value.Info.DocumentRoot;
            IsLaravel = prepared.Value.Info.Key == "laravel";
            proxyPort = prepared.Value.ProxyPort;
        }

        var web = _orchestrator[ServiceKind.Apache].Definition;
        // Port order is the running Apache port, then the configured port. For https, 443 is used
        // only when neither gives a positive port.
        var host = new VirtualHost(name, DocumentRoot.Trim(), web.Port > 0 ? web.Port : _settings.Current.ApachePort)
        {
            Framework = Framework,
            ProjectPath = _projectPath.Length > 0 ? _projectPath : null,
            Https = wantsHttps,
            HttpsPort = web.SecondaryPort > 0 ? web.SecondaryPort : (_settings.Current.ApacheSslPort > 0 ? _settings.Current.ApacheSslPort : 443),
            Lan = wantsLan,
            ProxyPort = proxyPort,
            PhpVersion = SelectedPhp?.Version
        };

        // One certificate over all the https hosts together. A store not covering what
        // it asked for keeps the request and turns Https off for this host specifically.
        if (wantsHttps)
        {
            // The new host is not in Hosts yet, so it is appended to build the name list for one
            // shared certificate.
            var names = CertificateNames([..Hosts, host]);
            var result = await _https.CoverAsync(names, false).ConfigureAwait(true);
            if (!result.Ok)
            {
                host = host with { Https = false };
                _notifier.Warn("Local Domain", result.Message);
            }
        }

        // Open the door before Apache starts answering on this machine's own addresses,
        // so a phone gets what the dialog advertises first, not eventually.
        if (wantsLan)
            await _lan.OpenFirewallAsync([_settings.Current.ApachePort, host.HttpsPort], CancellationToken.None)
                .ConfigureAwait(true);

        // The fallback message assumes a false return means a duplicate. An exception's message is
        // kept by the ??= instead.
        if (!await GuardAsync(() => _hosts.AddAsync(host)).ConfigureAwait(true))
        {
            Error ??= $"{host.ServerName} already exists.";
            return;
        }

        if (wantsLan) ShowShareFor(host);

        // Clear what was typed while the service calls below are still running - a
        // double-click would otherwise add the same host twice, and the fields would
        // sit looking unfinished for the whole second it takes to answer.
        var project = _projectPath;
        var laravel = IsLaravel;
        var serve = RunArtisan;
        var open = OpenBrowser;
        ServerName = string.Empty;
        DocumentRoot = string.Empty;
        _projectPath = string.Empty;
        Framework = "folder";
        Detected = null;
        PlatformWarning = null;
        IsLaravel = false;
        // Added locally instead of reloading, so the host appears at once. Framework here is the
        // value just read from the property before it was reset.
        Hosts.Add(host);
        ApplyFilter();
        OnPropertyChanged(nameof(HasHosts));
        OnPropertyChanged(nameof(EditorName));
        _notifier.Info("Virtual host", $"{host.ServerName} is ready.");

        var apache = _orchestrator[ServiceKind.Apache];
        // Restarts only a running Apache. OpenHostAsync below starts it when the browser is to be
        // opened.
        if (apache.Current.State == ServiceState.Running)
            await apache.RestartAsync().ConfigureAwait(true);

        if (laravel && serve && project.Length > 0)
        {
            var session = await _artisan.StartAsync(project, name).ConfigureAwait(true);
            if (session is null)
            {
                Error = "The virtual host was created, but php artisan serve did not start. Check the log for what PHP said.";
                // The site is still opened after a failed artisan serve, because the virtual host
                // itself was created.
                if (open) await OpenHostAsync(host, CancellationToken.None, prepareProject: false).ConfigureAwait(true);
                return;
            }
            _notifier.Info("Laravel", $"artisan serve is running on {session.Url}");
            if (open) await OpenHostAsync(host, CancellationToken.None, prepareProject: false).ConfigureAwait(true);
        }
        else if (open)
        {
            await OpenHostAsync(host, CancellationToken.None, prepareProject: false).ConfigureAwait(true);
        }
    }

    // ==================================================================
    // Framework shortcuts
    // ==================================================================

    private void Browse()
    {
        var folder = PickFolder(null);
        if (folder is not null) Adopt(folder);
    }

    /// <summary>
    /// Opens the folder browser on <paramref name="startAt"/> when it still exists,
    /// otherwise on the first Projects folder, otherwise on the software root.
    /// Returns the chosen folder, or null if the browser was cancelled.
    /// </summary>
    private string? PickFolder(string? startAt)
    {
        var settings = _settings.Current;
        // Order is the given folder if it still exists, then the first project root, then the
        // stack root.
        var initial = !string.IsNullOrWhiteSpace(startAt) && Directory.Exists(startAt)
            ? startAt
            : settings.ProjectRootList.FirstOrDefault() ?? settings.StackRoot;

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the project folder",
            InitialDirectory = initial
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Takes a project folder for the new host: identifies its framework and document
    /// root, suggests a host name when none is typed, and checks the PHP it asks for.
    /// </summary>
    public void Adopt(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

        // Remembered for the tool commands and for Add. Add clears it only after the host is
        // saved.
        _projectPath = folder;

        var info = FrameworkDetector.Identify(folder);
        Framework = info.Key;
        DocumentRoot = info.DocumentRoot;
        IsLaravel = info.Key == "laravel";
        Detected = info.Note is null
            ? $"{info.DisplayName} project."
            : $"{info.DisplayName} - {info.Note}";

        // A name the user already typed is kept. Only an empty field gets a suggestion.
        if (ServerName.Length == 0)
            ServerName = SuggestName(folder);

        PlatformWarning = CheckPlatform(folder);

        ToolOutput = null;
        Error = null;
        // The tool commands depend on _projectPath and IsLaravel, which have just changed.
        RaiseToolCommands();
        AddCommand.RaiseCanExecuteChanged();
    }

    private async Task<(FrameworkInfo Info, int ProxyPort)?> PrepareProjectForHostAsync(string projectPath, int preferredProxyPort, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
        {
            Error = "The project folder no longer exists.";
            return null;
        }

        // Busy disables the Laravel tool commands while preparing. The finally block clears it on
        // every exit, including a thrown cancellation.
        IsToolBusy = true;
        ToolOutput = "Preparing project for its Local Domain…";

        try
        {
            var info = FrameworkDetector.Identify(projectPath);

            // Any project with Composer dependencies gets them. Some native frameworks,
            // such as CakePHP, are still installed through Composer before PHP-CGI can
            // serve the project.
            var composerJson = Path.Combine(projectPath, "composer.json");
            // vendor/autoload.php is used as the sign that Composer already ran. Without it,
            // install runs even when a vendor folder exists.
            var composerInstalled = File.Exists(Path.Combine(projectPath, "vendor", "autoload.php"));
            if (File.Exists(composerJson) && !composerInstalled)
            {
                ToolOutput = "Installing Composer dependencies…";
                var composer = await _tools.ComposerAsync(
                    projectPath, "install --no-interaction --prefer-dist --no-progress", ct).ConfigureAwait(true);
                if (!composer.Ok)
                {
                    ToolOutput = composer.Output;
                    Error = "Composer dependencies could not be installed. See the output below.";
                    return null;
                }
            }

            var packageJson = Path.Combine(projectPath, "package.json");
            if (File.Exists(packageJson))
            {
                // Node and node_modules are ensured for any project with package.json, even when
                // no build follows.
                if (!await EnsureNodeAsync(ct).ConfigureAwait(true)) return null;
                if (!await EnsureNodeModulesAsync(projectPath, ct).ConfigureAwait(true)) return null;

                var isLaravel = File.Exists(Path.Combine(projectPath, "artisan"));
                var hasBuildScript = HasNpmScript(projectPath, "build");

                if (hasBuildScript && (isLaravel || IsPhpFramework(info.Key) || IsStaticNodeFramework(info.Key)))
                {
                    var hot = Path.Combine(projectPath, "public", "hot");
                    var manifest = Path.Combine(projectPath, "public", "build", "manifest.json");
                    // For Laravel, a "hot" file (dev server marker) or a missing manifest means a
                    // build is needed. Static Node frameworks build only when Apache cannot serve
                    // them yet. Other PHP projects build when their input stamp has changed.
                    var needsBuild = isLaravel
                        ? File.Exists(hot) || !File.Exists(manifest)
                        : IsStaticNodeFramework(info.Key) ? !info.ServedByApache : NpmBuildStampChanged(projectPath);
                    if (needsBuild)
                    {
                        ToolOutput = "Building project assets…";
                        var build = await RunCommandAsync("npm run build", projectPath, ct).ConfigureAwait(true);
                        if (!build.Ok)
                        {
                            ToolOutput = build.Output;
                            Error = "The project's front-end assets could not be built. See the output below.";
                            return null;
                        }
                        // The hot file is removed after a successful build, so it does not point
                        // pages at a dev server that is no longer running. A failed delete is
                        // ignored.
                        try { if (File.Exists(hot)) File.Delete(hot); } catch { }
                        // The stamp is written for every kind of project, but only the non-Laravel
                        // PHP branch reads it.
                        WriteNpmBuildStamp(projectPath);
                    }
                }
            }

            if (info.Key is "django" or "fastapi" or "flask")
            {
                if (!await EnsurePythonAsync(ct).ConfigureAwait(true)) return null;

                var venvPython = Path.Combine(projectPath, ".venv", "Scripts", "python.exe");
                var createdVenv = false;
                if (!File.Exists(venvPython))
                {
                    ToolOutput = "Creating Python virtual environment…";
                    var venv = await RunCommandAsync("python -m venv .venv", projectPath, ct).ConfigureAwait(true);
                    if (!venv.Ok)
                    {
                        ToolOutput = venv.Output;
                        Error = "Python virtual environment could not be created.";
                        return null;
                    }
                    createdVenv = true;
                }

                var requirements = Path.Combine(projectPath, "requirements.txt");
                if (File.Exists(requirements))
                {
                    var stamp = Path.Combine(projectPath, ".venv", ".poodle-requirements.stamp");
                    // The stamp is the requirements file's write time in ticks. Any edit of
                    // requirements.txt triggers pip again, and so does a new virtual environment.
                    var wantedStamp = File.GetLastWriteTimeUtc(requirements).Ticks.ToString();
                    var currentStamp = File.Exists(stamp) ? File.ReadAllText(stamp).Trim() : string.Empty;
                    if (createdVenv || !string.Equals(wantedStamp, currentStamp, StringComparison.Ordinal))
                    {
                        ToolOutput = "Installing Python project dependencies…";
                        var pip = await RunCommandAsync("\".venv\\Scripts\\python.exe\" -m pip install --disable-pip-version-check -r requirements.txt", projectPath, ct).ConfigureAwait(true);
                        if (!pip.Ok)
                        {
                            ToolOutput = pip.Output;
                            Error = "Python project dependencies could not be installed.";
                            return null;
                        }
                        // A failed stamp write only means pip runs again next time.
                        try { File.WriteAllText(stamp, wantedStamp); } catch { }
                    }
                }
            }

            if (info.Key == "flutter" && !info.ServedByApache)
            {
                // Flutter is optional. If the CLI is missing or the build fails, preparation
                // carries on and the runtime step below decides.
                var flutter = await RunCommandAsync("flutter --version", projectPath, ct).ConfigureAwait(true);
                if (flutter.Ok)
                {
                    ToolOutput = "Building Flutter web output…";
                    var build = await RunCommandAsync("flutter build web", projectPath, ct).ConfigureAwait(true);
                    if (build.Ok) info = FrameworkDetector.Identify(projectPath);
                }
            }

            // Identified again after every build step above, so ServedByApache and DocumentRoot
            // reflect what the steps produced.
            info = FrameworkDetector.Identify(projectPath);
            var proxyPort = 0;
            if (!info.ServedByApache)
            {
                ToolOutput = $"Starting {info.DisplayName} runtime…";
                // preferredProxyPort lets a repair keep the host's existing proxy port. The port
                // actually used comes back in runtime.Port.
                var runtime = await _runtime.StartAsync(projectPath, info.Key, preferredProxyPort, ct).ConfigureAwait(true);
                if (!runtime.Ok)
                {
                    ToolOutput = runtime.Output;
                    Error = $"{info.DisplayName} could not be started for this Local Domain.";
                    return null;
                }
                proxyPort = runtime.Port;
                ToolOutput = $"Ready — {info.DisplayName} is running on 127.0.0.1:{proxyPort}.";
            }
            else
            {
                ToolOutput = $"Ready — serving {info.DocumentRoot}";
            }

            return (info, proxyPort);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ToolOutput = ex.Message;
            Error = "The project could not be prepared for its Local Domain.";
            return null;
        }
        finally
        {
            IsToolBusy = false;
        }
    }

    private async Task<bool> EnsureNodeAsync(CancellationToken ct)
    {
        // With no adopted project, e.g. during a repair, the check runs in the process's current
        // directory.
        var check = await RunCommandAsync("node --version && npm --version", _projectPath.Length > 0 ? _projectPath : Environment.CurrentDirectory, ct).ConfigureAwait(true);
        if (check.Ok) return true;

        ToolOutput = "Node.js/npm is required. Installing it from Tools…";
        var install = await _toolInstaller.InstallAsync(new ToolInfo
        {
            Id = "nodejs",
            Name = "Node.js LTS",
            Category = "Runtime",
            WingetId = "OpenJS.NodeJS.LTS",
            HomeUrl = "https://nodejs.org/"
        }, ct).ConfigureAwait(true);
        if (!install.Ok)
        {
            ToolOutput = install.Output;
            Error = "Node.js/npm is required by this project and could not be installed automatically.";
            return false;
        }

        // Checked again after installing. A fresh install may not be on this process's PATH, which
        // produces the message below.
        check = await RunCommandAsync("node --version && npm --version", _projectPath.Length > 0 ? _projectPath : Environment.CurrentDirectory, ct).ConfigureAwait(true);
        if (check.Ok) return true;

        ToolOutput = check.Output;
        Error = "Node.js was installed, but node/npm still cannot be found in this session.";
        return false;
    }

    private async Task<bool> EnsurePythonAsync(CancellationToken ct)
    {
        var cwd = _projectPath.Length > 0 ? _projectPath : Environment.CurrentDirectory;
        var check = await RunCommandAsync("python --version", cwd, ct).ConfigureAwait(true);
        if (check.Ok) return true;

        ToolOutput = "Python is required. Installing it from Tools…";
        var install = await _toolInstaller.InstallAsync(new ToolInfo
        {
            Id = "python",
            Name = "Python",
            Category = "Runtime",
            WingetId = "Python.Python.3.14",
            HomeUrl = "https://www.python.org/"
        }, ct).ConfigureAwait(true);
        if (!install.Ok)
        {
            // Tried a second time with another Python package ID when the first install fails.
            install = await _toolInstaller.InstallAsync(new ToolInfo
            {
                Id = "python",
                Name = "Python",
                Category = "Runtime",
                WingetId = "Python.Python.3.13",
                HomeUrl = "https://www.python.org/"
            }, ct).ConfigureAwait(true);
        }

        if (!install.Ok)
        {
            ToolOutput = install.Output;
            Error = "Python is required by this project and could not be installed automatically.";
            return false;
        }

        check = await RunCommandAsync("python --version", cwd, ct).ConfigureAwait(true);
        if (check.Ok) return true;

        ToolOutput = check.Output;
        Error = "Python was installed, but it still cannot be found in this session.";
        return false;
    }

    private async Task<bool> EnsureNodeModulesAsync(string projectPath, CancellationToken ct)
    {
        var modules = Path.Combine(projectPath, "node_modules");
        if (Directory.Exists(modules)) return true;

        ToolOutput = "Installing npm dependencies…";
        var hasLock = File.Exists(Path.Combine(projectPath, "package-lock.json"));
        var command = hasLock ? "npm ci --no-audit --no-fund" : "npm install --no-audit --no-fund";
        var install = await RunCommandAsync(command, projectPath, ct).ConfigureAwait(true);
        // npm ci fails when the lock file and package.json disagree. npm install is tried once in
        // that case.
        if (!install.Ok && command.StartsWith("npm ci", StringComparison.Ordinal))
            install = await RunCommandAsync("npm install --no-audit --no-fund", projectPath, ct).ConfigureAwait(true);

        if (install.Ok) return true;

        ToolOutput = install.Output;
        Error = "npm dependencies could not be installed. See the output below.";
        return false;
    }

    /// <summary>Runs one command, echoing each line of output into <see cref="ToolOutput"/>
    /// as it arrives so the user sees progress instead of a frozen wait during long
    /// installs.</summary>
    private async Task<ToolResult> RunCommandAsync(string command, string workingDirectory, CancellationToken ct)
    {
        var output = new System.Text.StringBuilder();
        try
        {
            await foreach (var line in _commandRunner.RunAsync(command, workingDirectory, null, ct))
            {
                output.AppendLine(line.Text);
                // Replaces ToolOutput with the whole text so far on every line. The text is not
                // trimmed until the end.
                ToolOutput = output.ToString();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            output.AppendLine(ex.Message);
            return ToolResult.Failed(output.ToString().Trim());
        }

        var text = output.ToString().Trim();
        // The exit code is read from the shared runner after the stream ends. A missing code
        // counts as failure, because null is not 0.
        return _commandRunner.LastExitCode != 0
            ? ToolResult.Failed(text.Length > 0 ? text : $"Command exited with code {_commandRunner.LastExitCode?.ToString() ?? "unknown"}.")
            : new ToolResult(true, text);
    }

    private static bool HasNpmScript(string projectPath, string script)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(projectPath, "package.json")));
            // Only a non-blank string script counts. A missing, malformed or unreadable
            // package.json gives false.
            return doc.RootElement.TryGetProperty("scripts", out var scripts) &&
                   scripts.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   scripts.TryGetProperty(script, out var value) &&
                   value.ValueKind == System.Text.Json.JsonValueKind.String &&
                   !string.IsNullOrWhiteSpace(value.GetString());
        }
        catch { return false; }
    }

    private static bool IsStaticNodeFramework(string framework) => framework is "react" or "astro" or "solid" or "vue" or "angular" or "svelte" or "gatsby" or "preact";

    private static bool IsPhpFramework(string framework) => framework is "php" or "yii" or "laravel" or "symfony" or "cakephp" or "codeigniter" or "wordpress" or "joomla" or "drupal";

    private static bool NpmBuildStampChanged(string projectPath)
    {
        try
        {
            // Kept inside node_modules, so deleting node_modules also forces a rebuild.
            var stamp = Path.Combine(projectPath, "node_modules", ".poodle-build.stamp");
            var current = NpmBuildInputStamp(projectPath).ToString();
            return !File.Exists(stamp) || !string.Equals(File.ReadAllText(stamp).Trim(), current, StringComparison.Ordinal);
        }
        catch { return true; }
    }

    private static void WriteNpmBuildStamp(string projectPath)
    {
        try
        {
            var modules = Path.Combine(projectPath, "node_modules");
            Directory.CreateDirectory(modules);
            File.WriteAllText(Path.Combine(modules, ".poodle-build.stamp"), NpmBuildInputStamp(projectPath).ToString());
        }
        catch { }
    }

    /// <summary>
    /// Combines the write times of the listed build inputs. A missing file adds 0 and an unreadable
    /// one adds 1, so adding, removing or editing any of them changes the result.
    /// </summary>
    private static long NpmBuildInputStamp(string projectPath)
    {
        long stamp = 17;
        foreach (var name in new[] { "package.json", "package-lock.json", "npm-shrinkwrap.json", "vite.config.js", "vite.config.ts" })
        {
            try
            {
                var file = new FileInfo(Path.Combine(projectPath, name));
                // unchecked lets the running product wrap around instead of throwing on overflow.
                stamp = unchecked(stamp * 31 + (file.Exists ? file.LastWriteTimeUtc.Ticks : 0));
            }
            catch { stamp = unchecked(stamp * 31 + 1); }
        }
        return stamp;
    }

    /// <summary>Opens a host's URL after bringing whatever serves it up to date - the
    /// current Apache ports and, unless <paramref name="prepareProject"/> is false, its
    /// project. False is for a caller that has only just prepared the project.</summary>
    private async Task OpenHostAsync(VirtualHost? host, CancellationToken ct = default, bool prepareProject = true)
    {
        if (host is null) return;

        var current = host;
        var web = _orchestrator[ServiceKind.Apache];
        var desiredPort = web.Definition.Port > 0 ? web.Definition.Port : _settings.Current.ApachePort;
        var desiredSecondaryPort = web.Definition.SecondaryPort > 0
            ? web.Definition.SecondaryPort
            : (_settings.Current.ApacheSslPort > 0 ? _settings.Current.ApacheSslPort : current.HttpsPort);

        // The https port counts as changed only for hosts with Https on, so an http-only host is
        // not rewritten just for that.
        var configChanged = current.Port != desiredPort || (current.Https && current.HttpsPort != desiredSecondaryPort);
        if (configChanged)
            current = current with { Port = desiredPort, HttpsPort = desiredSecondaryPort };

        if (prepareProject && !string.IsNullOrWhiteSpace(current.ProjectPath) && Directory.Exists(current.ProjectPath))
        {
            var prepared = await PrepareProjectForHostAsync(current.ProjectPath, current.ProxyPort, ct).ConfigureAwait(true);
            if (prepared is null) return;
            var refreshed = current with
            {
                Framework = prepared.Value.Info.Key,
                DocumentRoot = prepared.Value.Info.DocumentRoot,
                ProxyPort = prepared.Value.ProxyPort
            };
            // A change in the prepared folder, framework or proxy port also means the stored host
            // has to be rewritten.
            configChanged = configChanged ||
                !string.Equals(current.DocumentRoot, refreshed.DocumentRoot, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(current.Framework, refreshed.Framework, StringComparison.OrdinalIgnoreCase) ||
                current.ProxyPort != refreshed.ProxyPort;
            current = refreshed;
        }

        var restarted = false;
        if (configChanged)
        {
            if (!await _hosts.UpdateAsync(current, ct).ConfigureAwait(true))
            {
                Error = $"{current.ServerName} could not be repaired.";
                return;
            }
            // Reloaded before restarting, so the list shows the repaired entry.
            await ReloadAsync().ConfigureAwait(true);
            if (web.Current.State == ServiceState.Running)
            {
                var failure = await web.RestartAsync(ct).ConfigureAwait(true);
                if (failure is not null)
                {
                    Error = failure.Reason;
                    return;
                }
                restarted = true;
            }
        }

        // A successful restart means Apache is already up. Otherwise Apache is started when
        // needed, which also covers a host that needed no changes.
        if (!restarted && !await _orchestrator.EnsureRunningAsync(ServiceKind.Apache, ct).ConfigureAwait(true))
        {
            var apache = _orchestrator[ServiceKind.Apache].Definition.DisplayName;
            Error = $"{apache} could not be started, so {current.ServerName} has nothing serving it.";
            return;
        }

        Error = null;
        ShellLauncher.OpenUrl(EffectiveHostUrl(current));
    }

    /// <summary>The URL a successfully installed host should be opened at.</summary>
    private string EffectiveHostUrl(VirtualHost host)
    {
        var web = _orchestrator[ServiceKind.Apache].Definition;
        var https = _https.IsServed(host);
        if (https)
        {
            var p = web.SecondaryPort > 0 ? web.SecondaryPort : host.HttpsPort;
            return p == 443 ? $"https://{host.ServerName}" : $"https://{host.ServerName}:{p}";
        }
        var port = web.Port > 0 ? web.Port : host.Port;
        return port == 80 ? $"http://{host.ServerName}" : $"http://{host.ServerName}:{port}";
    }

    /// <summary>Opens the project folder in Explorer.</summary>
    private void OpenProjectFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Error = "The project folder no longer exists.";
            return;
        }

        Error = null;
        ShellLauncher.OpenFolder(folder);
    }

    /// <summary>Opens the folder in whichever editor the user picked in Settings,
    /// falling back through the chain - see <see cref="EditorLocator"/>.</summary>
    private void OpenInEditor(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Error = "The project folder no longer exists.";
            return;
        }

        Error = null;
        if (!_editors.Open(folder))
            Error = "No editor was found. Choose one in Settings → Editor, or install Visual Studio Code.";
    }

    /// <summary>
    /// Tools need an adopted Laravel project and no other tool running. RaiseToolCommands has to be
    /// called whenever any of these change.
    /// </summary>
    private bool CanRunTools() =>
        !IsToolBusy && _projectPath.Length > 0 && IsLaravel;

    private void RaiseToolCommands()
    {
        ComposerInstallCommand.RaiseCanExecuteChanged();
        MigrateCommand.RaiseCanExecuteChanged();
        KeyGenerateCommand.RaiseCanExecuteChanged();
        StorageLinkCommand.RaiseCanExecuteChanged();
    }

    private async Task RunToolAsync(string label, Func<CancellationToken, Task<ToolResult>> run)
    {
        if (_projectPath.Length == 0) return;

        IsToolBusy = true;
        ToolOutput = $"Running {label}…";

        try
        {
            // Tools run with no cancellation token, so they finish even if the page is left.
            var result = await run(CancellationToken.None).ConfigureAwait(true);
            ToolOutput = result.Output;

            if (result.Ok)
                _notifier.Info("Laravel", $"{label} finished.");
        }
        catch (Exception ex)
        {
            ToolOutput = ex.Message;
        }
        finally
        {
            IsToolBusy = false;
            // Checked again after every tool, because composer can change what the project
            // declares.
            PlatformWarning = CheckPlatform(_projectPath);
        }
    }

    /// <summary>
    /// What the project declared it needs in <c>composer.json</c>, checked against the
    /// PHP the project's commands run under. Null when that PHP satisfies it.
    /// </summary>
    private string? CheckPlatform(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        var requirement = ComposerPlatform.Read(folder);
        if (requirement is null) return null;

        // _tools.PhpFor is the PHP the project's commands will run under.
        var commandPhp = _tools.PhpFor(folder, out var _);

        // Only the PHP the commands actually run under is checked. If none is found, a warning is
        // always produced.
        if (commandPhp is not null && requirement.IsSatisfiedBy(commandPhp.FullVersion))
            return null;

        var serving = _php.Active?.FullVersion ?? _settings.Current.ActivePhpVersion;
        var installedVersions = string.Join(", ", _php.Versions.Select(v => v.Version));

        return $"This project requires PHP {requirement.Required}. " +
               $"Installed: {(installedVersions.Length == 0 ? "none" : installedVersions)}" +
               $"{(string.IsNullOrWhiteSpace(serving) ? string.Empty : $", currently {serving}")}.\r\n\r\n" +
               "Either add the version it wants:\r\n    tools\\add-php.ps1 -Version " + ShortBranch(requirement.Required) + "\r\n\r\n" +
               "Or lower what the project asks for, in the project folder:\r\n    composer require php:^8.2 --update-with-dependencies";
    }

    private static string ShortBranch(string version)
    {
        var parts = version.Split('.');
        // Keeps the first two parts, e.g. "8.4.1" gives "8.4". A value with no dot is returned as
        // it is.
        return parts.Length < 2 ? version : $"{parts[0]}.{parts[1]}";
    }

    /// <summary>
    /// Turns a folder name into a host name: lower-case, anything but ASCII letters and
    /// digits to dashes, the local-dev suffix on the end. "My Site" becomes "my-site.poodle".
    /// </summary>
    private static string SuggestName(string folder)
    {
        // The trailing separator is trimmed first, because GetFileName of "C:\sites\shop\" would
        // otherwise be empty.
        var raw = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        var cleaned = new string(raw.ToLowerInvariant()
            .Select(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') ? c : '-')
            .ToArray()).Trim('-');

        // Collapses runs of dashes, e.g. "My  Site!" gives "my--site-", then "my--site" after the
        // trim, then "my-site.poodle". A name made only of symbols becomes "mysite.poodle".
        while (cleaned.Contains("--", StringComparison.Ordinal))
            cleaned = cleaned.Replace("--", "-", StringComparison.Ordinal);

        return (cleaned.Length == 0 ? "mysite" : cleaned) + LocalDomain.DotSuffix;
    }
}
