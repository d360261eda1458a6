using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Poodle.Core.Services;

public sealed class SiteFeed : IDisposable
{
    private static readonly string[] NotificationEndpoints =
    {
        "https://feed.example/api/notifications",
        "https://www.feed.example/api/notifications",
        "https://feed.example/api/notifications/latest",
        "https://feed.example/api/v1/notifications",
        "https://feed.example/api/notices",
        "https://feed.example/api/app/notifications",
        "https://feed.example/api/client/notifications",
        "https://feed.example/api/desktop/notifications",
        "https://feed.example/update/notifications.json",
        "https://feed.example/notifications.json"
    };

    private const string DefaultApiRoot = "https://feed.example/api/";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);
    private static readonly string[] FileExtensions =
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg", ".ico",
        ".php", ".html", ".json"
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly HttpClient _http;
    private string? _workingNotificationEndpoint;
    public string? LastError { get; private set; }
    private DateTime _probeNotBefore = DateTime.MinValue;
    private DateTime _lastDiscovery = DateTime.MinValue;

    public SiteFeed(string? baseUrl = null)
    {
        var root = string.IsNullOrWhiteSpace(baseUrl)
            ? DefaultApiRoot
            : baseUrl.TrimEnd('/') + "/";

        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(5)
        };

        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri(root),
            Timeout = Timeout
        };
        var version = typeof(SiteFeed).Assembly.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}"
            : "1.3.2";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/" + version + " (+https://feed.example)");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Poodle-Version", version);
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    public Task<Promo?> GetPromoAsync(CancellationToken ct = default)
        => GetFirstAsync<Promo>("promos", p => p.IsUsable, ct);

    public async Task<Notice?> GetNoticeAsync(CancellationToken ct = default)
        => (await GetNoticesResilientAsync(ct).ConfigureAwait(false)).FirstOrDefault();

    public Task<IReadOnlyList<Notice>> GetNoticesAsync(CancellationToken ct = default)
        => GetNoticesResilientAsync(ct);

    private async Task<IReadOnlyList<Notice>> GetNoticesResilientAsync(CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(_workingNotificationEndpoint))
        {
            var cached = await TryGetAllAbsoluteAsync<Notice>(_workingNotificationEndpoint!, n => n.IsUsable, ct)
                .ConfigureAwait(false);
            // Reuse the remembered endpoint only if it answered with JSON and either returned
            // usable notices or rediscovery ran less than 30 minutes ago; an empty answer older
            // than that forces a fresh probe in case another endpoint now has content.
            if (cached.ok && (cached.items.Count > 0 || DateTime.UtcNow - _lastDiscovery < TimeSpan.FromMinutes(30)))
            {
                LastError = null;
                return cached.items;
            }
        }
        // While the cooldown set after a full failure is active, return an empty list without any
        // network call; LastError keeps the message from that failure.
        if (DateTime.UtcNow < _probeNotBefore) return Array.Empty<Notice>();
        // The discovery time is stamped before probing, so the 30-minute grace for an empty cached
        // endpoint counts from the start of this attempt.
        _lastDiscovery = DateTime.UtcNow;
        var primaryEndpoint = NotificationEndpoints[0];
        var primary = await TryGetAllAbsoluteAsync<Notice>(
            primaryEndpoint,
            n => n.IsUsable,
            ct).ConfigureAwait(false);
        // The primary endpoint is tried alone first, so the common case costs one request; the
        // other nine are fetched only when it yields no usable notices.
        if (primary.items.Count > 0)
        {
            _workingNotificationEndpoint = primaryEndpoint;
            LastError = null;
            return primary.items;
        }
        // The remaining endpoints are fetched in parallel, and the primary result is put back in
        // front so the ordering of the endpoint array still decides which success wins.
        var statuses = (await Task.WhenAll(
                NotificationEndpoints.Skip(1)
                    .Select(async endpoint => (endpoint, result: await TryGetAllAbsoluteAsync<Notice>(endpoint, n => n.IsUsable, ct)
                        .ConfigureAwait(false))))
            .ConfigureAwait(false))
            .Prepend((endpoint: primaryEndpoint, result: primary))
            .ToArray();

        var withItems = statuses.FirstOrDefault(x => x.result.items.Count > 0);
        // FirstOrDefault on a tuple returns a default tuple whose endpoint is null when nothing
        // matches, so the endpoint check tells a real match from "no match".
        if (!string.IsNullOrWhiteSpace(withItems.endpoint) && withItems.result.items.Count > 0)
        {
            _workingNotificationEndpoint = withItems.endpoint;
            LastError = null;
            return withItems.result.items;
        }

        // If an endpoint answers with an empty list, keep using it instead of
        // returning to the next 404/HTML endpoint.
        var emptyButReachable = statuses.FirstOrDefault(x => x.result.ok);
        if (!string.IsNullOrWhiteSpace(emptyButReachable.endpoint))
        {
            _workingNotificationEndpoint = emptyButReachable.endpoint;
            LastError = null;
            return Array.Empty<Notice>();
        }

        // Cooldown prevents repeated 404/HTML probes from fighting normal API
        // traffic every notification refresh.
        _probeNotBefore = DateTime.UtcNow + TimeSpan.FromMinutes(5);
        // At most three error messages go into LastError, which keeps the message short even when
        // all ten endpoints fail.
        var failures = statuses.Select(x => x.result.error)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Cast<string>()
            .Take(3)
            .ToArray();
        LastError = failures.Length == 0
            ? "The Poodle notification feed could not be reached."
            : "The Poodle notification feed could not be reached. " + string.Join(" | ", failures);
        return Array.Empty<Notice>();
    }


    private async Task<(bool ok, IReadOnlyList<T> items, string? error)> TryGetAllAbsoluteAsync<T>(
        string endpoint,
        Func<T, bool> predicate,
        CancellationToken ct)
        where T : class
    {
        try
        {
            // A timestamp query parameter in whole seconds makes each request URL unique per
            // second, so caches that ignore Cache-Control still miss. For example "/notifications"
            // becomes "/notifications?_poodle_ts=1700000000", and a URL already holding "?" gets
            // "&" instead.
            var separator = endpoint.Contains('?', StringComparison.Ordinal) ? '&' : '?';
            var cacheToken = separator + "_poodle_ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint + cacheToken);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, Array.Empty<T>(), $"{endpoint}: HTTP {(int)response.StatusCode}");
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A leading byte-order mark or whitespace would make the first-character check reject
            // valid JSON, so it is trimmed first.
            content = content.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            // An HTML error page served with a 200 status counts as a failure here rather than as
            // an empty feed, so discovery moves on to the next endpoint.
            if (content.Length == 0 || (content[0] != '{' && content[0] != '['))
                return (false, Array.Empty<T>(), $"{endpoint}: response was not JSON");
            using var document = JsonDocument.Parse(content);
            var collection = ExtractCollectionRoot(document.RootElement, "notifications");
            var result = new List<T>();
            if (collection is { ValueKind: JsonValueKind.Array } array)
            {
                foreach (var element in array.EnumerateArray())
                {
                    var item = DeserializeElement<T>(element);
                    if (item is null) continue;
                    NormalizeUrls(item);
                    if (predicate(item)) result.Add(item);
                }
            }
            if (collection is { ValueKind: JsonValueKind.Object })
            {
                var single = DeserializeElement<T>(collection.Value);
                if (single is not null)
                {
                    NormalizeUrls(single);
                    if (predicate(single)) result.Add(single);
                }
                // Defensive fallback for non-standard payloads such as
                // { "notification_1": { ... }, "notification_undefined": { } }.
                if (result.Count == 0)
                {
                    foreach (var property in collection.Value.EnumerateObject())
                    {
                        if (property.Value.ValueKind is not JsonValueKind.Object and not JsonValueKind.String) continue;
                        var candidate = DeserializeElement<T>(property.Value);
                        if (candidate is null) continue;
                        NormalizeUrls(candidate);
                        if (predicate(candidate)) result.Add(candidate);
                    }
                }
            }
            return (true, result, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, Array.Empty<T>(), $"{endpoint}: timed out");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Core.Logging.PoodleLog.Info($"Notification endpoint {endpoint}: {ex.Message}");
            return (false, Array.Empty<T>(), $"{endpoint}: {ex.Message}");
        }
    }

    public Task<IReadOnlyList<ToolInfo>> GetToolsAsync(CancellationToken ct = default)
        => GetAllAsync<ToolInfo>("tools", t => t.IsUsable, ct);

    private async Task<T?> GetFirstAsync<T>(string path, Func<T, bool> usable, CancellationToken ct)
        where T : class
    {
        return (await GetAllAsync(path, usable, ct).ConfigureAwait(false)).FirstOrDefault();
    }

    private async Task<IReadOnlyList<T>> GetAllAsync<T>(string path, Func<T, bool> predicate, CancellationToken ct)
        where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"Poodle feed returned HTTP {(int)response.StatusCode} for {path}.";
                return Array.Empty<T>();
            }
            LastError = null;
            // LastError is cleared once the status succeeds, so a later JSON parse failure sets it
            // again in the catch block below.
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct)
                .ConfigureAwait(false);
            var collection = ExtractCollectionRoot(document.RootElement, path);
            var result = new List<T>();
            if (collection is { ValueKind: JsonValueKind.Array } array)
            {
                foreach (var element in array.EnumerateArray())
                {
                    var item = DeserializeElement<T>(element);
                    if (item is null) continue;
                    NormalizeUrls(item);
                    if (predicate(item)) result.Add(item);
                }
            }
            if (collection is { ValueKind: JsonValueKind.Object })
            {
                var single = DeserializeElement<T>(collection.Value);
                if (single is not null)
                {
                    NormalizeUrls(single);
                    if (predicate(single)) result.Add(single);
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            LastError = "Notifications could not be reached: " + ex.Message;
            Core.Logging.PoodleLog.Warn("Feed " + path + ": " + ex.Message);
            return Array.Empty<T>();
        }
    }

    private static JsonElement? ExtractCollectionRoot(JsonElement root, string path)
    {
        return UnwrapCollection(root, path, 0);
    }

    private static JsonElement? UnwrapCollection(JsonElement element, string path, int depth)
    {
        // A top-level array is taken as the collection as is; scalars yield null, so no items are
        // produced.
        if (element.ValueKind == JsonValueKind.Array) return element;
        if (element.ValueKind != JsonValueKind.Object) return null;
        // Recursion stops at depth 5 and returns the object itself, which bounds the work on
        // deeply nested wrappers.
        if (depth >= 5) return element;
        var singular = Singular(path);
        // The path name and its singular form are tried before the generic wrapper names. For
        // "tools" the order is "tools", "tool", then "notifications", "notification", "items" and
        // so on; Distinct drops duplicates when the path is "notifications".
        var names = new[] { path, singular, "notifications", "notification", "items", "results", "records", "payload", "data" };
        // Every candidate name is first checked for a direct array, so an array child wins over
        // any nested object, whatever its place in the name list.
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!TryGetPropertyInsensitive(element, name, out var child)) continue;
            if (child.ValueKind == JsonValueKind.Array) return child;
        }
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!TryGetPropertyInsensitive(element, name, out var child)) continue;
            if (child.ValueKind != JsonValueKind.Object) continue;
            var nested = UnwrapCollection(child, path, depth + 1);
            if (nested is not null) return nested;
        }
        // When no wrapper matches, the object itself is returned, and callers then treat it as one
        // item.
        return element;
    }

    /// <summary>
    /// Only a trailing "s" is removed, and a path of just "s" is kept unchanged, so the singular
    /// form is never empty.
    /// </summary>
    private static string Singular(string path)
        => path.EndsWith("s", StringComparison.OrdinalIgnoreCase) && path.Length > 1
            ? path[..^1]
            : path;

    private static bool TryGetPropertyInsensitive(JsonElement element, string propertyName, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        // The exact-case lookup is tried first as the cheap path; the scan that ignores case runs
        // only when it misses, and the first match in document order wins.
        if (element.TryGetProperty(propertyName, out value)) return true;
        foreach (var property in element.EnumerateObject())
        {
            if (!property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        return false;
    }

    private static T? DeserializeElement<T>(JsonElement element)
        where T : class
    {
        if (typeof(T) == typeof(Notice)) return DeserializeNotice(element) as T;
        if (typeof(T) == typeof(Promo)) return DeserializePromo(element) as T;
        return element.Deserialize<T>(JsonOptions);
    }

    private static Promo DeserializePromo(JsonElement element)
    {
        // At most three wrapper levels such as "promo", "ad", "item" or "data" are unwrapped; a
        // wrapper holding something other than an object stops the loop, and the fields are then
        // read at the current level.
        for (var depth = 0; depth < 3 && element.ValueKind == JsonValueKind.Object; depth++)
        {
            if (TryGetPropertyInsensitive(element, "promo", out var nested) ||
                TryGetPropertyInsensitive(element, "ad", out nested) ||
                TryGetPropertyInsensitive(element, "item", out nested) ||
                TryGetPropertyInsensitive(element, "data", out nested))
            {
                if (nested.ValueKind == JsonValueKind.Object) { element = nested; continue; }
            }
            break;
        }
        // A non-object gives an empty Promo, which the IsUsable filter is expected to drop.
        if (element.ValueKind != JsonValueKind.Object) return new Promo();
        return new Promo
        {
            ImageUrl = FirstNonEmpty(ReadString(element, "image_url"), ReadString(element, "imageUrl"), ReadString(element, "image"),
                ReadString(element, "banner_url"), ReadString(element, "banner"), ReadString(element, "image_path"),
                ReadString(element, "src"), ReadString(element, "photo"), ReadString(element, "picture")) ?? string.Empty,
            LinkUrl = FirstNonEmpty(ReadString(element, "link_url"), ReadString(element, "linkUrl"), ReadString(element, "link"),
                ReadString(element, "url"), ReadString(element, "href"), ReadString(element, "target_url"),
                ReadString(element, "targetUrl"), ReadString(element, "action_url"), ReadString(element, "click_url"),
                ReadString(element, "redirect_url")),
            Title = FirstNonEmpty(ReadString(element, "title"), ReadString(element, "name"), ReadString(element, "alt"))
        };
    }

    private static Notice DeserializeNotice(JsonElement element)
    {
        // A bare string entry becomes a notice titled "Poodle" with that text as its body; a blank
        // string gives an empty notice.
        if (element.ValueKind == JsonValueKind.String)
        {
            var message = element.GetString();
            if (string.IsNullOrWhiteSpace(message)) return new Notice();
            return new Notice { Id = StableNoticeId("Poodle", message, null, null), Title = "Poodle", Body = message };
        }
        for (var depth = 0; depth < 3 && element.ValueKind == JsonValueKind.Object; depth++)
        {
            if (TryGetPropertyInsensitive(element, "notification", out var nested) && nested.ValueKind == JsonValueKind.Object)
                element = nested;
            else if (TryGetPropertyInsensitive(element, "item", out nested) && nested.ValueKind == JsonValueKind.Object)
                element = nested;
            else if (TryGetPropertyInsensitive(element, "data", out nested) && nested.ValueKind == JsonValueKind.Object)
                element = nested;
            else break;
        }
        var title = FirstNonEmpty(ReadString(element, "heading"), ReadString(element, "headline"), ReadString(element, "title"),
            ReadString(element, "notification_title"), ReadString(element, "name"), ReadString(element, "subject"));
        var heading = title ?? "Poodle";
        var body = FirstNonEmpty(ReadString(element, "body"), ReadString(element, "notification_body"),
            ReadString(element, "message"), ReadString(element, "notification_message"), ReadString(element, "message_text"),
            ReadString(element, "description"), ReadString(element, "details"), ReadString(element, "content"), ReadString(element, "text"));
        var publishedAt = FirstNonEmpty(ReadString(element, "published_at"), ReadString(element, "publishedAt"),
            ReadString(element, "created_at"), ReadString(element, "createdAt"), ReadString(element, "updated_at"),
            ReadString(element, "sent_at"), ReadString(element, "date"), ReadString(element, "timestamp"));
        var link = FirstNonEmpty(ReadString(element, "link_url"), ReadString(element, "linkUrl"), ReadString(element, "link"),
            ReadString(element, "url"), ReadString(element, "action_url"), ReadString(element, "target_url"),
            ReadString(element, "targetUrl"), ReadString(element, "href"), ReadString(element, "click_url"),
            ReadString(element, "redirect_url"), ReadString(element, "button_url"));
        var id = FirstNonEmpty(ReadString(element, "id"), ReadString(element, "uuid"), ReadString(element, "key"), ReadString(element, "slug"));
        // An object with none of the recognised fields gives an empty notice, so no synthetic id
        // is made for it.
        if (title is null && body is null && link is null && publishedAt is null && id is null) return new Notice();
        // A missing id is derived from the content, so the same notice gets the same id on every
        // fetch and across endpoints.
        id ??= StableNoticeId(heading, body, publishedAt, link);
        return new Notice
        {
            Id = id,
            Title = heading,
            Body = body,
            LinkUrl = link,
            ImageUrl = FirstNonEmpty(ReadString(element, "image_url"), ReadString(element, "imageUrl"),
                ReadString(element, "image"), ReadString(element, "image_path"), ReadString(element, "banner"),
                ReadString(element, "thumbnail"), ReadString(element, "icon"), ReadString(element, "photo")),
            PublishedAt = publishedAt,
            Level = FirstNonEmpty(ReadString(element, "level"), ReadString(element, "type"), ReadString(element, "severity"),
                ReadString(element, "priority"), ReadString(element, "status"))
        };
    }

    private static string StableNoticeId(string title, string? body, string? publishedAt, string? link)
    {
        // The fields are joined with "|" and a missing field becomes an empty string, so a null
        // body and an empty body give the same id.
        var raw = string.Join("|", title, body ?? string.Empty, publishedAt ?? string.Empty, link ?? string.Empty);
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Only the first 12 of the 32 hash bytes are kept, giving "auto-" plus 24 lowercase hex
        // characters.
        return "auto-" + Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant();
    }

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyInsensitive(element, propertyName, out var value)) return null;
        return ReadScalar(value);
    }

    private static string? ReadScalar(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String: return value.GetString();
            // The raw text is used for numbers, so a numeric id such as 42 reads as "42" without
            // any change in format.
            case JsonValueKind.Number: return value.GetRawText();
            case JsonValueKind.True: return bool.TrueString;
            case JsonValueKind.False: return bool.FalseString;
            case JsonValueKind.Array:
                foreach (var v in value.EnumerateArray())
                {
                    var candidate = ReadScalar(v);
                    if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
                }
                return null;
            case JsonValueKind.Object:
                // Localised objects are read in a fixed language order, and "en" comes after the
                // three Kurdish keys; the generic keys follow, and after that any non-blank member
                // in document order.
                foreach (var name in new[] { "ckb", "ku", "kmr", "en", "value", "text", "message", "title" })
                {
                    if (!TryGetPropertyInsensitive(value, name, out var nested)) continue;
                    var candidate = ReadScalar(nested);
                    if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
                }
                foreach (var property in value.EnumerateObject())
                {
                    var candidate = ReadScalar(property.Value);
                    if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
                }
                return null;
            default:
                return null;
        }
    }

    private void NormalizeUrls<T>(T item) where T : class
    {
        if (item is Notice notice)
        {
            notice.ImageUrl = AbsoluteUrl(notice.ImageUrl);
            notice.LinkUrl = AbsoluteUrl(notice.LinkUrl);
        }
        else if (item is Promo promo)
        {
            promo.ImageUrl = AbsoluteUrl(promo.ImageUrl) ?? string.Empty;
            promo.LinkUrl = AbsoluteUrl(promo.LinkUrl);
        }
    }

    private string? AbsoluteUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;
        value = value.Trim();
        // A bare host such as "example.com/page" is given an https scheme here; without it, it
        // would be resolved below as a relative path under the feed host.
        if (LooksLikeBareDomain(value)) value = "https://" + value;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)) return uri.AbsoluteUri;
        if (Uri.TryCreate(new Uri("https://feed.example/"), value, out var relative)) return relative.AbsoluteUri;
        // A value that cannot be made absolute is returned trimmed but otherwise unchanged.
        return value;
    }

    private static bool LooksLikeBareDomain(string value)
    {
        if (value.Contains("://", StringComparison.Ordinal) || value.StartsWith('/') ||
            value.Contains(' ')) return false;
        // A value with a colon but no slash, such as "mailto:x" or "host:8080", is not treated as
        // a bare domain.
        if (value.Contains(':') && !value.Contains('/')) return false;
        var host = value.Split('/', '?', '#')[0];
        var lastDot = host.LastIndexOf('.');
        if (lastDot <= 0 || lastDot == host.Length - 1) return false;
        // Names that end in a known file extension, such as "banner.png", are relative file paths
        // and not hosts, even though ".png" would pass the letters-only TLD check.
        if (FileExtensions.Any(ext => host.EndsWith(ext, StringComparison.OrdinalIgnoreCase))) return false;
        var tld = host[(lastDot + 1)..];
        return tld.Length >= 2 && tld.All(char.IsLetter);
    }

    public void Dispose() => _http.Dispose();
}
