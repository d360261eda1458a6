/*
 * Chooses and shows a banner image with an optional click-through link. At construction it applies
 * the best image it can get without the network: a local file beside the app or in the data
 * directory, then the last downloaded image named in a state file, then the image packaged with
 * the app. RefreshAsync asks the feed for a promo only when no local file exists. It downloads the
 * image into a hash-named cache file, applies it, and records its path and link for the next
 * start. Failures are logged and leave the current banner in place.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Logging;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

public sealed class AdBannerViewModel : ObservableObject
{
    public const bool ShowBuiltInPlaceholder = true;
    /// <summary>
    /// 6 MiB, or 6,291,456 bytes. It is checked against the declared Content-Length and again
    /// against the bytes actually read, because the header may be missing.
    /// </summary>
    private const long MaxBytes = 6 * 1024 * 1024;
    /// <summary>
    /// Tried in this order within each folder, so a .png wins over a .jpg when both exist.
    /// </summary>
    private static readonly string[] LocalNames =
    [
        "ad-banner.png", "ad-banner.jpg", "ad-banner.jpeg", "ad-banner.gif", "ad-banner.bmp"
    ];
    /// <summary>
    /// One client is shared by every instance, with its timeout and user agent set once in
    /// CreateClient.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private readonly SiteFeed _feed;
    private readonly string _cacheDirectory;
    private readonly string[] _localFolders;
    private Brush? _brush;
    private string? _linkUrl;

    public AdBannerViewModel(SiteFeed feed, string dataDirectory)
    {
        _feed = feed;
        // Holds the downloaded images and the last.txt state file.
        _cacheDirectory = Path.Combine(dataDirectory, "ad-cache");
        // The executable's folder is searched before the data directory, so a file shipped beside
        // the app overrides one in the data folder.
        _localFolders = [AppContext.BaseDirectory, dataDirectory];
        // CanExecute follows HasLink. Apply raises RaiseCanExecuteChanged so bound controls
        // re-query it when the link changes.
        OpenCommand = new RelayCommand(() =>
        {
            if (!string.IsNullOrEmpty(_linkUrl))
                ShellLauncher.OpenUrl(_linkUrl);
        }, () => HasLink);
        // Uses only the local disk here; the network is used only by RefreshAsync.
        ApplyBestLocal();
    }

    public RelayCommand OpenCommand { get; }
    public Brush? Brush
    {
        get => _brush;
        // HasImage is derived from _brush, so its change has to be raised by hand whenever Brush
        // actually changes.
        private set { if (Set(ref _brush, value)) OnPropertyChanged(nameof(HasImage)); }
    }
    public bool HasImage => _brush != null;
    public bool HasLink => !string.IsNullOrWhiteSpace(_linkUrl);

    public async Task RefreshAsync()
    {
        try
        {
            // A local image always takes precedence over the feed, so the feed is not queried at
            // all while one exists.
            if (FindLocalImage() != null || _feed == null) return;
            // ConfigureAwait(true) resumes on the captured context, so Apply raises property
            // changes on the thread that called RefreshAsync.
            var promo = await _feed.GetPromoAsync().ConfigureAwait(true);
            if (promo == null)
            {
                // A null promo with no LastError counts as no promo, so the remembered remote
                // banner is dropped. A null caused by a failed fetch keeps the current banner.
                if (_feed.LastError == null) ClearRemote();
                return;
            }

            // A link that is not absolute http or https is dropped, but the image is still shown
            // without a link.
            var link = IsHttp(promo.LinkUrl) ? promo.LinkUrl : null;
            var file = await EnsureCachedAsync(promo.ImageUrl).ConfigureAwait(true);
            if (file == null) return;
            var brush = LoadBrush(new Uri(file));
            if (brush == null) return;
            Apply(brush, link);
            // Saved only after the image decoded, so last.txt names an image that loaded at least
            // once.
            SaveRemoteState(file, link);
        }
        catch (Exception ex)
        {
            PoodleLog.Info("Ad banner refresh failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Falls through local file, then cached remote image, then the built-in image; each step is
    /// skipped when its image cannot be decoded.
    /// </summary>
    private void ApplyBestLocal()
    {
        try
        {
            var image = FindLocalImage();
            if (image != null)
            {
                var brush = LoadBrush(new Uri(image));
                if (brush != null)
                {
                    Apply(brush, ReadLocalLink(image));
                    return;
                }
            }

            var cached = ReadRemoteState();
            if (cached.HasValue)
            {
                var brush = LoadBrush(new Uri(cached.Value.File));
                if (brush != null)
                {
                    Apply(brush, cached.Value.Link);
                    return;
                }
            }
            ApplyBuiltIn();
        }
        catch (Exception ex)
        {
            PoodleLog.Info("Ad banner could not be loaded: " + ex.Message);
        }
    }

    private void ApplyBuiltIn()
    {
        var brush = LoadBrush(new Uri("pack://application:,,,/Assets/ad/ad-banner.png", UriKind.Absolute));
        // With no packaged image, Apply receives a null brush, which clears the banner and its
        // link.
        Apply(brush, brush == null ? null : "https://banner.example");
    }

    private void ClearRemote()
    {
        // Removing the state file stops the next start from reusing the remote image, but the
        // cached image file stays on disk.
        try { File.Delete(StatePath); } catch { }
        if (FindLocalImage() == null) ApplyBuiltIn();
    }

    private string? FindLocalImage()
    {
        foreach (var folder in _localFolders)
        {
            foreach (var name in LocalNames)
            {
                try
                {
                    // Each candidate has its own try, so a bad folder path skips only that
                    // candidate.
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path)) return path;
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Looks for sibling files with the image's base name, trying .url, .txt and .link in order.
    /// For ad-banner.png the first one tried is ad-banner.url, and the first line that yields an
    /// http or https URL wins.
    /// </summary>
    private static string? ReadLocalLink(string imagePath)
    {
        foreach (var extension in new[] { ".url", ".txt", ".link" })
        {
            try
            {
                var file = Path.ChangeExtension(imagePath, extension);
                if (!File.Exists(file)) continue;
                foreach (var raw in File.ReadLines(file))
                {
                    var line = raw.Trim();
                    // Skips blank lines, section headers such as "[InternetShortcut]", and comment
                    // lines.
                    if (line.Length == 0 || line.StartsWith('[') || line.StartsWith(';') || line.StartsWith('#')) continue;
                    // Takes the value after a "URL=" key. Other key=value lines are skipped unless
                    // they contain "://".
                    if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) line = line[4..].Trim();
                    else if (line.Contains('=') && !line.Contains("://", StringComparison.Ordinal)) continue;
                    line = line.Trim('"');
                    if (!line.Contains("://", StringComparison.Ordinal)) line = "https://" + line.TrimStart('/');
                    if (IsHttp(line)) return line;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Line one holds the full path of the cached image; line two holds the link or is empty.
    /// </summary>
    private string StatePath => Path.Combine(_cacheDirectory, "last.txt");

    private void SaveRemoteState(string file, string? link)
    {
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
            File.WriteAllLines(StatePath, [file, link ?? string.Empty]);
        }
        catch (Exception ex) { PoodleLog.Info("Ad banner state could not be saved: " + ex.Message); }
    }

    private (string File, string? Link)? ReadRemoteState()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            var lines = File.ReadAllLines(StatePath);
            // The state is ignored once the image file it names no longer exists.
            if (lines.Length == 0 || !File.Exists(lines[0])) return null;
            var link = lines.Length > 1 && IsHttp(lines[1]) ? lines[1] : null;
            return (lines[0], link);
        }
        catch { return null; }
    }

    private async Task<string?> EnsureCachedAsync(string? imageUrl)
    {
        if (!IsHttp(imageUrl)) return null;
        // The file name is the first 24 hex characters of the SHA-256 of the URL, lowercased, plus
        // ".img". The same URL always maps to the same file, so a repeat refresh reuses it without
        // downloading.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(imageUrl!)))
            .Substring(0, 24).ToLowerInvariant() + ".img";
        var path = Path.Combine(_cacheDirectory, id);
        // A zero-length file does not count as cached.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;

        // Task.Run keeps the download and the file write off the calling thread.
        return await Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(_cacheDirectory);
                // ResponseHeadersRead lets the size and type checks run before the body is read.
                using var response = await Http.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                // The pattern is false when the header is absent, so an unknown length passes here
                // and is checked after reading.
                if (response.Content.Headers.ContentLength is > MaxBytes) return null;
                var type = response.Content.Headers.ContentType?.MediaType;
                // A missing content type is accepted; only a declared non-image type is rejected.
                if (type != null && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;

                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;
                // Writing to .tmp and then moving over the final name means that name only appears
                // with complete content.
                var temp = path + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
                File.Move(temp, path, true);
                return path;
            }
            catch (Exception ex)
            {
                PoodleLog.Info("Ad image could not be downloaded: " + ex.Message);
                return null;
            }
        }).ConfigureAwait(true);
    }

    private void Apply(Brush? brush, string? link)
    {
        _linkUrl = link;
        Brush = brush;
        // HasLink has no setter, so its change is raised here after _linkUrl is updated.
        OnPropertyChanged(nameof(HasLink));
        OpenCommand.RaiseCanExecuteChanged();
    }

    private static ImageBrush? LoadBrush(Uri source)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = source;
            // OnLoad reads the whole image during EndInit and releases the file, so the cached
            // file can later be replaced by File.Move.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            // Frozen bitmaps and brushes cannot change and can be used from other threads.
            image.Freeze();
            // UniformToFill keeps the aspect ratio and fills the whole area, clipping the centred
            // overflow.
            var brush = new ImageBrush(image)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
            brush.Freeze();
            return brush;
        }
        catch (Exception ex)
        {
            PoodleLog.Info("Ad image could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Only absolute http or https URIs pass. Null, relative strings and local paths such as
    /// "C:\a.png", which parse with the file scheme, all fail.
    /// </summary>
    private static bool IsHttp(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle (+https://banner.example)");
        return client;
    }
}
