using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;
using Poodle.Core.Native;

namespace Poodle.Core.Services;

/// <summary>
/// Runs Redis. Everything it needs to start with is on its command line, and its working
/// directory is simply wherever its config file lives.
/// </summary>
public sealed class RedisController : ServiceControllerBase
{
    private const string ConfName = "redis.conf";
    private const string Marker = "# Redis configuration written by Poodle.";

    public RedisController(ServiceDefinition definition, IPortScanner ports,
        IProcessMonitor monitor, JobObject job, ISettingsStore? settings = null,
        IElevator? elevator = null)
        : base(definition, ports, monitor, job, elevator) => UseSettings(settings);

    public override ServiceKind Kind => ServiceKind.Redis;

    /// <summary>
    /// Falls back to 6379 when no port is set, so zero or a negative value never reaches the
    /// command line.
    /// </summary>
    private int Port => Definition.Port > 0 ? Definition.Port : 6379;

    /// <summary>
    /// The folder Redis starts in and the one its config lives in: the working directory if set,
    /// else the executable's folder, else the current directory.
    /// </summary>
    private string DataDirectory =>
        Definition.WorkingDirectory ?? Path.GetDirectoryName(Definition.ExecutablePath) ?? ".";

    /// <summary>
    /// A small config, written if there isn't one. Relative paths on purpose: Redis is
    /// started with the folder as its working directory.
    /// </summary>
    private static string Conf() =>
        "# Redis configuration written by Poodle.\n" +
        "# Edit freely: the port and bind address come from Poodle's\n" +
        "# Settings and are given on the command line. Paths are relative to\n" +
        "# this folder (Redis starts here), never C:\\... - Redis cannot read those.\n" +
        "\n" +
        "protected-mode yes\n" +
        "dir ./\n" +
        "dbfilename dump.rdb\n" +
        "# Snapshot after 1 change in an hour, 100 in 5 minutes, 10000 in a minute.\n" +
        "save 3600 1 300 100 60 10000\n" +
        "appendonly no\n" +
        "loglevel notice\n" +
        "logfile \"redis.log\"\n" +
        "databases 16\n";

    protected override bool ApplyPort(PoodleSettings settings, int port)
    {
        settings.RedisPort = port;
        return true;
    }

    protected override Task<ServiceFailure?> PrepareRuntimeAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            string path = Path.Combine(DataDirectory, ConfName);
            bool needsWriting = !File.Exists(path);
            if (!needsWriting)
            {
                // A config Poodle wrote with an absolute dir or logfile path in it is
                // replaced by the current one.
                string existing = File.ReadAllText(path);
                // Only a file that starts with Poodle's own marker is ever rewritten, and only
                // when a dir or logfile line holds a drive-letter path such as C:\ or "D:/. A
                // config the user wrote, or edited to remove the marker, is left alone.
                needsWriting = existing.StartsWith(Marker, StringComparison.Ordinal)
                    && System.Text.RegularExpressions.Regex.IsMatch(existing,
                        @"^\s*(dir|logfile)\s+""?[A-Za-z]:[\\/]", System.Text.RegularExpressions.RegexOptions.Multiline);
            }
            if (needsWriting)
            {
                File.WriteAllText(path, Conf());
                PoodleLog.Info("Redis: wrote " + path);
            }
        }
        catch (Exception ex) { PoodleLog.Warn("Redis: could not prepare " + DataDirectory + ": " + ex.Message); }
        return Task.FromResult<ServiceFailure?>(null);
    }

    protected override string BuildArguments()
    {
        // With the generated config in the working directory, pass it by relative name.
        // If that config was removed, run with defaults rather than failing to start.
        string confPath = Path.Combine(DataDirectory, ConfName);
        // Without a config, --dir ./ keeps the dump inside the working directory, matching the
        // generated config.
        if (!File.Exists(confPath)) return $"--port {Port} --bind 127.0.0.1 --dir ./";
        // The config name must come first: redis-server takes a config file only as its first
        // argument, before any --options. Port and bind given here override the file.
        return $"{ConfName} --port {Port} --bind 127.0.0.1";
    }

    // Graceful shutdown: `redis-cli shutdown save` saves the dataset and exits, which is
    // what Stop wants instead of relying solely on the Job object's forced kill. It is
    // optional - if redis-cli is missing next to the server, the Job kill alone is fine.
    protected override (string FileName, string Arguments)? GracefulStopCommand()
    {
        string? dir = Path.GetDirectoryName(Definition.ExecutablePath);
        // GetDirectoryName returns null for a root path or null input, so no CLI can be found.
        if (dir is null) return null;
        string cli = Path.Combine(dir, "redis-cli.exe");
        if (!File.Exists(cli)) return null;
        return (cli, $"-h 127.0.0.1 -p {Port} shutdown save");
    }

    // The CLI ships beside the server; null when it is not there.
    public string? CliPath
    {
        get
        {
            // Unlike GracefulStopCommand, this tolerates a null ExecutablePath by treating it as
            // empty, which yields an empty directory and so null.
            string? dir = Path.GetDirectoryName(Definition.ExecutablePath ?? string.Empty);
            if (string.IsNullOrEmpty(dir)) return null;
            string cli = Path.Combine(dir, "redis-cli.exe");
            return File.Exists(cli) ? cli : null;
        }
    }

    public int ListenPort => Port;

    protected override Task<ServiceFailure?> ValidateAsync(CancellationToken ct)
    {
        if (Definition.IsInstalled) return Task.FromResult<ServiceFailure?>(null);
        return Task.FromResult<ServiceFailure?>(new ServiceFailure(Kind, "Redis is not installed.", LogExcerpt:
            "Press Download next to Redis in the card's list and Poodle fetches the Windows build by itself.\r\n" +
            "\r\n" +
            "Or download Redis-x.y.z-Windows-x64-msys2.zip from\r\n" +
            "  https://github.com/redis-windows/redis-windows/releases/latest\r\n" +
            "unpack it into the redis folder beside Poodle, or point\r\n" +
            "Settings → Servers → Redis at redis-server.exe."));
    }
}
