/*
 * Holds the provider catalog for each service slot and the helpers that read and write the chosen
 * provider in PoodleSettings. Every alternative in a slot carries that slot's ServiceKind, so
 * Nginx and Caddy are Apache-kind entries. For maps a kind to its list, and Find looks up an id in
 * that list. Selected reads the settings field and checks it against the catalog, while Select
 * writes an id back without any check. ApplyDefaultPortsWhenSwitching takes the outgoing and
 * incoming options and moves ports that still hold the old provider's defaults.
 */
namespace Poodle.Core.Models;

/// <summary>
/// One installable option for a service slot (Web server / Database / File server / Java server /
/// Mail server / Cache server). Carries what the UI and the orchestrator need to label it, install it, and
/// wire its listening port. A null <see cref="WingetId"/> means no winget package; the download page is offered instead.
/// </summary>
public sealed record ServiceProviderOption(
    string Id,
    string Name,
    ServiceKind Kind,
    string? WingetId = null,
    string? DownloadUrl = null,
    int DefaultPort = 0,
    int DefaultSecondaryPort = 0,
    string? NpmPackage = null);

/// <summary>
/// The alternative options offered for each stacked service, so the install catalog, port
/// orchestration, and the UI all read one list.
/// </summary>
public static class ServiceProviders
{
    /// <summary>
    /// The first entry's id matches the fallback that Selected uses for this slot, as it does in
    /// every slot list below.
    /// </summary>
    public static readonly IReadOnlyList<ServiceProviderOption> WebServers =
    [
        new("apache", "Apache", ServiceKind.Apache, DefaultPort: 80, DefaultSecondaryPort: 443),
        new("nginx", "Nginx", ServiceKind.Apache, WingetId: "nginxinc.nginx", DownloadUrl: "https://nginx.org/en/download.html", DefaultPort: 80, DefaultSecondaryPort: 443),
        new("caddy", "Caddy", ServiceKind.Apache, WingetId: "CaddyServer.Caddy", DownloadUrl: "https://caddyserver.com/download", DefaultPort: 80, DefaultSecondaryPort: 443)
    ];

    /// <summary>
    /// PostgreSQL is the one database whose DefaultPort differs from the others, so switching to or
    /// from it is what moves MySqlPort.
    /// </summary>
    public static readonly IReadOnlyList<ServiceProviderOption> Databases =
    [
        new("mysql", "MySQL", ServiceKind.MySql, DefaultPort: 3306),
        new("mariadb", "MariaDB", ServiceKind.MySql, WingetId: "MariaDB.Server", DownloadUrl: "https://mariadb.org/download/", DefaultPort: 3306),
        new("postgresql", "PostgreSQL", ServiceKind.MySql, WingetId: "PostgreSQL.PostgreSQL.18", DownloadUrl: "https://www.postgresql.org/download/windows/", DefaultPort: 5432)
    ];

    public static readonly IReadOnlyList<ServiceProviderOption> FileServers =
    [
        new("filezilla", "FileZilla", ServiceKind.FileZilla, DownloadUrl: "https://filezilla-project.org/download.php?type=server", DefaultPort: 21)
    ];

    public static readonly IReadOnlyList<ServiceProviderOption> JavaServers =
    [
        new("tomcat", "Tomcat", ServiceKind.Tomcat, DownloadUrl: "https://tomcat.apache.org/download-10.cgi", DefaultPort: 8080, DefaultSecondaryPort: 8005),
        new("jetty", "Jetty", ServiceKind.Tomcat, DownloadUrl: "https://jetty.org/download.html", DefaultPort: 8080)
    ];

    /// <summary>
    /// MailDev alone has a different secondary port (1080) and an NpmPackage. Switching Mailpit to
    /// MailDev therefore moves MailpitWebPort from 8025 to 1080 if it was still 8025.
    /// </summary>
    public static readonly IReadOnlyList<ServiceProviderOption> MailServers =
    [
        new("mailpit", "Mailpit", ServiceKind.Mailpit, WingetId: "axllent.mailpit", DownloadUrl: "https://mailpit.axllent.org/docs/install/", DefaultPort: 1025, DefaultSecondaryPort: 8025),
        new("smtp4dev", "smtp4dev", ServiceKind.Mailpit, WingetId: "Rnwood.Smtp4dev", DownloadUrl: "https://github.com/rnwood/smtp4dev/releases/latest", DefaultPort: 1025, DefaultSecondaryPort: 8025),
        new("mailhog", "MailHog", ServiceKind.Mailpit, DownloadUrl: "https://github.com/mailhog/MailHog/releases/latest", DefaultPort: 1025, DefaultSecondaryPort: 8025),
        new("maildev", "MailDev", ServiceKind.Mailpit, DownloadUrl: "https://github.com/maildev/maildev", DefaultPort: 1025, DefaultSecondaryPort: 1080, NpmPackage: "maildev")
    ];

    public static readonly IReadOnlyList<ServiceProviderOption> CacheServers =
    [
        new("redis", "Redis", ServiceKind.Redis, DownloadUrl: "https://github.com/redis-windows/redis-windows/releases/latest", DefaultPort: 6379)
    ];

    /// <summary>
    /// These clients reuse the FileZilla kind but leave both ports at 0. They are reached only
    /// through ClientsFor, never through For or Find.
    /// </summary>
    public static readonly IReadOnlyList<ServiceProviderOption> FileClients =
    [
        new("winscp", "WinSCP", ServiceKind.FileZilla, WingetId: "WinSCP.WinSCP", DownloadUrl: "https://winscp.net/eng/download.php"),
        new("cyberduck", "Cyberduck", ServiceKind.FileZilla, WingetId: "Iterate.Cyberduck", DownloadUrl: "https://cyberduck.io/download/")
    ];

    public static IReadOnlyList<ServiceProviderOption> ClientsFor(ServiceKind kind) =>
        kind == ServiceKind.FileZilla ? FileClients : Array.Empty<ServiceProviderOption>();

    /// <summary>
    /// Kinds without a slot get an empty list, so Find returns null for them whatever the id.
    /// </summary>
    public static IReadOnlyList<ServiceProviderOption> For(ServiceKind kind) => kind switch
    {
        ServiceKind.Apache => WebServers,
        ServiceKind.MySql => Databases,
        ServiceKind.FileZilla => FileServers,
        ServiceKind.Tomcat => JavaServers,
        ServiceKind.Mailpit => MailServers,
        ServiceKind.Redis => CacheServers,
        _ => Array.Empty<ServiceProviderOption>()
    };

    /// <summary>
    /// Ids compare ordinal and case-insensitively, so "MySQL" finds "mysql". Returns null when no
    /// entry matches.
    /// </summary>
    public static ServiceProviderOption? Find(ServiceKind kind, string id) =>
        For(kind).FirstOrDefault(provider => string.Equals(provider.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The selected provider id for a slot, or an empty string when the slot has no choice.</summary>
    public static string Selected(PoodleSettings settings, ServiceKind kind) => kind switch
    {
        ServiceKind.Apache => Known(kind, settings.WebServerProvider, "apache"),
        ServiceKind.MySql => Known(kind, settings.DatabaseProvider, "mysql"),
        ServiceKind.FileZilla => Known(kind, settings.FileServerProvider, "filezilla"),
        ServiceKind.Tomcat => Known(kind, settings.JavaServerProvider, "tomcat"),
        ServiceKind.Mailpit => Known(kind, settings.MailServerProvider, "mailpit"),
        ServiceKind.Redis => Known(kind, settings.CacheServerProvider, "redis"),
        _ => string.Empty
    };

    /// <summary>
    /// Falls back both when the stored value is blank and when it names no catalog entry. For
    /// example, "  NGINX " normalises to "nginx" and is kept, while "iis" is unknown and yields
    /// "apache".
    /// </summary>
    private static string Known(ServiceKind kind, string? value, string fallback)
    {
        string id = Normalise(value, fallback);
        return Find(kind, id) is not null ? id : fallback;
    }

    /// <summary>Stores the chosen provider id into the settings slot for this kind.</summary>
    public static void Select(PoodleSettings settings, ServiceKind kind, string providerId)
    {
        // Stores providerId as given, without trimming or checking it. Selected later corrects an
        // unknown or oddly cased id on read. Kinds outside the six slots are ignored.
        switch (kind)
        {
            case ServiceKind.Apache: settings.WebServerProvider = providerId; break;
            case ServiceKind.MySql: settings.DatabaseProvider = providerId; break;
            case ServiceKind.FileZilla: settings.FileServerProvider = providerId; break;
            case ServiceKind.Tomcat: settings.JavaServerProvider = providerId; break;
            case ServiceKind.Mailpit: settings.MailServerProvider = providerId; break;
            case ServiceKind.Redis: settings.CacheServerProvider = providerId; break;
        }
    }

    /// <summary>
    /// When switching providers inside one stack slot, reset a port that still holds the previous
    /// provider default so, for example, MySQL 3306 vs Postgres 5432 follow the chosen provider.
    /// </summary>
    public static void ApplyDefaultPortsWhenSwitching(PoodleSettings settings, ServiceKind kind, ServiceProviderOption from, ServiceProviderOption to)
    {
        // A port moves only while it still equals the outgoing provider's default and the incoming
        // default is above 0. For example, MySQL to PostgreSQL turns 3306 into 5432, but a
        // user-set 3307 is kept.
        switch (kind)
        {
            case ServiceKind.Apache:
                if (settings.ApachePort == from.DefaultPort && to.DefaultPort > 0) { settings.ApachePort = to.DefaultPort; }

                // Secondary defaults of 0 never overwrite. This also means a from-provider with
                // secondary 0 only matches a stored port of 0.
                if (settings.ApacheSslPort == from.DefaultSecondaryPort && to.DefaultSecondaryPort > 0) { settings.ApacheSslPort = to.DefaultSecondaryPort; }
                break;

            case ServiceKind.MySql:
                if (settings.MySqlPort == from.DefaultPort && to.DefaultPort > 0) { settings.MySqlPort = to.DefaultPort; }
                break;

            case ServiceKind.FileZilla:
                if (settings.FileZillaPort == from.DefaultPort && to.DefaultPort > 0) { settings.FileZillaPort = to.DefaultPort; }
                break;

            case ServiceKind.Tomcat:
                if (settings.TomcatPort == from.DefaultPort && to.DefaultPort > 0) { settings.TomcatPort = to.DefaultPort; }

                // The shutdown port is also replaced when it is 0 or negative, not only when it
                // equals the old default. Jetty's secondary is 0, so switching Tomcat to Jetty
                // leaves TomcatShutdownPort unchanged.
                if (to.DefaultSecondaryPort > 0 &&
                    (settings.TomcatShutdownPort <= 0 || settings.TomcatShutdownPort == from.DefaultSecondaryPort))
                {
                    settings.TomcatShutdownPort = to.DefaultSecondaryPort;
                }
                break;

            case ServiceKind.Mailpit:
                if (settings.MailpitSmtpPort == from.DefaultPort && to.DefaultPort > 0) { settings.MailpitSmtpPort = to.DefaultPort; }

                // The web UI port follows the same rule as the SMTP port, so a customised port
                // survives the switch.
                if (settings.MailpitWebPort == from.DefaultSecondaryPort && to.DefaultSecondaryPort > 0) { settings.MailpitWebPort = to.DefaultSecondaryPort; }
                break;

            case ServiceKind.Redis:
                if (settings.RedisPort == from.DefaultPort && to.DefaultPort > 0) { settings.RedisPort = to.DefaultPort; }
                break;
        }
    }

    /// <summary>
    /// Lower-cases with the invariant culture to line up with the lowercase catalog ids. Blank or
    /// whitespace input yields the fallback.
    /// </summary>
    private static string Normalise(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();
}
