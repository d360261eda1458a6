using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Turns the settings into one <see cref="ServiceDefinition"/> per service slot: which program
/// the chosen provider runs, where its folder, config and log are, and its ports. A path the user
/// left empty is looked for in the stack folder (a versioned sub-folder is fine) and on PATH, and
/// what is found is written back so the rest of Poodle (certificates, virtual hosts) finds it too.
/// </summary>
public static class StackLocator
{
    /// <summary>In the order the App hands them to the controllers: Apache, MySQL, FileZilla, Tomcat, Mailpit, Redis.</summary>
    /// <param name="initial">The App's first build, made on the defaults before the saved settings
    /// replace them: what it finds is not written into settings about to be dropped, and each
    /// later build (<see cref="ServiceOrchestrator.Reconfigure"/>) writes it into the loaded ones.</param>
    public static IReadOnlyList<ServiceDefinition> BuildDefinitions(PoodleSettings settings, bool initial = true)
    {
        var root = PoodlePaths.StackRoot(settings);
        var writeBack = !initial;
        return
        [
            WebServer(settings, root, writeBack),
            Database(settings, root, writeBack),
            FileServer(settings, root, writeBack),
            JavaServer(settings, root, writeBack),
            MailServer(settings, root, writeBack),
            CacheServer(settings, root, writeBack),
        ];
    }

    /// <summary>The full path of a program found in a PATH folder or one of Poodle's tool folders.</summary>
    public static string? FindOnPath(string fileName)
    {
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
            .Concat(ToolFolders.PathValue().Split(Path.PathSeparator));
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            try
            {
                var candidate = Path.Combine(folder.Trim().Trim('"'), fileName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch (ArgumentException) { /* a malformed PATH entry */ }
        }
        return null;
    }

    private static ServiceDefinition WebServer(PoodleSettings s, string root, bool writeBack)
    {
        var slot = Slot(s, ServiceKind.Apache) with { Port = s.ApachePort, SecondaryPort = s.ApacheSslPort };
        switch (slot.ProviderId)
        {
            case "nginx":
            {
                var exe = Locate(s.NginxPath, root, "nginx", "nginx.exe", writeBack, found => s.NginxPath = found);
                var home = Folder(exe);
                return slot with
                {
                    ExecutablePath = exe, WorkingDirectory = home, ProcessName = "nginx",
                    ConfigPath = Path.Combine(home, "conf", "nginx.conf"), LogPath = Path.Combine(home, "logs", "error.log"),
                };
            }
            case "caddy":
            {
                var exe = Locate(s.CaddyPath, root, "caddy", "caddy.exe", writeBack, found => s.CaddyPath = found);
                var home = Folder(exe);
                return slot with
                {
                    ExecutablePath = exe, WorkingDirectory = home, ProcessName = "caddy",
                    ConfigPath = Path.Combine(home, "Caddyfile"),
                };
            }
            default:
            {
                var exe = Locate(s.ApachePath, root, "apache", Path.Combine("bin", "httpd.exe"), writeBack, found => s.ApachePath = found);
                var home = Parent(exe);
                return slot with
                {
                    ExecutablePath = exe, WorkingDirectory = home, ProcessName = "httpd",
                    ConfigPath = Path.Combine(home, "conf", "httpd.conf"), LogPath = Path.Combine(home, "logs", "error.log"),
                };
            }
        }
    }

    private static ServiceDefinition Database(PoodleSettings s, string root, bool writeBack)
    {
        var slot = Slot(s, ServiceKind.MySql) with { Port = s.MySqlPort };
        var (exe, process, config) = slot.ProviderId switch
        {
            "postgresql" => (Locate(s.PostgresPath, root, "pgsql", Path.Combine("bin", "postgres.exe"), writeBack, found => s.PostgresPath = found),
                "postgres", Path.Combine("data", "postgresql.conf")),
            // mysql_install_db writes the server's my.ini into the data folder it creates.
            "mariadb" => (Locate(s.MariaDbPath, root, "mariadb", Path.Combine("bin", "mysqld.exe"), writeBack, found => s.MariaDbPath = found),
                "mysqld", Path.Combine("data", "my.ini")),
            _ => (Locate(s.MySqlPath, root, "mysql", Path.Combine("bin", "mysqld.exe"), writeBack, found => s.MySqlPath = found),
                "mysqld", "my.ini"),
        };
        var home = Parent(exe);
        return slot with { ExecutablePath = exe, WorkingDirectory = home, ProcessName = process, ConfigPath = Path.Combine(home, config) };
    }

    private static ServiceDefinition FileServer(PoodleSettings s, string root, bool writeBack)
    {
        var exe = Locate(s.FileZillaPath, root, "filezilla", "filezilla-server.exe", writeBack, found => s.FileZillaPath = found);
        // The 0.9 generation's program has another name; it is looked for when 1.x is not there.
        if (!File.Exists(exe) && string.IsNullOrWhiteSpace(s.FileZillaPath))
        {
            var legacy = Locate(s.FileZillaPath, root, "filezilla", "FileZilla Server.exe", writeBack, found => s.FileZillaPath = found);
            if (File.Exists(legacy)) exe = legacy;
        }
        // The config path stays empty: FileZillaController knows where each generation keeps it.
        return Slot(s, ServiceKind.FileZilla) with
        {
            ExecutablePath = exe, WorkingDirectory = Folder(exe), Port = s.FileZillaPort,
            ProcessName = Path.GetFileNameWithoutExtension(exe),
        };
    }

    private static ServiceDefinition JavaServer(PoodleSettings s, string root, bool writeBack)
    {
        var slot = Slot(s, ServiceKind.Tomcat) with { Port = s.TomcatPort, SecondaryPort = s.TomcatShutdownPort, ProcessName = "java" };
        if (slot.ProviderId == "jetty")
        {
            var jar = Locate(s.JettyHome, root, "jetty", "start.jar", writeBack, found => s.JettyHome = Folder(found));
            // Jetty's base (logs, webapps) sits apart from the download, inside it.
            return slot with { ExecutablePath = jar, WorkingDirectory = Path.Combine(Folder(jar), "base") };
        }
        var launcher = Locate(s.TomcatPath, root, "tomcat", Path.Combine("bin", "catalina.bat"), writeBack, found => s.TomcatPath = Parent(found));
        var home = Parent(launcher);
        return slot with
        {
            ExecutablePath = launcher, WorkingDirectory = home,
            ConfigPath = Path.Combine(home, "conf", "server.xml"), LogPath = Path.Combine(home, "logs", "catalina.out"),
        };
    }

    private static ServiceDefinition MailServer(PoodleSettings s, string root, bool writeBack)
    {
        var slot = Slot(s, ServiceKind.Mailpit) with { Port = s.MailpitSmtpPort, SecondaryPort = s.MailpitWebPort };
        var (exe, process) = slot.ProviderId switch
        {
            "smtp4dev" => (Locate(s.Smtp4DevPath, root, "smtp4dev", "Rnwood.Smtp4dev.exe", writeBack, found => s.Smtp4DevPath = found), "Rnwood.Smtp4dev"),
            "mailhog" => (Locate(s.MailHogPath, root, "mailhog", "MailHog.exe", writeBack, found => s.MailHogPath = found), "MailHog"),
            // MailDev is a node script; node is the process that runs.
            "maildev" => (Locate(s.MailDevPath, root, "maildev", Path.Combine("bin", "maildev.js"), writeBack, found => s.MailDevPath = found), "node"),
            _ => (Locate(s.MailpitPath, root, "mailpit", "mailpit.exe", writeBack, found => s.MailpitPath = found), "mailpit"),
        };
        return slot with { ExecutablePath = exe, WorkingDirectory = Folder(exe), ProcessName = process };
    }

    private static ServiceDefinition CacheServer(PoodleSettings s, string root, bool writeBack)
    {
        var exe = Locate(s.RedisPath, root, "redis", "redis-server.exe", writeBack, found => s.RedisPath = Folder(found));
        var home = Folder(exe);
        return Slot(s, ServiceKind.Redis) with
        {
            ExecutablePath = exe, WorkingDirectory = home, Port = s.RedisPort, ProcessName = "redis-server",
            ConfigPath = Path.Combine(home, "redis.conf"), LogPath = Path.Combine(home, "redis.log"),
        };
    }

    /// <summary>The slot's chosen provider, named as the UI names it.</summary>
    private static ServiceDefinition Slot(PoodleSettings settings, ServiceKind kind)
    {
        var id = ServiceProviders.Selected(settings, kind);
        var option = ServiceProviders.Find(kind, id)!;
        return new ServiceDefinition { Kind = kind, DisplayName = option.Name, ProviderId = option.Id };
    }

    /// <summary>
    /// The program for a slot: the configured file, or the program inside a configured folder;
    /// with nothing configured, the one found under <paramref name="folder"/> of the stack or on
    /// PATH, remembered through <paramref name="remember"/> only with <paramref name="writeBack"/>.
    /// When nothing is found, the stack's usual place, where it would be once installed.
    /// </summary>
    private static string Locate(string configured, string root, string folder, string relative, bool writeBack,
        Action<string> remember)
    {
        var name = Path.GetFileName(relative);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (!Directory.Exists(configured)) return configured;
            return Find(configured, relative, name) ?? Path.Combine(configured, relative);
        }

        var home = Path.Combine(root, folder);
        if ((Find(home, relative, name) ?? FindOnPath(name)) is { } found)
        {
            if (writeBack) remember(found);
            return found;
        }
        return Path.Combine(home, relative);
    }

    private static string? Find(string home, string relative, string name)
    {
        if (!Directory.Exists(home)) return null;
        var usual = Path.Combine(home, relative);
        if (File.Exists(usual)) return usual;
        if (File.Exists(Path.Combine(home, name))) return Path.Combine(home, name);
        return Directory.EnumerateFiles(home, name, ToolFolders.ShallowSearch).FirstOrDefault();
    }

    private static string Folder(string path) => Path.GetDirectoryName(path) ?? string.Empty;

    /// <summary>The folder above the program's own (bin\..).</summary>
    private static string Parent(string path) => Path.GetDirectoryName(Folder(path)) ?? string.Empty;
}
