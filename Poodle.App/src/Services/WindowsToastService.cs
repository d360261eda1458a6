using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Toolkit.Uwp.Notifications;
using Poodle.Core.Logging;
using Windows.UI.Notifications;

namespace Poodle.App.Services;

/// <summary>
/// Windows toasts through the toolkit's compat layer, which gives an unpackaged Poodle the app
/// identity (AUMID registration and activator) that toasts need. A toast click comes back as its
/// argument string: "link" and "id" name what to open and which notification to mark read, and
/// "quiet" marks a toast whose click should not pull Poodle forward.
/// </summary>
public sealed class WindowsToastService
{
    private const string LinkKey = "link";
    private const string IdKey = "id";
    private const string QuietKey = "quiet";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _imageDirectory;
    private volatile bool _identity;
    private ToastNotifierCompat? _notifier;

    public WindowsToastService(string dataDirectory)
    {
        // Unpackaged apps cannot show web images in toasts, so images are fetched into here first.
        _imageDirectory = Path.Combine(dataDirectory, "toast-images");
    }

    public event Action<string>? Activated;

    /// <summary>
    /// Registers the identity and the click handler. It runs before the window exists, because a
    /// click on a toast that started Poodle is delivered as soon as the handler is registered.
    /// </summary>
    public void InitializeIdentity()
    {
        try
        {
            ToastNotificationManagerCompat.OnActivated += e => Activated?.Invoke(e.Argument);
            _identity = true;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Windows notifications are unavailable; the tray balloon stands in: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates the notifier, the slow part of the first toast, and clears images older than a
    /// week. Runs on a worker thread once the window is up.
    /// </summary>
    public void Initialize()
    {
        if (!_identity) return;
        try
        {
            _notifier = ToastNotificationManagerCompat.CreateToastNotifier();
            if (!Directory.Exists(_imageDirectory)) return;
            foreach (var file in Directory.EnumerateFiles(_imageDirectory))
            {
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-7)) File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Windows notifications could not be prepared: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows a toast. False means it was not shown (no identity, or notifications turned off for
    /// Poodle in Windows), and the caller falls back to the tray balloon.
    /// </summary>
    public async Task<bool> ShowAsync(string title, string message, string? imageUrl, string? linkUrl, string? notificationId)
    {
        if (!_identity) return false;
        var notifier = _notifier ??= ToastNotificationManagerCompat.CreateToastNotifier();
        if (notifier.Setting != NotificationSetting.Enabled) return false;

        var builder = new ToastContentBuilder().AddText(title).AddText(message);
        // A toast with a link is about that page: its click opens the page and leaves Poodle where it is.
        if (!string.IsNullOrWhiteSpace(linkUrl)) builder.AddArgument(LinkKey, linkUrl).AddArgument(QuietKey);
        if (!string.IsNullOrWhiteSpace(notificationId)) builder.AddArgument(IdKey, notificationId);
        var image = await LocalImageAsync(imageUrl).ConfigureAwait(false);
        if (image is not null) builder.AddInlineImage(new Uri(image));

        notifier.Show(new ToastNotification(builder.GetXml()));
        return true;
    }

    public static bool IsQuiet(string arguments) => Parse(arguments)?.Contains(QuietKey) == true;

    public static (string? Link, string? Notification) ParseArguments(string arguments)
    {
        var parsed = Parse(arguments);
        if (parsed is null) return (null, null);
        parsed.TryGetValue(LinkKey, out var link);
        parsed.TryGetValue(IdKey, out var id);
        return (link, id);
    }

    /// <summary>Null for an argument string the toolkit cannot read, such as one from an older build.</summary>
    private static ToastArguments? Parse(string arguments)
    {
        try { return ToastArguments.Parse(arguments ?? string.Empty); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A local path for the toast image: a local file as it is, a web image downloaded once and kept
    /// under a name taken from its URL. Null when there is none or it cannot be had; the toast then
    /// goes out without it.
    /// </summary>
    private async Task<string?> LocalImageAsync(string? imageUrl)
    {
        if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri)) return null;
        if (uri.IsFile) return File.Exists(uri.LocalPath) ? uri.LocalPath : null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;

        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)))[..32]
            + Path.GetExtension(uri.AbsolutePath);
        var file = Path.Combine(_imageDirectory, name);
        if (File.Exists(file)) return file;
        try
        {
            Directory.CreateDirectory(_imageDirectory);
            var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
            await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
            return file;
        }
        catch (Exception ex)
        {
            PoodleLog.Info("Toast image could not be fetched: " + ex.Message);
            return null;
        }
    }
}
