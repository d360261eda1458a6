using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;
using Poodle.Core.Native;


namespace Poodle.Core.Services;

/// <summary>
/// Apache Tomcat, or Jetty when the Jetty provider owns this service. For
/// Tomcat, the conf the Windows zip ships with has its HTTP/1.1 connector
/// pointed at the service's port and its shutdown port at the configured
/// one when the server starts.
/// </summary>
public sealed partial class TomcatController : ServiceControllerBase
{
    /// <summary>
    /// Null when no settings store is given; then the shutdown port falls back to 8005 and no
    /// configured Java home or stack root is consulted.
    /// </summary>
    private readonly ISettingsStore? _settings;
    /// <summary>
    /// Remembers the last Java home found, and is checked again before each reuse.
    /// </summary>
    private string? _cachedJavaHome;

    /// <summary>True when the Jetty provider owns this controller.</summary>
    private bool IsJetty =>
        Definition.ProviderId.Equals("jetty", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The settings store is optional; without it every settings-driven lookup takes its default.
    /// </summary>
    public TomcatController(
        ServiceDefinition definition,
        IPortScanner ports,
        IProcessMonitor monitor,
        JobObject job,
        ISettingsStore? settings = null,
        IElevator? elevator = null)
        : base(definition, ports, monitor, job, elevator)
    {
        _settings = settings;
        UseSettings(settings);
    }

    /// <summary>
    /// Port changes for this service are stored as the Tomcat port, for Jetty as well, and are
    /// always reported as applied.
    /// </summary>
    protected override bool ApplyPort(PoodleSettings settings, int port)
    {
        settings.TomcatPort = port;
        return true;
    }

    public override ServiceKind Kind => ServiceKind.Tomcat;

    /// <summary>
    /// Apache Tomcat starts its catalina JVM and deploys every web app
    /// under webapps\ before it is ready. Give that room.
    /// </summary>
    protected override TimeSpan StartTimeout => TimeSpan.FromSeconds(60);

    /// <summary>
    /// The Tomcat folder the currently-configured launcher (bin\catalina.bat)
    /// sits in, derived from the executable path.
    /// </summary>
    public string CatalinaHome
    {
        get
        {
            var exe = Definition.ExecutablePath;
            if (string.IsNullOrWhiteSpace(exe))
                return string.Empty;
            var bin = Path.GetDirectoryName(exe);
            return bin is null ? string.Empty : Path.GetFullPath(Path.Combine(bin, ".."));
        }
    }

    /// <summary>
    /// A missing, zero or negative setting means Tomcat's usual 8005.
    /// </summary>
    private int ShutdownPort =>
        _settings?.Current.TomcatShutdownPort is > 0 and var port ? port : 8005;

    /// <summary>
    /// While Tomcat runs, its shutdown port counts as part of the service.
    /// </summary>
    protected override IReadOnlyList<int> AdditionalPorts =>
        IsJetty ? Array.Empty<int>() : new[] { ShutdownPort };

    /// <summary>
    /// Windows services that may already hold the port: a Tomcat or Jetty
    /// installed as a service.
    /// </summary>
    protected override IReadOnlyList<string> WindowsServiceNames =>
        IsJetty ? new[] { "Jetty" } : new[] { "Tomcat10", "Tomcat11", "Tomcat9", "Apache Tomcat" };

    protected override string StartFileName
    {
        get
        {
            if (!IsJetty)
                return CommandProcessor;
            // Jetty runs java.exe directly from the Java home found for it.
            var home = FindJavaHome();
            // With no Java home found, java.exe is left to the normal program search; the start is
            // still attempted.
            return !string.IsNullOrWhiteSpace(home)
                ? Path.Combine(home, "bin", "java.exe")
                : "java.exe";
        }
    }

    protected override string BuildArguments()
    {
        // cmd /c strips the outer quotes, so the doubled quotes keep a launcher path with spaces
        // quoted, e.g. /c ""C:\t\bin\catalina.bat" run".
        if (!IsJetty)
            return $"/c \"\"{Definition.ExecutablePath}\" run\"";

        // jetty.home is the Jetty download itself; jetty.base is Poodle's
        // application home, so logs and webapps stay apart from the
        // distribution (the same home/base split Tomcat uses).
        return "-jar \"" + Definition.ExecutablePath + "\" " +
               "\"jetty.home=" + JettyHome + "\" " +
               "\"jetty.base=" + JettyBase + "\" " +
               $"--module=server,http,{JettyDeployModule()} jetty.http.port={Definition.Port}";
    }

    /// <summary>
    /// ExecutablePath is start.jar, so its folder is the Jetty download.
    /// </summary>
    private string JettyHome =>
        Path.GetDirectoryName(Definition.ExecutablePath ?? string.Empty) ?? string.Empty;
    /// <summary>
    /// Without a working directory, the base falls inside the Jetty folder, under base.
    /// </summary>
    private string JettyBase => Definition.WorkingDirectory ?? Path.Combine(JettyHome, "base");

    /// <summary>
    /// The web-app deploy module the installed Jetty actually ships.
    /// Jetty 12's old "deploy" module was split into environment-specific
    /// modules (ee8-, ee9-, ee10-, ee11-deploy); asking for the combined
    /// name on a newer distribution is a hard "unknown module" failure.
    /// </summary>
    private string JettyDeployModule()
    {
        // start.jar loads its module catalogue from <jetty.home>\modules,
        // so the module files there tell which ones exist.
        var modulesDirectory = Path.Combine(JettyHome, "modules");
        // Newest environment first, so ee11-deploy wins when several are present.
        foreach (var candidate in new[] { "ee11-deploy", "ee10-deploy", "ee9-deploy" })
        {
            if (File.Exists(Path.Combine(modulesDirectory, candidate + ".mod")))
                return candidate;
        }
        // No split module files found: the older distribution's combined module name.
        return "deploy";
    }

    /// <summary>
    /// Prepares the Jetty base: a WAR or directory copied into its webapps\
    /// folder is deployed on the card's restart button.
    /// </summary>
    private void EnsureJettyBase()
    {
        var webapps = Path.Combine(JettyBase, "webapps");
        // CreateDirectory does nothing when the folder exists, so this runs on every validation.
        Directory.CreateDirectory(Path.Combine(JettyBase, "logs"));
        Directory.CreateDirectory(webapps);

        // A user who deployed our placeholder or their own ROOT keeps it.
        var hasRoot =
            Directory.Exists(Path.Combine(webapps, "ROOT")) ||
            File.Exists(Path.Combine(webapps, "ROOT.war")) ||
            File.Exists(Path.Combine(webapps, "ROOT.xml")) ||
            File.Exists(Path.Combine(webapps, "root.war"));
        // Any of these forms of ROOT, whatever deployed it, leaves the webapps folder as it is.
        if (hasRoot)
            return;

        // A default fresh install should name what it is. Copy a folder or
        // deploy a war to replace this placeholder.
        var root = Path.Combine(webapps, "ROOT");
        Directory.CreateDirectory(root);
        // Written without a byte-order mark; the page declares utf-8 itself.
        File.WriteAllText(
            Path.Combine(root, "index.html"),
            JettyWelcome(webapps),
            new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Deliberately no external assets: Poodle works offline and must not
    /// reach out for CSS or images the first time the page is loaded.
    /// </summary>
    private static string JettyWelcome(string webapps) => """
        <!doctype html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Jetty is running · Poodle</title>
        <style>
          :root { color-scheme: light dark; --bg:#fff; --card:#fff; --line:#e4e4e7; --text:#09090b; --muted:#71717a; --code:#f4f4f5; --brand:#f97316; }
          @media (prefers-color-scheme: dark) { :root { --bg:#000; --card:#0a0a0a; --line:#262626; --text:#f4f4f5; --muted:#a1a1aa; --code:#171717; } }
          * { box-sizing:border-box; }
          body { margin:0; min-height:100vh; display:grid; place-items:center; background:var(--bg); color:var(--text);
                 font:15px/1.55 "Segoe UI", system-ui, sans-serif; padding:24px; }
          main { width:min(620px,100%); background:var(--card); border:1px solid var(--line); border-radius:18px; padding:32px 34px; }
          .dot { display:inline-flex; align-items:center; gap:8px; font-size:13px; font-weight:600; color:#16a34a;
                 background:rgba(22,163,74,.1); padding:5px 12px; border-radius:999px; }
          .dot:before { content:""; width:8px; height:8px; border-radius:50%; background:#16a34a; }
          h1 { font-size:28px; margin:16px 0 6px; letter-spacing:-.01em; }
          p { margin:0 0 12px; color:var(--muted); }
          h2 { font-size:15px; margin:22px 0 8px; }
          code { font:13px Consolas, "Cascadia Mono", monospace; background:var(--code); padding:2px 7px; border-radius:6px; color:var(--text); word-break:break-all; }
          ol { margin:0; padding-left:20px; color:var(--muted); }
          li { margin:4px 0; }
          footer { margin-top:24px; font-size:12.5px; color:var(--muted); }
          footer b { color:var(--brand); }
        </style>
        </head>
        <body>
        <main>
          <span class="dot">Running</span>
          <h1>Jetty is running</h1>
          <p>This page is served by Jetty from Poodle's <code>webapps\ROOT</code> folder.</p>
          <h2>Deploy a Java web application</h2>
          <ol>
            <li>Copy your <code>.war</code> file (or an unpacked web app folder) into<br><code>xWS</code></li>
            <li>Restart Jetty from the Poodle card.</li>
            <li>Open <code>http://localhost:&lt;port&gt;/&lt;name&gt;/</code> - a file named <code>ROOT.war</code> replaces this page.</li>
          </ol>
          <footer><b>Poodle</b> · The folder button on the Jetty card opens this Jetty's folder, with webapps inside it.</footer>
        </main>
        </body>
        </html>
        """
        .Replace("xWS", webapps);

    // Tomcat stops through catalina.bat, waiting up to 15 seconds before
    // forcing it; Jetty has no stop command of its own here.
    protected override (string FileName, string Arguments)? GracefulStopCommand() =>
        IsJetty
            ? default((string, string)?)
            : (CommandProcessor, $"/c \"\"{Definition.ExecutablePath}\" stop 15 -force\"");

    /// <summary>
    /// Runs for each start; values set here replace any inherited from Poodle's own environment.
    /// </summary>
    protected override void Configure(ProcessStartInfo info)
    {
        if (IsJetty)
        {
            if (FindJavaHome() is { Length: > 0 } javaHome)
                info.Environment["JAVA_HOME"] = javaHome;
            return;
        }

        var home = CatalinaHome;
        if (home.Length > 0)
        {
            info.Environment["CATALINA_HOME"] = home;
            // Home and base are the same folder, so conf, logs and webapps all come from the
            // Tomcat folder itself.
            info.Environment["CATALINA_BASE"] = home;
        }

        if (FindJavaHome() is { Length: > 0 } jdk)
            info.Environment["JAVA_HOME"] = jdk;

        // When home is empty this resolves relative to the working directory, as
        // logs\catalina.out.
        info.Environment["CATALINA_OUT"] = Path.Combine(home, "logs", "catalina.out");
    }

    protected override async Task<ServiceFailure?> ValidateAsync(CancellationToken ct)
    {
        if (IsJetty)
            return await ValidateJettyAsync(ct).ConfigureAwait(false);

        var home = CatalinaHome;
        // An empty home means no executable path is configured.
        if (home.Length == 0 || !Directory.Exists(home))
        {
            return new ServiceFailure(
                Kind, "Tomcat is not installed where Poodle expects it.", null,
                "Poodle looks for bin\\catalina.bat under the Tomcat folder.\r\n" +
                $"Currently set to:\r\n{Definition.ExecutablePath}");
        }

        // Tomcat is written in Java; there is nothing to start without it.
        if (FindJavaHome() is null)
        {
            return new ServiceFailure(
                Kind, "Tomcat needs a Java runtime, and none was found.", null,
                "Install a JDK (Temurin, Microsoft Build of OpenJDK, or Oracle), " +
                "or drop one into a \"jdk\" folder inside the Poodle folder. " +
                "You can also set the path yourself in Settings → Servers → Java.");
        }

        // The file work runs off the caller's thread.
        try
        {
            // Cancellation only stops a run that has not begun; once started, the folder and
            // server.xml work finishes.
            return await Task.Run(() => EnsureLayout(home), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Tomcat configuration check failed: " + ex.Message);
            // An I/O or access failure while reading or writing server.xml becomes a reported
            // failure instead of an exception.
            return new ServiceFailure(
                Kind, "The Tomcat configuration could not be read.", null, ex.Message);
        }
    }

    private Task<ServiceFailure?> ValidateJettyAsync(CancellationToken ct)
    {
        // Checked first: without the distribution there is no point looking for Java.
        if (!Definition.IsInstalled)
        {
            return Task.FromResult<ServiceFailure?>(new ServiceFailure(
                Kind, "Jetty is not installed in Poodle's jetty folder.", null,
                "Download Jetty from https://jetty.org/download.html, extract it to <Poodle>\\jetty, and make sure start.jar exists there. Then choose Jetty again from the three-dot menu."));
        }

        if (FindJavaHome() is null)
        {
            return Task.FromResult<ServiceFailure?>(new ServiceFailure(
                Kind, "Jetty needs a Java runtime, and none was found."));
        }

        try
        {
            // Runs on the calling thread, unlike the Tomcat layout work.
            EnsureJettyBase();
            // Null means valid; the start goes ahead.
            return Task.FromResult<ServiceFailure?>(null);
        }
        catch (Exception ex)
        {
            return Task.FromResult<ServiceFailure?>(new ServiceFailure(
                Kind, "Jetty could not be prepared.", null, ex.Message));
        }
    }

    /// <summary>
    /// The pieces the Windows zip leaves empty: the folders catalina.bat
    /// writes into, and the port edit. Returns a failure only when
    /// server.xml is missing - everything else is fixed up quietly.
    /// </summary>
    private ServiceFailure? EnsureLayout(string home)
    {
        // Tomcat's startup scripts write into these; the zip may ship some of them empty or
        // absent.
        foreach (var folder in new[] { "logs", "temp", "work", "webapps" })
        {
            var path = Path.Combine(home, folder);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        var conf = Path.Combine(home, "conf");
        var serverXml = Path.Combine(conf, "server.xml");
        if (!File.Exists(serverXml))
        {
            // Not something Poodle can invent: server.xml, web.xml,
            // context.xml, catalina.properties and tomcat-users.xml all have to
            // match the Tomcat version running. Say whether the whole conf
            // folder is missing or only server.xml.
            var folderState = Directory.Exists(conf)
                ? $"conf\\ is there but server.xml is not:\r\n{serverXml}"
                : $"The whole conf folder is missing:\r\n{conf}";
            return new ServiceFailure(
                Kind,
                "Tomcat cannot start without conf\\server.xml.",
                null,
                folderState + "\r\n\r\n" +
                "Tomcat will not run without its conf folder, and it is not something Poodle can write for you - it holds server.xml, web.xml, context.xml, catalina.properties and tomcat-users.xml, all of which come from the Tomcat distribution.\r\n\r\n" +
                "To fix it:\r\n" +
                "  1. Download the Tomcat 64-bit Windows zip from\r\n" +
                "     https://tomcat.apache.org/download-10.cgi\r\n" +
                "  2. Open it and copy the conf folder from inside\r\n" +
                $"     apache-tomcat-<version>\\conf\r\n" +
                "  3. Paste it into\r\n" +
                $"     {home}");
        }

        // The original text is kept to tell whether either edit changed anything.
        var original = File.ReadAllText(serverXml);
        var xml = original;
        // A zero or unset port uses Tomcat's usual 8080.
        var port = Definition.Port > 0 ? Definition.Port : 8080;
        xml = SyncConnectorPort(xml, port);
        xml = SyncShutdownPort(xml, ShutdownPort);

        // Writes only on a real change, so an already correct file keeps its timestamp and no
        // backup is made.
        if (!string.Equals(xml, original, StringComparison.Ordinal))
        {
            // Made before the first write only, so the backup holds the file as it was before any
            // edit by Poodle.
            BackupOnce(serverXml);
            File.WriteAllText(serverXml, xml, new System.Text.UTF8Encoding(false));
            PoodleLog.Info($"Tomcat: server.xml set to HTTP {port}, shutdown {ShutdownPort}");
        }

        return null;
    }

    /// <summary>
    /// The HTTP/1.1 connector's port. A server.xml that spells the connector
    /// differently simply finds no match, and the file is left as it is.
    /// </summary>
    private static string SyncConnectorPort(string xml, int port)
    {
        var match = HttpConnector().Match(xml);
        if (!match.Success)
            return xml;
        var group = match.Groups["port"];
        // Replaces only the port digits, keeping the rest of the file byte for byte, e.g.
        // port="8080" becomes port="9090".
        return group.Value == port.ToString()
            ? xml
            : xml[..group.Index] + port + xml[(group.Index + group.Length)..];
    }

    /// <summary>
    /// The shutdown port lives on the &lt;Server&gt; element itself, not on a
    /// Connector, so it needs its own match.
    /// </summary>
    private static string SyncShutdownPort(string xml, int port)
    {
        var match = ServerShutdown().Match(xml);
        if (!match.Success)
            return xml;
        var group = match.Groups["port"];
        return group.Value == port.ToString()
            ? xml
            : xml[..group.Index] + port + xml[(group.Index + group.Length)..];
    }

    private static void BackupOnce(string path)
    {
        // An existing backup is never overwritten, so later edits cannot replace the first copy.
        var backup = path + ".poodle.bak";
        if (File.Exists(backup))
            return;
        // A failed copy does not stop the edit from going ahead.
        try { File.Copy(path, backup); }
        catch { /* the edit is worth more than the copy */ }
    }

    /// <summary>
    /// Where Tomcat finds its JDK. Tomcat's own launcher insists on running
    /// java.exe from here - a java.exe that is merely first on PATH does not
    /// count - so this has to find a real directory, not just a command name.
    /// </summary>
    public string? FindJavaHome()
    {
        // A cached hit is checked again, so a removed JDK is searched for anew.
        if (IsJavaHome(_cachedJavaHome))
            return _cachedJavaHome;

        // Search order: cache, settings, JAVA_HOME variable, stack root folders, Poodle's Java
        // tool folder, then vendor folders in Program Files.
        var configured = _settings?.Current.JavaHome;
        if (IsJavaHome(configured))
            return _cachedJavaHome = configured;

        var env = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (IsJavaHome(env))
            return _cachedJavaHome = env;

        var stackRoot = _settings?.Current.StackRoot;
        if (!string.IsNullOrWhiteSpace(stackRoot))
        {
            foreach (var candidate in new[] { "jdk", "jre", "java" })
            {
                var flat = Path.Combine(stackRoot, candidate);
                if (IsJavaHome(flat))
                    return _cachedJavaHome = flat;

                // Covers a JDK unpacked with its versioned folder, e.g. jdk\jdk-21.0.2 inside jdk.
                var nested = FirstJavaHomeUnder(flat);
                if (nested is not null)
                    return _cachedJavaHome = nested;
            }
        }

        // Poodle's own tool folder for Java.
        var tools = PoodlePaths.ToolDirectory("java");
        if (IsJavaHome(tools))
            return _cachedJavaHome = tools;
        var toolsJdk = FirstJavaHomeUnder(tools);
        if (toolsJdk is not null)
            return _cachedJavaHome = toolsJdk;

        // Installers land in Program Files under a vendor folder; only those
        // vendor folders are scanned, never the whole tree.
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // On a 32-bit system both folders can be the same, which only repeats the scan.
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var baseDir in new[] { pf, pfx86 })
        {
            if (string.IsNullOrEmpty(baseDir))
                continue;
            foreach (var vendor in new[] { "Eclipse Adoptium", "Java", "Microsoft", "Zulu", "Amazon Corretto" })
            {
                var hit = FirstJavaHomeUnder(Path.Combine(baseDir, vendor));
                if (hit is not null)
                    return _cachedJavaHome = hit;
            }
        }

        // Nothing cached on a miss, so the next call searches the whole list again.
        return null;
    }

    private static bool IsJavaHome(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "bin", "java.exe"));

    private static string? FirstJavaHomeUnder(string directory)
    {
        if (!Directory.Exists(directory))
            return null;

        try
        {
            // Descending names put higher versions first among same-prefix folders, e.g. jdk-21
            // before jdk-17, though not jdk-9 before jdk-17.
            return Directory.EnumerateDirectories(directory)
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(IsJavaHome);
        }
        catch
        {
            // An unreadable vendor folder counts as no JDK, so the search moves on.
            return null;
        }
    }

    // cmd.exe from the system folder, not a PATH lookup.
    private static string CommandProcessor =>
        Path.Combine(Environment.SystemDirectory, "cmd.exe");

    /// <summary>
    /// The lookahead needs protocol="HTTP/1.1" somewhere in the same tag, before or after port;
    /// only the first such connector is matched, so an AJP or other connector is left alone.
    /// </summary>
    [GeneratedRegex("<Connector\\b(?=[^>]*protocol\\s*=\\s*\"HTTP/1\\.1\")[^>]*\\bport\\s*=\\s*\"(?<port>\\d+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex HttpConnector();

    /// <summary>
    /// The sign is allowed because a shutdown port of -1 is accepted in server.xml; the whole
    /// value, sign included, gets replaced.
    /// </summary>
    [GeneratedRegex("<Server\\b[^>]*\\bport\\s*=\\s*\"(?<port>-?\\d+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex ServerShutdown();
}
