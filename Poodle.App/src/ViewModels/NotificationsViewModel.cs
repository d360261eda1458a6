using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// One notice as the user sees it. A notice with a LinkUrl opens that page:
/// opening it from the list marks it read and sends the person there.
/// </summary>
public sealed class NotificationItem : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? LinkUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string ReceivedAt { get; set; } = DateTimeOffset.Now.ToString("O");

    /// <summary>
    /// Server-provided severity/category. "update" is an addition for new
    /// application versions; warning and info keep their existing meanings.
    /// </summary>
    public string? Level { get; set; }

    private bool _isRead;
    public bool IsRead
    {
        get => _isRead;
        set => Set(ref _isRead, value);
    }

    public string Kind => KindOf(Level, Title);
    public string KindText => Kind switch
    {
        "warning" => Text("Str.Notice.Warning", "Warning"),
        "update" => Text("Str.Notice.Update", "Update"),
        _ => Text("Str.Notice.Info", "Info"),
    };

    /// <summary>
    /// Folds the many level spellings into three kinds; an unknown or missing level falls back to
    /// keywords in the title, and anything else is info.
    /// </summary>
    public static string KindOf(string? level, string? title = null)
    {
        var l = level?.Trim().ToLowerInvariant();
        switch (l)
        {
            case "warning":
            case "warn":
            case "high":
            case "error":
            case "alert":
            case "danger":
            case "urgent":
            case "critical":
            case "important":
                return "warning";
            case "upgrade":
            case "release":
            case "version":
            case "update":
            case "new-version":
                return "update";
            case "info":
            case "notice":
            case "information":
                return "info";
            case null:
            case "":
                break;
            default:
                break;
        }

        // Title matching covers English, Kurdish and Arabic wording; the non-English terms use
        // ordinal comparison because case folding does not apply to them.
        var t = title ?? string.Empty;
        if (t.Contains("version", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("update", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("وەشان", StringComparison.Ordinal) ||
            t.Contains("نوێکردنەوە", StringComparison.Ordinal) ||
            t.Contains("الإصدار", StringComparison.Ordinal) ||
            t.Contains("تحديث", StringComparison.Ordinal))
            return "update";
        return "info";
    }

    // Literal English fallback: if the key is ever missing, the text must
    // still say "Info" rather than visibly dumping the dictionary key.
    private static string Text(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>Resolved web address for this notice, or null when there is none.</summary>
    [JsonIgnore]
    public string? OpenUrl => ResolveLink(LinkUrl);

    [JsonIgnore]
    public bool HasLink => OpenUrl != null;

    /// <summary>
    /// Turn whatever the notice carries into an absolute https address on
    /// the notice server, so a link written only as a path always works.
    /// </summary>
    public static string? ResolveLink(string? link)
    {
        if (string.IsNullOrWhiteSpace(link))
            return null;

        // Quotes are trimmed because a link may arrive still wrapped in them.
        var v = link.Trim().Trim('"');
        if (v.StartsWith("//", StringComparison.Ordinal))
            v = "https:" + v;
        else if (v.StartsWith('/'))
            v = "https://noticeserver.example" + v;
        else if (!v.Contains("://", StringComparison.Ordinal))
        {
            // A bare word such as "releases" is not a host; do not turn it
            // into an address that can never resolve.
            var firstLabel = v.Split('/', '?', '#')[0];
            // A first label with no dot, or one containing a space, cannot be a host name, so the
            // link is treated as absent.
            if (!firstLabel.Contains('.') || firstLabel.Contains(' '))
                return null;
            v = "https://" + v;
        }

        // Only http and https survive, so schemes such as file or javascript never reach the
        // browser.
        if (!Uri.TryCreate(v, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return null;

        return uri.AbsoluteUri;
    }

    public bool HasImage => Uri.TryCreate(ImageUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public string ReceivedText =>
        DateTimeOffset.TryParse(ReceivedAt, out var value) ? value.ToLocalTime().ToString("g") : string.Empty;
}

/// <summary>Carries newly received notices up to the shell for Windows toasts.</summary>
public sealed class NotificationsAddedEventArgs(IReadOnlyList<NotificationItem> items, bool openFlyout = true) : EventArgs
{
    /// <summary>Newest first — exactly what the inbox shows.</summary>
    public IReadOnlyList<NotificationItem> Items { get; } = items;

    /// <summary>
    /// False for notices the app raises itself, which should not open the
    /// inbox flyout over the whole interface.
    /// </summary>
    public bool OpenFlyout { get; } = openFlyout;
}

/// <summary>
/// The notification inbox: every notice that has arrived, which have been
/// seen, and which have been put away.
/// </summary>
public sealed class NotificationsViewModel : ObservableObject, ILazyPage
{
    private readonly ISettingsStore _settings;
    private readonly SiteFeed _feed;
    private bool _loaded;

    private bool _isRefreshing;
    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => Set(ref _isRefreshing, value);
    }

    private string? _lastError;
    public string? LastError
    {
        get => _lastError;
        private set
        {
            if (!Set(ref _lastError, value))
                return;
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(LastError);

    public NotificationsViewModel(ISettingsStore settings, SiteFeed feed)
    {
        _settings = settings;
        _feed = feed;
        OpenCommand = new RelayCommand(Open, p => p is NotificationItem);
        DeleteCommand = new RelayCommand(Delete, p => p is NotificationItem);
        RefreshCommand = new AsyncRelayCommand(async () => await RefreshAsync().ConfigureAwait(true));
    }

    /// <summary>
    /// Newly received notices — for the shell's Windows toasts. Fires for
    /// notices that have not yet been announced in this session.
    /// </summary>
    public event EventHandler<NotificationsAddedEventArgs>? NotificationsAdded;

    public ObservableCollection<NotificationItem> Items { get; } = [];

    public RelayCommand OpenCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsEmpty => Items.Count == 0;

    public int UnreadCount => Items.Count(x => !x.IsRead);
    public bool HasUnread => UnreadCount > 0;

    // Serialises a refresh so the poll and a manual refresh firing at once
    // can never announce one notice twice.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Notices received and already shown in this process. Without it a
    /// failed/disabled toast would re-announce the same notice every poll.
    /// </summary>
    private readonly HashSet<string> _announcedThisSession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the stored inbox on first use, then refreshes it from the feed.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (!_loaded)
        {
            LoadLocal();
            _loaded = true;
        }
        await RefreshAsync().ConfigureAwait(true);
    }

    public async Task<NotificationItem?> RefreshAsync()
    {
        if (!_loaded)
        {
            LoadLocal();
            _loaded = true;
        }

        // A manual opening and the automatic poll can both get here while one
        // request is already running. The first caller owns the spinner; the
        // late caller would only replace its fresh result with an older one.
        if (!await _refreshGate.WaitAsync(0).ConfigureAwait(true))
            return null;

        IsRefreshing = true;
        LastError = null;
        try
        {
            var results = await _feed.GetNoticesAsync().ConfigureAwait(true);
            // The feed may report a problem yet still return results, so its error replaces the
            // one cleared above.
            LastError = _feed.LastError;
            var deleted = DeletedIds();
            NotificationItem? revealed = null;
            var added = false;

            // Oldest first, so the newest lands at the top.
            foreach (var item in results.Reverse())
            {
                // Ids the user deleted stay suppressed even when the feed still sends them.
                if (deleted.Contains(item.Id))
                    continue;

                var existing = Items.FirstOrDefault(x =>
                    string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    if (SameNotice(existing, item))
                        continue;

                    // The same id can be revised in place. Replace the row so
                    // its title, image, link and severity cannot drift apart.
                    var updated = CreateItem(item);
                    var index = Items.IndexOf(existing);
                    if (index >= 0)
                        Items.RemoveAt(index);
                    Items.Insert(0, updated);
                    // A revised notice is forgotten as announced so the revision is toasted again.
                    _announcedThisSession.Remove(item.Id);
                    revealed = updated;
                    added = true;
                    continue;
                }

                revealed = CreateItem(item);
                Items.Insert(0, revealed);
                added = true;
            }

            if (added) SaveLocal();

            if (_settings.Current.NotificationsEnabled)
            {
                // At most five toasts go out per refresh; app-raised notices are excluded because
                // they are announced when added.
                var fresh = Items
                    .Where(x => !x.IsRead
                        && !_announcedThisSession.Contains(x.Id)
                        && !IsLocal(x))
                    .Take(5)
                    .ToList();

                if (fresh.Count > 0)
                {
                    NotificationsAdded?.Invoke(this, new NotificationsAddedEventArgs(fresh));
                    // Ids are recorded only after the event fires, and only when notifications are
                    // enabled, so notices arriving while disabled may still be announced later if
                    // enabled.
                    foreach (var i in fresh) _announcedThisSession.Add(i.Id);
                }
            }

            OnPropertyChanged(nameof(IsEmpty));
            NotifyUnreadChanged();
            return revealed;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Notification refresh failed: " + ex.Message);
            LastError = "Notifications could not be refreshed. Check the internet connection and try again.";
            return null;
        }
        finally
        {
            IsRefreshing = false;
            // Released in finally so a failed request cannot block every later refresh.
            _refreshGate.Release();
        }
    }

    private static NotificationItem CreateItem(Notice notice)
    {
        return new NotificationItem
        {
            Id = notice.Id,
            Title = notice.Title,
            Body = notice.Body,
            LinkUrl = notice.LinkUrl,
            ImageUrl = notice.ImageUrl,
            Level = notice.Level,
            IsRead = false,
            ReceivedAt = DateTimeOffset.TryParse(notice.PublishedAt, out var published)
                ? published.ToString("O")
                : DateTimeOffset.Now.ToString("O"),
        };
    }

    private static bool SameNotice(NotificationItem item, Notice notice)
    {
        if (!string.Equals(item.Title, notice.Title, StringComparison.Ordinal)
            || !string.Equals(item.Body, notice.Body, StringComparison.Ordinal)
            || !string.Equals(item.LinkUrl, notice.LinkUrl, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(item.ImageUrl, notice.ImageUrl, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(item.Level, notice.Level, StringComparison.OrdinalIgnoreCase))
            return false;

        // Publication timestamps are compared at whole-second precision because
        // older row formatting could round away fractional parts.
        return DateTimeOffset.TryParse(notice.PublishedAt, out var published)
            && DateTimeOffset.TryParse(item.ReceivedAt, out var received)
            ? Math.Abs((published - received).TotalSeconds) < 1
            : true;
    }

    /// <summary>
    /// Opening a notice marks it read. A notice with a link then opens its own
    /// page in the browser — the notice itself never navigates inside the app.
    /// </summary>
    private void Open(object? parameter)
    {
        if (parameter is not NotificationItem item)
            return;

        MarkRead(item);

        if (item.OpenUrl is { } address)
            ShellLauncher.OpenUrl(address);
    }

    /// <summary>Notices the app raised itself; the feed refresh never announces them.</summary>
    private static bool IsLocal(NotificationItem item)
        => item.Id.StartsWith(LocalPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Id prefix of notices the app raises itself rather than receives from
    /// the feed.
    /// </summary>
    public const string LocalPrefix = "local-";

    /// <summary>
    /// Adds a notice the app generated itself, such as an application update,
    /// and announces it unless told not to.
    /// </summary>
    public void AddLocal(NotificationItem item, bool announce = true)
    {
        if (!_loaded)
        {
            LoadLocal();
            _loaded = true;
        }

        // The prefix is what IsLocal and the problem trimming rely on, so it is added once and
        // never doubled.
        if (!item.Id.StartsWith(LocalPrefix, StringComparison.OrdinalIgnoreCase))
            item.Id = LocalPrefix + item.Id;

        Items.Insert(0, item);
        // Marked announced before any toast so the next feed refresh cannot announce it again.
        _announcedThisSession.Add(item.Id);
        SaveLocal();
        OnPropertyChanged(nameof(IsEmpty));
        NotifyUnreadChanged();

        if (announce && _settings.Current.NotificationsEnabled)
            NotificationsAdded?.Invoke(this, new NotificationsAddedEventArgs([item], false));
    }

    public void AddProblem(string title, string message, string? linkUrl = null)
    {
        if (!_loaded)
        {
            LoadLocal();
            _loaded = true;
        }

        // An unread problem with identical title and message is refreshed and moved to the top
        // instead of adding a duplicate row.
        var current = Items.FirstOrDefault(x =>
            IsLocal(x) && !x.IsRead
            && string.Equals(x.Title, title, StringComparison.Ordinal)
            && string.Equals(x.Body, message, StringComparison.Ordinal));

        if (current is not null)
        {
            current.ReceivedAt = DateTimeOffset.Now.ToString("O");
            var index = Items.IndexOf(current);
            if (index > 0) Items.Move(index, 0);
            SaveLocal();
            return;
        }

        AddLocal(new NotificationItem
        {
            Id = $"problem-{DateTime.UtcNow.Ticks}",
            Title = title,
            Body = message,
            LinkUrl = linkUrl,
            Level = "warning",
            IsRead = false,
            ReceivedAt = DateTimeOffset.Now.ToString("O"),
        }, announce: false);

        // Each new problem leaves a row behind, so keep them bounded rather
        // than letting the inbox grow for as long as trouble lasts.
        var stale = Items.Where(x => x.Id.StartsWith("local-problem-", StringComparison.Ordinal))
            .Skip(30).ToList();
        if (stale.Count > 0)
        {
            foreach (var item in stale)
                Items.Remove(item);
            SaveLocal();
            NotifyUnreadChanged();
        }
    }

    /// <summary>Mark every notice seen, as opening the inbox does.</summary>
    public void MarkAllRead()
    {
        var changed = false;
        foreach (var item in Items)
        {
            if (item.IsRead) continue;
            item.IsRead = true;
            changed = true;
        }
        if (!changed) return;
        SaveLocal();
        NotifyUnreadChanged();
    }

    public void MarkReadById(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        var item = Items.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
            MarkRead(item);
    }

    private void MarkRead(NotificationItem item)
    {
        if (item.IsRead) return;
        item.IsRead = true;
        SaveLocal();
        NotifyUnreadChanged();
    }

    private void NotifyUnreadChanged()
    {
        OnPropertyChanged(nameof(UnreadCount));
        OnPropertyChanged(nameof(HasUnread));
    }

    /// <summary>
    /// Put a notice away. Its id is remembered in the settings so the feed
    /// does not bring it back.
    /// </summary>
    private void Delete(object? parameter)
    {
        if (parameter is not NotificationItem item)
            return;

        Items.Remove(item);

        // Deleted ids are stored comma-joined, so an id containing a comma would not round-trip.
        var ids = DeletedIds();
        ids.Add(item.Id);
        _settings.Current.DeletedNotificationIds = string.Join(',', ids);
        SaveLocal();

        OnPropertyChanged(nameof(IsEmpty));
        NotifyUnreadChanged();
    }

    private HashSet<string> DeletedIds()
        => _settings.Current.DeletedNotificationIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private void LoadLocal()
    {
        Items.Clear();
        try
        {
            // An empty or malformed stored value throws and is caught below, leaving the inbox
            // empty.
            var old = JsonSerializer.Deserialize<List<NotificationItem>>(_settings.Current.NotificationInboxJson) ?? [];
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows without an id are dropped and a repeated id keeps only its first row, so
            // lookups by id stay unambiguous.
            foreach (var item in old.Where(x => !string.IsNullOrWhiteSpace(x.Id)))
                if (ids.Add(item.Id)) Items.Add(item);
        }
        catch (Exception ex)
        {
            // A damaged inbox is replaced by the next save; losing it still
            // deserves one trace.
            PoodleLog.Warn("Notification inbox could not be read: " + ex.Message);
        }
        OnPropertyChanged(nameof(IsEmpty));
        NotifyUnreadChanged();
    }

    private void SaveLocal()
    {
        // Only the first 100 rows, the newest, are persisted; older ones disappear on the next
        // load.
        _settings.Current.NotificationInboxJson = JsonSerializer.Serialize(Items.Take(100));
        _settings.Save();
    }
}
