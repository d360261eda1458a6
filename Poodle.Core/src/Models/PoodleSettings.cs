namespace Poodle.Core.Models;

/// <summary>
/// The user's persisted preferences — language, appearance, notifications, ports, paths, and the
/// per-service provider choice. Plain mutable values; <see cref="Clone"/> hands callers their own copy.
/// </summary>
public sealed class PoodleSettings
{
    /// <summary>Whether the app launches when the user signs in to Windows.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>Whether an automatic start keeps the window hidden in the tray.</summary>
    public bool StartMinimized { get; set; }

    /// <summary>Whether startup also starts the selected services.</summary>
    public bool AutoStartServices { get; set; }

    /// <summary>Comma-separated service kinds to start automatically; empty means all.</summary>
    public string AutoStartKinds { get; set; } = string.Empty;

    /// <summary>The parsed <see cref="AutoStartKinds"/>; unknown names are skipped, empty means every kind.</summary>
    public IReadOnlyList<ServiceKind> AutoStartKindList =>
        string.IsNullOrWhiteSpace(AutoStartKinds)
            ? Enum.GetValues<ServiceKind>()
            : AutoStartKinds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => Enum.TryParse(value, ignoreCase: true, out ServiceKind kind) ? kind : (ServiceKind?)null)
                .Where(kind => kind is not null).Select(kind => kind!.Value).ToList();

    /// <summary>Whether startup should start the given service kind.</summary>
    public bool StartsAutomatically(ServiceKind kind) =>
        AutoStartServices && AutoStartKindList.Contains(kind);

    /// <summary>Sends minimize to the tray instead of the taskbar.</summary>
    public bool MinimizeToTray { get; set; } = true;

    /// <summary>Closing the window hides it to the tray; the managed services keep running.</summary>
    public bool CloseToTray { get; set; }

    /// <summary>Whether alerts are shown as notifications.</summary>
    public bool NotificationsEnabled { get; set; } = true;

    /// <summary>Whether usage analytics may be sent.</summary>
    public bool UsageAnalyticsEnabled { get; set; } = true;

    /// <summary>The color theme: dark, light, or auto (follow Windows).</summary>
    public AppTheme Theme { get; set; }

    /// <summary>UI language code: "en" (English) or "ckb" (Kurdish Sorani).</summary>
    public string Language { get; set; } = "en";

    /// <summary>The announcement id the user last dismissed, so it is not re-shown.</summary>
    public string LastNoticeId { get; set; } = string.Empty;

    /// <summary>JSON array of stored notifications: id, title, message, time, and unread state.</summary>
    public string NotificationInboxJson { get; set; } = "[]";

    /// <summary>Comma-separated ids of deleted notifications so they are not restored.</summary>
    public string DeletedNotificationIds { get; set; } = string.Empty;

    /// <summary>The user's rating 1-5 (0 = not rated yet).</summary>
    public int Rating { get; set; }

    /// <summary>Whether the window is semi-transparent; off reverts to the opaque default.</summary>
    public bool WindowTransparency { get; set; }

    /// <summary>The appearance settings revision last applied.</summary>
    public int AppearanceVersion { get; set; }

    /// <summary>Whether text renders in a heavier weight.</summary>
    public bool BoldText { get; set; }

    /// <summary>JSON array of persisted hosts (port or document folder) so they survive a restart.</summary>
    public string VirtualHostsJson { get; set; } = "[]";

    /// <summary>The accent token: orange, blue, violet, emerald, rose, mono.</summary>
    public string Accent { get; set; } = "orange";

    /// <summary>Whether to use the native Mica backdrop on Windows 11.</summary>
    public bool UseMica { get; set; } = true;

    /// <summary>Whether the public link uses <see cref="PublicCustomDomain"/> instead of the assigned temporary address.</summary>
    public bool PublicUseCustomDomain { get; set; }

    /// <summary>The UI design name.</summary>
    public string Design { get; set; } = "studio";

    /// <summary>The wallpaper: one of the built-in styles, none, or a custom image path.</summary>
    public string Wallpaper { get; set; } = "none";

    /// <summary>When (UTC) to remind about the license again; null when never dismissed.</summary>
    public DateTimeOffset? LicenseReminderUtc { get; set; }

    /// <summary>The UI card style: solid, glass, or flat.</summary>
    public string CardStyle { get; set; } = "solid";

    /// <summary>The UI font; empty uses the default.</summary>
    public string UiFont { get; set; } = string.Empty;

    /// <summary>The UI font size scale, in percent.</summary>
    public int FontScale { get; set; } = 100;

    /// <summary>The bottom-bar design: sidebar, dock, or tabs.</summary>
    public string BottomBar { get; set; } = "sidebar";

    /// <summary>The dashboard card order — comma-separated card ids; empty means default.</summary>
    public string CardOrder { get; set; } = string.Empty;

    /// <summary>The root folder of the managed stack.</summary>
    public string StackRoot { get; set; } = string.Empty;

    /// <summary>The selected web server provider id.</summary>
    public string WebServerProvider { get; set; } = "apache";

    /// <summary>The selected database provider id.</summary>
    public string DatabaseProvider { get; set; } = "mysql";

    /// <summary>The selected file server provider id.</summary>
    public string FileServerProvider { get; set; } = "filezilla";

    /// <summary>The selected Java server provider id.</summary>
    public string JavaServerProvider { get; set; } = "tomcat";

    /// <summary>The selected mail server provider id.</summary>
    public string MailServerProvider { get; set; } = "mailpit";

    /// <summary>The selected cache server provider id.</summary>
    public string CacheServerProvider { get; set; } = "redis";

    /// <summary>Serve the web folder itself first, so the URL opens on your project instead of the public listing.</summary>
    public bool PublicFolderFirst { get; set; }

    /// <summary>JSON object of path to entry-file redirects.</summary>
    public string PublicRoutes { get; set; } = string.Empty;

    /// <summary>Serve everything from one small process for an instant address.</summary>
    public bool PublicSpeedBoost { get; set; }

    /// <summary>Copy to the clipboard the moment text is selected in a terminal tab.</summary>
    public bool TerminalCopyOnSelect { get; set; }

    /// <summary>The HTTPS auto-repair revision last applied.</summary>
    public int HttpsAutoVersion { get; set; }

    /// <summary>Whether the user already answered the one-time trust prompt.</summary>
    public bool HttpsTrustPrompted { get; set; }

    /// <summary>Whether local HTTPS is enabled.</summary>
    public bool HttpsEnabled { get; set; } = true;

    /// <summary>Why HTTPS is switched off; empty when enabled.</summary>
    public string HttpsPausedReason { get; set; } = string.Empty;

    /// <summary>Whether the machine should trust the local HTTPS certificate authority.</summary>
    public bool HttpsTrustAuthority { get; set; } = true;

    /// <summary>Friendlier, localized wording and fix tips for errors (raw text still offered).</summary>
    public bool FriendlyErrors { get; set; } = true;

    /// <summary>Whether local services are reachable from other devices on the network.</summary>
    public bool ShareOnNetwork { get; set; } = true;

    /// <summary>Whether port conflicts are resolved automatically.</summary>
    public bool AutoResolvePortConflicts { get; set; } = true;

    /// <summary>The Apache HTTP port.</summary>
    public int ApachePort { get; set; } = 80;

    /// <summary>The Apache HTTPS port.</summary>
    public int ApacheSslPort { get; set; } = 443;

    /// <summary>The MySQL/MariaDB port.</summary>
    public int MySqlPort { get; set; } = 3306;

    /// <summary>The FileZilla FTP control port.</summary>
    public int FileZillaPort { get; set; } = 21;

    /// <summary>The Tomcat HTTP connector port.</summary>
    public int TomcatPort { get; set; } = 8080;

    /// <summary>The Tomcat shutdown-control port; separate from the HTTP connector.</summary>
    public int TomcatShutdownPort { get; set; } = 8005;

    /// <summary>The Mailpit SMTP port.</summary>
    public int MailpitSmtpPort { get; set; } = 1025;

    /// <summary>The Mailpit web UI port.</summary>
    public int MailpitWebPort { get; set; } = 8025;

    /// <summary>The Redis listening port.</summary>
    public int RedisPort { get; set; } = 6379;

    /// <summary>The active PHP version (e.g. "8.4"); empty when none selected.</summary>
    public string ActivePhpVersion { get; set; } = string.Empty;

    /// <summary>The update feed URL; empty uses the built-in feed.</summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    /// <summary>Checks in the background so a bug fix or improvement arrives without the user hunting for it.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>When updates were last checked, in ISO-8601 UTC.</summary>
    public string LastUpdateCheck { get; set; } = string.Empty;

    /// <summary>The version whose banner the user dismissed, so it stays down until something newer.</summary>
    public string SkippedUpdateVersion { get; set; } = string.Empty;

    /// <summary>Root folders scanned for projects. Semicolon-separated; empty skips that.</summary>
    public string ProjectRoots { get; set; } = string.Empty;

    /// <summary>The parsed <see cref="ProjectRoots"/>.</summary>
    public IReadOnlyList<string> ProjectRootList =>
        ProjectRoots.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>An editor executable the Open in editor button launches a project in; empty prompts once, then remembers.</summary>
    public string EditorPath { get; set; } = string.Empty;

    /// <summary>Command-line arguments for the editor — {path} is the project folder.</summary>
    public string EditorArguments { get; set; } = "{path}";

    /// <summary>Whether the last terminal tabs are reopened on start.</summary>
    public bool TerminalRestoreTabs { get; set; } = true;

    /// <summary>The preferred shell executable; empty uses Windows default shell.</summary>
    public string TerminalShell { get; set; } = string.Empty;

    /// <summary>The starting folder for new tabs; empty uses the user's home.</summary>
    public string TerminalFolder { get; set; } = string.Empty;

    /// <summary>How often service state is polled, in milliseconds.</summary>
    public int MonitorIntervalMs { get; set; } = 2000;

    /// <summary>How often the log view refreshes, in milliseconds.</summary>
    public int LogRefreshMs { get; set; } = 1500;

    /// <summary>Whether UI animations are wanted.</summary>
    public bool Animations { get; set; } = true;

    /// <summary>Slows polling and turns animations off to save resources.</summary>
    public bool LowResourceMode { get; set; }

    /// <summary>The monitor interval actually used, honouring <see cref="LowResourceMode"/>.</summary>
    public int EffectiveMonitorIntervalMs =>
        !LowResourceMode ? Math.Clamp(MonitorIntervalMs, 500, 60000) : Math.Max(MonitorIntervalMs, 10000);

    /// <summary>The log refresh interval actually used, honouring <see cref="LowResourceMode"/>.</summary>
    public int EffectiveLogRefreshMs =>
        !LowResourceMode ? Math.Clamp(LogRefreshMs, 250, 60000) : Math.Max(LogRefreshMs, 8000);

    /// <summary>Whether animations play: wanted and not in low-resource mode.</summary>
    public bool AnimationsEnabled => Animations && !LowResourceMode;

    /// <summary>The terminal font size in pixels.</summary>
    public double TerminalFontSize { get; set; } = 14;

    /// <summary>The terminal cursor shape: block, bar, or underline.</summary>
    public string TerminalCursor { get; set; } = "bar";

    /// <summary>Whether the terminal cursor blinks.</summary>
    public bool TerminalCursorBlink { get; set; } = true;

    /// <summary>The terminal scrollback history size.</summary>
    public int TerminalScrollback { get; set; } = Terminal.VtScreen.DefaultScrollback;

    /// <summary>The last-opened terminal tabs, one folder per line; empty opens one at the home folder.</summary>
    public string TerminalTabs { get; set; } = string.Empty;

    /// <summary>Command snippets for the terminal toolbar, one per line as <c>label = command</c>; empty uses defaults.</summary>
    public string TerminalCommands { get; set; } = string.Empty;

    /// <summary>The installed Apache executable (httpd.exe); empty uses discovery.</summary>
    public string ApachePath { get; set; } = string.Empty;

    /// <summary>The installed MySQL/MariaDB executable (mysqld.exe); empty uses discovery.</summary>
    public string MySqlPath { get; set; } = string.Empty;

    /// <summary>The database root password used when initializing the database.</summary>
    public string DatabaseRootPassword { get; set; } = string.Empty;

    /// <summary>Fingerprint of the Apache, PHP, and database versions proven to run together.</summary>
    public string ApacheProvenFingerprint { get; set; } = string.Empty;

    /// <summary>The installed PHP root folder; empty means discovery.</summary>
    public string PhpRoot { get; set; } = string.Empty;

    /// <summary>The installed FileZilla Server executable (filezilla-server.exe); empty uses discovery.</summary>
    public string FileZillaPath { get; set; } = string.Empty;

    /// <summary>The installed Tomcat home; empty means discovery.</summary>
    public string TomcatPath { get; set; } = string.Empty;

    /// <summary>The Java home for Tomcat; empty means JAVA_HOME/PATH discovery.</summary>
    public string JavaHome { get; set; } = string.Empty;

    /// <summary>The installed Mailpit executable; empty means discovery.</summary>
    public string MailpitPath { get; set; } = string.Empty;

    /// <summary>The app-managed Redis install folder.</summary>
    public string RedisPath { get; set; } = string.Empty;

    /// <summary>The installed Nginx executable; empty means discovery.</summary>
    public string NginxPath { get; set; } = string.Empty;

    /// <summary>The installed Caddy executable; empty means discovery.</summary>
    public string CaddyPath { get; set; } = string.Empty;

    /// <summary>The installed MariaDB executable (mysqld.exe); empty means discovery.</summary>
    public string MariaDbPath { get; set; } = string.Empty;

    /// <summary>The app-managed Jetty home; empty means discovery.</summary>
    public string JettyHome { get; set; } = string.Empty;

    /// <summary>The app-managed smtp4dev executable; empty means discovery.</summary>
    public string Smtp4DevPath { get; set; } = string.Empty;

    /// <summary>The installed PostgreSQL bin folder or postgres.exe; empty means discovery.</summary>
    public string PostgresPath { get; set; } = string.Empty;

    /// <summary>The installed MailHog executable; empty means discovery.</summary>
    public string MailHogPath { get; set; } = string.Empty;

    /// <summary>The installed MailDev package folder (global node_modules) or maildev.exe; empty means discovery.</summary>
    public string MailDevPath { get; set; } = string.Empty;

    /// <summary>The ngrok authtoken used when opening an ngrok tunnel.</summary>
    public string NgrokAuthtoken { get; set; } = string.Empty;

    /// <summary>Whether the public-address shield is on.</summary>
    public bool PublicShield { get; set; } = true;

    /// <summary>The base domain public site addresses are built under.</summary>
    public string PublicBaseDomain { get; set; } = string.Empty;

    /// <summary>Subdomains served by this installation's public address.</summary>
    public string PublicSitePrefixes { get; set; } = string.Empty;

    /// <summary>JSON list of ultra-mode sub-site roots.</summary>
    public string PublicUltraSites { get; set; } = string.Empty;

    /// <summary>How the default public site is chosen: project, document folder, or drop folder.</summary>
    public string PublicSiteSource { get; set; } = "project";

    /// <summary>The project folder published at the public address.</summary>
    public string PublicProjectFolder { get; set; } = string.Empty;

    /// <summary>The project root the public project folder belongs to.</summary>
    public string PublicProjectRoot { get; set; } = string.Empty;

    /// <summary>Comma-separated additional public site addresses.</summary>
    public string PublicSiteAddresses { get; set; } = string.Empty;

    /// <summary>The custom domain for the permanent public link; empty uses the temporary link.</summary>
    public string PublicCustomDomain { get; set; } = string.Empty;

    /// <summary>A shallow copy of these settings.</summary>
    public PoodleSettings Clone() => (PoodleSettings)MemberwiseClone();
}
