using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;
using SystemIO = System.IO;

namespace Poodle.App.ViewModels;

/// <summary>
/// Publishes Local Domains on the internet through a Cloudflare or ngrok
/// tunnel, on a quick link or on your own domain.
/// </summary>
public sealed class PublicServerViewModel : ObservableObject, ILazyPage
{
    /// <summary>
    /// Upper bound on ticked rows in the multi-site table: RebuildUltraRows and AutoPick stop
    /// ticking at it, StartRowAsync refuses a further row, UltraSlots draws this many slots, and
    /// StartUltraAsync takes at most this many rows and passes the same number to the tunnel as
    /// maxNames.
    /// </summary>
    public const int MaxSites = 8;

    private readonly IPhpManager _php;
    private readonly IVirtualHostManager _hosts;
    private readonly PublicTunnelService _tunnel;
    private readonly ServiceOrchestrator _orchestrator;
    private readonly INotifier _notifier;
    private readonly ISettingsStore _settings;

    private bool _needsAuthtoken;
    /// <summary>
    /// Set by EnsureLoadedAsync before its first await, so the page loads once even if it is opened
    /// twice quickly; MaybeLoadDns also fetches nothing until this is true.
    /// </summary>
    private bool _loaded;
    private bool _busy;
    private bool _providerInstalled;

    /// <summary>
    /// Backing field for SelectedHost; EnsureProjectHostAsync writes it directly to put the
    /// project's host in place without running the setter.
    /// </summary>
    private VirtualHost? _selectedHost;
    /// <summary>
    /// The provider is held only here, since the Provider setter saves nothing, so each new
    /// instance starts on Cloudflare while the own-domain flag lives in settings.
    /// </summary>
    private PublicTunnelProvider _provider = PublicTunnelProvider.Cloudflare;
    private string? _publicUrl;
    private string? _message;

    /// <summary>
    /// The commands are built first because RaiseMode, RaiseCommands and the setters call into
    /// them; InitDns then assigns _dns, and RaiseAddress skips its DNS-related steps while _dns is
    /// still null.
    /// </summary>
    public PublicServerViewModel(
        IVirtualHostManager hosts,
        PublicTunnelService tunnel,
        ServiceOrchestrator orchestrator,
        INotifier notifier,
        Core.Abstractions.ISettingsStore settings,
        Poodle.Core.Services.CloudflareDnsService dns,
        Poodle.Core.Abstractions.IPhpManager php)
    {
        _php = php;
        _settings = settings;
        _hosts = hosts;
        _tunnel = tunnel;
        _orchestrator = orchestrator;
        _notifier = notifier;

        // Start is enabled only when nothing is busy, no tunnel runs, and there is something to
        // publish: in the own-domain mode, which is the multi-site mode, at least one ticked row;
        // otherwise an existing project folder for the project source or a selected Local Domain
        // for the host source.
        StartCommand = new AsyncRelayCommand(StartAsync,
            () => !IsBusy && (IsUltraMode
                ? UltraSelectedCount > 0
                : (IsProjectSource ? HasProject : SelectedHost is not null)) && !IsRunning);
        StopCommand = new AsyncRelayCommand(StopAsync, () => !IsBusy && IsRunning);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        // CanExecute requires a non-blank PublicUrl, so the empty-string fallback only satisfies
        // the nullable type; the PublicUrl setter re-evaluates both Open and Copy.
        OpenCommand = new RelayCommand(() => ShellLauncher.OpenUrl(PublicUrl ?? string.Empty),
            () => !string.IsNullOrWhiteSpace(PublicUrl));
        CopyCommand = new RelayCommand(CopyUrl, () => !string.IsNullOrWhiteSpace(PublicUrl));
        // No CanExecute predicate, so the ngrok dashboard link stays available in every state,
        // including while a tunnel runs.
        GetAuthtokenCommand = new RelayCommand(
            () => ShellLauncher.OpenUrl("https://dashboard.ngrok.com/get-started/your-authtoken"));

        // Connect is blocked while a login is already waiting, so a second login cannot start on
        // top of the first; disconnecting is refused while a tunnel runs.
        ConnectCloudflareCommand = new AsyncRelayCommand(ConnectCloudflareAsync, () => !IsBusy && !IsConnecting);
        DisconnectCloudflareCommand = new RelayCommand(DisconnectCloudflare, () => !IsBusy && !IsRunning);
        OpenLoginPageCommand = new RelayCommand(
            () => ShellLauncher.OpenUrl(LoginUrl ?? string.Empty),
            () => !string.IsNullOrEmpty(LoginUrl));

        // The button's CommandParameter becomes the mode string; anything other than "ngrok" or
        // "own", null included, selects the quick tunnel in the Mode setter. Changing mode is
        // refused while a tunnel runs.
        SelectModeCommand = new RelayCommand(p => Mode = p?.ToString() ?? "quick", _ => !IsRunning);

        // InitDns stores the DNS service and builds every DNS command; InitUltra follows.
        InitDns(dns);
        InitUltra();

        // PickerHosts is a filtered view over Hosts that raises nothing by itself, so every add,
        // remove or clear on Hosts re-announces it.
        Hosts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(PickerHosts));
        // Subscribes to the web server and database state events so their process priority is
        // raised again after each restart while the speed setting is on.
        InitBoostPower();
        // The tunnel service starts with the saved speed setting; RunPublicBoostAsync and
        // TurnOffSpeedAsync keep it in step afterwards.
        _tunnel.FastOrigin = _settings.Current.PublicSpeedBoost;

        // Earlier builds kept a "sites.example.com" hostname as their whole
        // off-line record; pull the domain part out of it so the dashboard
        // keeps working without those settings.
        string oldHost = _settings.Current.PublicCustomDomain;
        // The migration runs only while no base domain is saved, so once it has stored a domain it
        // does not run again.
        if (string.IsNullOrEmpty(_settings.Current.PublicBaseDomain))
        {
            // A null result means the old value, which may be empty, was not a usable hostname;
            // then nothing is written and the error text is discarded.
            string normOld = PublicTunnelService.NormalizePublicHostname(oldHost, out _);
            if (normOld is not null)
            {
                // Two or more dots mean the old value carried a site label: "sites.example.com"
                // becomes "example.com", while "example.com" with one dot is kept whole. Only the
                // first label is dropped, so "a.b.example.com" becomes "b.example.com".
                _settings.Current.PublicBaseDomain = normOld.Count(c => c == '.') >= 2
                    ? normOld[(normOld.IndexOf('.') + 1)..]
                    : normOld;
                _settings.Save();
            }
        }

        // Subscribed after every field is set; the event may be raised off the UI thread, and
        // OnTunnelStateChanged checks for that itself.
        _tunnel.StateChanged += OnTunnelStateChanged;
    }

    /// <summary>Every distribution the service knows, in wizard order.</summary>
    public Array Providers => Enum.GetValues<PublicTunnelProvider>();

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand GetAuthtokenCommand { get; }

    public bool IsNgrok => Provider == PublicTunnelProvider.Ngrok;

    /// <summary>The Quick Tunnel and Your domain both ride on Cloudflare.</summary>
    public bool IsCloudflare => Provider == PublicTunnelProvider.Cloudflare;

    // ------------------------------------------------------- Cloudflare connect

    public AsyncRelayCommand ConnectCloudflareCommand { get; }
    public RelayCommand DisconnectCloudflareCommand { get; }
    public RelayCommand OpenLoginPageCommand { get; }

    public bool UseCustomDomain
    {
        get => _settings.Current.PublicUseCustomDomain;
        set
        {
            // Writing the value already stored returns early, which avoids a settings save and the
            // notifications when the Mode setter assigns the same flag again.
            if (value == _settings.Current.PublicUseCustomDomain)
            {
                return;
            }

            _settings.Current.PublicUseCustomDomain = value;
            _settings.Save();
            OnPropertyChanged(nameof(UseCustomDomain));
            OnPropertyChanged(nameof(ShowCustomDomain));
            // RaiseMode re-announces the three mode flags together with the multi-site and source
            // properties, since all of them follow Provider and this flag.
            RaiseMode();
            Message = null;
        }
    }

    /// <summary>The hostname box shows only in the "Cloudflare, your domain"
    /// mode - picking the plain Cloudflare panel opens the Quick Tunnel, so the
    /// two options stay on the same Provider/UseCustomDomain settings.</summary>
    public bool ShowCustomDomain => IsCloudflare && UseCustomDomain;

    /// <summary>One setting with three values, so the page can show a selected
    /// state on its own buttons.</summary>
    public string Mode
    {
        // Derived from two stored values instead of being stored itself: ngrok wins whatever
        // UseCustomDomain says, otherwise the custom-domain flag separates "own" from "quick".
        get
        {
            if (Provider == PublicTunnelProvider.Ngrok)
            {
                return "ngrok";
            }

            return UseCustomDomain ? "own" : "quick";
        }
        set
        {
            // Provider is set before UseCustomDomain, and RaiseMode runs at the end because the
            // Provider setter does not announce Mode and UseCustomDomain returns early when
            // unchanged, e.g. going from "ngrok" back to "own" while the flag is already true.
            switch (value)
            {
                case "ngrok":
                    // ngrok keeps its own choice; it has no domain box.
                    Provider = PublicTunnelProvider.Ngrok;
                    break;
                case "own":
                    Provider = PublicTunnelProvider.Cloudflare;
                    UseCustomDomain = true;
                    break;
                default:
                    // Quick Tunnel: no domain at all.
                    Provider = PublicTunnelProvider.Cloudflare;
                    UseCustomDomain = false;
                    break;
            }

            RaiseMode();
        }
    }

    /// <summary>Switches between the three options from the page's three
    /// buttons, the way the Mail page switches servers.</summary>
    public RelayCommand SelectModeCommand { get; private set; } = null!;
    /// <summary>
    /// Flags for the three buttons; each reads Mode, so RaiseMode has to announce them whenever
    /// Provider or UseCustomDomain moves.
    /// </summary>
    public bool IsQuickMode => Mode == "quick";
    public bool IsOwnDomainMode => Mode == "own";
    public bool IsNgrokMode => Mode == "ngrok";

    /// <summary>The three option buttons, the wizard choice and the domain box
    /// must move together - this is the one place that notifies all of them.</summary>
    private void RaiseMode()
    {
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(IsQuickMode));
        OnPropertyChanged(nameof(IsOwnDomainMode));
        OnPropertyChanged(nameof(IsNgrokMode));
        OnPropertyChanged(nameof(ShowCustomDomain));
        OnPropertyChanged(nameof(OwnDomainReady));
        StartCommand?.RaiseCanExecuteChanged();
        // IsUltraMode is the own-domain mode, so every mode change also decides whether the
        // multi-site table applies; RaiseUltra re-announces its counts and row toggles.
        RaiseUltra();
        // RaiseSource is skipped while settings are unavailable, because SiteSource and the
        // project properties it announces read them.
        if (_settings is not null)
        {
            RaiseSource();
        }
    }

    /// <summary>Every edition may publish on a domain.</summary>
    public bool IsLicensed => true;

    /// <summary>The one domain you own, for example example.com. It is saved
    /// on its own, so switching between the three options never loses it - the
    /// same domain serves the normal address, www and every subdomain.</summary>
    public string BaseDomain
    {
        // A missing saved value reads as empty, so the setter's comparison treats null and ""
        // alike and storing "" over null saves nothing.
        get => _settings.Current.PublicBaseDomain ?? string.Empty;
        set
        {
            string cleaned = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (cleaned.StartsWith("https://", StringComparison.Ordinal))
            {
                cleaned = cleaned[8..];
            }

            if (cleaned.StartsWith("http://", StringComparison.Ordinal))
            {
                cleaned = cleaned[7..];
            }

            if (cleaned.StartsWith("www.", StringComparison.Ordinal))
            {
                cleaned = cleaned[4..];
            }

            // Trims stray separators from both ends, so "example.com." and ".example.com" store as
            // "example.com"; a value that trims to nothing clears the domain and with it
            // CustomDomain.
            cleaned = cleaned.Trim('/', '.', ' ');
            if (cleaned == BaseDomain)
            {
                return;
            }

            // Saved immediately; RaiseAddress then recomputes the preview, fills empty row
            // addresses with the new domain and may look the DNS zone up again.
            _settings.Current.PublicBaseDomain = cleaned;
            _settings.Save();
            OnPropertyChanged(nameof(BaseDomain));
            RaiseAddress();
        }
    }

    /// <summary>The Local Domain the address belongs to - the project's own
    /// when a project folder is published.</summary>
    private string? CurrentLocalName =>
        !IsProjectSource
            ? SelectedHost?.ServerName
            : (HasProject ? ProjectLocalName : null);

    /// <summary>Which middle name each site serves on the domain ("dev",
    /// "shop"...). Every host keeps its own prefix.</summary>
    public string SitePrefix
    {
        // The prefix belongs to the Local Domain in CurrentLocalName, so the page shows a
        // different prefix per site; with no site there is no prefix.
        get
        {
            string? host = CurrentLocalName;
            if (string.IsNullOrEmpty(host))
            {
                return string.Empty;
            }

            // A stored entry wins even when it is empty, which serves the site on the bare domain;
            // only a host with no entry falls back to its first label, e.g. "shop.test" gives
            // "shop".
            return ReadPrefixes().TryGetValue(host, out string? prefix) ? prefix : DefaultPrefix(host);
        }
        set
        {
            string? host = CurrentLocalName;
            if (string.IsNullOrEmpty(host))
            {
                return;
            }

            // Keeps only letters, digits, '-' and '.', then trims dots and hyphens from both ends:
            // " My Shop!" becomes "myshop" and "-dev." becomes "dev". Since '=' and ';' cannot
            // survive, the value cannot break the stored list format.
            string cleaned = new string((value ?? string.Empty).Trim().ToLowerInvariant()
                .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray()).Trim('.', '-');
            // Compared with the effective prefix, so typing the default a host already shows saves
            // nothing and leaves that host without a stored entry.
            if (cleaned == SitePrefix)
            {
                return;
            }

            // The whole ';'-separated "host=prefix" list is rewritten on each change; keys match
            // case-insensitively, so "Shop.test" and "shop.test" share one entry.
            var all = ReadPrefixes();
            all[host] = cleaned;
            _settings.Current.PublicSitePrefixes = string.Join(";", all.Select(p => p.Key + "=" + p.Value));
            _settings.Save();
            OnPropertyChanged(nameof(SitePrefix));
            RaiseAddress();
        }
    }

    /// <summary>The full name the site is published under: the prefix and the
    /// domain, or the domain alone when there is no prefix.</summary>
    public string CustomDomain
    {
        // Composed on every read: prefix "shop" with domain "example.com" gives
        // "shop.example.com", an empty prefix gives "example.com", and without a domain the result
        // is empty whatever the prefix.
        get
        {
            string domain = BaseDomain;
            if (domain.Length == 0)
            {
                return string.Empty;
            }

            string prefix = SitePrefix;
            return prefix.Length == 0 ? domain : prefix + "." + domain;
        }
    }

    /// <summary>The address exactly as it will be used, shown under the box.</summary>
    public string CustomDomainPreview
    {
        get
        {
            string? normalized = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);
            // Empty whenever NormalizePublicHostname rejects the composed name, which also makes
            // OwnDomainReady false.
            return normalized is null ? string.Empty : "https://" + normalized;
        }
    }

    /// <summary>
    /// Checked with the same normalizer as the full name; ShowDns depends on it, so an unusable
    /// domain hides the DNS section.
    /// </summary>
    public bool HasBaseDomain
    {
        get
        {
            return PublicTunnelService.NormalizePublicHostname(BaseDomain, out _) is not null;
        }
    }

    /// <summary>
    /// IsLicensed is constant true, so readiness comes down to a connected Cloudflare account and a
    /// composed name the normalizer accepts.
    /// </summary>
    public bool OwnDomainReady => IsLicensed && IsCloudflareConnected && CustomDomainPreview.Length > 0;

    /// <summary>
    /// Central re-announcement for everything that hangs off BaseDomain, SitePrefix or the chosen
    /// site; it runs from many setters and RaiseSource, so each step here has to be harmless when
    /// repeated.
    /// </summary>
    private void RaiseAddress()
    {
        OnPropertyChanged(nameof(IsRootAddress));
        // A pending suggestion is dropped once the prefix equals it, since it has then been taken
        // and the hint would only repeat the current name.
        if (_suggestedPrefix is not null && _suggestedPrefix == SitePrefix)
        {
            SetSuggestion(null);
        }

        OnPropertyChanged(nameof(SitePrefix));
        OnPropertyChanged(nameof(CustomDomain));
        OnPropertyChanged(nameof(CustomDomainPreview));
        OnPropertyChanged(nameof(HasBaseDomain));
        OnPropertyChanged(nameof(OwnDomainReady));
        OnPropertyChanged(nameof(UseSubdomain));
        OnPropertyChanged(nameof(SelectedAccountDomain));
        // Returns before the row, replace and DNS steps while InitDns has not yet assigned the DNS
        // service.
        if (_dns is null)
        {
            return;
        }

        // Every row serves the saved base domain unless its own address was
        // changed - pressing Start must not depend on remembering to type one.
        if (BaseDomain.Length > 0)
        {
            // Only rows that have a Local Domain and no address are filled, so an address the user
            // typed is never overwritten; e.g. "blog.test" with domain "example.com" gets
            // "blog.example.com".
            foreach (UltraSiteRow row in UltraSites.Where(r => r.Address.Length == 0 && r.ServerName.Length > 0))
            {
                row.Address = DefaultPrefix(row.ServerName) + "." + BaseDomain;
            }
        }

        // A replace offer names the record behind the old address, so it is withdrawn as soon as
        // the address changes.
        if (ReplacePending)
        {
            SetReplace(null, pending: false);
        }

        // The zone is found from the base domain, so changing it must look
        // again - otherwise the add form keeps showing the old zone's name.
        MaybeLoadDns();
        // The backup banner and the Restore command depend on the composed name, which may have
        // just changed.
        RaiseBackup();
    }

    /// <summary>
    /// Parses the saved "host=prefix;host=prefix" text. A part with no '=' or with '=' first is
    /// skipped, the value is everything after the first '=', and a later duplicate host overwrites
    /// an earlier one.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> ReadPrefixes()
    {
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (_settings.Current.PublicSitePrefixes ?? string.Empty)
                     .Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = part.IndexOf('=');
            if (equals > 0)
            {
                map[part[..equals]] = part[(equals + 1)..];
            }
        }

        return map;
    }

    /// <summary>
    /// First label of a host name: "shop.test" gives "shop", "localhost" stays "localhost". A
    /// leading dot makes dot zero, so ".test" is returned unchanged.
    /// </summary>
    private static string DefaultPrefix(string host)
    {
        int dot = host.IndexOf('.');
        return dot > 0 ? host[..dot] : host;
    }

    //--------------------------------------------------------- address doctor

    private SiteCheck? _check;
    private bool _checking;
    private AsyncRelayCommand? _checkCommand;
    private AsyncRelayCommand? _flushCommand;
    /// <summary>
    /// The prefix offered after a "dns_exists" failure, or null without an offer; RaiseAddress
    /// clears it once SitePrefix equals it.
    /// </summary>
    private string? _suggestedPrefix;
    private RelayCommand? _useSuggestion;

    /// <summary>
    /// Created on first use. A check needs a live tunnel in the own-domain mode with a public
    /// address, and only one check runs at a time.
    /// </summary>
    public AsyncRelayCommand CheckAddressCommand =>
        _checkCommand ??= new AsyncRelayCommand(CheckAddressAsync, () => !_checking && IsRunning && IsOwnDomainMode && !string.IsNullOrEmpty(PublicUrl));

    /// <summary>
    /// No CanExecute guard; FlushDnsAsync re-runs the address check when it is done.
    /// </summary>
    public AsyncRelayCommand FlushDnsCommand =>
        _flushCommand ??= new AsyncRelayCommand(FlushDnsAsync);

    /// <summary>
    /// Toggling re-evaluates the Check command and the text, which shows a progress line instead of
    /// the last verdict while a check runs.
    /// </summary>
    public bool IsChecking
    {
        get => _checking;
        private set
        {
            if (!Set(ref _checking, value))
            {
                return;
            }

            CheckAddressCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CheckText));
        }
    }

    public string? CheckText
    {
        get
        {
            if (_checking)
            {
                return Localized("Str.Doctor.Checking", "Checking the address from the internet…");
            }

            SiteCheck? check = _check;
            if (check is null)
            {
                return null;
            }

            string shown = (PublicUrl ?? string.Empty).Replace("https://", string.Empty);
            return check.Code switch
            {
                "ok" => string.Format(Localized("Str.Doctor.Ok", "{0} answers from the internet (HTTP {1}). If your browser still shows nothing, clear this computer's DNS cache or try from your phone's mobile data."), shown, check.Status),
                "app_status" => string.Format(Localized("Str.Doctor.AppStatus", "{0} is reachable, but the site itself answered HTTP {1}. Open the local address to see the site's own error."), shown, check.Status),
                "dns_pending" => string.Format(Localized("Str.Doctor.DnsPending", "Cloudflare has not published {0} yet. This takes a minute or two; check again shortly."), shown),
                "local_dns_cache" => string.Format(Localized("Str.Doctor.LocalDns", "{0} works on the internet, but this computer still remembers it as \"not found\" from before. Clear the DNS cache below, or open it from your phone's mobile data."), shown),
                "tunnel_down" => Localized("Str.Doctor.TunnelDown", "Cloudflare cannot reach the tunnel on this computer. Press Stop, then Publish again."),
                "origin_down" => Localized("Str.Doctor.OriginDown", "The tunnel works, but the local site did not answer. Check that the site opens in Local Domains and that the web server is running."),
                "local_redirect" => string.Format(Localized("Str.Doctor.LocalRedirect", "The site sends visitors to its local address ({0}). Set the site's own address to {1} - for Laravel APP_URL in .env, for WordPress Settings > General."), check.Detail, PublicUrl),
                "local_links" => string.Format(Localized("Str.Doctor.LocalLinks", "The page loads, but its styles and links point to the local address {0}, so other devices cannot load them. Set the site's address to {1} (Laravel APP_URL, WordPress Site Address)."), check.Detail, PublicUrl),
                _ => string.Format(Localized("Str.Doctor.Unreachable", "The address could not be opened: {0}"), check.Detail),
            };
        }
    }

    /// <summary>
    /// Both flags are false while a check runs and while no result exists, so neither the good nor
    /// the bad styling shows then.
    /// </summary>
    public bool CheckIsGood => _check?.Ok == true && !_checking;

    public bool CheckIsBad => _check is { Ok: false } && !_checking;

    /// <summary>
    /// Offered for "local_dns_cache" and also after "ok", whose text tells the user to clear the
    /// cache if the browser still shows nothing.
    /// </summary>
    public bool CanFlushDns => _check?.Code is "local_dns_cache" or "ok";

    private async Task CheckAddressAsync()
    {
        string target = (PublicUrl ?? string.Empty).Replace("https://", string.Empty).TrimEnd('/');
        if (target.Length == 0)
        {
            return;
        }

        IsChecking = true;
        try
        {
            // The selected Local Domain's name goes along with the address. In the finally block
            // the busy flag drops and RaiseCheck re-announces the result; an exception leaves
            // _check at its previous value.
            _check = await PublicSiteDoctor.CheckAsync(target, SelectedHost?.ServerName);
        }
        finally
        {
            IsChecking = false;
            RaiseCheck();
        }
    }

    /// <summary>
    /// Reports in Message whether the flush worked, then re-checks so the text reflects the new
    /// state at once.
    /// </summary>
    private async Task FlushDnsAsync()
    {
        bool ok = await PublicSiteDoctor.FlushDnsAsync();
        Message = ok
            ? Localized("Str.Doctor.Flushed", "This computer's DNS cache was cleared. Open the link again.")
            : Localized("Str.Doctor.FlushFailed", "The DNS cache could not be cleared. Restart the computer, or open the link from your phone.");
        await CheckAddressAsync();
    }

    private void RaiseCheck()
    {
        OnPropertyChanged(nameof(CheckText));
        OnPropertyChanged(nameof(CheckIsGood));
        OnPropertyChanged(nameof(CheckIsBad));
        OnPropertyChanged(nameof(CanFlushDns));
        CheckAddressCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Called before each single-site publish so an earlier verdict is not shown for a new attempt.
    /// </summary>
    private void ClearCheck()
    {
        _check = null;
        RaiseCheck();
    }

    //------------------------------------------------------------- name doctor

    /// <summary>The name the doctor suggests when the chosen one is taken, or null.</summary>
    public string? SuggestionText => _suggestedPrefix is null || BaseDomain.Length == 0
        ? null
        : string.Format(Localized("Str.PublicServer.UseSuggestion", "Use {0}"), _suggestedPrefix + "." + BaseDomain);

    /// <summary>
    /// Taking the suggestion writes it as the site's prefix, clears the hint and the page message,
    /// and starts publishing again straight away when Start is allowed.
    /// </summary>
    public RelayCommand UseSuggestionCommand => _useSuggestion ??= new RelayCommand(() =>
    {
        if (_suggestedPrefix is null)
        {
            return;
        }

        SitePrefix = _suggestedPrefix;
        SetSuggestion(null);
        Message = null;
        if (StartCommand.CanExecute(null))
        {
            StartCommand.Execute(null);
        }
    });

    private void SetSuggestion(string? prefix)
    {
        _suggestedPrefix = prefix;
        OnPropertyChanged(nameof(SuggestionText));
    }

    /// <summary>
    /// True when the site is served on the bare domain; StartAsync then also publishes the www
    /// name.
    /// </summary>
    public bool IsRootAddress => BaseDomain.Length > 0 && SitePrefix.Length == 0;

    /// <summary>
    /// Turns a failed own-domain publish into page text. Only "dns_exists" produces a suggestion,
    /// taken from the selected site's first label or "dev" without a site; every other code maps to
    /// null.
    /// </summary>
    private string ExplainOwnDomainFailure(PublicTunnelResult result)
    {
        string wanted = CustomDomain;
        string? suggestion = result.Code switch
        {
            "dns_exists" => DefaultPrefix(SelectedHost?.ServerName ?? "dev"),
            "wrong_zone" or "dns_failed" or "not_connected" => null,
            _ => null,
        };

        // For "not_connected" the service's own message is the fallback when the resource is
        // missing; unknown codes show the service message unchanged.
        return result.Code switch
        {
            "dns_exists" => SetSuggestionOrTake(suggestion, wanted),
            "wrong_zone" => string.Format(Localized("Str.PublicServer.WrongZone", "Cloudflare is connected to a different domain. Press Change account and choose {0}."), BaseDomain),
            "dns_failed" => string.Format(Localized("Str.PublicServer.DnsFailed", "Cloudflare did not accept {0}. Check that the domain is on the Cloudflare account you connected."), wanted),
            "not_connected" => Localized("Str.PublicServer.CfNeedConnect", result.Message),
            _ => result.Message,
        };
    }

    /// <summary>
    /// Picks a suggestion and starts the replace offer. With site "shop.test": a current prefix
    /// "blog" or none suggests "shop", a current prefix already "shop" suggests "shop-dev". The
    /// offer runs without being awaited and fills ReplaceText when it finishes.
    /// </summary>
    private string SetSuggestionOrTake(string? suggestion, string wanted)
    {
        string pick = suggestion ?? DefaultPrefix(SelectedHost?.ServerName ?? "dev");
        string choice = SitePrefix.Length == 0 || SitePrefix != pick ? pick : pick + "-dev";
        SetSuggestion(choice);
        _ = OfferReplaceAsync();
        return string.Format(Localized("Str.PublicServer.DnsExists", "{0} already points somewhere in your Cloudflare DNS (usually your website). Pick another name, or show this site there - Poodle keeps a copy of the old record."), wanted);
    }

    /// <summary>
    /// Loads the page first so Hosts is filled, then switches to the host source and selects the
    /// named Local Domain. A name not found, compared case-insensitively, changes nothing.
    /// </summary>
    public async Task PublishSiteAsync(string serverName)
    {
        await EnsureLoadedAsync();
        VirtualHost? host = Hosts.FirstOrDefault(h => h.ServerName.Equals(serverName, StringComparison.OrdinalIgnoreCase));
        if (host is not null)
        {
            // The source is switched before the host is set, so the address that the selection
            // produces is computed for the host source.
            SiteSource = SourceHost;
            SelectedHost = host;
        }
    }

    //------------------------------------------------------------- connecting

    public bool IsCloudflareConnected => _tunnel.IsCloudflareConnected;

    private bool _connecting;

    /// <summary>
    /// Re-evaluates Connect, which is disabled while a login is waiting.
    /// </summary>
    public bool IsConnecting
    {
        get => _connecting;
        private set
        {
            if (!Set(ref _connecting, value))
            {
                return;
            }

            ConnectCloudflareCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The login page address reported while the tunnel service waits; reset to null before and
    /// after each connect attempt.
    /// </summary>
    private string? _loginUrl;

    /// <summary>The page that asks the account for access. The wizard opens it
    /// in the browser itself; the button stays so it can be opened again while
    /// cloudflared is still waiting for the login to finish.</summary>
    public string? LoginUrl
    {
        get => _loginUrl;
        private set
        {
            if (!Set(ref _loginUrl, value))
            {
                return;
            }

            OpenLoginPageCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Runs the account login. The address callback is posted to the dispatcher with BeginInvoke
    /// before it touches LoginUrl; without a running Application the dispatcher is null and the
    /// address is not shown.
    /// </summary>
    private async Task ConnectCloudflareAsync()
    {
        IsConnecting = true;
        LoginUrl = null;
        Message = Localized("Str.PublicServer.CfLoginHint", "A browser window opens: log in to Cloudflare and choose the domain you will use, then come back here.");
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            PublicTunnelResult result = await _tunnel.ConnectCloudflareAsync(
                url => dispatcher?.BeginInvoke(() => LoginUrl = url));
            Message = result.Message;
        }
        finally
        {
            // Runs whether the attempt succeeded or threw: the login link goes away and
            // connection-dependent properties and commands are re-read.
            IsConnecting = false;
            LoginUrl = null;
            OnPropertyChanged(nameof(IsCloudflareConnected));
            OnPropertyChanged(nameof(OwnDomainReady));
            RaiseCommands();

            // The connection can belong to another account, so whatever was
            // loaded before is stale.
            _zone = null;
            // _zone was cleared just above, so MaybeLoadDns looks the zone up again instead of
            // keeping one from a possibly different account.
            MaybeLoadDns();
            DiscoverDomainsCommand.RaiseCanExecuteChanged();
            // The account's domains are fetched in the background only when the login left an
            // account connected.
            if (IsCloudflareConnected)
            {
                _ = DiscoverDomainsAsync();
            }
        }
    }

    /// <summary>
    /// After disconnecting, ShowDns turns false, so MaybeLoadDns clears the zone and records, and
    /// the account's domain list is emptied too.
    /// </summary>
    private void DisconnectCloudflare()
    {
        _tunnel.DisconnectCloudflare();
        OnPropertyChanged(nameof(IsCloudflareConnected));
        OnPropertyChanged(nameof(OwnDomainReady));
        Message = Localized("Str.PublicServer.CfDisconnected", "Cloudflare account disconnected from this computer.");
        RaiseCommands();

        // DNS button comes back after a new connection, so forget the old one.
        MaybeLoadDns();
        AccountDomains.Clear();
        RaiseDomains();
        DiscoverDomainsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The token is trimmed, and a pasted dashboard command is cut down to what follows it: "ngrok
    /// config add-authtoken abc123" stores "abc123". Saving a non-empty token hides the authtoken
    /// prompt; clearing the token does not bring the prompt back.
    /// </summary>
    public string NgrokAuthtoken
    {
        get => _settings.Current.NgrokAuthtoken ?? string.Empty;
        set
        {
            string cleaned = (value ?? string.Empty).Trim();
            if (cleaned.StartsWith("ngrok config add-authtoken", StringComparison.OrdinalIgnoreCase))
            {
                // Accept the dashboard's complete command as well as just the token.
                cleaned = cleaned["ngrok config add-authtoken".Length..].Trim();
            }

            // A missing saved token counts as empty, so clearing an unset box saves nothing.
            if (cleaned == (_settings.Current.NgrokAuthtoken ?? string.Empty))
            {
                return;
            }

            _settings.Current.NgrokAuthtoken = cleaned;
            _settings.Save();
            OnPropertyChanged(nameof(NgrokAuthtoken));
            if (cleaned.Length > 0)
            {
                NeedsAuthtoken = false;
            }
        }
    }

    /// <summary>
    /// Set by StartAsync and from the tunnel's start result; reset when the provider changes or a
    /// non-empty token is saved.
    /// </summary>
    public bool NeedsAuthtoken
    {
        get => _needsAuthtoken;
        private set => Set(ref _needsAuthtoken, value);
    }

    /// <summary>
    /// A new selection changes the site that the prefix and custom name belong to, so RaiseAddress
    /// runs, the page message is cleared and the commands re-evaluated.
    /// </summary>
    public VirtualHost? SelectedHost
    {
        get => _selectedHost;
        set
        {
            if (!Set(ref _selectedHost, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LocalUrl));
            OnPropertyChanged(nameof(ShowHostRoot));
            RaiseAddress();
            Message = null;
            RaiseCommands();
        }
    }

    /// <summary>
    /// Changing provider drops any authtoken prompt and starts a background health check for the
    /// new provider; the mode buttons are announced by the Mode setter, not here.
    /// </summary>
    public PublicTunnelProvider Provider
    {
        get => _provider;
        set
        {
            if (!Set(ref _provider, value))
            {
                return;
            }

            NeedsAuthtoken = false;
            OnPropertyChanged(nameof(IsNgrok));
            OnPropertyChanged(nameof(IsCloudflare));
            OnPropertyChanged(nameof(ShowCustomDomain));
            OnPropertyChanged(nameof(ProviderStatus));
            RaiseCommands();
            _ = RefreshProviderHealthAsync();
        }
    }

    /// <summary>
    /// Empty without a selection; otherwise built with the web server's port, so it is re-announced
    /// after the server starts.
    /// </summary>
    public string LocalUrl => SelectedHost is null ? string.Empty : BuildLocalUrl(SelectedHost);

    public bool ProviderInstalled
    {
        get => _providerInstalled;
        private set
        {
            if (Set(ref _providerInstalled, value))
            {
                OnPropertyChanged(nameof(ProviderStatus));
                RaiseCommands();
            }
        }
    }

    /// <summary>
    /// Two states only: the tool is ready, or it will be downloaded on the first Start.
    /// </summary>
    public string ProviderStatus => ProviderInstalled ? Localized("Str.PublicServer.Ready", "Ready") : Localized("Str.PublicServer.AutoDownload", "Nothing to install - it downloads by itself on the first Start");

    /// <summary>
    /// Read live from the tunnel service, so it has to be re-announced after every start, stop or
    /// state event.
    /// </summary>
    public bool IsRunning => _tunnel.IsRunning;

    public string? PublicUrl
    {
        get => _publicUrl;
        private set
        {
            if (Set(ref _publicUrl, value))
            {
                OpenCommand.RaiseCanExecuteChanged();
                CopyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The page's single status line; null hides it.
    /// </summary>
    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    /// <summary>-1 hides the indicator, 0-100 shows a determinate progress bar.</summary>
    private int _downloadPercent = -1;
    /// <summary>
    /// Stays -1 except while StartAsync waits for a download, when it is clamped to 0-100.
    /// </summary>
    public int DownloadPercent
    {
        get => _downloadPercent;
        private set
        {
            if (Set(ref _downloadPercent, value))
            {
                OnPropertyChanged(nameof(IsDownloading));
            }
        }
    }

    public bool IsDownloading => _downloadPercent >= 0;

    /// <summary>
    /// Nearly every command checks IsBusy, so a change re-evaluates all of them.
    /// </summary>
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value))
            {
                return;
            }

            RaiseCommands();
        }
    }

    /// <summary>
    /// First load, done once. Refresh fills Hosts and the table rows, InitProject then finds the
    /// project's Local Domain in Hosts, and MaybeLoadDns fetches only now that _loaded is true.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_loaded)
        {
            return;
        }

        // Marked before awaiting, so a second call during the first load returns at once instead
        // of loading twice.
        _loaded = true;
        await RefreshAsync();
        InitProject();
        MaybeLoadDns();

        // Sites already pointing at this computer belong to an account that is
        // connected for real - worth filling the picker without a click.
        if (IsCloudflareConnected)
        {
            // Domain discovery is not awaited; the method returns as soon as the local part is
            // ready.
            _ = DiscoverDomainsAsync();
        }
    }

    /// <summary>
    /// Reloads the Local Domains and re-reads tunnel and provider state. Busy is held throughout
    /// and released in finally even when loading or the health check throws.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // The selection is remembered by name because the reload replaces every VirtualHost
            // instance; the same name is re-selected afterwards, or the first host when it is
            // gone.
            string? selectedName = SelectedHost?.ServerName;

            // Clearing and refilling raise CollectionChanged each time, which re-announces
            // PickerHosts.
            Hosts.Clear();
            foreach (VirtualHost host in await _hosts.LoadAsync())
            {
                Hosts.Add(host);
            }

            // The table rows read Hosts, so they are rebuilt only after the list is refilled.
            RebuildUltraRows();
            RaiseProject();
            SelectedHost = Hosts.FirstOrDefault(h =>
                                   h.ServerName.Equals(selectedName, StringComparison.OrdinalIgnoreCase)) ??
                           Hosts.FirstOrDefault();
            PublicUrl = _tunnel.IsRunning ? _tunnel.PublicUrl : null;
            // With no Local Domains the page says what to do first; otherwise the message is
            // cleared.
            Message = Hosts.Count == 0
                ? "Create a Local Domain first, then publish it here."
                : null;

            // The current provider's health decides ProviderStatus and whether Start shows the
            // download note.
            ProviderInstalled = await _tunnel.IsHealthyAsync(Provider);
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(LocalUrl));
            OnPropertyChanged(nameof(IsCloudflareConnected));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The provider is captured first: if the user switches while the check runs, the late answer
    /// belongs to the old provider and is dropped. A check that throws counts as not installed.
    /// </summary>
    private async Task RefreshProviderHealthAsync()
    {
        PublicTunnelProvider provider = Provider;
        try
        {
            bool healthy = await _tunnel.IsHealthyAsync(provider);
            if (Provider == provider)
            {
                ProviderInstalled = healthy;
            }
        }
        catch
        {
            if (Provider == provider)
            {
                ProviderInstalled = false;
            }
        }
    }

    /// <summary>
    /// Single-site publish. All checks run before anything starts; then the web server, the shield
    /// and a local probe come before the tunnel, while the tool download started early runs
    /// alongside them.
    /// </summary>
    private async Task StartAsync()
    {
        // The own-domain mode is the multi-site mode, which has its own start path with per-row
        // checks.
        if (IsUltraMode)
        {
            await StartUltraAsync();
            return;
        }

        VirtualHost? host = SelectedHost;
        // Without a selected site only the project source can still publish, because it creates
        // its Local Domain below.
        if (host is null && !IsProjectSource)
        {
            return;
        }

        // Captured once so a provider switch during the awaits below cannot mix two providers in
        // one start.
        PublicTunnelProvider provider = Provider;

        // ngrok needs a token either typed here or already stored by ngrok; with neither, the page
        // asks for one and returns before anything starts.
        if (provider == PublicTunnelProvider.Ngrok &&
            string.IsNullOrWhiteSpace(NgrokAuthtoken) &&
            !PublicTunnelService.NgrokHasStoredAuthtoken())
        {
            NeedsAuthtoken = true;
            Message = "ngrok needs your free account authtoken. Open the ngrok dashboard (Get authtoken), copy \"Your Authtoken\", paste it in the box and press Start again.";
            // Meanwhile the ngrok download starts in the background, so the Start that follows the
            // token may not have to wait for it.
            _ = PrefetchAsync(provider);
            return;
        }

        // The own-domain name and the account are checked before the server starts, so a bad name
        // fails at once with the normalizer's own error text.
        if (provider == PublicTunnelProvider.Cloudflare && UseCustomDomain)
        {
            if (PublicTunnelService.NormalizePublicHostname(CustomDomain, out string error) is null)
            {
                Message = error;
                return;
            }

            if (!IsCloudflareConnected)
            {
                Message = Localized("Str.PublicServer.CfNeedConnect", "Connect your Cloudflare account first (the Connect button), then press Start again.");
                return;
            }
        }

        // For a project folder the Local Domain is created or updated first; busy covers only that
        // step and is released before the main busy section begins.
        if (IsProjectSource)
        {
            IsBusy = true;
            Message = Localized("Str.Project.Preparing", "Preparing the project's Local Domain…");
            try
            {
                // Returns null after writing its reason to Message, which ends the start.
                host = await EnsureProjectHostAsync();
            }
            finally
            {
                IsBusy = false;
            }

            if (host is null)
            {
                return;
            }
        }

        if (host is null)
        {
            return;
        }

        // Clears the name suggestion, the replace offer and the last check result before this
        // attempt.
        SetSuggestion(null);
        SetReplace(null, false);
        ClearCheck();
        IsBusy = true;
        // The old address is removed right away, which also disables Open and Copy until a new one
        // exists.
        PublicUrl = null;
        Message = "Starting local web server…";
        try
        {
            string name = PublicTunnelService.ProviderName(provider);
            string downloadText = Localized("Str.PublicServer.Downloading", "Downloading {0} (one time only)…");
            int downloadPercent = -1;
            bool showDownload = false;

            // Builds the download line: the localized "Downloading … (one time only)…" text with
            // the provider name, plus " 42%" when 42 was reported; 0 or less shows no percentage.
            string DownloadStatus()
            {
                return string.Format(downloadText, name) +
                       (downloadPercent > 0 ? " " + downloadPercent + "%" : string.Empty);
            }

            // The download status only shows once the tunnel is actually
            // waiting for the download.
            var progress = new Progress<int>(value =>
            {
                // Progress<T> posts to the synchronization context it was created on, so these
                // writes come back on that thread. Until showDownload is set the value is only
                // recorded.
                downloadPercent = value;
                if (!showDownload)
                {
                    return;
                }

                Message = DownloadStatus();
                DownloadPercent = Math.Clamp(value, 0, 100);
            });

            // Preparing the tunnel tool starts now and is awaited later, so it overlaps the web
            // server start and the probe.
            Task<PublicTunnelResult> ready = _tunnel.EnsureReadyAsync(provider, progress);

            // The web server comes up first: its state, logs and Stop button
            // must behave exactly as if the user had started it from the
            // dashboard, and the tunnel has nothing to point at without it.
            if (!await _orchestrator.EnsureRunningAsync(ServiceKind.Apache))
            {
                // Without a running web server there is nothing for the tunnel to point at, so the
                // start ends; the preparing task is left running.
                Message = "The local web server could not be started, so there is nothing to publish.";
                return;
            }

            // The server runs now, so the local address is read again.
            OnPropertyChanged(nameof(LocalUrl));

            // Public Shield blocks the secret and code folders for every site
            // behind a tunnel or a public address - asking it again is harmless
            // and means every entry point behaves the same.
            Message = Localized("Str.Sec.Preparing", "Making sure Public Shield protects the site…");
            // The result is ignored here: whether the shield is off, already in place or rolled
            // back, publishing goes on.
            await EnsureProtectionAsync();

            // Nothing public is built on a site that does not answer - a
            // tunnel to a broken local address cannot work, and the name in
            // DNS could only point at a wrong answer.
            string tunnelOrigin = BuildLoopbackOrigin(host);
            Message = Localized("Str.Probe.Checking", "Checking that the project answers…");
            (bool alive, string reason) = await ProbeOriginAsync(tunnelOrigin, host.ServerName);
            // A dead origin stops the publish with the probe's reason before any tunnel or DNS
            // record is made.
            if (!alive)
            {
                Message = reason;
                return;
            }

            // A slow first answer is reported, but publishing goes on.
            if (!reason.StartsWith("HTTP", StringComparison.Ordinal))
            {
                // An alive result is either "HTTP nnn" or the slow-answer text; only the latter
                // stays on screen until the next step overwrites it.
                Message = reason;
            }

            // Only when the tool is still being prepared does the page switch to the download
            // display: a percentage already received shows at once, otherwise a generic preparing
            // line.
            if (!ready.IsCompleted)
            {
                showDownload = true;
                Message = downloadPercent >= 0
                    ? DownloadStatus()
                    : "Preparing " + name + "…";

                if (downloadPercent >= 0)
                {
                    DownloadPercent = Math.Clamp(downloadPercent, 0, 100);
                }
            }

            // The download view is hidden again here; ProviderInstalled is updated only if the
            // provider on screen is still the one being started.
            PublicTunnelResult prepared = await ready;
            showDownload = false;
            DownloadPercent = -1;
            if (Provider == provider)
            {
                ProviderInstalled = prepared.Ok;
            }

            if (!prepared.Ok)
            {
                Message = prepared.Message;
                return;
            }

            if (provider == PublicTunnelProvider.Cloudflare && UseCustomDomain)
            {
                // When the site is shown at the domain itself, the www name
                // goes along so both work.
                string[]? alt = IsRootAddress ? new[] { "www." + BaseDomain } : null;
                // The speed setting is handed over right before the start, so the tunnel uses the
                // current value.
                _tunnel.FastOrigin = _settings.Current.PublicSpeedBoost;
                // Each progress step from the service is posted to the dispatcher as the page
                // message; on failure ExplainOwnDomainFailure turns the result code into guidance.
                PublicTunnelResult custom = await _tunnel.StartCustomDomainAsync(tunnelOrigin, host.ServerName,
                    CustomDomain,
                    step => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Message = step),
                    altHostnames: alt);
                PublicUrl = custom.Url;
                Message = custom.Ok
                    ? string.Format(Localized("Str.PublicServer.PublishedOn", "Published on {0}. A brand-new address can take a minute to answer everywhere."), (custom.Url ?? string.Empty).Replace("https://", string.Empty))
                    : ExplainOwnDomainFailure(custom);
                OnPropertyChanged(nameof(IsRunning));
                if (custom.Ok && custom.Url is not null)
                {
                    // A successful publish raises a desktop notice with the address.
                    _notifier.Info("Public Server", custom.Url);

                    // The DNS list shows the record of the name just published.
                    if (ShowDns)
                    {
                        // The DNS list reloads in the background so the newly created record shows
                        // up.
                        _ = LoadDnsAsync();
                    }

                    // Cloudflare has to reach this computer before the address
                    // answers, so the address is checked by itself a few
                    // seconds after publishing.
                    _ = Task.Delay(TimeSpan.FromSeconds(8))
                        .ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            // Runs eight seconds later on the dispatcher, and checks the address
                            // only if the tunnel still runs and the check is allowed at that
                            // moment.
                            if (IsRunning && CheckAddressCommand.CanExecute(null))
                            {
                                CheckAddressCommand.Execute(null);
                            }
                        }));
                }

                // Skips the quick-tunnel path below; the finally block still releases busy and
                // hides the download view.
                return;
            }

            Message = provider == PublicTunnelProvider.Cloudflare
                ? "Starting Cloudflare Quick Tunnel…"
                : "Starting ngrok tunnel…";

            // Quick tunnel or ngrok: the authtoken is passed only for ngrok, and the result also
            // says whether ngrok still wants one.
            PublicTunnelResult started = await _tunnel.StartAsync(provider, tunnelOrigin, host.ServerName,
                authtoken: provider == PublicTunnelProvider.Ngrok ? NgrokAuthtoken : null);
            NeedsAuthtoken = started.NeedsAuthtoken;

            // Some Cloudflare versions dislike --http-host-header with loopback
            // origins. Retrying without the option still gives a public URL;
            // only post-tunnel origin header rewriting is lost in that case.
            if (!started.Ok && provider == PublicTunnelProvider.Cloudflare && ShouldRetryCloudflareDirect(started.Message))
            {
                Message = "Cloudflare is retrying with the Local Domain directly…";
                started = await _tunnel.StartAsync(PublicTunnelProvider.Cloudflare, BuildLocalUrl(host));
            }

            // Whichever attempt ran last decides the address and message shown.
            PublicUrl = started.Url;
            Message = started.Message;
            OnPropertyChanged(nameof(IsRunning));
            if (started.Ok && started.Url is not null)
            {
                _notifier.Info("Public Server", started.Url);
            }
        }
        finally
        {
            // Runs on every exit, the early returns included: busy is released, the progress bar
            // hidden and the commands re-evaluated.
            IsBusy = false;
            DownloadPercent = -1;
            OnPropertyChanged(nameof(IsRunning));
            RaiseCommands();
        }
    }

    /// <summary>
    /// Stops the tunnel and clears the address; busy is released even if stopping throws.
    /// </summary>
    private async Task StopAsync()
    {
        IsBusy = true;
        try
        {
            await _tunnel.StopAsync();
            PublicUrl = null;
            Message = "Public tunnel stopped.";
            OnPropertyChanged(nameof(IsRunning));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prepares a provider's tool without starting anything; only the installed flag of the
    /// provider still selected is updated.
    /// </summary>
    private async Task PrefetchAsync(PublicTunnelProvider provider)
    {
        try
        {
            PublicTunnelResult ready = await _tunnel.EnsureReadyAsync(provider, null);
            if (Provider == provider)
            {
                ProviderInstalled = ready.Ok;
            }
        }
        catch
        {
            // Clicking Start will report the same problem with the real file name.
        }
    }

    /// <summary>
    /// Looks a string resource up in the application's resources; the fallback is used when there
    /// is no Application, no such key, or a value that is not a string.
    /// </summary>
    private static string Localized(string key, string fallback)
    {
        return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
    }

    private string BuildLocalUrl(VirtualHost host)
    {
        int port = _orchestrator[ServiceKind.Apache].Definition.Port;
        if (port <= 0)
        {
            port = host.Port > 0 ? host.Port : 80;
        }

        return port == 80
            ? "http://" + host.ServerName + "/"
            : $"http://{host.ServerName}:{port}/";
    }

    private string BuildLoopbackOrigin(VirtualHost host)
    {
        int port = _orchestrator[ServiceKind.Apache].Definition.Port;
        if (port <= 0)
        {
            port = host.Port > 0 ? host.Port : 80;
        }

        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// Loads the exact site through loopback with its Local Domain host name,
    /// like the dashboard's "Open" does. A dead or failing local site yields a
    /// case-specific reason instead of a tunnel that can only show the same
    /// failure to everyone on the internet. A server the client rejects
    /// outright still counts as alive - it answered.
    /// </summary>
    private static async Task<(bool alive, string message)> ProbeOriginAsync(string loopbackUrl, string hostHeader)
    {
        // Redirects are not followed, so a redirect already counts as an answer, and no proxy is
        // used, so the request goes straight to the loopback address. Each attempt may take up to
        // 20 seconds.
        using var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseProxy = false };
        using var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };

        Exception? last = null;
        // Up to four attempts. A refused connection waits 1.5 s and tries again, so a server that
        // never accepts costs 6 s of waiting plus the attempts; a timeout returns alive at once
        // and any other error ends the loop.
        for (int attempt = 1; attempt <= 4; attempt++)
        {
            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, loopbackUrl);
                // The Host header selects the virtual host, since the URL itself names only
                // 127.0.0.1.
                request.Headers.Host = hostHeader;

                // A request this application made for itself, so Public Shield
                // lets it through.
                request.Headers.TryAddWithoutValidation("X-Poodle-Probe", "1");

                using System.Net.Http.HttpResponseMessage response = await client.SendAsync(
                    request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);

                // Any HTTP answer is enough for the tunnel; the status matters
                // only when the site is plainly dead (refused, no web server).
                int code = (int)response.StatusCode;
                // Any status, 404 or 500 included, means the server answered; the caller treats
                // the "HTTP" prefix as the normal case.
                return (true, $"HTTP {code}");
            }
            catch (TaskCanceledException)
            {
                // Slow but answering - a cold Laravel cache can take many
                // seconds on the first request. Slow is not dead.
                return (true, Localized("Str.Probe.Slow", "The site is slow to answer its first request (normal for Laravel right after a start). Publishing anyway."));
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Connection refused or similar; the web server is often a
                // moment behind the dashboard. Try a few times before giving up.
                last = ex;
                await Task.Delay(1500);
            }
            catch (Exception ex)
            {
                // Anything other than a timeout or an HTTP error is not retried; its message is
                // appended to the failure text.
                last = ex;
                break;
            }
        }

        // After four refused connections, for example, the text ends with the last exception's
        // message in parentheses.
        return (false, Localized("Str.Probe.Down", "The web server does not answer for this project. Start it on the dashboard (or check its log), then press Publish again.") +
                       (last is null ? string.Empty : " (" + last.Message + ")"));
    }

    /// <summary>
    /// Decides whether a failed Cloudflare quick-tunnel start is retried against the Local Domain
    /// URL. An empty message counts as retryable; otherwise any listed phrase, matched
    /// case-insensitively, e.g. in "unknown flag: --http-host-header", triggers the retry.
    /// </summary>
    private static bool ShouldRetryCloudflareDirect(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return true;
        }

        return message.Contains("http-host-header", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("unknown flag", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("flag provided", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("usage", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("exited before", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mirrors the tunnel's state into the page: applied directly when already on the UI thread,
    /// otherwise posted there; without an Application there is no dispatcher and the event is
    /// ignored.
    /// </summary>
    private void OnTunnelStateChanged(object? sender, EventArgs e)
    {
        void Apply()
        {
            PublicUrl = _tunnel.IsRunning ? _tunnel.PublicUrl : null;
            OnPropertyChanged(nameof(IsRunning));
            SyncUltraLive();

            // A stopped tunnel has nothing to be out of date with, so the pending-changes flag
            // drops.
            if (!_tunnel.IsRunning)
            {
                RoutesDirty = false;
            }

            RaiseCommands();
        }

        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            dispatcher.BeginInvoke(Apply);
        }
    }

    /// <summary>
    /// Clipboard.SetText throws when another program holds the clipboard open; a failed copy is
    /// ignored without a message.
    /// </summary>
    private void CopyUrl()
    {
        if (string.IsNullOrWhiteSpace(PublicUrl))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(PublicUrl);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One place that re-evaluates every command after busy, running or provider changes. Lazily
    /// created commands are reached through their fields with ?. so this never creates them.
    /// </summary>
    private void RaiseCommands()
    {
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        ConnectCloudflareCommand.RaiseCanExecuteChanged();
        DisconnectCloudflareCommand.RaiseCanExecuteChanged();
        SelectModeCommand?.RaiseCanExecuteChanged();
        _checkCommand?.RaiseCanExecuteChanged();
        ConfirmReplaceCommand?.RaiseCanExecuteChanged();
        RestoreRecordCommand?.RaiseCanExecuteChanged();
        _startRow?.RaiseCanExecuteChanged();
        _stopRow?.RaiseCanExecuteChanged();
        _runPublicBoost?.RaiseCanExecuteChanged();

        // The site rows style themselves with the app's shared button style, so
        // the page owns the state of their controls.
        foreach (UltraSiteRow row in UltraSites)
        {
            // Each row re-reads its own status and button state.
            row.RaiseStatus();
        }
    }


#region Public speed presets

    /// <summary>
    /// State of the speed panel: whether it is open, whether a run is in progress, its status line,
    /// and the lazily built commands.
    /// </summary>
    private bool _boostOpen;
    private bool _publicBoosting;
    private string? _publicBoostMessage;
    private RelayCommand? _openBoost;
    private RelayCommand? _closeBoost;
    private AsyncRelayCommand? _runPublicBoost;
    private AsyncRelayCommand? _speedOff;

    public bool IsPublicBoostOpen
    {
        get => _boostOpen;
        private set => Set(ref _boostOpen, value);
    }

    public bool IsPublicBoosting
    {
        get => _publicBoosting;
        private set
        {
            if (!Set(ref _publicBoosting, value))
            {
                return;
            }

            // Run and Turn off are both blocked while a run is in progress.
            RunPublicBoostCommand.RaiseCanExecuteChanged();
            TurnOffSpeedCommand.RaiseCanExecuteChanged();
        }
    }

    public string? PublicBoostMessage
    {
        get => _publicBoostMessage;
        private set => Set(ref _publicBoostMessage, value);
    }

    /// <summary>
    /// Re-announced by hand after each change to PublicBoostResults.
    /// </summary>
    public bool HasPublicBoostResults => PublicBoostResults.Count > 0;

    /// <summary>
    /// The saved speed setting; the per-site PHP rows keep their own on/off state.
    /// </summary>
    public bool IsSpeedOn => _settings.Current.PublicSpeedBoost;

    /// <summary>True when every setting that can be changed here is on.</summary>
    public bool PublicAllBoosted =>
        PublicBoostRows.Count > 0 && PublicBoostRows.Where(r => r.Available).All(r => r.IsOn);

    /// <summary>The site the panel speaks about, or how many sites.</summary>
    public string PublicBoostTarget
    {
        get
        {
            var targets = BoostTargets();
            // One target shows its name; any other count, 0 included, shows "{0} sites".
            return targets.Count == 1
                ? targets[0].ServerName
                : string.Format(Localized("Str.PublicBoost.Sites", "{0} sites"), targets.Count);
        }
    }

    /// <summary>
    /// Opening clears the last results and re-inspects every setting, so the rows describe the
    /// current targets.
    /// </summary>
    public RelayCommand OpenPublicBoostCommand => _openBoost ??= new RelayCommand(() =>
    {
        PublicBoostMessage = null;
        PublicBoostResults.Clear();
        OnPropertyChanged(nameof(HasPublicBoostResults));
        LoadPublicBoostRows();
        OnPropertyChanged(nameof(PublicBoostTarget));
        IsPublicBoostOpen = true;
    });

    public RelayCommand ClosePublicBoostCommand => _closeBoost ??= new RelayCommand(() =>
    {
        // The panel stays open while a run is in progress.
        if (!IsPublicBoosting)
        {
            IsPublicBoostOpen = false;
        }
    });

    /// <summary>
    /// Also blocked while the page is busy publishing, since a run may restart the web server.
    /// </summary>
    public AsyncRelayCommand RunPublicBoostCommand => _runPublicBoost ??=
        new AsyncRelayCommand(RunPublicBoostAsync, () => !IsPublicBoosting && !IsBusy);

    /// <summary>
    /// Offered only while the speed setting is on.
    /// </summary>
    public AsyncRelayCommand TurnOffSpeedCommand => _speedOff ??=
        new AsyncRelayCommand(TurnOffSpeedAsync, () => !IsPublicBoosting && IsSpeedOn);

    /// <summary>The sites a boost applies to: the ticked rows in Multiple sites,
    /// otherwise the one site being published.</summary>
    private System.Collections.Generic.List<VirtualHost> BoostTargets()
    {
        System.Collections.Generic.IEnumerable<VirtualHost> hosts;
        // In the multi-site mode the ticked rows that have a Local Domain; otherwise the single
        // site's host. Duplicates by name, ignoring case, are removed, and the result may be
        // empty.
        if (IsUltraMode)
        {
            hosts = UltraSites.Where(r => r.IsSelected && r.Host is not null).Select(r => r.Host!);
        }
        else if (CurrentLocalName is { } name && HostFor(name) is { } host)
        {
            hosts = [host];
        }
        else
        {
            hosts = Array.Empty<VirtualHost>();
        }

        return hosts.DistinctBy(h => h.ServerName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The PHP version a site runs on, or the active one.</summary>
    private PhpVersion? PhpFor(VirtualHost host)
    {
        // The site's PHP version is matched by short or full version string; a blank or unknown
        // version falls back to the active PHP, which may itself be null.
        PhpVersion? php = !string.IsNullOrWhiteSpace(host.PhpVersion)
            ? _php.Versions.FirstOrDefault(v => v.Version == host.PhpVersion || v.FullVersion == host.PhpVersion)
            : null;
        return php ?? _php.Active;
    }

    /// <summary>The cached XAMPP Apache folder, when the server is Apache.</summary>
    private string? ApacheRoot()
    {
        string exe = _orchestrator[ServiceKind.Apache].Definition.ExecutablePath;
        // The directory above the executable's folder, e.g. an executable in "…\apache\bin" gives
        // "…\apache"; null when no executable path is configured.
        return string.IsNullOrWhiteSpace(exe) ? null : SystemIO.Path.GetFullPath(SystemIO.Path.Combine(SystemIO.Path.GetDirectoryName(exe)!, ".."));
    }

    /// <summary>True when the detected server serves the site itself. Any other
    /// server only depends on PHP, so only PHP can be tuned.</summary>
    private bool ApacheIsTheServer => _orchestrator[ServiceKind.Apache] is ApacheController c && c.IsApache;

    /// <summary>Gives the web server and the database their priority again
    /// each time one of them starts while the speed settings are on.</summary>
    private void InitBoostPower()
    {
        // A restart the user never asked for (Apache reloading a file by
        // itself) comes back without its priority.
        _orchestrator[ServiceKind.Apache].Changed += (_, snapshot) =>
        {
            // Only a transition to Running while the speed setting is on raises priority. The
            // setting is read at event time, so turning it off stops this without unsubscribing.
            if (snapshot.State == Poodle.Core.Models.ServiceState.Running && _settings.Current.PublicSpeedBoost)
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Waits 1.5 s on a pool thread, off the UI thread, before raising the priority
                    // of the server processes.
                    await System.Threading.Tasks.Task.Delay(1500).ConfigureAwait(false);
                    Poodle.Core.Services.MachinePower.Prioritize(Poodle.Core.Services.MachinePower.ServerProcesses, null, true);
                });
            }
        };
        _orchestrator[ServiceKind.MySql].Changed += (_, snapshot) =>
        {
            // The database gets the same treatment as the web server above.
            if (snapshot.State == Poodle.Core.Models.ServiceState.Running && _settings.Current.PublicSpeedBoost)
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(1500).ConfigureAwait(false);
                    Poodle.Core.Services.MachinePower.Prioritize(Poodle.Core.Services.MachinePower.ServerProcesses, null, true);
                });
            }
        };
    }

    /// <summary>
    /// Full path of the database config file, or null when none is configured or the file is
    /// missing; the database row is then shown as unavailable.
    /// </summary>
    private string? DatabaseIni => _orchestrator[ServiceKind.MySql].Definition.ConfigPath is { } ini && SystemIO.File.Exists(ini)
        ? SystemIO.Path.GetFullPath(ini)
        : null;

    /// <summary>
    /// Rebuilds the panel rows: server, tunnel, power and database rows first, then one row per PHP
    /// setting merged across all targets.
    /// </summary>
    private void LoadPublicBoostRows()
    {
        PublicBoostRows.Clear();
        bool envOn = _settings.Current.PublicSpeedBoost;
        string? apache = ApacheRoot();
        // Apache rows show on only when the saved setting is on and ApacheSpeed reports the
        // directives for the Apache folder; they can be changed only when Apache itself serves the
        // sites.
        bool apacheOn = envOn && apache is not null && Poodle.Core.Services.ApacheSpeed.IsOn(apache);
        bool canTouchApache = ApacheIsTheServer && apache is not null;

        // The compression detail names Brotli only when the Apache folder has it, otherwise gzip
        // alone.
        PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem("http_compress", "server", apacheOn, canTouchApache,
            apache is not null && Poodle.Core.Services.ApacheSpeed.HasBrotli(apache) ? "Brotli + gzip" : "gzip")));
        PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem("http_cache", "server", apacheOn, canTouchApache)));
        PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem("http_keepalive", "server", apacheOn, canTouchApache)));
        // The tunnel setting can only be changed for a Cloudflare tunnel in the own-domain mode.
        PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem("tunnel_warm", "tunnel", envOn,
            IsOwnDomainMode && Provider == PublicTunnelProvider.Cloudflare)));
        PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem("power", "server", envOn, true,
            $"{Poodle.Core.Services.MachinePower.Cores} CPU · {Poodle.Core.Services.MachinePower.RamGb:0} GB RAM · {Poodle.Core.Services.MachinePower.ApacheThreads} threads")));
        // The database row is on when its config file already has the memory setting, and
        // available only when a config file exists.
        PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem("db_memory", "database",
            Poodle.Core.Services.DatabaseBoost.IsOn(DatabaseIni), DatabaseIni is not null,
            $"InnoDB {Poodle.Core.Services.MachinePower.InnoDbPoolMb} MB")));

        // Each setting shows ON only when every selected site has it.
        var shown = new System.Collections.Generic.Dictionary<string, (string Scope, bool On, bool Available)>();
        foreach (VirtualHost target in BoostTargets())
        {
            foreach (Poodle.Core.Services.BoostItem item in Poodle.Core.Services.SiteBooster.Inspect(PhpFor(target), target))
            {
                // Merging across sites: a setting is on only if every target has it on, and
                // available if any target can take it. With opcache on for one site and off for
                // another, the row shows off.
                shown[item.Key] = shown.TryGetValue(item.Key, out var so)
                    ? (so.Scope, so.On && item.IsOn, so.Available || item.Available)
                    : (item.Scope, item.IsOn, item.Available);
            }
        }

        // Display order of the PHP rows; keys the inspection returns outside this list are not
        // shown.
        foreach (string key in new[] { "opcache", "opcache_size", "jit", "realpath", "memory", "laravel_cache" })
        {
            if (shown.TryGetValue(key, out var value))
            {
                PublicBoostRows.Add(new BoostRow(new Poodle.Core.Services.BoostItem(key, value.Scope, value.On, value.Available)));
            }
        }

        // PublicAllBoosted and the turn-off command depend on the rows just built.
        OnPropertyChanged(nameof(PublicAllBoosted));
        OnPropertyChanged(nameof(IsSpeedOn));
        TurnOffSpeedCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Applies every preset to the targets in order: start the server, measure, tune PHP with
    /// backups, switch on the server setting, restart with rollback, raise process priority, tune
    /// the database with its own rollback, cache Laravel, republish, measure again.
    /// </summary>
    private async System.Threading.Tasks.Task RunPublicBoostAsync()
    {
        var targets = BoostTargets();
        // Nothing to tune without a target; the panel says so and returns before any change.
        if (targets.Count == 0)
        {
            PublicBoostMessage = Localized("Str.PublicBoost.NoSites", "Choose the site(s) to publish first.");
            return;
        }

        IsPublicBoosting = true;
        PublicBoostResults.Clear();
        OnPropertyChanged(nameof(HasPublicBoostResults));

        try
        {
            var apache = _orchestrator[ServiceKind.Apache];
            PublicBoostMessage = Localized("Str.Boost.Measuring", "Measuring the speed now…");
            // The before measurement needs a running server; if it cannot start, nothing is
            // changed.
            if (!await _orchestrator.EnsureRunningAsync(ServiceKind.Apache).ConfigureAwait(true))
            {
                PublicBoostMessage = Localized("Str.Boost.NoServer", "The web server could not be started.");
                return;
            }

            // Measured once per site, without the retry loop used after the restart.
            var before = await MeasureTargetsAsync(targets, wait: false).ConfigureAwait(true);

            // PHP settings, once per .ini file. A file that will not take them
            // (PHP 7.2, no JIT) returns false - left Off instead of failing.
            var applied = new System.Collections.Generic.List<string>();
            bool phpChanged = false;
            // Original bytes of each php.ini touched, keyed case-insensitively by path, so a
            // failed restart can put every file back exactly.
            var iniBackup = new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            PublicBoostMessage = Localized("Str.Boost.Tuning", "Tuning PHP…");
            // Targets are grouped by php.ini path, so sites sharing a PHP version are tuned once;
            // sites whose PHP has no ini path share the "" group.
            foreach (var group in targets.GroupBy(t => PhpFor(t)?.IniPath ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                var php = PhpFor(group.First());
                if (php is null)
                {
                    continue;
                }

                // The first site of the group decides which items are applied for the whole group.
                var items = Poodle.Core.Services.SiteBooster.Inspect(php, group.First());
                try
                {
                    // A copy of the ini file is kept, so it can be put back if Apache will not start.
                    if (php.IniPath is { Length: > 0 } iniPath && !iniBackup.ContainsKey(iniPath) && SystemIO.File.Exists(iniPath))
                    {
                        // Only the first backup of a path is kept, which is the state before this
                        // run changed it.
                        iniBackup[iniPath] = SystemIO.File.ReadAllBytes(iniPath);
                    }

                    // ApplyPhp runs on a pool thread and adds applied items to the list; any group
                    // that reports a change makes a restart necessary.
                    phpChanged |= await System.Threading.Tasks.Task.Run(() => Poodle.Core.Services.SiteBooster.ApplyPhp(php, items, applied)).ConfigureAwait(true);
                }
                catch (System.Exception ex)
                {
                    // A failing ini file is reported and the remaining groups are still processed.
                    PublicBoostMessage = Localized("Str.Boost.IniFailed", "php.ini could not be changed: ") + ex.Message;
                }
            }

            // Apache itself. Ignored when another server serves the site.
            bool envOn = _settings.Current.PublicSpeedBoost;
            bool serverChanged = false;
            // The server setting is switched on here only when Apache is the server and the
            // setting was off; serverChanged then also tells the rollback what to undo.
            if (ApacheIsTheServer && !envOn)
            {
                _settings.Current.PublicSpeedBoost = true;
                _settings.Save();
                serverChanged = true;
            }

            // The tunnel is restarted with the server, so it reads which
            // address to aim at.
            _tunnel.FastOrigin = _settings.Current.PublicSpeedBoost;

            // A restart happens only when PHP or the server setting changed; if Apache is not
            // Running afterwards, both are undone and Apache restarted again.
            if (phpChanged || serverChanged)
            {
                PublicBoostMessage = Localized("Str.Boost.Restarting", "Restarting the web server…");
                await apache.RestartAsync().ConfigureAwait(true);
                if (apache.Current.State != Poodle.Core.Models.ServiceState.Running)
                {
                    // Tuning must never take the site down - back out.
                    if (serverChanged)
                    {
                        _settings.Current.PublicSpeedBoost = false;
                        _settings.Save();
                        _tunnel.FastOrigin = false;
                    }

                    // Every backed-up ini is written back, whichever file caused the failure.
                    foreach (var (iniPath, bytes) in iniBackup)
                    {
                        SystemIO.File.WriteAllBytes(iniPath, bytes);
                    }

                    await apache.RestartAsync().ConfigureAwait(true);

                    PublicBoostMessage = Localized("Str.PublicBoost.RolledBack", "Apache did not start with the faster settings, so they were taken back and Apache runs as before. The details are in poodle.log.");
                    // The rows are re-read so the panel shows the restored state, and the rest of
                    // the run (database, Laravel, measuring) is skipped.
                    LoadPublicBoostRows();
                    return;
                }
            }

            // Memory priority over the rest of the computer - browser, editor,
            // builds - so the server keeps its cache under pressure. Apache has
            // to be running: its cache lives in each worker process.
            if (_settings.Current.PublicSpeedBoost)
            {
                // Priority is raised on a pool thread after the restart, so it applies to the
                // processes now running.
                await System.Threading.Tasks.Task.Run(() =>
                    Poodle.Core.Services.MachinePower.Prioritize(Poodle.Core.Services.MachinePower.ServerProcesses, null, true)).ConfigureAwait(true);
            }

            // The database keeps its indexes and recent rows in an in-memory
            // buffer, so this is the difference between disk reads and memory
            // reads for every query. A stopped database picks the setting up
            // at its next start.
            if (DatabaseIni is { } dbIni && !Poodle.Core.Services.DatabaseBoost.IsOn(dbIni)
                && Poodle.Core.Services.DatabaseBoost.Apply(dbIni))
            {
                // The database config was just changed; a running database is restarted to load
                // it, and if it then is not Running the config is restored and the database
                // restarted once more.
                var db = _orchestrator[ServiceKind.MySql];
                if (db.Current.State == Poodle.Core.Models.ServiceState.Running)
                {
                    PublicBoostMessage = Localized("Str.Boost.DbRestart", "Restarting the database with more memory…");
                    await db.RestartAsync().ConfigureAwait(true);
                    if (db.Current.State != Poodle.Core.Models.ServiceState.Running)
                    {
                        Poodle.Core.Services.DatabaseBoost.Restore(dbIni);
                        await db.RestartAsync().ConfigureAwait(true);
                        PublicBoostMessage = Localized("Str.Boost.DbRolledBack", "The database did not start with more memory, so its settings were put back.");
                    }
                }
            }

            // Laravel's own caches, per site.
            string? laravelFailed = null;
            // Laravel caching runs per site, only where inspection finds it off and names the
            // project folder in Detail; a failure is kept for the end, and only the last failure
            // survives.
            foreach (VirtualHost target in targets)
            {
                var php = PhpFor(target);
                if (php is null)
                {
                    continue;
                }

                var laravel = System.Linq.Enumerable.FirstOrDefault(Poodle.Core.Services.SiteBooster.Inspect(php, target), i => i.Key == "laravel_cache");
                if (laravel is not null && !laravel.IsOn && laravel.Detail is { } project)
                {
                    PublicBoostMessage = Localized("Str.Boost.Laravel", "Caching Laravel's config, routes and views…");
                    (bool ok, string log) = await Poodle.Core.Services.SiteBooster.LaravelCacheAsync(php, project).ConfigureAwait(true);
                    if (!ok)
                    {
                        // Shows the last line of the command output, split on '\n'.
                        laravelFailed = Localized("Str.Boost.LaravelFailed", "php artisan optimize failed: ") + System.Linq.Enumerable.LastOrDefault(log.Split('\n'));
                    }
                }
            }

            // A live tunnel on the own domain is started again so it uses the
            // faster settings.
            if (serverChanged && IsRunning && IsOwnDomainMode && Provider == PublicTunnelProvider.Cloudflare)
            {
                PublicBoostMessage = Localized("Str.PublicBoost.Republish", "Publishing again with the faster tunnel…");
                // Only when the server setting changed in this run; RepublishAsync starts the
                // tunnel again with the new origin setting.
                await RepublishAsync().ConfigureAwait(true);
            }

            // Measure after the restart, so the numbers show what visitors see.
            PublicBoostMessage = Localized("Str.Boost.Measuring", "Measuring the speed now…");
            // A short pause before the after measurement, which itself retries while a site does
            // not answer.
            await System.Threading.Tasks.Task.Delay(800).ConfigureAwait(true);
            var after = await MeasureTargetsAsync(targets, wait: true).ConfigureAwait(true);

            // Lines follow the before results; a site missing from the after set shows "—" on its
            // right side.
            foreach (var (site, msBefore) in before)
            {
                after.TryGetValue(site, out double? msAfter);
                PublicBoostResults.Add(Line(site, msBefore, msAfter));
            }

            OnPropertyChanged(nameof(HasPublicBoostResults));
            LoadPublicBoostRows();
            // The summary depends on whether anything changed; a Laravel failure replaces it so
            // the error stays visible.
            PublicBoostMessage = phpChanged || serverChanged || applied.Count > 0
                ? Localized("Str.PublicBoost.Done", "Done. Static files are now cached for 7 days: after changing a CSS or JS file, give it a new name or add ?v=2 so visitors get the new one.")
                : Localized("Str.Boost.Nothing", "Everything was already on. The speed now is the project's own code and database.");
            if (laravelFailed is not null)
            {
                PublicBoostMessage = laravelFailed;
            }
        }
        finally
        {
            // Always clears the running flag, so Close and the commands work again even after an
            // exception.
            IsPublicBoosting = false;
            RaiseCommands();
        }
    }

    /// <summary>
    /// Undoes the server-side presets: the saved setting and the tunnel's origin flag go off,
    /// process priority returns to normal, then Apache restarts when running or has its speed
    /// directives removed directly when stopped. PHP and database settings are not reverted here.
    /// </summary>
    private async System.Threading.Tasks.Task TurnOffSpeedAsync()
    {
        IsPublicBoosting = true;
        try
        {
            _settings.Current.PublicSpeedBoost = false;
            _settings.Save();
            _tunnel.FastOrigin = false;
            // Back to a normal process priority before the restart reads it.
            await System.Threading.Tasks.Task.Run(() =>
                Poodle.Core.Services.MachinePower.Prioritize(Poodle.Core.Services.MachinePower.ServerProcesses, null, false)).ConfigureAwait(true);
            PublicBoostMessage = Localized("Str.Boost.Restarting", "Restarting the web server…");
            if (_orchestrator[ServiceKind.Apache].Current.State == Poodle.Core.Models.ServiceState.Running)
            {
                await _orchestrator[ServiceKind.Apache].RestartAsync().ConfigureAwait(true);
            }
            else if (ApacheRoot() is string root)
            {
                Poodle.Core.Services.ApacheSpeed.Apply(root, false);
            }

            // A live own-domain Cloudflare tunnel is published again so it stops using the faster
            // origin.
            if (IsRunning && IsOwnDomainMode && Provider == PublicTunnelProvider.Cloudflare)
            {
                await RepublishAsync().ConfigureAwait(true);
            }

            PublicBoostMessage = Localized("Str.PublicBoost.Off", "Compression, caching and the tunnel settings are back to normal.");
            LoadPublicBoostRows();
        }
        finally
        {
            IsPublicBoosting = false;
            RaiseCommands();
        }
    }

    /// <summary>Starting again picks up the new tunnel settings - the address
    /// stays, because the same folder serves the same name.</summary>
    private async System.Threading.Tasks.Task RepublishAsync()
    {
        // Multi-site publishes go again through StartUltraAsync; a single site is stopped and
        // started, which runs all of StartAsync's checks.
        if (IsUltraMode)
        {
            await StartUltraAsync().ConfigureAwait(true);
            return;
        }

        await StopAsync().ConfigureAwait(true);
        await StartAsync().ConfigureAwait(true);
    }

    /// <summary>The published address of each of the given sites. `wait` asks
    /// again when the origin no longer answers - right after a restart the port
    /// is briefly down, which would otherwise show every site as "no answer".</summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, double?>> MeasureTargetsAsync(
        System.Collections.Generic.List<VirtualHost> targets, bool wait)
    {
        // Every running copy is measured - after a multi-site publish, the
        // site's own address rather than its local folder address.
        System.Collections.Generic.List<string> bases = IsUltraMode
            ? System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(UltraSites, r => r.IsLive && r.Host is not null && targets.Any(t => t.ServerName.Equals(r.ServerName, StringComparison.OrdinalIgnoreCase))), r => r.Url!)).ToList()
            : (IsRunning && PublicUrl is not null ? new() { PublicUrl } : new());

        // Keyed by public host name when sites are live, otherwise by Local Domain name from
        // loopback, so before and after line up only when both passes take the same path.
        var results = new System.Collections.Generic.Dictionary<string, double?>();
        if (bases.Count > 0)
        {
            // Each public address is measured in parallel; with wait set, a missing time is
            // retried every 2 s up to eight more times, about 16 s at most per address plus the
            // requests.
            var probes = await System.Threading.Tasks.Task.WhenAll(bases.Select(async url =>
            {
                var timing = await Poodle.Core.Services.PublicSpeed.MeasureAsync(url).ConfigureAwait(false);
                int tries = 0;
                while (wait && timing.Ms is null && tries < 8)
                {
                    await System.Threading.Tasks.Task.Delay(2000).ConfigureAwait(false);
                    timing = await Poodle.Core.Services.PublicSpeed.MeasureAsync(url).ConfigureAwait(false);
                    tries++;
                }

                return timing;
            })).ConfigureAwait(true);
            foreach (var p in probes)
            {
                results[System.Uri.TryCreate(p.Url, UriKind.Absolute, out var u) ? u.Host : p.Url] = p.Ms;
            }

            return results;
        }

        // For sites not public yet, each target is measured one after another on the loopback
        // port, chosen the same way as in BuildLoopbackOrigin.
        int port = _orchestrator[ServiceKind.Apache].Definition.Port;
        foreach (VirtualHost target in targets)
        {
            string url = "http://127.0.0.1:" + (port > 0 ? port : target.Port > 0 ? target.Port : 80) + "/";
            results[target.ServerName] = await Poodle.Core.Services.SiteBooster.MeasureAsync(url, target.ServerName).ConfigureAwait(true);
        }

        return results;
    }

    /// <summary>
    /// Formats one result line. 200 to 150 ms gives "200 ms  →  150 ms  (−25%)" and is marked
    /// faster; 100 to 98 ms shows "(−2%)" but is not marked, because only more than 3% faster
    /// counts, and changes under 1% show no percentage.
    /// </summary>
    private static PublicBoostLine Line(string site, double? before, double? after)
    {
        // Times under 10 ms keep one decimal ("4.2 ms"), larger ones none; a missing time shows
        // "—".
        string Ms(double? v) => v is null ? "—" : v.Value.ToString(v < 10 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " ms";
        // Without both times, or with a before time of zero that would divide by zero, only the
        // arrow line is shown and it is not marked.
        if (before is { } b && after is { } a && b > 0)
        {
            double change = (a - b) / b * 100;
            return new PublicBoostLine(site, Ms(b) + "  →  " + Ms(a) + (Math.Abs(change) < 1 ? string.Empty : $"  ({(change < 0 ? "−" : "+")}{Math.Abs(change):0}%)"), change < -3);
        }

        return new PublicBoostLine(site, Ms(before) + "  →  " + Ms(after), false);
    }

#endregion

#region Boost this for a public launch

    /// <summary>The settings for this project, each published site and each PHP
    /// version - what "Boost" would change, and whether it is already on.
    /// Filled when the panel opens and again after a change.</summary>
    public ObservableCollection<BoostRow> PublicBoostRows { get; } = new();
    /// <summary>Before/after response time, one line per checked site.</summary>
    public ObservableCollection<PublicBoostLine> PublicBoostResults { get; } = new();
    /// <summary>Every Local Domain.</summary>
    public ObservableCollection<VirtualHost> Hosts { get; } = new();
    #endregion

    #region DNS records

    /// <summary>
    /// Assigned in InitDns from the constructor; null until then, which RaiseAddress checks.
    /// </summary>
    private CloudflareDnsService _dns = null!;
    /// <summary>
    /// The zone holding BaseDomain once found; null before a lookup, after ClearDns and after a new
    /// Cloudflare login.
    /// </summary>
    private DnsZone? _zone;
    /// <summary>
    /// Incremented by each LoadDnsAsync; an older call that finishes later sees a different number
    /// and drops its result.
    /// </summary>
    private int _dnsVersion;
    private bool _dnsBusy;
    private string? _dnsMessage;
    private bool _dnsNeedsToken;
    private bool _editing;
    /// <summary>
    /// Id of the record being edited; null while adding, which decides create versus update on
    /// save.
    /// </summary>
    private string? _editingId;
    private RelayCommand? _selectType;
    /// <summary>
    /// Replace offer state, written only through SetReplace so the three values and the confirm
    /// command change together.
    /// </summary>
    private bool _replacePending;
    private bool _replaceNeedsAccess;
    private string? _replaceText;

    /// <summary>The records of the connected zone.</summary>
    public ObservableCollection<DnsRow> DnsRecords { get; } = new();
    /// <summary>
    /// Choices for the editor; 1 stands for the automatic TTL.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TtlOption> TtlOptions { get; } =
    [
        new TtlOption(1, "Auto"),
        new TtlOption(120, "2 min"),
        new TtlOption(300, "5 min"),
        new TtlOption(3600, "1 h"),
        new TtlOption(86400, "1 day"),
    ];

    private string _dnsTokenInput = string.Empty;
    private string _editType = "A";
    private string _editName = string.Empty;
    private string _editContent = string.Empty;
    /// <summary>
    /// Editor defaults for a new record: type A, proxied, automatic TTL, priority 10.
    /// </summary>
    private bool _editProxied = true;
    private int _editTtl = 1;
    private string _editPriority = "10";

    /// <summary>
    /// Short label for a TTL in seconds, rounded down: 1 or less gives "Auto", 90 gives "1 min",
    /// 300 "5 min", 7200 "2 h", 90000 "1 d".
    /// </summary>
    internal static string TtlLabel(int ttl) => ttl switch
    {
        <= 1 => "Auto",
        < 3600 => (ttl / 60) + " min",
        < 86400 => (ttl / 3600) + " h",
        _ => (ttl / 86400) + " d",
    };

    private void InitDns(Poodle.Core.Services.CloudflareDnsService dns)
    {
        _dns = dns;

        // Most DNS commands require ShowDns and no DNS call in progress; adding also needs a found
        // zone.
        LoadDnsCommand = new AsyncRelayCommand(() => LoadDnsAsync(force: true), () => ShowDns && !IsDnsBusy);
        AddDnsCommand = new RelayCommand(BeginAdd, () => ShowDns && _zone is not null && !IsDnsBusy);
        EditDnsCommand = new RelayCommand(p => { if (p is DnsRow row) BeginEdit(row); }, _ => !IsDnsBusy);
        SaveDnsCommand = new AsyncRelayCommand(SaveDnsAsync, () => IsEditingDns && !IsDnsBusy);
        CancelDnsEditCommand = new RelayCommand(() => IsEditingDns = false);
        // Only the clicked row enters delete confirmation; every other row leaves it.
        AskDeleteDnsCommand = new RelayCommand(p =>
        {
            foreach (DnsRow row in DnsRecords)
            {
                row.IsConfirmingDelete = row == p!;
            }
        }, _ => !IsDnsBusy);
        CancelDeleteDnsCommand = new RelayCommand(p => { if (p is DnsRow row) row.IsConfirmingDelete = false; });
        // The row arrives as the command parameter; anything else becomes null, which
        // DeleteDnsAsync ignores.
        ConfirmDeleteDnsCommand = new AsyncRelayCommand((p, _) => DeleteDnsAsync(p as DnsRow), _ => !IsDnsBusy);
        // Saving a token needs some non-blank text; DnsTokenInput re-raises this when it changes.
        SaveDnsTokenCommand = new AsyncRelayCommand(SaveDnsTokenAsync, () => !IsDnsBusy && DnsTokenInput.Trim().Length > 0);
        CreateDnsTokenCommand = new RelayCommand(() => ShellLauncher.OpenUrl(
            "https://dash.cloudflare.com/profile/api-tokens?permissionGroupKeys=%5B%7B%22key%22%3A%22dns%22%2C%22type%22%3A%22edit%22%7D%2C%7B%22key%22%3A%22zone%22%2C%22type%22%3A%22read%22%7D%5D&name=Poodle%20DNS"));
        // Fills the editor with a proxied CNAME to the named tunnel's address; available only once
        // a named tunnel id exists.
        UseTunnelTargetCommand = new RelayCommand(() =>
        {
            string? id = _tunnel.NamedTunnelId;
            if (id is null)
            {
                return;
            }

            EditType = "CNAME";
            EditContent = id + ".cfargotunnel.com";
            EditProxied = true;
        }, () => _tunnel.NamedTunnelId is not null);

        // Confirming a replace needs a pending offer that no longer waits for DNS access, and an
        // idle page.
        ConfirmReplaceCommand = new AsyncRelayCommand(ConfirmReplaceAsync, () => ReplacePending && !ReplaceNeedsAccess && !IsBusy);
        CancelReplaceCommand = new RelayCommand(() => SetReplace(null, false));
        // Restore is offered only while a backup exists for the composed name.
        RestoreRecordCommand = new AsyncRelayCommand(RestoreRecordAsync, () => HasBackupForAddress && !IsBusy && !IsDnsBusy);
    }

    public AsyncRelayCommand LoadDnsCommand { get; private set; } = null!;
    public RelayCommand AddDnsCommand { get; private set; } = null!;
    public RelayCommand EditDnsCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveDnsCommand { get; private set; } = null!;
    public RelayCommand CancelDnsEditCommand { get; private set; } = null!;
    public RelayCommand AskDeleteDnsCommand { get; private set; } = null!;
    public RelayCommand CancelDeleteDnsCommand { get; private set; } = null!;
    public AsyncRelayCommand ConfirmDeleteDnsCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveDnsTokenCommand { get; private set; } = null!;
    public RelayCommand CreateDnsTokenCommand { get; private set; } = null!;
    public RelayCommand UseTunnelTargetCommand { get; private set; } = null!;
    public AsyncRelayCommand ConfirmReplaceCommand { get; private set; } = null!;
    public RelayCommand CancelReplaceCommand { get; private set; } = null!;
    public AsyncRelayCommand RestoreRecordCommand { get; private set; } = null!;

    /// <summary>Shown only when the tunnel points at the domain.</summary>
    public bool ShowDns => IsCloudflareConnected && HasBaseDomain;

    /// <summary>Everything is free - there is no locked state any more.</summary>
    public bool IsProLocked => false;

    /// <summary>
    /// Before a zone is found, the base domain stands in for the zone name.
    /// </summary>
    public string ZoneName => _zone?.Name ?? BaseDomain;
    public bool HasZone => _zone is not null;
    public bool HasDnsRecords => DnsRecords.Count > 0;

    /// <summary>
    /// Every DNS command depends on this flag, so a change re-raises all of them.
    /// </summary>
    public bool IsDnsBusy
    {
        get => _dnsBusy;
        private set
        {
            if (!Set(ref _dnsBusy, value))
            {
                return;
            }

            RaiseDnsCommands();
        }
    }

    public string? DnsMessage
    {
        get => _dnsMessage;
        private set => Set(ref _dnsMessage, value);
    }

    /// <summary>True when a human action (pasting a token) is needed, not an outage.</summary>
    public bool DnsNeedsToken
    {
        get => _dnsNeedsToken;
        private set => Set(ref _dnsNeedsToken, value);
    }

    public string DnsTokenInput
    {
        get => _dnsTokenInput;
        set
        {
            // Set returns false for an unchanged value, so the save command is re-evaluated only
            // on real edits; null becomes empty.
            if (Set(ref _dnsTokenInput, value ?? string.Empty))
            {
                SaveDnsTokenCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsEditingDns
    {
        get => _editing;
        private set
        {
            if (!Set(ref _editing, value))
            {
                return;
            }

            SaveDnsCommand?.RaiseCanExecuteChanged();
            // Closing the editor also clears the DNS message, so SaveDnsAsync writes its success
            // text after closing it.
            if (!value)
            {
                DnsMessage = null;
            }
        }
    }

    public bool IsNewRecord => _editingId is null;

    /// <summary>Picks the record type from the page's type buttons.</summary>
    public RelayCommand SelectDnsTypeCommand => _selectType ??= new RelayCommand(p => EditType = p?.ToString() ?? "A");

    public string EditType
    {
        get => _editType;
        set
        {
            // A null type becomes "A"; a real change re-announces proxy, MX and hint, which depend
            // on the type.
            if (!Set(ref _editType, value ?? "A"))
            {
                return;
            }

            OnPropertyChanged(nameof(EditCanProxy));
            OnPropertyChanged(nameof(EditIsMx));
            OnPropertyChanged(nameof(EditContentHint));
        }
    }

    public string EditName { get => _editName; set => Set(ref _editName, value ?? string.Empty); }
    public string EditContent { get => _editContent; set => Set(ref _editContent, value ?? string.Empty); }
    public bool EditProxied { get => _editProxied; set => Set(ref _editProxied, value); }
    public int EditTtl { get => _editTtl; set => Set(ref _editTtl, value); }
    public string EditPriority { get => _editPriority; set => Set(ref _editPriority, value ?? "10"); }

    /// <summary>
    /// Only address-type records can be proxied; for other types SaveDnsAsync never sends proxied
    /// as true.
    /// </summary>
    public bool EditCanProxy => EditType is "A" or "AAAA" or "CNAME";
    public bool EditIsMx => EditType == "MX";

    /// <summary>
    /// Placeholder text for the content box; documentation-range addresses for A and AAAA, and a
    /// TXT-style example for every other type.
    /// </summary>
    public string EditContentHint => EditType switch
    {
        "A" => "203.0.113.7",
        "AAAA" => "2001:db8::1",
        "CNAME" => "example.com",
        "MX" => "mail.example.com",
        _ => "v=spf1 include:_spf.example.com ~all",
    };

    /// <summary>
    /// Resets the editor to a new A record; _editingId null makes the next save a create.
    /// </summary>
    private void BeginAdd()
    {
        _editingId = null;
        OnPropertyChanged(nameof(IsNewRecord));
        EditType = "A";
        EditName = string.Empty;
        EditContent = string.Empty;
        EditProxied = true;
        EditTtl = 1;
        EditPriority = "10";
        DnsMessage = null;
        IsEditingDns = true;
    }

    private void BeginEdit(DnsRow row)
    {
        // Keeping the record id makes the save an update. The name shown is the row's short form.
        _editingId = row.Record.Id;
        OnPropertyChanged(nameof(IsNewRecord));
        EditType = row.Record.Type;
        EditName = row.ShortName;
        EditContent = row.Record.Content;
        EditProxied = row.Record.Proxied;
        // A TTL not among TtlOptions, e.g. 600, is shown as Auto, and Auto is what a later save
        // sends.
        EditTtl = TtlOptions.Any(o => o.Value == row.Record.Ttl) ? row.Record.Ttl : 1;
        // A record without priority shows the default 10.
        EditPriority = (row.Record.Priority ?? 10).ToString();
        DnsMessage = null;
        IsEditingDns = true;
    }

    /// <summary>
    /// Creates or updates the edited record and reloads the list; without a zone nothing happens.
    /// </summary>
    private async Task SaveDnsAsync()
    {
        if (_zone is null)
        {
            return;
        }

        // Proxied is sent as true only for types that allow it; a priority that does not parse,
        // e.g. "abc", becomes 10.
        var input = new Poodle.Core.Services.DnsRecordInput(
            EditType,
            EditName,
            EditContent,
            EditCanProxy && EditProxied,
            EditTtl,
            int.TryParse(EditPriority, out int priority) ? priority : 10);

        // The full record name is computed before the call so the success text can show it.
        string full = Poodle.Core.Services.CloudflareDnsService.FullName(_zone, EditName);
        IsDnsBusy = true;
        try
        {
            Poodle.Core.Services.DnsResult result = _editingId is null
                ? await _dns.CreateAsync(_zone, input).ConfigureAwait(true)
                : await _dns.UpdateAsync(_zone, _editingId, input).ConfigureAwait(true);

            // On failure the editor stays open with the reason.
            if (!result.Ok)
            {
                DnsMessage = DnsFailure(result);
                return;
            }

            IsEditingDns = false;
            // Reloads without toggling busy, since this method already holds it and releases it in
            // finally.
            await LoadDnsAsync(force: true, busy: false).ConfigureAwait(true);
            DnsMessage = string.Format(Localized("Str.Dns.Saved", "Saved: {0}. Cloudflare uses it within a minute."), full);
        }
        finally
        {
            IsDnsBusy = false;
        }
    }

    private async Task DeleteDnsAsync(DnsRow? row)
    {
        if (row is null || _zone is null)
        {
            return;
        }

        IsDnsBusy = true;
        try
        {
            // Only this record is deleted; on success the row is removed locally without reloading
            // the list.
            Poodle.Core.Services.DnsResult result = await _dns.DeleteAsync(_zone, row.Record.Id).ConfigureAwait(true);
            if (!result.Ok)
            {
                // A failed delete leaves the row in place but ends its confirmation state.
                row.IsConfirmingDelete = false;
                DnsMessage = DnsFailure(result);
                return;
            }

            DnsRecords.Remove(row);
            OnPropertyChanged(nameof(HasDnsRecords));
            DnsMessage = string.Format(Localized("Str.Dns.Deleted", "Deleted {0} {1}."), row.Type, row.Record.Name);
        }
        finally
        {
            IsDnsBusy = false;
        }
    }

    private async Task SaveDnsTokenAsync()
    {
        IsDnsBusy = true;
        try
        {
            // The token goes to the DNS service; a rejected token stays in the box with the reason
            // shown.
            Poodle.Core.Services.DnsResult result = await _dns.SaveTokenAsync(DnsTokenInput).ConfigureAwait(true);
            if (!result.Ok)
            {
                DnsMessage = DnsFailure(result);
                return;
            }

            // A working token clears the box and the token prompt, reloads the records and repeats
            // a pending replace offer, which may have been waiting for DNS access.
            DnsTokenInput = string.Empty;
            DnsNeedsToken = false;
            await LoadDnsAsync(force: true, busy: false).ConfigureAwait(true);
            if (ReplacePending)
            {
                await OfferReplaceAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            IsDnsBusy = false;
        }
    }

    /// <summary>
    /// Re-announces DNS visibility and decides whether to fetch: hidden DNS clears everything, and
    /// before the first load nothing is fetched.
    /// </summary>
    private void MaybeLoadDns()
    {
        OnPropertyChanged(nameof(ShowDns));
        OnPropertyChanged(nameof(IsProLocked));
        RaiseDnsCommands();
        if (!ShowDns || !_loaded)
        {
            if (!ShowDns)
            {
                ClearDns();
            }

            return;
        }

        // Switching between sites on the same domain only changes which name
        // is highlighted - the zone and its records are already the right ones,
        // so nothing needs re-reading (and re-showing "Loading…" in the meantime).
        // Only a different domain means looking the zone up again.
        if (_zone is not null && (BaseDomain == _zone.Name
            || BaseDomain.EndsWith("." + _zone.Name, StringComparison.Ordinal)))
        {
            // Zone "example.com" covers base domains "example.com" and "shop.example.com" and
            // needs no new lookup; "myexample.com" does not end with ".example.com" and triggers
            // one.
            return;
        }

        // Forced lookup, not awaited.
        _ = LoadDnsAsync(force: true);
    }

    /// <summary>
    /// Forgets the zone and its rows and re-announces the dependent properties.
    /// </summary>
    private void ClearDns()
    {
        _zone = null;
        DnsRecords.Clear();
        OnPropertyChanged(nameof(HasZone));
        OnPropertyChanged(nameof(ZoneName));
        OnPropertyChanged(nameof(HasDnsRecords));
    }

    /// <summary>
    /// Loads the zone when forced or unknown, then its records. busy false lets callers that
    /// already hold IsDnsBusy reuse it.
    /// </summary>
    private async Task LoadDnsAsync(bool force = false, bool busy = true)
    {
        // Without ShowDns the call returns before taking a number, so it cannot invalidate a load
        // in progress.
        if (!ShowDns)
        {
            return;
        }

        // This call's number; each await below is followed by a check that no newer load has
        // started.
        int version = ++_dnsVersion;
        if (busy)
        {
            IsDnsBusy = true;
        }

        try
        {
            if (force || _zone is null)
            {
                (Poodle.Core.Services.DnsResult zoneResult, Poodle.Core.Services.DnsZone? zone) =
                    await _dns.FindZoneAsync(BaseDomain).ConfigureAwait(true);

                if (version != _dnsVersion)
                {
                    return;
                }

                if (zone is null)
                {
                    ClearDns();
                    // No zone: the list is cleared, and the token prompt shows only when the
                    // failure code is "no_access".
                    DnsNeedsToken = zoneResult.Code == "no_access";
                    DnsMessage = DnsFailure(zoneResult);
                    return;
                }

                _zone = zone;
                OnPropertyChanged(nameof(HasZone));
                OnPropertyChanged(nameof(ZoneName));
            }

            (Poodle.Core.Services.DnsResult result, System.Collections.Generic.IReadOnlyList<Poodle.Core.Services.DnsRecord> records) =
                await _dns.ListAsync(_zone!).ConfigureAwait(true);

            if (version != _dnsVersion)
            {
                return;
            }

            // Set before the Ok check, so a successful list also clears an earlier token prompt.
            DnsNeedsToken = result.Code == "no_access";

            if (!result.Ok)
            {
                DnsMessage = DnsFailure(result);
                return;
            }

            // Each row receives the named tunnel's address and the composed site name; without a
            // tunnel id the target is null.
            string? tunnelId = _tunnel.NamedTunnelId;
            string? tunnelTarget = tunnelId is null ? null : tunnelId + ".cfargotunnel.com";
            var normalizedHost = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);

            DnsRecords.Clear();
            foreach (Poodle.Core.Services.DnsRecord record in records)
            {
                DnsRecords.Add(new DnsRow(record, _zone!, tunnelTarget, normalizedHost));
            }

            OnPropertyChanged(nameof(HasDnsRecords));
            DnsMessage = null;
        }
        finally
        {
            // Only the newest call clears busy, so an older call that finishes late cannot end the
            // busy state of a newer one.
            if (busy && version == _dnsVersion)
            {
                IsDnsBusy = false;
            }

            // Runs on every exit, so the backup state and the tunnel-target command follow the
            // latest list.
            RaiseBackup();
            UseTunnelTargetCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Turns a DNS result into page text: access and offline problems use a localized resource with
    /// the service message as fallback, a missing zone names the base domain, anything else shows
    /// the service message.
    /// </summary>
    private string DnsFailure(Poodle.Core.Services.DnsResult result) => result.Code switch
    {
        "no_access" => Localized("Str.Dns.NoAccess", result.Message),
        "offline" => Localized("Str.Dns.Offline", result.Message),
        "no_zone" => string.Format(Localized("Str.Dns.NoZone", "{0} is not on the connected Cloudflare account."), BaseDomain),
        _ => result.Message,
    };

    //------------------------------------------------------------- replacing

    /// <summary>True when the opt-in overwrite is on offer, with the record it
    /// points to named in the text.</summary>
    public bool ReplacePending => _replacePending;

    /// <summary>True when the replace still needs a token before it can run.</summary>
    public bool ReplaceNeedsAccess => _replaceNeedsAccess;

    public string? ReplaceText => _replaceText;

    /// <summary>
    /// Writes the three replace values together and re-announces them with the confirm command;
    /// SetReplace(null, false) withdraws the offer.
    /// </summary>
    private void SetReplace(string? text, bool pending, bool needsAccess = false)
    {
        _replaceText = text;
        _replacePending = pending;
        _replaceNeedsAccess = needsAccess;
        OnPropertyChanged(nameof(ReplaceText));
        OnPropertyChanged(nameof(ReplacePending));
        OnPropertyChanged(nameof(ReplaceNeedsAccess));
        ConfirmReplaceCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Looks at what the name currently points at and either asks for
    /// the replace or offers to fetch a token first. Nothing is changed here.</summary>
    private async Task OfferReplaceAsync()
    {
        // Only a name that normalizes can be replaced; otherwise no offer is made.
        string? host = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);
        if (host is null)
        {
            return;
        }

        (Poodle.Core.Services.DnsResult zoneResult, Poodle.Core.Services.DnsZone? zone) =
            await _dns.FindZoneAsync(host).ConfigureAwait(true);

        // Without a visible zone the offer is still shown, but marked as needing access, which
        // keeps the confirm command disabled until a token is saved.
        if (zone is null)
        {
            DnsNeedsToken = zoneResult.Code == "no_access";
            SetReplace(string.Format(Localized("Str.Dns.ReplaceNeedsAccess",
                "To show this site on {0} anyway, Poodle needs permission to edit your DNS: add a Cloudflare API token in DNS records below."), host), true, needsAccess: true);
            return;
        }

        (_, System.Collections.Generic.IReadOnlyList<Poodle.Core.Services.DnsRecord> records) =
            await _dns.RecordsOnAsync(zone, host).ConfigureAwait(true);

        string existing = string.Join(", ", records
            .Where(r => r.Type is "A" or "AAAA" or "CNAME")
            .Select(r => r.Type + " " + r.Content));

        SetReplace(string.Format(Localized("Str.Dns.ReplaceAsk",
            "{0} points to {1} now. Show this site there instead? Poodle keeps a copy of the old record and gives it back with one click."),
            host, existing.Length > 0 ? existing : "another record"), true);
    }

    /// <summary>
    /// Ensures a named tunnel exists, finds the zone, points the name at the tunnel, then
    /// publishes. Any failure writes Message and returns before publishing.
    /// </summary>
    private async Task ConfirmReplaceAsync()
    {
        string? host = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);
        if (host is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Message = Localized("Str.Dns.Replacing", "Pointing the address at this computer (the old record is kept)…");
            (string? tunnelId, string tunnelDetail) = await _tunnel.PrepareNamedTunnelAsync().ConfigureAwait(true);
            // The name can only point at a tunnel that has an id; without one the tunnel service's
            // detail is shown.
            if (tunnelId is null)
            {
                Message = tunnelDetail;
                return;
            }

            (Poodle.Core.Services.DnsResult zoneResult, Poodle.Core.Services.DnsZone? zone) =
                await _dns.FindZoneAsync(host).ConfigureAwait(true);

            if (zone is null)
            {
                Message = DnsFailure(zoneResult);
                return;
            }

            Poodle.Core.Services.DnsResult point = await _dns.PointToTunnelAsync(zone, host, tunnelId).ConfigureAwait(true);
            if (!point.Ok)
            {
                Message = DnsFailure(point);
                return;
            }

            // The offer disappears only after the record was pointed successfully.
            SetReplace(null, false);
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after finally has released busy; StartAsync manages busy itself, and the DNS list
        // reloads in the background afterwards.
        RaiseBackup();
        await StartAsync().ConfigureAwait(true);
        _ = LoadDnsAsync();
    }

    /// <summary>
    /// True when the DNS service holds a saved copy for the composed name; false without a usable
    /// name.
    /// </summary>
    public bool HasBackupForAddress
    {
        get
        {
            string? host = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);
            return host is not null && _dns.HasBackup(host);
        }
    }

    /// <summary>
    /// Banner naming the original record; null when there is no usable name or no saved copy.
    /// </summary>
    public string? BackupText
    {
        get
        {
            string? host = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);
            string? summary = host is null ? null : _dns.BackupSummary(host);
            return summary is null
                ? null
                : string.Format(Localized("Str.Dns.BackupKept", "Before Poodle, {0} pointed to {1}. That record is kept."), host, summary);
        }
    }

    /// <summary>
    /// Puts the saved record back for the composed name. A live tunnel is stopped first only when
    /// its address is that very name.
    /// </summary>
    private async Task RestoreRecordAsync()
    {
        string? host = PublicTunnelService.NormalizePublicHostname(CustomDomain, out _);
        if (host is null)
        {
            return;
        }

        IsDnsBusy = true;
        try
        {
            (Poodle.Core.Services.DnsResult result, Poodle.Core.Services.DnsZone? zone) =
                await _dns.FindZoneAsync(host).ConfigureAwait(true);

            if (zone is null)
            {
                DnsMessage = DnsFailure(result);
                return;
            }

            // The tunnel is only stopped when it is the thing holding the name.
            if (IsRunning)
            {
                string? live = PublicUrl?.Replace("https://", string.Empty).TrimEnd('/');
                if (string.Equals(live, host, StringComparison.OrdinalIgnoreCase))
                {
                    await StopAsync().ConfigureAwait(true);
                }
            }

            Poodle.Core.Services.DnsResult restored = await _dns.RestoreAsync(zone, host).ConfigureAwait(true);
            // The outcome goes to the page message, while zone lookup failures above go to the DNS
            // message.
            Message = restored.Ok
                ? string.Format(Localized("Str.Dns.Restored", "{0} shows your earlier website again."), host)
                : DnsFailure(restored);
            // The zone is kept (force false) and only the records are re-read, without toggling
            // busy.
            await LoadDnsAsync(force: false, busy: false).ConfigureAwait(true);
        }
        finally
        {
            IsDnsBusy = false;
            RaiseBackup();
        }
    }

    /// <summary>
    /// Re-announces the backup banner and the Restore command, which depend on the composed name
    /// and the saved copies.
    /// </summary>
    private void RaiseBackup()
    {
        OnPropertyChanged(nameof(HasBackupForAddress));
        OnPropertyChanged(nameof(BackupText));
        RestoreRecordCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-evaluates every DNS command; called whenever IsDnsBusy or DNS visibility changes.
    /// </summary>
    private void RaiseDnsCommands()
    {
        LoadDnsCommand?.RaiseCanExecuteChanged();
        AddDnsCommand?.RaiseCanExecuteChanged();
        EditDnsCommand?.RaiseCanExecuteChanged();
        SaveDnsCommand?.RaiseCanExecuteChanged();
        AskDeleteDnsCommand?.RaiseCanExecuteChanged();
        ConfirmDeleteDnsCommand?.RaiseCanExecuteChanged();
        SaveDnsTokenCommand?.RaiseCanExecuteChanged();
        RestoreRecordCommand?.RaiseCanExecuteChanged();
        ConfirmReplaceCommand?.RaiseCanExecuteChanged();
    }
    #endregion

    #region Your own domain

    private bool _discovering;
    /// <summary>
    /// Set when the user prefers typing a domain; it keeps the picker hidden and stops discovery
    /// from choosing a domain.
    /// </summary>
    private bool _typeOwnDomain;

    /// <summary>The domains on the connected Cloudflare account.</summary>
    public ObservableCollection<string> AccountDomains { get; } = new();

    public bool HasAccountDomains => AccountDomains.Count > 0;

    /// <summary>One click when the account has domains; the typed box stays
    /// reachable for anyone whose domain is not there yet.</summary>
    public bool ShowDomainPicker => HasAccountDomains && !_typeOwnDomain;
    /// <summary>
    /// Exactly one of the picker and the typed box shows.
    /// </summary>
    public bool ShowDomainBox => !ShowDomainPicker;

    public bool IsDiscoveringDomains
    {
        get => _discovering;
        private set
        {
            if (!Set(ref _discovering, value))
            {
                return;
            }

            DiscoverDomainsCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Discovery requires a connected account and no discovery already running.
    /// </summary>
    public AsyncRelayCommand DiscoverDomainsCommand =>
        _discoverCommand ??= new AsyncRelayCommand(DiscoverDomainsAsync, () => !IsDiscoveringDomains && IsCloudflareConnected);

    public RelayCommand ToggleDomainBoxCommand => _toggleBox ??= new RelayCommand(() =>
    {
        _typeOwnDomain = !_typeOwnDomain;
        OnPropertyChanged(nameof(ShowDomainPicker));
        OnPropertyChanged(nameof(ShowDomainBox));
        // Going back to the picker with a typed domain that is not on the account selects the
        // account's first domain instead.
        if (!_typeOwnDomain && HasAccountDomains && !AccountDomains.Contains(BaseDomain, StringComparer.OrdinalIgnoreCase))
        {
            BaseDomain = AccountDomains[0];
        }
    });

    /// <summary>The picked domain; the subdomain choice stays in SitePrefix.</summary>
    public string? SelectedAccountDomain
    {
        // Returns the account's spelling of the saved domain, or null when the saved domain is not
        // on the account.
        get => AccountDomains.FirstOrDefault(d => d.Equals(BaseDomain, StringComparison.OrdinalIgnoreCase));
        set
        {
            // Null or empty values are ignored, so a cleared selection never wipes the saved
            // domain.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            BaseDomain = value;
            OnPropertyChanged(nameof(SelectedAccountDomain));
        }
    }

    public bool UseSubdomain
    {
        // Derived from the prefix: any non-empty prefix means a subdomain is used.
        get => SitePrefix.Length > 0;
        set
        {
            // Turning it on writes the current site's first label, e.g. "shop.test" gives "shop",
            // or "www" without a site; turning it off stores an empty prefix, which serves the
            // bare domain.
            if (value == UseSubdomain)
            {
                return;
            }

            // Turning it on suggests a name from the site; turning it off
            // clears the prefix so the domain itself is used for this site.
            SitePrefix = value ? DefaultPrefix(CurrentLocalName ?? "www") : string.Empty;
            OnPropertyChanged(nameof(UseSubdomain));
        }
    }

    /// <summary>Fills the picker from the connected account. Runs by itself
    /// after connecting and can be repeated with the Discover button.</summary>
    private async Task DiscoverDomainsAsync()
    {
        // Nothing to discover without a connected account.
        if (!IsCloudflareConnected)
        {
            return;
        }

        IsDiscoveringDomains = true;
        try
        {
            (_, System.Collections.Generic.IReadOnlyList<string> domains) = await _dns.FindZonesForPickerAsync().ConfigureAwait(true);

            // The list is replaced with whatever the service returns; the result's status is
            // ignored.
            AccountDomains.Clear();
            foreach (string domain in domains)
            {
                AccountDomains.Add(domain);
            }

            // When the saved domain is not on the account, the first account domain becomes the
            // base domain, unless the user chose to type one.
            if (AccountDomains.Count > 0 && !AccountDomains.Contains(BaseDomain, StringComparer.OrdinalIgnoreCase) && !_typeOwnDomain)
            {
                BaseDomain = AccountDomains[0];
            }
        }
        finally
        {
            // The picker properties are re-announced even if discovery throws.
            IsDiscoveringDomains = false;
            RaiseDomains();
        }
    }

    private void RaiseDomains()
    {
        OnPropertyChanged(nameof(HasAccountDomains));
        OnPropertyChanged(nameof(ShowDomainPicker));
        OnPropertyChanged(nameof(ShowDomainBox));
        OnPropertyChanged(nameof(SelectedAccountDomain));
        OnPropertyChanged(nameof(UseSubdomain));
    }

    private AsyncRelayCommand? _discoverCommand;
    private RelayCommand? _toggleBox;

    #endregion


#region The Project area, the publish path, RAM / CPU
    /// <summary>
    /// The two values stored in PublicSiteSource.
    /// </summary>
    public const string SourceHost = "host";
    public const string SourceProject = "project";
    private FrameworkInfo? _projectInfo;
    private RelayCommand? _selectSource;
    private RelayCommand? _chooseProject;
    private RelayCommand? _chooseOther;
    private RelayCommand? _selectRoot;
    private RelayCommand? _openFolder;
    private RelayCommand? _editHostRoot;

    /// <summary>The Local Domains the user made - hosts created only for
    /// publishing stay out of the picker.</summary>
    public System.Collections.Generic.IEnumerable<VirtualHost> PickerHosts => Hosts.Where(h => !h.PublicOnly);

    /// <summary>The folders the project can show to visitors.</summary>
    public ObservableCollection<RootOption> RootOptions { get; } = new();

    /// <summary>Whether the page publishes the site picked from Local Domains or
    /// a project folder that does not have one yet.</summary>
    public string SiteSource
    {
        // Any stored value other than "project", null included, reads as the host source.
        get => _settings.Current.PublicSiteSource == SourceProject ? SourceProject : SourceHost;
        set
        {
            // The same rule applies on write, so only the two known values are ever saved.
            string next = value == SourceProject ? SourceProject : SourceHost;
            if (next == SiteSource)
            {
                return;
            }

            _settings.Current.PublicSiteSource = next;
            _settings.Save();
            RaiseSource();
        }
    }

    public bool IsProjectSource => IsOwnDomainMode && !IsUltraMode && SiteSource == SourceProject;
    public bool IsHostSource => !IsProjectSource;
    public bool ShowHostPicker => ShowSinglePicker && !IsProjectSource;
    public bool ShowSourceSwitch => IsOwnDomainMode && !IsUltraMode;

    /// <summary>
    /// Changing the source is refused while a tunnel runs; a null parameter means the host source.
    /// </summary>
    public RelayCommand SelectSourceCommand => _selectSource ??= new RelayCommand(
        p => SiteSource = p?.ToString() ?? SourceHost, _ => !IsRunning);

    /// <summary>
    /// Choosing another project is refused while busy or while a tunnel runs.
    /// </summary>
    public RelayCommand ChooseProjectCommand => _chooseProject ??= new RelayCommand(ChooseProject,
        () => !IsBusy && !IsRunning);
    public RelayCommand ChooseOtherRootCommand => _chooseOther ??= new RelayCommand(ChooseOtherRoot,
        () => HasProject && !IsRunning);
    public RelayCommand SelectRootCommand => _selectRoot ??= new RelayCommand(
        p => { if (p is RootOption option) SelectRoot(option); }, _ => !IsRunning);
    public RelayCommand OpenProjectFolderCommand => _openFolder ??= new RelayCommand(
        () => ShellLauncher.OpenFolder(ProjectFolder), () => HasProject);

    public string ProjectFolder => _settings.Current.PublicProjectFolder ?? string.Empty;
    /// <summary>
    /// Checks the disk on every read, so a folder removed since it was saved makes HasProject
    /// false.
    /// </summary>
    public bool HasProject => ProjectFolder.Length > 0 && SystemIO.Directory.Exists(ProjectFolder);
    /// <summary>
    /// The folder's last path segment, e.g. "C:\work\shop" gives "shop".
    /// </summary>
    public string ProjectName => HasProject ? new SystemIO.DirectoryInfo(ProjectFolder).Name : string.Empty;
    public string FrameworkName => _projectInfo?.DisplayName ?? string.Empty;
    /// <summary>
    /// Without a detection result the framework key is "folder".
    /// </summary>
    public string FrameworkKey => _projectInfo?.Key ?? "folder";
    public string? FrameworkNote => _projectInfo?.Note;
    public RootOption? SelectedRoot => RootOptions.FirstOrDefault(o => o.IsSelected);
    public bool RootExposesSource => SelectedRoot?.ExposesSource == true;

    /// <summary>PHP frameworks left under Apache have no controller, so that
    /// server returns 404 for every request - the user has to know, before
    /// publishing something that cannot work.</summary>
    public bool RootHasNoEntry =>
        SelectedRoot is { HasEntry: false } && _projectInfo?.ServedByApache != false;

    /// <summary>The name the project gets (or already has) as its own Local Domain.</summary>
    public string ProjectLocalName
    {
        // The name of the Local Domain that already serves the folder, or the name a new one would
        // get; empty without a project.
        get
        {
            if (!HasProject)
            {
                return string.Empty;
            }

            return ExistingHostFor(ProjectFolder)?.ServerName ?? NewLocalNameFor(ProjectFolder);
        }
    }

    /// <summary>
    /// The slug of the folder name plus the constant suffix; while that name exists among Hosts,
    /// ignoring case, "-2", "-3" and so on are inserted before the suffix until it is free.
    /// </summary>
    private string NewLocalNameFor(string folder)
    {
        string label = DocumentRootChooser.Slug(new SystemIO.DirectoryInfo(folder).Name);
        string name = label + ".public.poodle";
        int tries = 2;
        while (Hosts.Any(h => h.ServerName.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            name = label + "-" + tries + ".public.poodle";
            tries++;
        }

        return name;
    }

    /// <summary>True when pressing the button will create a new Local Domain -
    /// the wizard says so, so nothing is created without being shown.</summary>
    public bool ProjectHostIsNew => HasProject && ExistingProjectHost() is null;

    private VirtualHost? ExistingProjectHost()
    {
        if (!HasProject)
        {
            return null;
        }

        return ExistingHostFor(ProjectFolder);
    }

    /// <summary>A host that serves this project and was created here - the one
    /// that may be updated, unlike normal Local Domains which belong to the
    /// user.</summary>
    private VirtualHost? PublicHostFor(string projectFolder)
    {
        // Only hosts flagged PublicOnly with a matching ProjectPath count. Paths compare after
        // GetFullPath and trailing-separator trimming, ignoring case, so "C:\Work\Shop\" and
        // "c:\work\shop" match.
        string folder = SystemIO.Path.GetFullPath(projectFolder).TrimEnd('\\', '/');
        return Hosts.FirstOrDefault(h => h.PublicOnly &&
                                         !string.IsNullOrWhiteSpace(h.ProjectPath) &&
                                         SystemIO.Path.GetFullPath(h.ProjectPath).TrimEnd('\\', '/')
                                             .Equals(folder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The Local Domain that already serves this folder.</summary>
    private VirtualHost? ExistingHostFor(string projectFolder)
    {
        // First a host of any kind whose ProjectPath is this folder; failing that, any host whose
        // document root lies inside the folder, so a Local Domain serving "shop\public" is found
        // for "shop".
        string folder = SystemIO.Path.GetFullPath(projectFolder).TrimEnd('\\', '/');
        return Hosts.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h.ProjectPath) &&
                                         SystemIO.Path.GetFullPath(h.ProjectPath).TrimEnd('\\', '/')
                                             .Equals(folder, StringComparison.OrdinalIgnoreCase))
               ?? Hosts.FirstOrDefault(h => DocumentRootChooser.IsInside(folder, h.DocumentRoot));
    }

    public bool ShowHostRoot => ShowHostPicker && IsOwnDomainMode && SelectedHost is not null;

    /// <summary>
    /// Moves the selected site into the project source: its project folder is ProjectPath when that
    /// exists on disk, otherwise derived from the document root, and both are saved before
    /// LoadProject so that root is preselected.
    /// </summary>
    public RelayCommand EditHostRootCommand => _editHostRoot ??= new RelayCommand(() =>
    {
        VirtualHost? host = SelectedHost;
        if (host is null)
        {
            return;
        }

        string folder = !string.IsNullOrWhiteSpace(host.ProjectPath) && SystemIO.Directory.Exists(host.ProjectPath)
            ? host.ProjectPath
            : ProjectFolderOf(host.DocumentRoot);

        _settings.Current.PublicProjectFolder = folder;
        _settings.Current.PublicProjectRoot = host.DocumentRoot;
        _settings.Save();
        LoadProject(folder, host.DocumentRoot);
        SiteSource = SourceProject;
    }, () => !IsRunning);

    /// <summary>The project folder from a document root.</summary>
    internal static string ProjectFolderOf(string documentRoot)
    {
        // Strips a typical web-root leaf: "C:\sites\shop\public" gives "C:\sites\shop", and a
        // "dist" leaf likewise, while "C:\sites\shop\src" comes back unchanged. The leaf is
        // compared lower-cased.
        string full = SystemIO.Path.GetFullPath(documentRoot).TrimEnd('\\', '/');
        string leaf = SystemIO.Path.GetFileName(full).ToLowerInvariant();
        string? parent = SystemIO.Path.GetDirectoryName(full);
        bool isPublicFolder = leaf is "public" or "web" or "www" or "out" or "html" or "dist" or "public_html" or "webroot" or "build";
        return isPublicFolder && parent is not null ? parent : full;
    }

    private void InitProject()
    {
        // The first time the page opens, the source switches to a project
        // folder once.
        if (!_settings.Current.PublicFolderFirst)
        {
            // PublicFolderFirst is set together with the switch, so the project source is forced
            // only on the very first visit and later choices are kept.
            _settings.Current.PublicFolderFirst = true;
            _settings.Current.PublicSiteSource = SourceProject;
            _settings.Save();
            RaiseSource();
        }

        if (HasProject)
        {
            // A saved project is detected again with its saved root preferred.
            LoadProject(ProjectFolder, _settings.Current.PublicProjectRoot);
        }
    }

    private void ChooseProject()
    {
        // Starts in the parent of the current project when there is one.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Localized("Str.Project.PickTitle", "Choose the project folder"),
            InitialDirectory = HasProject ? SystemIO.Path.GetDirectoryName(ProjectFolder) ?? string.Empty : string.Empty,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _settings.Current.PublicProjectFolder = dialog.FolderName;
        // The saved root belonged to the old folder, so it is cleared and LoadProject picks the
        // recommended one.
        _settings.Current.PublicProjectRoot = string.Empty;
        _settings.Save();
        LoadProject(dialog.FolderName);
        SiteSource = SourceProject;
    }

    private void ChooseOtherRoot()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Localized("Str.Project.PickRoot", "Choose the folder visitors should see"),
            InitialDirectory = ProjectFolder,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A root outside the project is rejected with a message and nothing is saved.
        if (!DocumentRootChooser.IsInside(ProjectFolder, dialog.FolderName))
        {
            Message = Localized("Str.Project.RootOutside", "The document root has to be the project folder or a folder inside it.");
            return;
        }

        // An already listed path, compared normalized and case-insensitively, is reused instead of
        // being added twice.
        RootOption? existing = RootOptions.FirstOrDefault(o =>
            o.Path.Equals(SystemIO.Path.GetFullPath(dialog.FolderName).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new RootOption(DocumentRootChooser.Describe(ProjectFolder, dialog.FolderName));
            RootOptions.Add(existing);
        }

        SelectRoot(existing);
    }

    /// <summary>
    /// Detects the framework, lists candidate roots and selects one, without saving the choice.
    /// </summary>
    private void LoadProject(string folder, string? preferredRoot = null)
    {
        _projectInfo = FrameworkDetector.Identify(folder);

        RootOptions.Clear();
        foreach (RootCandidate candidate in DocumentRootChooser.Candidates(folder, _projectInfo))
        {
            RootOptions.Add(new RootOption(candidate));
        }

        // The folder a project already publishes is also a valid pick - by
        // listing it, switching back never needs a new Local Domain.
        string? current = ExistingProjectHost()?.DocumentRoot;
        // The first of the preferred root and the root the project's Local Domain already uses
        // that still exists on disk.
        string? want = new[] { preferredRoot, current }
            .FirstOrDefault(r => !string.IsNullOrWhiteSpace(r) && SystemIO.Directory.Exists(r));
        // That root is added to the list when missing, but only when it lies inside the project
        // folder.
        if (want is not null && RootOptions.All(o => !o.Path.Equals(SystemIO.Path.GetFullPath(want).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
        {
            if (DocumentRootChooser.IsInside(folder, want))
            {
                RootOptions.Add(new RootOption(DocumentRootChooser.Describe(folder, want)));
            }
        }

        // Selection order: the wanted root, else the recommended candidate, else the first
        // candidate; an empty list selects nothing.
        RootOption? chosen = (want is null ? null : RootOptions.FirstOrDefault(o =>
            o.Path.Equals(SystemIO.Path.GetFullPath(want).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
            ?? RootOptions.FirstOrDefault(o => o.IsRecommended) ?? RootOptions.FirstOrDefault();

        if (chosen is not null)
        {
            // save false, so loading a project never overwrites the stored root.
            SelectRoot(chosen, save: false);
        }

        RaiseProject();
    }

    private void SelectRoot(RootOption option, bool save = true)
    {
        foreach (RootOption other in RootOptions)
        {
            // Single selection by reference: exactly the passed option is marked.
            other.IsSelected = ReferenceEquals(other, option);
        }

        if (save)
        {
            _settings.Current.PublicProjectRoot = option.Path;
            _settings.Save();
        }

        OnPropertyChanged(nameof(SelectedRoot));
        OnPropertyChanged(nameof(RootExposesSource));
        OnPropertyChanged(nameof(RootHasNoEntry));
    }

    /// <summary>Creates or updates the Local Domain of the project when the
    /// Project source is being published. Returns null with a message when there
    /// is nothing sensible to publish.</summary>
    private async Task<VirtualHost?> EnsureProjectHostAsync()
    {
        // Needs an existing project folder and an existing selected root; either failure sets a
        // message and returns null.
        if (!HasProject)
        {
            Message = Localized("Str.Project.ChooseFirst", "Choose the project folder first.");
            return null;
        }

        RootOption? root = SelectedRoot;
        if (root is null || !SystemIO.Directory.Exists(root.Path))
        {
            Message = Localized("Str.Project.ChooseRoot", "Choose the folder visitors should see.");
            return null;
        }

        // The shared create-or-update path, also used by the multi-site table.
        VirtualHost? host = await EnsureHostForFolderAsync(ProjectFolder, root.Path, FrameworkKey);
        if (host is null)
        {
            return null;
        }

        // The field is written directly, skipping the setter's message reset and command refresh;
        // the notifications are raised by hand, and RaiseProject ends in RaiseAddress.
        _selectedHost = host;
        OnPropertyChanged(nameof(SelectedHost));
        OnPropertyChanged(nameof(LocalUrl));
        RaiseProject();
        return host;
    }

    /// <summary>The Local Domain that serves one project folder at one of its
    /// folders - created when missing, updated when the folder or framework
    /// changed. Returns null with a message in Message when it fails.</summary>
    private async Task<VirtualHost?> EnsureHostForFolderAsync(string folder, string root, string frameworkKey)
    {
        // Normalized once for comparing with document roots.
        string rootFull = SystemIO.Path.GetFullPath(root).TrimEnd('\\', '/');

        VirtualHost? existing = ExistingHostFor(folder);
        // A user's own Local Domain that already serves exactly this root is used unchanged; this
        // method updates only hosts flagged PublicOnly.
        if (existing is not null && !existing.PublicOnly &&
            SystemIO.Path.GetFullPath(existing.DocumentRoot).TrimEnd('\\', '/').Equals(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            return existing;
        }

        // Otherwise the host this page created for the folder is reused, or a new publish-only
        // host is made.
        VirtualHost? created = PublicHostFor(folder);
        VirtualHost host;
        bool changed;
        if (created is not null)
        {
            // A host this page created for the project follows the chosen folder.
            host = created with { DocumentRoot = root, ProjectPath = folder, Framework = frameworkKey };
            // Only a changed root or project path counts as a change; a different framework key
            // alone is not saved.
            changed = !created.DocumentRoot.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                      !string.Equals(created.ProjectPath, folder, StringComparison.OrdinalIgnoreCase);
            if (changed && !await _hosts.UpdateAsync(host))
            {
                Message = Localized("Str.Project.SaveFailed", "The Local Domain could not be updated. Check Local Domains for the reason.");
                return null;
            }
        }
        else
        {
            // A new host takes the web server's port, or the saved Apache port when the definition
            // has none.
            int port = _orchestrator[ServiceKind.Apache].Definition.Port;
            if (port <= 0)
            {
                port = _settings.Current.ApachePort;
            }

            host = new VirtualHost(NewLocalNameFor(folder), root, port, false, true)
            {
                Framework = frameworkKey,
                ProjectPath = folder,
                PublicOnly = true,
            };
            changed = true;
            // On failure the reason goes to Message and the caller gets null.
            if (!await _hosts.AddAsync(host))
            {
                Message = Localized("Str.Project.SaveFailed", "The Local Domain could not be updated. Check Local Domains for the reason.");
                return null;
            }
        }

        // After any save, Hosts and the table rows are reloaded, a running web server restarts,
        // and the host is read again by name so the caller holds the loaded instance.
        if (changed)
        {
            string name = host.ServerName;
            Hosts.Clear();
            foreach (VirtualHost loaded in await _hosts.LoadAsync())
            {
                Hosts.Add(loaded);
            }

            RebuildUltraRows();
            if (_orchestrator[ServiceKind.Apache].Current.State == Poodle.Core.Models.ServiceState.Running)
            {
                await _orchestrator[ServiceKind.Apache].RestartAsync();
            }

            host = Hosts.FirstOrDefault(h => h.ServerName.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? host;
        }

        return host;
    }

    /// <summary>
    /// Re-announces everything that depends on the source choice, then the project and address
    /// properties.
    /// </summary>
    private void RaiseSource()
    {
        OnPropertyChanged(nameof(SiteSource));
        OnPropertyChanged(nameof(IsProjectSource));
        OnPropertyChanged(nameof(IsHostSource));
        OnPropertyChanged(nameof(ShowSourceSwitch));
        OnPropertyChanged(nameof(ShowHostPicker));
        OnPropertyChanged(nameof(ShowHostRoot));
        RaiseProject();
        RaiseAddress();
        StartCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Re-announces the project's derived properties and the address built from them, and
    /// re-evaluates the project commands.
    /// </summary>
    private void RaiseProject()
    {
        OnPropertyChanged(nameof(ProjectFolder));
        OnPropertyChanged(nameof(HasProject));
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(FrameworkName));
        OnPropertyChanged(nameof(FrameworkKey));
        OnPropertyChanged(nameof(FrameworkNote));
        OnPropertyChanged(nameof(ProjectLocalName));
        OnPropertyChanged(nameof(ProjectHostIsNew));
        OnPropertyChanged(nameof(SelectedRoot));
        OnPropertyChanged(nameof(RootExposesSource));
        OnPropertyChanged(nameof(RootHasNoEntry));
        RaiseAddress();
        _chooseOther?.RaiseCanExecuteChanged();
        _openFolder?.RaiseCanExecuteChanged();
        StartCommand?.RaiseCanExecuteChanged();
    }
    #endregion


#region Public shield, scanner and site probe
    private bool _securityOpen, _securityBusy;
    private string? _securityMessage;
    /// <summary>
    /// The multi-site row the security panel was opened from, or null for the single site.
    /// </summary>
    private UltraSiteRow? _securityRow;
    /// <summary>
    /// The Local Domain the panel inspects.
    /// </summary>
    private VirtualHost? _securityHost;
    private RelayCommand? _openSecurity;
    private RelayCommand? _closeSecurity;
    private AsyncRelayCommand? _checkInternet;
    private AsyncRelayCommand? _fixSecurity;
    private AsyncRelayCommand? _shieldOff;

    /// <summary>The protections of the site the panel was opened for.</summary>
    public ObservableCollection<SecurityRow> SecurityRows { get; } = new();

    /// <summary>The secret files asked from the public address, one per line.</summary>
    public ObservableCollection<ProbeLine> ProbeLines { get; } = new();

    public bool IsSecurityOpen { get => _securityOpen; private set => Set(ref _securityOpen, value); }
    public bool IsSecurityBusy
    {
        get => _securityBusy;
        private set
        {
            if (!Set(ref _securityBusy, value))
            {
                return;
            }

            CheckFromInternetCommand.RaiseCanExecuteChanged();
            FixSecurityCommand.RaiseCanExecuteChanged();
        }
    }

    public string? SecurityMessage { get => _securityMessage; private set => Set(ref _securityMessage, value); }

    /// <summary>The public address when asked from the Public Server header,
    /// otherwise the local site the panel was opened for.</summary>
    public string SecurityTitle
    {
        // Title order: the row's public address, then the composed own-domain name, then the live
        // public host, finally the local name.
        get
        {
            if (!string.IsNullOrEmpty(_securityRow?.Address))
            {
                return _securityRow!.Address;
            }

            if (IsOwnDomainMode)
            {
                string custom = CustomDomain;
                if (custom.Length > 0)
                {
                    return custom;
                }
            }

            string? published = PublicUrl;
            if (published is not null && Uri.TryCreate(published, UriKind.Absolute, out var uri))
            {
                return uri.Host;
            }

            return _securityHost?.ServerName ?? string.Empty;
        }
    }

    /// <summary>
    /// Counts only applicable items: 3 ok out of 5 applicable gives "3 / 5".
    /// </summary>
    public string SecurityScore =>
        $"{SecurityRows.Count(r => r.Applies && r.IsOk)} / {SecurityRows.Count(r => r.Applies)}";

    /// <summary>
    /// True for an empty list.
    /// </summary>
    public bool SecurityAllOk => SecurityRows.All(r => !r.NeedsFix);
    public bool HasProbe => ProbeLines.Count > 0;

    /// <summary>True when Public Shield is turned on.</summary>
    public bool IsShieldOn => _settings.Current.PublicShield;

    public RelayCommand OpenSecurityCommand => _openSecurity ??= new RelayCommand(p =>
    {
        // The parameter is the clicked row, or anything else for the single site; with no site at
        // all a page message is shown and the panel stays closed.
        _securityRow = p as UltraSiteRow;
        _securityHost = _securityRow?.Host ?? (CurrentLocalName is { } name ? HostFor(name) : null);
        if (_securityHost is null)
        {
            Message = Localized("Str.Sec.NoSite", "Choose the project to publish first.");
            return;
        }

        ProbeLines.Clear();
        SecurityMessage = null;
        // The panel opens with the current inspection; the shield is then applied in the
        // background and the rows read again.
        LoadSecurity();
        IsSecurityOpen = true;

        // The shield is applied here, not only when a site goes live - people
        // check protection from the project's own area, not from Multiple
        // sites, and "apply the directives" has to mean on-server files.
        _ = ApplyProtectionThenReloadAsync();
    });

    private async System.Threading.Tasks.Task ApplyProtectionThenReloadAsync()
    {
        IsSecurityBusy = true;
        try
        {
            // Only a change made by this call is announced; the rows are reloaded either way.
            if (await EnsureProtectionAsync().ConfigureAwait(true))
            {
                SecurityMessage = Localized("Str.Sec.Applied", "Public Shield is now active in the web server.");
            }

            LoadSecurity();
        }
        finally
        {
            IsSecurityBusy = false;
        }
    }

    /// <summary>Applies the shield to the server before a site publishes. With
    /// Apache the directives are files, so changed files need a restart;
    /// other servers load the app's own module when they start, so one restart
    /// is enough for them.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> EnsureProtectionAsync()
    {
        // Returns true only when this call put protection in place; with the setting off nothing
        // happens.
        if (!_settings.Current.PublicShield)
        {
            return false;
        }

        var apache = _orchestrator[ServiceKind.Apache];
        bool running = apache.Current.State == Poodle.Core.Models.ServiceState.Running;
        if (ApacheIsTheServer)
        {
            string? root = ApacheRoot();
            // With Apache, nothing is done when the Apache folder is unknown or the shield is
            // already in place there.
            if (root is null || Poodle.Core.Services.PublicShield.IsOn(root))
            {
                return false;
            }

            // Off the server there is nothing to test - the change simply
            // applies at the next start.
            if (!running)
            {
                // A stopped server only gets the shield written; the result of that write is
                // returned.
                return Poodle.Core.Services.PublicShield.Apply(root, true);
            }

            // A running server is restarted instead of having the shield written directly as in
            // the stopped case.
            await apache.RestartAsync().ConfigureAwait(true);

            // A bad .htaccess or Apache change must never keep the site or
            // every other site offline: if the server no longer starts, the
            // shield goes back off and the old state returns.
            if (apache.Current.State != Poodle.Core.Models.ServiceState.Running)
            {
                // The rollback saves the setting off before the second restart.
                _settings.Current.PublicShield = false;
                _settings.Save();
                await apache.RestartAsync().ConfigureAwait(true);
                SecurityMessage = Localized("Str.Sec.RolledBack",
                    "Apache did not start with Public Shield, so it was turned off again. The details are in poodle.log.");
                return false;
            }

            return true;
        }

        // Other servers (for example the shared Laragon httpd) load the app's
        // own module when it starts, so the one start is enough.
        if (_altShieldRestarted || !running)
        {
            // For other servers at most one restart per page instance, and none while the server
            // is stopped.
            return false;
        }

        _altShieldRestarted = true;
        await apache.RestartAsync().ConfigureAwait(true);
        return true;
    }
    /// <summary>
    /// Marks that the one restart for a server other than Apache has happened; it is never reset.
    /// </summary>
    private bool _altShieldRestarted;

    public RelayCommand CloseSecurityCommand => _closeSecurity ??= new RelayCommand(() =>
    {
        if (!IsSecurityBusy)
        {
            IsSecurityOpen = false;
        }
    });

    public AsyncRelayCommand CheckFromInternetCommand => _checkInternet ??=
        new AsyncRelayCommand(CheckFromInternetAsync, () => !IsSecurityBusy);
    public AsyncRelayCommand FixSecurityCommand => _fixSecurity ??=
        new AsyncRelayCommand((p, _) => FixAsync(p as SecurityRow), _ => !IsSecurityBusy);
    public AsyncRelayCommand TurnOffShieldCommand => _shieldOff ??=
        new AsyncRelayCommand(() => SetShieldAsync(false), () => !IsSecurityBusy);

    private void LoadSecurity()
    {
        SecurityRows.Clear();
        VirtualHost? host = _securityHost;
        if (host is not null)
        {
            // Inspections see whether the shield is really in place, not only wanted.
            bool shieldOnServer = ShieldActive();
            foreach (SecurityItem item in SiteSecurity.Inspect(host, shieldOnServer))
            {
                SecurityRows.Add(new SecurityRow(item));
            }
        }

        OnPropertyChanged(nameof(SecurityTitle));
        OnPropertyChanged(nameof(SecurityScore));
        OnPropertyChanged(nameof(SecurityAllOk));
        OnPropertyChanged(nameof(IsShieldOn));
        foreach (UltraSiteRow row in UltraSites)
        {
            // Table rows show their own protection counts and read them again here.
            row.RaiseSecurity();
        }
    }

    /// <summary>True when the shield is both wanted and actually in place on
    /// the server - with Apache it is a file the server loads at its start.</summary>
    private bool ShieldActive()
    {
        if (!_settings.Current.PublicShield)
        {
            return false;
        }

        // With Apache the shield counts only when it is found in the Apache folder; for other
        // servers the setting alone counts.
        if (ApacheIsTheServer)
        {
            string? root = ApacheRoot();
            return root is not null && Poodle.Core.Services.PublicShield.IsOn(root);
        }

        return true;
    }

    /// <summary>Applied protections out of the shown ones, for the site list.</summary>
    internal (int Ok, int Shown) SecurityFor(VirtualHost host)
    {
        bool shieldOnServer = ShieldActive();
        // The row score: applicable items that are ok, out of applicable items.
        System.Collections.Generic.List<SecurityItem> shown =
            SiteSecurity.Inspect(host, shieldOnServer).Where(i => i.Applies).ToList();
        return (shown.Count(i => i.IsOk), shown.Count);
    }

    private async System.Threading.Tasks.Task FixAsync(SecurityRow? row)
    {
        VirtualHost? host = _securityHost;
        if (row is null || host is null)
        {
            return;
        }

        // "secrets", "headers" and "banners" are handled by turning the shield on; "debug" edits
        // the project's environment file; "root" hands over to the folder choice; other keys only
        // reload.
        switch (row.Key)
        {
            case "secrets":
            case "headers":
            case "banners":
                await SetShieldAsync(true);
                break;
            case "debug":
                // Detail holds the environment file's path; after a successful change the Laravel
                // config cache is rebuilt, but only when one already exists.
                if (row.Item.Detail is { } env && Poodle.Core.Services.SiteSecurity.TurnOffLaravelDebug(env))
                {
                    SecurityMessage = Localized("Str.Sec.DebugDone",
                        "APP_DEBUG=false is set (a copy of .env was kept as .env.poodle.bak). Error pages no longer show code or settings.");
                    if (PhpFor(host) is { } php)
                    {
                        await RefreshLaravelCacheAsync(php, SystemIO.Path.GetDirectoryName(env)!);
                    }
                }
                break;
            case "root":
                // The folder visitors see is picked where the site itself is
                // chosen, so the panel closes for it.
                IsSecurityOpen = false;
                if (_securityRow is UltraSiteRow routeRow)
                {
                    await ChangeRouteRootAsync(routeRow);
                }
                else
                {
                    EditHostRootCommand.Execute(null);
                }
                // Returns before the reload because the panel is closed.
                return;
        }

        // A missed setting is turned on; a finding needing a person is shown.
        LoadSecurity();
    }

    private static async System.Threading.Tasks.Task RefreshLaravelCacheAsync(PhpVersion php, string project)
    {
        // A project without a cached config is left uncached.
        if (!SystemIO.File.Exists(SystemIO.Path.Combine(project, "bootstrap", "cache", "config.php")))
        {
            return;
        }

        await Poodle.Core.Services.SiteBooster.LaravelCacheAsync(php, project);
    }

    private async System.Threading.Tasks.Task SetShieldAsync(bool on)
    {
        IsSecurityBusy = true;
        try
        {
            // The setting is saved first; a running server is then restarted, a stopped one has
            // the shield written directly.
            _settings.Current.PublicShield = on;
            _settings.Save();

            // With Apache the shield is a file, so the server only loads it at
            // the next start - and a Stop/Start is needed rather than a reload.
            var apache = _orchestrator[ServiceKind.Apache];
            SecurityMessage = Localized("Str.Boost.Restarting", "Restarting the web server…");
            var before = apache.Current;
            if (before.State == Poodle.Core.Models.ServiceState.Running)
            {
                await apache.RestartAsync().ConfigureAwait(true);
                // Only turning on is rolled back; a failed restart while turning off leaves the
                // setting off.
                if (apache.Current.State != Poodle.Core.Models.ServiceState.Running && on)
                {
                    // A broken directive file must not take sites offline.
                    _settings.Current.PublicShield = false;
                    _settings.Save();
                    await apache.RestartAsync().ConfigureAwait(true);
                    SecurityMessage = Localized("Str.Sec.RolledBack",
                        "Apache did not start with Public Shield, so it was turned off again. The details are in poodle.log.");
                    LoadSecurity();
                    return;
                }
            }
            else if (ApacheRoot() is { } root)
            {
                Poodle.Core.Services.PublicShield.Apply(root, on);
            }

            SecurityMessage = on
                ? Localized("Str.Sec.ShieldOn", "Public Shield is on for every published site. Requests from this computer are not changed.")
                : Localized("Str.Sec.ShieldOff", "Public Shield is off: the internet sees the sites exactly as this computer does.");
            LoadSecurity();
        }
        finally
        {
            IsSecurityBusy = false;
        }
    }

    /// <summary>Asks the public address for secret files, exactly like a
    /// visitor would.</summary>
    private async System.Threading.Tasks.Task CheckFromInternetAsync()
    {
        // The target is the row's live address or the single site's public address; in the
        // multi-site mode without a row there is nothing to probe.
        string? target = _securityRow?.Url ?? (IsUltraMode ? null : PublicUrl);
        if (string.IsNullOrEmpty(target))
        {
            SecurityMessage = Localized("Str.Sec.NotLive", "Publish the site first: the check asks its public address, the way anyone on the internet would.");
            return;
        }

        IsSecurityBusy = true;
        ProbeLines.Clear();
        SecurityMessage = Localized("Str.Sec.Checking", "Asking the public address for secret files…");
        try
        {
            var leaks = await SiteSecurity.ProbeAsync(target);
            foreach (var leak in leaks)
            {
                // Status per path: readable, "no answer" for status 0, or the status code followed
                // by the not-reachable text.
                string status = leak.Leaked
                    ? Localized("Str.Sec.Leaked", "READABLE - fix now")
                    : leak.Status == 0 ? Localized("Str.Sec.NoAnswer", "no answer") : leak.Status + "  ·  " + Localized("Str.Sec.Safe", "not reachable");
                ProbeLines.Add(new ProbeLine(leak.Path, status, leak.Leaked));
            }

            int bad = leaks.Count(r => r.Leaked);
            SecurityMessage = bad == 0
                ? Localized("Str.Sec.ProbeOk", "Nothing secret could be read from the internet.")
                : string.Format(Localized("Str.Sec.ProbeBad", "{0} secret file(s) can be read from the internet. Turn on Public Shield and choose the folder visitors see."), bad);
        }
        finally
        {
            IsSecurityBusy = false;
            OnPropertyChanged(nameof(HasProbe));
        }
    }

#endregion


#region Multiple sites
    private bool _routesDirty;
    /// <summary>
    /// True while rows are rebuilt or edited in bulk; row change callbacks then neither save nor
    /// mark the tunnel stale.
    /// </summary>
    private bool _rebuildingRoutes;
    private AsyncRelayCommand? _startRow;
    private AsyncRelayCommand? _stopRow;
    private RelayCommand? _autoPick;
    private AsyncRelayCommand? _addRoute;
    private RelayCommand? _removeRoute;
    private AsyncRelayCommand? _routeFolder;
    private AsyncRelayCommand? _routeRoot;
    private RelayCommand? _openRouteFolder;
    private RelayCommand? _routeTerminal;
    private AsyncRelayCommand? _applyRoutes;
    private AsyncRelayCommand? _replaceSite;

    /// <summary>The rows of the Multiple sites table.</summary>
    public ObservableCollection<UltraSiteRow> UltraSites { get; } = new();

    /// <summary>Publishes or stops one row with its own buttons.</summary>
    public AsyncRelayCommand StartRowCommand =>
        _startRow ??= new AsyncRelayCommand((p, _) => StartRowAsync(p as UltraSiteRow), _ => !IsBusy);

    public AsyncRelayCommand StopRowCommand =>
        _stopRow ??= new AsyncRelayCommand((p, _) => StopRowAsync(p as UltraSiteRow), _ => !IsBusy);

    /// <summary>
    /// Publishes one row: a row without a project asks for a folder first, a new tick beyond
    /// MaxSites is refused, then the whole ticked set is published again.
    /// </summary>
    private async System.Threading.Tasks.Task StartRowAsync(UltraSiteRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (!row.HasProject)
        {
            await ChooseRouteFolderAsync(row);
            if (!row.HasProject)
            {
                return;
            }
        }

        if (!row.IsSelected && !CanSelectMore)
        {
            Message = string.Format(Localized("Str.Sec.Limit", "Up to {0} sites can be public at once. Stop one first."), MaxSites);
            return;
        }

        // Ticked without the row's own callback, then saved once through OnRouteChanged.
        row.SelectQuietly();
        OnRouteChanged();
        row.IsWorking = true;
        try
        {
            // StartUltraAsync publishes all ticked rows, not only this one.
            await StartUltraAsync();
        }
        finally
        {
            row.IsWorking = false;
        }
    }

    /// <summary>
    /// Unticks a row and saves. A running tunnel is restarted with the remaining rows, or stopped
    /// when none remain.
    /// </summary>
    private async System.Threading.Tasks.Task StopRowAsync(UltraSiteRow? row)
    {
        if (row is null)
        {
            return;
        }

        row.DeselectQuietly();
        OnRouteChanged();
        if (!IsRunning)
        {
            return;
        }

        row.IsWorking = true;
        try
        {
            if (UltraSites.Any(r => r.IsSelected))
            {
                await StartUltraAsync();
            }
            else
            {
                await StopAsync();
            }
        }
        finally
        {
            row.IsWorking = false;
            SyncUltraLive();
        }
    }

    /// <summary>
    /// The own-domain mode is the multi-site mode; there is no separate switch.
    /// </summary>
    public bool IsUltraMode => IsOwnDomainMode;

    /// <summary>The single-site host picker only applies when one local site is
    /// being published. In Multiple sites, each row uses its own project choice.</summary>
    public bool ShowSinglePicker => !IsUltraMode;
    public int UltraSelectedCount => UltraSites.Count(s => s.IsSelected);
    public bool CanSelectMore => UltraSelectedCount < MaxSites;
    public string UltraCountText => UltraSelectedCount + " / " + MaxSites;
    /// <summary>
    /// With MaxSites 8 and 3 ticked rows, slots 1-3 are used and 4-8 free.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<UltraSlot> UltraSlots
    {
        get
        {
            int used = UltraSelectedCount;
            return Enumerable.Range(1, MaxSites)
                .Select(i => new UltraSlot(i, i <= used, i > used && i <= MaxSites, i > MaxSites))
                .ToList();
        }
    }

    /// <summary>
    /// e.g. "Publish 3 sites" in the multi-site mode with three ticks; otherwise plain "Publish".
    /// </summary>
    public string PublishText => IsUltraMode && UltraSelectedCount > 0
        ? string.Format(Localized("Str.Ultra.PublishN", "Publish {0} sites"), UltraSelectedCount)
        : Localized("Str.PublicServer.Publish", "Publish");

    /// <summary>
    /// Auto-pick needs room and something to add: an unticked row with a project, or a Local Domain
    /// without a row.
    /// </summary>
    public bool CanAutoPick => CanSelectMore &&
        (UltraSites.Any(s => !s.IsSelected && s.HasProject) || UnusedHosts().Any());

    public RelayCommand AutoPickCommand => _autoPick ??= new RelayCommand(AutoPick, () => CanAutoPick && !IsBusy);
    public AsyncRelayCommand AddRouteCommand => _addRoute ??= new AsyncRelayCommand(AddRouteAsync, () => !IsBusy);
    /// <summary>
    /// Removing a row saves the table at once.
    /// </summary>
    public RelayCommand RemoveRouteCommand => _removeRoute ??= new RelayCommand(p =>
    {
        if (p is UltraSiteRow row)
        {
            UltraSites.Remove(row);
            OnRouteChanged();
        }
    }, _ => !IsBusy);
    /// <summary>Points a row at a folder - an existing project becomes a second
    /// private domain of the same project, anything else becomes its own site.</summary>
    public AsyncRelayCommand ChooseRouteFolderCommand => _routeFolder ??=
        new AsyncRelayCommand((p, _) => ChooseRouteFolderAsync(p as UltraSiteRow), _ => !IsBusy);

    /// <summary>Moves an existing Local Domain to another folder of its own
    /// project - the same thing "Fix document root" does for the single site.
    /// The folder used for detection stays fixed; only the document root moves.</summary>
    public AsyncRelayCommand ChangeRouteRootCommand => _routeRoot ??=
        new AsyncRelayCommand((p, _) => ChangeRouteRootAsync(p as UltraSiteRow), _ => !IsBusy);

    public RelayCommand OpenRouteFolderCommand => _openRouteFolder ??=
        new RelayCommand(p => { if (p is UltraSiteRow row && row.Host is { } host) ShellLauncher.OpenFolder(UltraSiteRow.ProjectFolder(host)); });

    /// <summary>Opens a terminal pointed at the project folder of one site.</summary>
    public RelayCommand RouteTerminalCommand => _routeTerminal ??=
        new RelayCommand(p => { if (p is UltraSiteRow row && row.Host is { } host) TerminalRouter.Open(UltraSiteRow.ProjectFolder(host)); });

    /// <summary>True when the table has changes the running tunnel does not use.</summary>
    public bool RoutesDirty
    {
        get => _routesDirty;
        private set
        {
            if (!Set(ref _routesDirty, value))
            {
                return;
            }

            // Apply is enabled only while changes are pending.
            ApplyRoutesCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Applying publishes the whole table again and needs a running tunnel.
    /// </summary>
    public AsyncRelayCommand ApplyRoutesCommand => _applyRoutes ??=
        new AsyncRelayCommand(StartUltraAsync, () => RoutesDirty && !IsBusy && IsRunning);

    public System.Collections.Generic.IEnumerable<UltraSiteRow> LiveSites => UltraSites.Where(s => s.IsLive);
    public bool HasLiveSites => UltraSites.Any(s => s.IsLive);

    public AsyncRelayCommand ReplaceSiteCommand => _replaceSite ??=
        new AsyncRelayCommand((p, _) => ReplaceUltraSiteAsync(p as UltraSiteRow), _ => !IsBusy);

    private void InitUltra()
    {
    }

    /// <summary>
    /// Case-insensitive lookup of a Local Domain by name.
    /// </summary>
    internal VirtualHost? HostFor(string serverName) =>
        Hosts.FirstOrDefault(h => h.ServerName.Equals(serverName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Local Domains the table has no row for.</summary>
    private System.Collections.Generic.IEnumerable<VirtualHost> UnusedHosts() =>
        Hosts.Where(h => !UltraSites.Any(r => r.ServerName.Equals(h.ServerName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// e.g. "shop.test" with base "example.com" gives "shop.example.com"; without a base domain the
    /// result is empty.
    /// </summary>
    private string DefaultAddressFor(string serverName) =>
        BaseDomain.Length == 0 ? string.Empty : DefaultPrefix(serverName) + "." + BaseDomain;

    internal static string CleanAddress(string? value)
    {
        string text = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (text.StartsWith("https://", StringComparison.Ordinal)) text = text[8..];
        if (text.StartsWith("http://", StringComparison.Ordinal)) text = text[7..];
        return text.Trim('/', '.', ' ');
    }

    /// <summary>The saved rows, separated by ';', each as "1|address|host".</summary>
    internal static System.Collections.Generic.List<(bool Selected, string Address, string ServerName)>? ParseRoutes(string? text)
    {
        // Null means the table was never saved, which RebuildUltraRows takes as the cue to
        // migrate; "" yields an empty table.
        if (text is null)
        {
            return null;
        }

        var routes = new System.Collections.Generic.List<(bool, string, string)>();
        foreach (string line in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] part = line.Split('|');
            // Only lines with exactly three parts count: "1|shop.example.com|shop.test" is a
            // ticked row, anything but "1" is unticked, and "1|a|b|c" is dropped.
            if (part.Length == 3)
            {
                routes.Add((part[0] == "1", CleanAddress(part[1]), part[2].Trim()));
            }
        }
        return routes;
    }

    /// <summary>
    /// '|' and ';' are removed from addresses so the text parses back; server names are written as
    /// they are.
    /// </summary>
    internal static string FormatRoutes(System.Collections.Generic.IEnumerable<(bool Selected, string Address, string ServerName)> routes) =>
        string.Join(";", routes.Select(r => (r.Selected ? "1" : "0") + "|" +
            r.Address.Replace("|", "").Replace(";", "") + "|" + r.ServerName));

    /// <summary>
    /// Rebuilds the table from the saved routes, migrating older settings once when none exist.
    /// </summary>
    private void RebuildUltraRows()
    {
        // At most MaxSites rows start ticked.
        int limit = MaxSites;

        var saved = ParseRoutes(_settings.Current.PublicRoutes);

        // Older settings start from the old address + checkbox list, so nobody
        // has to repeat them after updating.
        if (saved is null)
        {
            // Without Local Domains nothing is migrated or saved, so the migration is tried again
            // on a later refresh.
            if (Hosts.Count == 0)
            {
                return;
            }

            var keep = new System.Collections.Generic.HashSet<string>((_settings.Current.PublicUltraSites ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            var map = ReadMap(_settings.Current.PublicSiteAddresses);
            // No old ticks means a first run, where every host up to the limit starts ticked.
            bool firstRun = keep.Count == 0;
            int used = 0;

            saved = [];
            foreach (VirtualHost host in Hosts)
            {
                bool on = (firstRun || keep.Contains(host.ServerName)) && used < limit;
                if (on)
                {
                    used++;
                }

                // A non-empty old saved address wins; otherwise the default from the base domain.
                string address = map.TryGetValue(host.ServerName, out string? savedAddress) && savedAddress.Length > 0
                    ? savedAddress
                    : DefaultAddressFor(host.ServerName);
                saved.Add((on, address, host.ServerName));
            }

            // Saved so the next rebuild takes the normal path.
            _settings.Current.PublicRoutes = FormatRoutes(saved);
            _settings.Save();
        }

        // Rows are added with change callbacks suppressed, so rebuilding neither saves nor marks
        // the tunnel stale.
        _rebuildingRoutes = true;
        try
        {
            UltraSites.Clear();
            int checkedCount = 0;
            foreach ((bool selected, string address, string name) in saved)
            {
                // The limit holds again on load: with ten saved ticks only the first eight stay
                // ticked.
                bool on = selected && checkedCount < limit;
                if (on)
                {
                    checkedCount++;
                }

                UltraSites.Add(new UltraSiteRow(this, name, on, address));
            }
        }
        finally
        {
            _rebuildingRoutes = false;
        }

        // Live URLs are matched to the new rows, then counts and toggles re-announced.
        SyncUltraLive();
        RaiseUltra();
    }

    private void SaveRoutes()
    {
        // Suppressed during bulk edits; their callers save once at the end.
        if (_rebuildingRoutes)
        {
            return;
        }

        _settings.Current.PublicRoutes = FormatRoutes(UltraSites.Select(r => (r.IsSelected, r.Address, r.ServerName)));
        _settings.Save();
    }

    internal void OnRouteChanged()
    {
        if (_rebuildingRoutes)
        {
            return;
        }

        SaveRoutes();

        // The running tunnel keeps the table it started with - until it is
        // applied again, live names, old pages and the table can disagree.
        if (IsRunning && IsUltraMode)
        {
            // A live multi-site tunnel keeps its old table, so Apply becomes available.
            RoutesDirty = true;
        }

        RaiseUltra();
    }

    /// <summary>Kept so older callers still compile; routes now have one saved table.</summary>
    internal void OnUltraSelectionChanged() => OnRouteChanged();

    /// <summary>
    /// Same "key=value;…" format and rules as ReadPrefixes.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> ReadMap(string? text)
    {
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (text ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = part.IndexOf('=');
            if (equals > 0)
            {
                map[part[..equals]] = part[(equals + 1)..];
            }
        }
        return map;
    }

    private void RaiseUltra()
    {
        OnPropertyChanged(nameof(IsUltraMode));
        OnPropertyChanged(nameof(ShowSinglePicker));
        OnPropertyChanged(nameof(UltraSelectedCount));
        OnPropertyChanged(nameof(CanSelectMore));
        OnPropertyChanged(nameof(UltraCountText));
        OnPropertyChanged(nameof(UltraSlots));
        OnPropertyChanged(nameof(PublishText));
        OnPropertyChanged(nameof(CanAutoPick));
        AutoPickCommand.RaiseCanExecuteChanged();
        ApplyRoutesCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(LiveSites));
        OnPropertyChanged(nameof(HasLiveSites));
        foreach (UltraSiteRow row in UltraSites)
        {
            // Each row re-reads whether its tick can still change.
            row.RaiseToggle();
        }
        StartCommand.RaiseCanExecuteChanged();
    }

    private void AutoPick()
    {
        // Ticks the unticked rows that have a project, then adds the Local
        // Domains the table has no row for, while there is room.
        _rebuildingRoutes = true;
        try
        {
            // Rows are ticked in table order while there is room, and a row without an address
            // gets the default one; a copied list is iterated because ticking changes the filter's
            // result.
            foreach (UltraSiteRow row in UltraSites.Where(s => !s.IsSelected && s.HasProject).ToList())
            {
                if (!CanSelectMore)
                {
                    break;
                }

                if (row.Address.Length == 0)
                {
                    row.Address = DefaultAddressFor(row.ServerName);
                }

                row.SelectQuietly();
            }

            // Local Domains without a row are then added as ticked rows with default addresses,
            // again only while there is room.
            foreach (VirtualHost host in UnusedHosts().ToList())
            {
                if (!CanSelectMore)
                {
                    break;
                }

                UltraSites.Add(new UltraSiteRow(this, host.ServerName, true, DefaultAddressFor(host.ServerName)));
            }
        }
        finally
        {
            _rebuildingRoutes = false;
        }

        // One save and one re-announcement for the whole pick.
        OnRouteChanged();
    }

    /// <summary>
    /// Adds an empty row and asks for its folder at once; a cancelled or failed choice removes the
    /// row again.
    /// </summary>
    private async System.Threading.Tasks.Task AddRouteAsync()
    {
        // Appears at once with a "choose a project" note and no local site
        // until one is chosen.
        var row = new UltraSiteRow(this, string.Empty, false, string.Empty);
        _rebuildingRoutes = true;
        try
        {
            // Added with callbacks suppressed; OnRouteChanged then saves once.
            UltraSites.Add(row);
        }
        finally
        {
            _rebuildingRoutes = false;
        }

        OnRouteChanged();
        // The row's position is remembered because the folder choice may rebuild every row.
        int index = UltraSites.Count - 1;
        await ChooseRouteFolderAsync(row);

        // The table re-builds its rows whenever the collection changes, so
        // the instance added above may be gone by now - the position still
        // names the row whose folder was (or was not) chosen.
        UltraSiteRow? current = index < UltraSites.Count ? UltraSites[index] : null;
        if (current is null)
        {
            return;
        }

        // A row still without a project after the dialog is removed.
        if (!current.HasProject)
        {
            UltraSites.Remove(current);
            OnRouteChanged();
            return;
        }

        // The new row is ticked only while there is room; otherwise it stays unticked.
        if (CanSelectMore)
        {
            current.IsSelected = true;
        }
    }

    /// <summary>Asks for a folder, detects the project there and gives the row
    /// its own Local Domain - so every row is a normal, complete Multiple
    /// sites entry instead of a hostname that has to be picked from a list.</summary>
    private async System.Threading.Tasks.Task ChooseRouteFolderAsync(UltraSiteRow? row)
    {
        if (row is null)
        {
            return;
        }

        // The dialog opens next to the row's current project folder when it has one.
        string? current = row.Host is { } existing ? SystemIO.Path.GetDirectoryName(UltraSiteRow.ProjectFolder(existing)) : null;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Localized("Str.Project.PickTitle", "Choose the project folder"),
            InitialDirectory = current ?? string.Empty,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string folder = dialog.FolderName;
        FrameworkInfo? info = FrameworkDetector.Identify(folder);
        System.Collections.Generic.IReadOnlyList<RootCandidate> candidates = DocumentRootChooser.Candidates(folder, info);
        // The recommended root first, else the first candidate; with none the row shows an error.
        RootCandidate? root = candidates.FirstOrDefault(c => c.IsRecommended) ?? candidates.FirstOrDefault();
        if (root is null)
        {
            row.Error = Localized("Str.Project.ChooseRoot", "Choose the folder visitors should see.");
            return;
        }

        // Picking another folder changes the row (and the generated Local
        // Domain), so it starts as not published and is read from the list.
        int index = UltraSites.IndexOf(row);

        IsBusy = true;
        try
        {
            // Creates or reuses the folder's Local Domain; on failure Message holds the reason.
            VirtualHost? host = await EnsureHostForFolderAsync(folder, root.Path, info?.Key ?? "folder");
            if (host is null)
            {
                return;
            }

            // The rows may have been rebuilt by the host reload, so the row now at the old
            // position is used when it exists.
            UltraSiteRow live = index >= 0 && index < UltraSites.Count ? UltraSites[index] : row;
            live.ServerName = host.ServerName;
            if (live.Address.Length == 0 && BaseDomain.Length > 0)
            {
                // A row without an address gets the folder name's first label under the base
                // domain, e.g. folder "shop" gives "shop.example.com".
                live.Address = DefaultPrefix(new SystemIO.DirectoryInfo(folder).Name) + "." + BaseDomain;
            }

            live.RaiseProject();
            // A root that shows the whole project folder is allowed but flagged on the row.
            if (root.ExposesSource)
            {
                live.Error = Localized("Str.Routes.RootWarn", "Visitors would see the whole project folder (.env, source). Change the folder they see if that is not intended.");
            }

            // Confirms the address, or the local name without one, together with the folder name
            // and the root relative to it.
            Message = string.Format(Localized("Str.Routes.FolderSet", "{0} now serves {1} ({2})."),
                live.Address.Length > 0 ? live.Address : host.ServerName, new SystemIO.DirectoryInfo(folder).Name, root.Relative);
        }
        finally
        {
            IsBusy = false;
            RaiseCommands();
        }
    }

    /// <summary>
    /// Moves a row's Local Domain to another folder inside its project; the project folder and
    /// detection stay the same.
    /// </summary>
    private async System.Threading.Tasks.Task ChangeRouteRootAsync(UltraSiteRow? row)
    {
        VirtualHost? host = row?.Host;
        if (host is null)
        {
            return;
        }

        string projectFolder = UltraSiteRow.ProjectFolder(host);
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Localized("Str.Project.PickRoot", "Choose the folder visitors should see"),
            InitialDirectory = projectFolder,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A folder outside the project is refused on the row.
        if (!DocumentRootChooser.IsInside(projectFolder, dialog.FolderName))
        {
            row!.Error = Localized("Str.Project.RootOutside", "The document root has to be the project folder or a folder inside it.");
            return;
        }

        IsBusy = true;
        try
        {
            FrameworkInfo? info = FrameworkDetector.Identify(projectFolder);
            // The result is not checked, and a failure leaves its reason in Message. The framework
            // key comes from detection, then the host's stored one, then "folder".
            await EnsureHostForFolderAsync(projectFolder, SystemIO.Path.GetFullPath(dialog.FolderName).TrimEnd('\\', '/'),
                info?.Key ?? host.Framework ?? "folder");
            // Every row reads its project again because the host reload may have changed their
            // Local Domains.
            foreach (UltraSiteRow other in UltraSites)
            {
                other.RaiseProject();
            }

            // The published sites serve whatever the names say now - a running
            // publish is stale until it is applied again.
            if (IsRunning && IsUltraMode)
            {
                RoutesDirty = true;
            }
        }
        finally
        {
            IsBusy = false;
            RaiseCommands();
        }
    }

    /// <summary>Reads which table rows the running publish actually includes,
    /// so the page stops offering "Replace" against them.</summary>
    private void SyncUltraLive()
    {
        // Maps each published host to its URL, ignoring case; with the tunnel stopped the map
        // stays empty and every row loses its URL.
        var live = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_tunnel.IsRunning)
        {
            foreach (PublishedSite site in _tunnel.PublishedSites)
            {
                if (Uri.TryCreate(site.Url, UriKind.Absolute, out var uri))
                {
                    live[uri.Host] = site.Url;
                }
            }
        }

        foreach (UltraSiteRow row in UltraSites)
        {
            // A row is live when its hostname appears among the published sites.
            row.Url = row.Hostname is not null && live.TryGetValue(row.Hostname, out string? url) ? url : null;
        }

        OnPropertyChanged(nameof(LiveSites));
        OnPropertyChanged(nameof(HasLiveSites));
    }

    /// <summary>
    /// Multi-site publish: checks every ticked row, starts the server, applies the shield, probes
    /// each site locally, then asks the tunnel service to publish the answering ones in one call.
    /// </summary>
    private async System.Threading.Tasks.Task StartUltraAsync()
    {
        if (!IsCloudflareConnected)
        {
            Message = Localized("Str.PublicServer.CfNeedConnect", "Connect your Cloudflare account first (the Connect button), then press Start again.");
            return;
        }

        // At most MaxSites ticked rows, in table order.
        var chosen = UltraSites.Where(s => s.IsSelected).Take(MaxSites).ToList();
        if (chosen.Count == 0)
        {
            Message = Localized("Str.Ultra.ChooseSites", "Choose the sites to publish.");
            return;
        }

        // Every chosen row is checked before anything is created or talks to
        // Cloudflare - a missing folder or a wrong name has to point at its
        // own row straight away, not surface after a slow provisioning.
        foreach (UltraSiteRow row in UltraSites)
        {
            // Errors are cleared on every row, ticked or not, so messages from a previous run
            // vanish.
            row.Error = null;
        }

        foreach (UltraSiteRow row in chosen.Where(r => !r.HasProject))
        {
            row.Error = Localized("Str.Routes.NoProject", "Choose the project this domain serves.");
        }

        foreach (UltraSiteRow row in chosen.Where(r => r.HasProject && r.Hostname is null))
        {
            row.Error = Localized("Str.Routes.BadAddress", "Type the full address, for example shop.example.com.");
        }

        // Rows with no project or an unusable address are dropped after being marked; if none
        // remain, nothing starts.
        chosen = chosen.Where(r => r.HasProject && r.Hostname is not null).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        IsBusy = true;
        PublicUrl = null;
        Message = Localized("Str.Ultra.Starting", "Starting the local web server…");

        try
        {
            if (!await _orchestrator.EnsureRunningAsync(ServiceKind.Apache).ConfigureAwait(true))
            {
                Message = "The local web server could not be started, so there is nothing to publish.";
                return;
            }

            Message = Localized("Str.Sec.Preparing", "Making sure Public Shield protects the site…");
            await EnsureProtectionAsync().ConfigureAwait(true);

            // All sites share the loopback origin built from the first row's host; each distinct
            // Local Domain is then probed in parallel with its own name as Host header.
            string origin = BuildLoopbackOrigin(chosen[0].Host!);
            (string ServerName, (bool Ok, string Message) Probe)[] probes = await System.Threading.Tasks.Task.WhenAll(
                chosen.Select(r => r.ServerName).Distinct(StringComparer.OrdinalIgnoreCase).Select(async n =>
                    (n, await ProbeOriginAsync(origin, n).ConfigureAwait(false)))).ConfigureAwait(true);
            // Failed probes are keyed by name, so every row for that Local Domain gets the reason.
            var failed = probes.Where(p => !p.Probe.Ok).ToDictionary(p => p.ServerName, p => p.Probe.Message, StringComparer.OrdinalIgnoreCase);
            foreach (UltraSiteRow row in chosen.Where(r => failed.ContainsKey(r.ServerName)))
            {
                row.Error = failed[row.ServerName];
            }

            var alive = chosen.Where(r => !failed.ContainsKey(r.ServerName)).ToList();
            if (alive.Count == 0)
            {
                Message = Localized("Str.Ultra.NoneLocal", "None of the chosen sites answered locally. Check them in Local Domains.");
                return;
            }

            var routes = alive.Select(row => new NamedSite(row.Address, row.ServerName,
                    row.Address.Count(c => c == '.') == 1 ? new[] { "www." + row.Address } : null)).ToList();

            _tunnel.FastOrigin = _settings.Current.PublicSpeedBoost;
            MultiPublishResult result = await _tunnel.StartCustomDomainsAsync(origin, routes,
                maxNames: MaxSites,
                onStep: step => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Message = step)).ConfigureAwait(true);

            // Name problems point at their own row instead of a page message.
            foreach (Poodle.Core.Services.SiteFailure failure in result.Failed)
            {
                // Failures are matched to rows by hostname, ignoring case; a failure with no
                // matching row is skipped.
                UltraSiteRow? row = UltraSites.FirstOrDefault(r => string.Equals(r.Hostname, failure.Hostname, StringComparison.OrdinalIgnoreCase));
                if (row is null)
                {
                    continue;
                }

                row.Error = failure.Code switch
                {
                    "dns_exists" => string.Format(Localized("Str.Ultra.Taken", "{0} already points somewhere else."), failure.Hostname),
                    "duplicate" => string.Format(Localized("Str.Ultra.Duplicate", "{0} is used by another site in the list."), failure.Hostname),
                    "wrong_zone" => string.Format(Localized("Str.Ultra.WrongZone", "{0} is not on the connected Cloudflare domain. Add a DNS token to use other domains."), failure.Hostname),
                    _ => failure.Message,
                };
                row.ErrorCode = failure.Code;
            }

            SyncUltraLive();
            // The running table now matches the saved one.
            RoutesDirty = false;
            // The page's single address is the first published site's URL, or null.
            PublicUrl = result.Published.FirstOrDefault()?.Url;
            // e.g. "3 of 4 sites are public" when one of four checked rows failed its local probe;
            // the total counts the checked rows, not only those that answered.
            Message = result.Ok
                ? string.Format(Localized("Str.Ultra.Published", "{0} of {1} sites are public."), result.Published.Count, chosen.Count)
                : result.Message;

            if (result.Ok)
            {
                _notifier.Info("Public Server", string.Join("\n", result.Published.Select(p => p.Url)));
            }
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsRunning));
            RaiseCommands();
            RaiseUltra();
        }
    }

    /// <summary>
    /// Points one row's taken name at the named tunnel, then publishes every ticked row again;
    /// problems are written to the row, not the page.
    /// </summary>
    private async System.Threading.Tasks.Task ReplaceUltraSiteAsync(UltraSiteRow? row)
    {
        string? host = row?.Hostname;
        if (host is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            (string? tunnelId, string tunnelDetail) = await _tunnel.PrepareNamedTunnelAsync().ConfigureAwait(true);
            if (tunnelId is null)
            {
                row!.Error = tunnelDetail;
                return;
            }

            (Poodle.Core.Services.DnsResult zoneResult, Poodle.Core.Services.DnsZone? zone) =
                await _dns.FindZoneAsync(host).ConfigureAwait(true);

            if (zone is null)
            {
                // A zone hidden for lack of access also raises the DNS token prompt.
                DnsNeedsToken = zoneResult.Code == "no_access";
                row!.Error = DnsFailure(zoneResult);
                return;
            }

            Poodle.Core.Services.DnsResult point = await _dns.PointToTunnelAsync(zone, host, tunnelId).ConfigureAwait(true);
            if (!point.Ok)
            {
                row!.Error = DnsFailure(point);
                return;
            }

            row!.Error = null;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after finally has released busy, since StartUltraAsync manages busy itself; the
        // early returns above skip it.
        await StartUltraAsync().ConfigureAwait(true);
    }
#endregion

    /// <summary>
    /// Record types offered by the type buttons; EditContentHint and EditCanProxy cover the same
    /// set.
    /// </summary>
    public static string[] DnsTypes { get; } = ["A", "AAAA", "CNAME", "TXT", "MX"];
}
