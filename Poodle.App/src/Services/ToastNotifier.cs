/*
 * Shows app notifications to the user while rate-limiting repeats. Info, Warn and Error all go
 * through Show. Show first reports warnings and errors that have no notification id to
 * ProblemRaised subscribers, under a two-minute cooldown. Then, if notifications are enabled and
 * the key is past its 20-second cooldown, it starts DeliverAsync without awaiting it. DeliverAsync
 * tries the Windows toast and falls back to the Tray balloon. Each cooldown map is locked on its
 * own because callers may run on any thread.
 */
using System.Windows;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;

namespace Poodle.App.Services;

/// <summary>
/// INotifier over the Windows toast (with optional attached image), falling back
/// to the tray balloon when the toast could not be shown. UI calls wrap in the
/// dispatcher for the fallback path — update checks run on background threads.
/// </summary>
public sealed class ToastNotifier : INotifier
{
    /// <summary>
    /// A repeated key is suppressed inside this window: the same update message sent twice 10 s
    /// apart shows once, and sent again at 25 s it shows again.
    /// </summary>
    private static readonly TimeSpan CoolDown = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ProblemCoolDown = TimeSpan.FromMinutes(2);
    private readonly Dictionary<string, DateTime> _lastShown = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _lastProblem = new(StringComparer.Ordinal);
    private readonly ISettingsStore _settings;
    private readonly WindowsToastService _windowsToast;

    /// <summary>
    /// Assigned after construction; while it is null, a failed toast is dropped with no balloon
    /// fallback.
    /// </summary>
    public TrayIcon Tray { get; set; }
    public event Action<string, string, string>? ProblemRaised;

    public ToastNotifier(ISettingsStore settings, WindowsToastService windowsToast)
    {
        _settings = settings;
        _windowsToast = windowsToast;
    }

    public void Info(string title, string message, string? imageUrl = null, string? notificationId = null,
        string? linkUrl = null) => Show(title, message, imageUrl, notificationId, linkUrl, 0);
    public void Warn(string title, string message, string? imageUrl = null, string? notificationId = null,
        string? linkUrl = null) => Show(title, message, imageUrl, notificationId, linkUrl, 1);
    public void Error(string title, string message, string? imageUrl = null, string? notificationId = null,
        string? linkUrl = null) => Show(title, message, imageUrl, notificationId, linkUrl, 2);

    /// <summary>Severity: 0 info, 1 warn, 2 error (balloon icon mapping).</summary>
    private void Show(string title, string message, string? imageUrl, string? notificationId,
        string? linkUrl, int severity)
    {
        // Problems are reported before the enabled check, so they still reach ProblemRaised when
        // notifications are switched off; only severity 1 or 2 without an id qualifies.
        if (severity >= 1 && string.IsNullOrWhiteSpace(notificationId))
            RaiseProblem(title, message, linkUrl);

        if (!_settings.Current.NotificationsEnabled)
            return;

        // Cooldown keyed by server id (a changed notification shows again at once) or
        // by title+message for anonymous notifications (update checks).
        var key = !string.IsNullOrWhiteSpace(notificationId) ? "id:" + notificationId : title + "|" + message;
        var now = DateTime.UtcNow;
        lock (_lastShown)
        {
            if (_lastShown.TryGetValue(key, out var last) && now - last < CoolDown)
                return;
            _lastShown[key] = now;
            // Old entries are not evicted one by one; once the map passes 64 keys it is wiped, and
            // every cooldown restarts from there.
            if (_lastShown.Count > 64)
                _lastShown.Clear();
        }

        // The task is discarded because DeliverAsync catches and logs its own failures, so Show
        // returns at once.
        _ = DeliverAsync(title, message, imageUrl, notificationId, linkUrl, severity);
    }

    private void RaiseProblem(string title, string message, string? linkUrl)
    {
        var key = title + "|" + message;
        var now = DateTime.UtcNow;
        lock (_lastProblem)
        {
            if (_lastProblem.TryGetValue(key, out var last) && now - last < ProblemCoolDown)
                return;
            _lastProblem[key] = now;
            if (_lastProblem.Count > 64)
                _lastProblem.Clear();
        }

        // A throwing subscriber is logged rather than propagated, so Show still goes on to deliver
        // the notification.
        try { ProblemRaised?.Invoke(title, message, linkUrl); } catch (Exception ex) { PoodleLog.Warn("Problem list update failed: " + ex.Message); }
    }

    private async Task DeliverAsync(
        string title,
        string message,
        string? imageUrl,
        string? notificationId,
        string? linkUrl,
        int severity)
    {
        try
        {
            // A false result means the toast wasn't shown; control falls through to the tray
            // balloon, just as it does after an exception.
            if (await _windowsToast.ShowAsync(title, message, imageUrl, linkUrl, notificationId).ConfigureAwait(false))
                return;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Windows notification delivery failed: " + ex.Message);
        }

        try
        {
            var tray = Tray;
            if (tray is null)
                return;

            var dispatcher = Application.Current?.Dispatcher;
            // After ConfigureAwait(false) this may run on a pool thread. With no WPF application,
            // or when already on the UI thread, Notify is called directly. Otherwise it is
            // marshaled with InvokeAsync and awaited, so its exceptions reach the catch below.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                tray.Notify(title, message, severity, linkUrl);
                return;
            }

            await dispatcher.InvokeAsync(() => tray.Notify(title, message, severity, linkUrl));
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Tray notification delivery failed: " + ex.Message);
        }
    }
}
