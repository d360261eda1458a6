/*
 * Runs a dashboard of local sites. MonitorViewModel loads enabled virtual hosts into
 * SiteCardViewModel cards and mirrors the tunnel's published sites into link cards. While the page
 * is visible, it restarts a SiteMonitor each time those sets change. Monitor ticks are moved onto
 * the UI dispatcher and pushed into each card, which keeps a rolling 60-sample history and turns
 * it into frozen point collections for sparkline graphs. Each card's boost command opens a
 * per-site panel that measures speed, applies PHP tuning and an optional Laravel cache, measures
 * again and shows the before and after values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Poodle.App.Mvvm;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// Bir dilin menüdeki satırı.
/// </summary>
public sealed class LanguageMenuItem : ObservableObject
{
    /// <summary>
    /// Backing field for IsCurrent; Set handles the change notification, so a menu template can
    /// bind to this flag.
    /// </summary>
    private bool _isCurrent;

    public LanguageMenuItem(string key, string name, string code)
    {
        Key = key;
        Name = name;
        Code = code;
    }

    public string Key { get; }

    public string Name { get; }

    /// <summary>Kısa dil kodu (TR, EN).</summary>
    public string Code { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => Set(ref _isCurrent, value);
    }
}

/// <summary>
/// Wraps a BoostItem. Every property reads Item on each access and raises no notifications of its
/// own, so a changed item appears only when LoadBoostRows builds new rows.
/// </summary>
public sealed class BoostRow : ObservableObject
{
    public BoostRow(BoostItem item) => Item = item;

    public BoostItem Item { get; }

    public string Key => Item.Key;

    public bool IsOn => Item.IsOn;

    public bool Available => Item.Available;

    /// <summary>
    /// Resource key is "Str.Boost." plus the item key, e.g. "Str.Boost.laravel_cache". When no such
    /// string resource exists, the raw key is shown.
    /// </summary>
    public string Title => Localized("Str.Boost." + Item.Key, Item.Key);

    public string Hint => Localized("Str.Boost." + Item.Key + ".Hint", string.Empty);

    /// <summary>
    /// Any scope not listed here, including null, falls into the last arm and is described as
    /// affecting every site on this PHP.
    /// </summary>
    public string ScopeText => Item.Scope switch
    {
        "site" => Localized("Str.Boost.ScopeSite", "this project"),
        "server" => Localized("Str.Boost.ScopeServer", "every site"),
        "tunnel" => Localized("Str.Boost.ScopeTunnel", "the tunnel"),
        "database" => Localized("Str.Boost.ScopeDb", "the database"),
        _ => Localized("Str.Boost.ScopePhp", "every site on this PHP"),
    };

    /// <summary>
    /// For the laravel_cache row, Detail holds the project path that RunBoostAsync and
    /// UndoLaravelCacheAsync pass to SiteBooster.LaravelCacheAsync, so it is kept out of the
    /// display.
    /// </summary>
    public string? Detail => Item.Key == "laravel_cache" ? null : Item.Detail;

    /// <summary>
    /// Returns the fallback when there is no running Application, no resource with that key, or a
    /// resource that is not a string.
    /// </summary>
    private static string Localized(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}

/// <summary>
/// Serves two roles that share the Cards collection: the live monitor page, and the boost panel
/// opened from one card at a time.
/// </summary>
public sealed class MonitorViewModel : ObservableObject, ILazyPage
{
    /// <summary>Web sitesi kartında hızlandırma penceresi.</summary>
    public ObservableCollection<BoostRow> BoostRows { get; } = new();

    /// <summary>Şu an hangi sitenin kartı açık. Bir tane — bir site aynı anda
    /// iki yerden ayarlanmaz.</summary>
    private SiteCardViewModel? _boostCard;
    /// <summary>
    /// IsBoostOpen is derived from this field, so it is re-raised only when Set reports an actual
    /// change. Setting null closes the panel.
    /// </summary>
    public SiteCardViewModel? BoostCard { get => _boostCard; private set { if (Set(ref _boostCard, value)) OnPropertyChanged(nameof(IsBoostOpen)); } }
    public bool IsBoostOpen => _boostCard is not null;

    /// <summary>Çalışırken seçenekler ve kapatma devre dışı kalır.</summary>
    private bool _boosting;
    /// <summary>
    /// Both command guards read IsBoosting, so they are re-evaluated on every change.
    /// CloseBoostCommand instead checks the flag inside its own action.
    /// </summary>
    public bool IsBoosting { get => _boosting; private set { if (Set(ref _boosting, value)) { RunBoostCommand.RaiseCanExecuteChanged(); UndoLaravelCacheCommand.RaiseCanExecuteChanged(); } } }

    private string? _boostMessage;
    public string? BoostMessage { get => _boostMessage; private set => Set(ref _boostMessage, value); }

    private string? _boostResult;
    /// <summary>"33 ms → 13 ms" biçiminde öncesi ve sonrası.</summary>
    public string? BoostResult { get => _boostResult; private set { if (Set(ref _boostResult, value)) OnPropertyChanged(nameof(HasBoostResult)); } }
    /// <summary>
    /// Tells the view whether a before/after line exists. It goes back to false when a run starts
    /// or a panel opens.
    /// </summary>
    public bool HasBoostResult => _boostResult is not null;

    private bool _boostImproved;
    /// <summary>
    /// True only when ShowResult saw a drop of more than 3 percent.
    /// </summary>
    public bool BoostImproved { get => _boostImproved; private set => Set(ref _boostImproved, value); }

    /// <summary>Kullanılabilir kalemlerin hepsi açık mı.</summary>
    public bool AllBoosted => BoostRows.Count > 0 && BoostRows.Where(r => r.Available).All(r => r.IsOn);

    /// <summary>
    /// AllBoosted and this property are computed on demand, which is why LoadBoostRows raises their
    /// change notifications after rebuilding the rows.
    /// </summary>
    public bool HasLaravelCache => Enumerable.Any(BoostRows, r => r.Key == "laravel_cache" && r.IsOn);

    /// <summary>
    /// A close request during a run is ignored, so the card being boosted stays in place until the
    /// run ends.
    /// </summary>
    public RelayCommand CloseBoostCommand => _closeBoost ??= new RelayCommand(() => { if (!IsBoosting) BoostCard = null; });
    private RelayCommand? _closeBoost;

    /// <summary>
    /// Commands are built lazily on first access. A run needs an open card and no run already in
    /// progress.
    /// </summary>
    public AsyncRelayCommand RunBoostCommand => _runBoost ??= new AsyncRelayCommand(RunBoostAsync, () => !IsBoosting && BoostCard is not null);
    private AsyncRelayCommand? _runBoost;

    public AsyncRelayCommand UndoLaravelCacheCommand => _undoLaravel ??= new AsyncRelayCommand(UndoLaravelCacheAsync, () => !IsBoosting && HasLaravelCache);
    private AsyncRelayCommand? _undoLaravel;

    /// <summary>
    /// Set only through InitBoost, which the constructor calls first. PhpFor dereferences it with
    /// the null-forgiving operator.
    /// </summary>
    private IPhpManager? _php;

    internal void InitBoost(IPhpManager php)
    {
        _php = php;
    }

    /// <summary>Sitenin kendi sürümü, yoksa aktif.</summary>
    private PhpVersion? PhpFor(VirtualHost host)
    {
        // A blank host.PhpVersion, or one matching neither Version nor FullVersion of an installed
        // build, falls back to the active build. That may itself be null.
        var php = !string.IsNullOrWhiteSpace(host.PhpVersion)
            ? _php!.Versions.FirstOrDefault(v => v.Version == host.PhpVersion || v.FullVersion == host.PhpVersion)
            : null;
        return php ?? _php!.Active;
    }

    /// <summary>
    /// Clears the message and result left by the previous site before loading this site's rows.
    /// </summary>
    internal void OpenBoost(SiteCardViewModel card)
    {
        BoostCard = card;
        BoostMessage = null;
        BoostResult = null;
        LoadBoostRows();
    }

    /// <summary>
    /// Clearing first means a closed panel, where BoostCard is null, ends with no rows at all.
    /// </summary>
    private void LoadBoostRows()
    {
        BoostRows.Clear();
        if (BoostCard is null)
        {
            return;
        }
        foreach (var item in SiteBooster.Inspect(PhpFor(BoostCard.Host), BoostCard.Host))
        {
            BoostRows.Add(new BoostRow(item));
        }
        OnPropertyChanged(nameof(AllBoosted));
        OnPropertyChanged(nameof(HasLaravelCache));
        UndoLaravelCacheCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Bu sitenin yerel adresi.</summary>
    private string Origin(VirtualHost host)
    {
        var port = _orchestrator[ServiceKind.Apache].Definition.Port;
        return $"http://127.0.0.1:{(port > 0 ? port : host.Port > 0 ? host.Port : 80)}/";
    }

    private async System.Threading.Tasks.Task RunBoostAsync()
    {
        // The card is captured once so that every step of the run works on the same site, even if
        // BoostCard changes meanwhile.
        var card = BoostCard;
        if (card is null)
        {
            return;
        }
        var php = PhpFor(card.Host);
        // Set before the try block; the finally block clears it on every path, including the early
        // returns.
        IsBoosting = true;
        BoostResult = null;
        try
        {
            // Önce mevcut hız — öncesi olmadan "hızlandırdım" demenin anlamı yok.
            BoostMessage = Localized("Str.Boost.Measuring", "Measuring the speed now…");
            // A before measurement needs a running server. If Apache cannot be started, the run
            // stops with only that message.
            if (!await _orchestrator.EnsureRunningAsync(ServiceKind.Apache).ConfigureAwait(true))
            {
                BoostMessage = Localized("Str.Boost.NoServer", "The web server could not be started.");
                return;
            }
            var before = await SiteBooster.MeasureAsync(Origin(card.Host), card.ServerName).ConfigureAwait(true);

            var applied = new List<string>();
            string? laravelFailed = null;
            // Snapshot of the items loaded when the panel opened. `applied` is handed to ApplyPhp,
            // and its final count chooses the closing message.
            var rows = BoostRows.Select(r => r.Item).ToList();

            if (php is not null)
            {
                BoostMessage = Localized("Str.Boost.Tuning", "Tuning PHP…");
                bool write;
                // The ini work runs on the thread pool. Any exception ends the run with its
                // message and no after measurement. A true result triggers the Apache restart
                // below.
                try { write = await Task.Run(() => SiteBooster.ApplyPhp(php, rows, applied)).ConfigureAwait(true); }
                catch (Exception ex)
                {
                    BoostMessage = Localized("Str.Boost.IniFailed", "php.ini could not be changed: ") + ex.Message;
                    return;
                }
                if (write)
                {
                    BoostMessage = Localized("Str.Boost.Restarting", "Restarting the web server…");
                    await _orchestrator[ServiceKind.Apache].RestartAsync().ConfigureAwait(true);
                }
            }

            // Laravel önbelleği: php artisan optimize.
            if (php is not null && rows.Find(r => r.Key == "laravel_cache") is { IsOn: false, Detail: { } detail })
            {
                BoostMessage = Localized("Str.Boost.Laravel", "Caching Laravel's config, routes and views…");
                var (done, output) = await SiteBooster.LaravelCacheAsync(php, detail).ConfigureAwait(true);
                if (done)
                {
                    applied.Add("laravel_cache");
                }
                else
                {
                    // Only the last line of the artisan output is appended to the failure text.
                    laravelFailed = Localized("Str.Boost.LaravelFailed", "php artisan optimize failed: ") + output.Split('\n').LastOrDefault();
                }
            }

            // Sonrası — kısa bir beklemeden sonra yeniden ölçülür.
            BoostMessage = Localized("Str.Boost.Measuring", "Measuring the speed now…");
            await System.Threading.Tasks.Task.Delay(800).ConfigureAwait(true);
            var after = await SiteBooster.MeasureAsync(Origin(card.Host), card.ServerName).ConfigureAwait(true);

            // Rows are rebuilt so they show the new state. The Laravel failure is assigned after
            // ShowResult, so it replaces ShowResult's message.
            LoadBoostRows();
            ShowResult(before, after, applied.Count);
            if (laravelFailed is not null)
            {
                BoostMessage = laravelFailed;
            }
        }
        finally
        {
            IsBoosting = false;
        }
    }

    private void ShowResult(double? before, double? after, int applied)
    {
        // Below 10 ms one decimal is kept, otherwise none: 9.46 gives "9.5 ms", 33.4 gives "33
        // ms", and null gives "—".
        string Ms(double? v) => v is { } x ? x.ToString(x < 10 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " ms" : "—";

        if (before is { } b && after is { } a && b > 0)
        {
            // Percent change from before. For before 33 and after 13: (13−33)/33×100 ≈ −60.6, so
            // the result is improved and reads "33 ms  →  13 ms  (−61%)". Changes under 1 percent
            // get no suffix.
            var delta = (a - b) / b * 100;
            BoostImproved = delta < -3;   // %3'ten azı gürültüdür, zafer ilan edilmez
            BoostResult = $"{Ms(b)}  →  {Ms(a)}"
                + (Math.Abs(delta) >= 1 ? $"  ({(delta < 0 ? "−" : "+")}{Math.Abs(delta):0}%)" : string.Empty);
        }
        else
        {
            // A missing measurement, or a before of zero, gives no percentage and never counts as
            // improved.
            BoostImproved = false;
            BoostResult = $"{Ms(before)}  →  {Ms(after)}";
        }

        // Zero applied changes means every item was already on.
        BoostMessage = applied == 0
            ? Localized("Str.Boost.Nothing", "Everything was already on. The speed now is the project's own code and database.")
            : Localized("Str.Boost.Done", "Done. Changes to your code still show up at once.");
    }

    /// <summary>
    /// Needs an open card, a build of PHP and a project path from the laravel_cache row. Otherwise
    /// it does nothing. The third argument of true asks LaravelCacheAsync for the clearing run; on
    /// failure its raw output is shown.
    /// </summary>
    private async System.Threading.Tasks.Task UndoLaravelCacheAsync()
    {
        if (BoostCard is null || PhpFor(BoostCard.Host) is not { } php)
        {
            return;
        }
        var project = BoostRows.FirstOrDefault(r => r.Key == "laravel_cache")?.Item.Detail;
        if (project is null)
        {
            return;
        }
        IsBoosting = true;
        try
        {
            var (ok, output) = await SiteBooster.LaravelCacheAsync(php, project, true).ConfigureAwait(true);
            BoostMessage = ok
                ? Localized("Str.Boost.Undone", "Laravel's caches were cleared (php artisan optimize:clear).")
                : output;
            LoadBoostRows();
        }
        finally
        {
            IsBoosting = false;
        }
    }

    /// <summary>
    /// Cards holds only enabled hosts and is rebuilt on each reload. Links follows the tunnel's
    /// published list.
    /// </summary>
    public ObservableCollection<SiteCardViewModel> Cards { get; } = new();
    public ObservableCollection<LinkCardViewModel> Links { get; } = new();
    private readonly IVirtualHostManager _hosts;
    private readonly SiteMonitor _monitor;
    private readonly ServiceOrchestrator _orchestrator;
    private readonly PublicTunnelService _tunnel;
    /// <summary>
    /// _visible gates Restart and tick handling. _loaded makes the first load happen only once.
    /// </summary>
    private bool _visible;
    private bool _loaded;
    private string _ramText = "—";
    private bool _requestsAvailable = true;

    public MonitorViewModel(
        IVirtualHostManager hosts,
        SiteMonitor monitor,
        ServiceOrchestrator orchestrator,
        PublicTunnelService tunnel,
        IPhpManager php)
    {
        // Must come first, because boost code uses _php without a null check.
        InitBoost(php);
        _hosts = hosts;
        _monitor = monitor;
        _orchestrator = orchestrator;
        _tunnel = tunnel;
        RefreshCommand = new AsyncRelayCommand(ReloadAsync);

        // Both handlers touch observable collections, so the tunnel handler posts its work to the
        // UI dispatcher, as OnTick does.
        _monitor.Ticked += OnTick;
        _tunnel.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { SyncPublic(); Restart(); });
    }

    public bool HasLinks => Links.Count > 0;
    public AsyncRelayCommand RefreshCommand { get; }
    public bool HasCards => Cards.Count > 0;
    public string RamText
    {
        get => _ramText;
        private set => Set(ref _ramText, value);
    }
    public bool RequestsAvailable
    {
        get => _requestsAvailable;
        private set => Set(ref _requestsAvailable, value);
    }

    /// <summary>
    /// _loaded is set before the await, so a second call made during the first load does not start
    /// another reload.
    /// </summary>
    public async System.Threading.Tasks.Task EnsureLoadedAsync()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;
        await ReloadAsync().ConfigureAwait(true);
    }

    public void Show()
    {
        _visible = true;
        // Not awaited. Restart runs at once with the current cards, which may be none on first
        // show, and ReloadAsync calls Restart again when it finishes.
        EnsureLoadedAsync();
        Restart();
    }

    /// <summary>
    /// Ticks already queued on the dispatcher are dropped by OnTick's _visible check.
    /// </summary>
    public void Hide()
    {
        _visible = false;
        _monitor.Stop();
    }

    /// <summary>
    /// ConfigureAwait(true) keeps the continuation on the UI thread, which the collection changes
    /// below require. Each BoostCommand closes over its own card.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadAsync()
    {
        var hosts = await _hosts.LoadAsync().ConfigureAwait(true);
        Cards.Clear();
        foreach (var host in hosts.Where(h => h.Enabled))
        {
            var card = new SiteCardViewModel(host);
            card.BoostCommand = new RelayCommand(() => OpenBoost(card));
            Cards.Add(card);
        }
        OnPropertyChanged(nameof(HasCards));
        SyncPublic();
        Restart();
    }

    /// <summary>Sayfa görünürken izlemeyi güncel siteler ve bağlantılarla yeniden başlatır.</summary>
    private void Restart()
    {
        // Monitoring runs only while the page is shown. Show calls this again on return.
        if (!_visible)
        {
            return;
        }
        // Same port rule as Origin. The disk path is the project path, or the document root when
        // that is blank.
        var port = _orchestrator[ServiceKind.Apache].Definition.Port;
        var sites = Cards.Select(c =>
        {
            // Tüm siteler aynı sunucu sürecinden; öyle olmayan bir host'un
            // kendi portu elimizde varsa onu kullanıyoruz.
            var sitePort = port > 0 ? port : c.Host.Port;
            return new MonitoredSite(
                c.ServerName,
                $"http://127.0.0.1:{(sitePort > 0 ? sitePort : 80)}/",
                string.IsNullOrWhiteSpace(c.Host.ProjectPath) ? c.Host.DocumentRoot : c.Host.ProjectPath);
        }).ToList();
        var links = Links.Select(l => new MonitoredLink(l.Url, l.LocalName)).ToList();
        _monitor.Start(sites, links);
    }

    /// <summary>Bağlantı kartlarını ve sitelerin genel adreslerini tünelin
    /// bildirdiği listeyle eşitler.</summary>
    private void SyncPublic()
    {
        // With the tunnel stopped the list is empty, so every link card is removed and every
        // public URL is cleared.
        var published = _tunnel.IsRunning ? _tunnel.PublishedSites : Array.Empty<PublishedSite>();

        // URLs are compared ignoring case. ToList copies the stale cards first because Links is
        // modified inside the loop.
        foreach (var stale in Links.Where(l => published.All(p => !p.Url.Equals(l.Url, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            Links.Remove(stale);
        }
        foreach (var site in published)
        {
            // Cards whose URL is still published are kept as the same objects. Only new URLs get a
            // card.
            if (Links.All(l => !l.Url.Equals(site.Url, StringComparison.OrdinalIgnoreCase)))
            {
                Links.Add(new LinkCardViewModel(site));
            }
        }
        OnPropertyChanged(nameof(HasLinks));

        // Cards are matched to published sites by ServerName against LocalName, ignoring case. A
        // card with no match gets null, which turns IsPublic off.
        var byLocalName = _tunnel.IsRunning
            ? _tunnel.PublishedSites.ToDictionary(p => p.LocalName, p => p.Url, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>();
        foreach (var card in Cards)
        {
            card.PublicUrl = byLocalName.TryGetValue(card.ServerName, out var url) ? url : null;
        }
    }

    /// <summary>
    /// The tick is handled on the UI dispatcher because it updates bound card properties and
    /// RamText.
    /// </summary>
    private void OnTick(object? sender, MonitorTick tick)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!_visible)
            {
                return;
            }
            // Web server and PHP memory are process-wide, so every card receives the same combined
            // total, not a per-site figure.
            var ram = tick.WebServerBytes + tick.PhpBytes;
            foreach (var card in Cards)
            {
                // A card with no sample in this tick keeps its previous values and graph.
                if (tick.Sites.TryGetValue(card.ServerName, out var sample))
                {
                    card.Apply(sample, ram, tick.RequestsAvailable);
                }
            }
            foreach (var link in Links)
            {
                if (tick.Links.TryGetValue(link.Url, out var sample))
                {
                    link.Apply(sample);
                }
            }
            RequestsAvailable = tick.RequestsAvailable;

            // Produces text such as "Web server 120 MB · PHP 80 MB". The database part is added
            // only when its byte count is positive.
            var summary = string.Format(Localized("Str.Monitor.RamShared", "Web server {0} · PHP {1}"), SiteCardViewModel.Bytes(tick.WebServerBytes), SiteCardViewModel.Bytes(tick.PhpBytes));
            if (tick.DatabaseBytes > 0)
            {
                summary += " · " + Localized("Str.Monitor.Database", "Database") + " " + SiteCardViewModel.Bytes(tick.DatabaseBytes);
            }
            RamText = summary;
        });
    }

    private static string Localized(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}

/// <summary>
/// Holds one site's latest sample and rolling histories. Apply is its only update path.
/// </summary>
public sealed class SiteCardViewModel : ObservableObject
{
    /// <summary>
    /// Histories keep this many samples. Each takes 2 horizontal units, so a graph spans x = 0 to
    /// 118.
    /// </summary>
    private const int History = 60;
    private SiteSample? _sample;
    private string? _publicUrl;
    private long _ram;
    private readonly Queue<double> _speeds = new();
    private readonly Queue<double> _requests = new();
    private bool _requestsAvailable = true;

    /// <summary>
    /// Replaced by new frozen collections on every Apply. The private setters raise nothing;
    /// Apply's blanket notification covers them.
    /// </summary>
    public PointCollection SpeedLine { get; private set; } = new PointCollection();
    public PointCollection SpeedArea { get; private set; } = new PointCollection();
    public PointCollection RequestLine { get; private set; } = new PointCollection();

    public SiteCardViewModel(VirtualHost host)
    {
        Host = host;
        OpenCommand = new RelayCommand(() => Services.ShellLauncher.OpenUrl(PublicUrl ?? "http://" + host.ServerName + "/"));
    }

    public VirtualHost Host { get; }
    public string ServerName => Host.ServerName;
    public RelayCommand OpenCommand { get; }

    /// <summary>Bu sitenin hızlandırma penceresini açar.</summary>
    public RelayCommand? BoostCommand { get; internal set; }
    public string? PublicUrl
    {
        get => _publicUrl;
        internal set { if (Set(ref _publicUrl, value)) { OnPropertyChanged(nameof(IsPublic)); OnPropertyChanged(nameof(PublicHost)); } }
    }
    public bool IsPublic => _publicUrl is not null;
    public string PublicHost => (_publicUrl ?? string.Empty).Replace("https://", string.Empty);
    /// <summary>
    /// Same rounding as ShowResult's Ms, but without the unit.
    /// </summary>
    public string SpeedText => _sample?.ResponseMs is { } ms ? (ms < 10 ? ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture)) : "—";
    /// <summary>
    /// Thresholds: 150 ms gives "good", 500 ms gives "ok", 800 ms gives "slow", and no response
    /// time gives "down".
    /// </summary>
    public string SpeedLevel => _sample?.ResponseMs is { } ms ? (ms < 200 ? "good" : ms < 800 ? "ok" : "slow") : "down";
    public string StatusText => _sample is { Status: > 0 } s ? "HTTP " + s.Status : string.Empty;
    public bool RequestsAvailable => _requestsAvailable;
    public string RequestsText => _requestsAvailable ? (_sample?.RequestsPerSecond ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
    public string ServerTimeText => _sample?.ServerMs is { } ms ? (ms < 10 ? ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture)) + " ms" : "—";
    public int Errors => _sample?.Errors ?? 0;
    public bool HasErrors => Errors > 0;
    public string BandwidthText => Bytes(_sample?.BytesPerSecond ?? 0) + "/s";
    /// <summary>
    /// Shows the shared web server plus PHP total from OnTick, or "—" before the first positive
    /// value.
    /// </summary>
    public string RamText => _ram <= 0 ? "—" : Bytes(_ram);
    /// <summary>
    /// "…" while the sample has no disk size yet.
    /// </summary>
    public string DiskText => _sample?.DiskBytes is { } bytes ? Bytes(bytes) : "…";

    /// <summary>
    /// A missing response time goes into the history as 0, so the speed graph drops to its
    /// baseline. An empty property name refreshes every binding under the WPF convention.
    /// </summary>
    internal void Apply(SiteSample sample, long ram, bool requestsAvailable)
    {
        _sample = sample;
        _ram = ram;
        _requestsAvailable = requestsAvailable;
        Push(_speeds, sample.ResponseMs ?? 0);
        Push(_requests, sample.RequestsPerSecond);
        SpeedLine = Graph(_speeds, area: false);
        SpeedArea = Graph(_speeds, area: true);
        RequestLine = Graph(_requests, area: false);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Trims from the front, so at most History of the newest values remain.
    /// </summary>
    private static void Push(Queue<double> queue, double value)
    {
        queue.Enqueue(value);
        while (queue.Count > History)
        {
            queue.Dequeue();
        }
    }

    /// <summary>
    /// Internal entry point to Graph with the same arguments.
    /// </summary>
    internal static PointCollection GraphOf(Queue<double> values, bool area) => Graph(values, area);

    /// <summary>Son örnekleri en büyük değere göre ölçekleyip sağa yaslı bir
    /// çizgi ya da alan olarak çizer.</summary>
    private static PointCollection Graph(Queue<double> values, bool area)
    {
        // Scale is at least 1, so an all-zero or empty history never divides by zero. Y runs from
        // 32 at zero up to 2 at the maximum. For values [10, 20]: scale 20, offset 58, points
        // (116, 17) and (118, 2).
        var points = new PointCollection(History + 4);
        var scale = Math.Max(1, values.DefaultIfEmpty(0).Max());
        var offset = History - values.Count;

        if (area)
        {
            points.Add(new Point(offset * 2, 32));
        }

        var i = 0;
        foreach (var value in values)
        {
            points.Add(new Point((offset + i) * 2, 32 - value / scale * 30));
            i++;
        }

        if (area)
        {
            // An area is closed back down to y = 32 under the last point. Math.Max keeps the x
            // value valid for an empty queue, which gives (120, 32).
            points.Add(new Point((offset + Math.Max(0, i - 1)) * 2, 32));
        }
        points.Freeze();
        return points;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1536 gives
    /// "1.5 KB", 512 gives "512 B", and zero or negative input gives "0 B".
    /// </summary>
    internal static string Bytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return value.ToString(value < 10 && index > 0 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + ' ' + units[index];
    }
}
