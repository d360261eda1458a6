using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Native;

namespace Poodle.Core.Services;

// =========================================================================================
//  MySQL
//
//  Unlike Apache and nginx, this one has a real shutdown command: `mysqladmin shutdown`
//  asks the server to stop. It connects as root with no password.
//
//  We try the polite stop first and fall back to killing the process tree. The fallback
//  matters because `mysqladmin` can hang on a server that is mid-startup or holding a
//  lock, and a service that cannot be stopped cleanly must still be stoppable.
// =========================================================================================
public sealed class MySqlController : ServiceControllerBase
{
    public MySqlController(ServiceDefinition definition, IPortScanner ports,
        IProcessMonitor monitor, JobObject job, ISettingsStore? settings = null,
        IElevator? elevator = null)
        : base(definition, ports, monitor, job, elevator) => UseSettings(settings);

    /// <summary>
    /// Every provider in this controller, PostgreSQL and MariaDB included, stores its port in
    /// MySqlPort.
    /// </summary>
    protected override bool ApplyPort(PoodleSettings settings, int port)
    {
        settings.MySqlPort = port;
        return true;
    }

    public override ServiceKind Kind => ServiceKind.MySql;

    // ---------------------------------------------------------------
    //  PostgreSQL, outside the MySQL/MariaDB family.
    //
    //  It shares neither the config file, the service names nor the
    //  shutdown command, so it has its own path: a cluster created by
    //  initdb.exe the first time, postgres.exe started with its data
    //  folder and port, and "pg_ctl stop -m fast" instead of
    //  mysqladmin shutdown.
    // ---------------------------------------------------------------
    private bool IsPostgres => Definition.ProviderId.Equals("postgresql", StringComparison.OrdinalIgnoreCase);
    private bool IsMariaDb => Definition.ProviderId.Equals("mariadb", StringComparison.OrdinalIgnoreCase);

    // MariaDB needs data\mysql to exist before it starts. mysql_install_db.exe is the
    // MariaDB installer's own step for exactly this; run it once when the folder is
    // missing, on the chosen port.
    private async Task<ServiceFailure?> EnsureMariaDbDataAsync(CancellationToken ct)
    {
        // With no executable path there is nothing to locate, so validation passes and the start
        // goes ahead.
        var binDir = Path.GetDirectoryName(Definition.ExecutablePath ?? string.Empty);
        if (string.IsNullOrEmpty(binDir)) return null;

        // The data folder sits beside bin. For example, C:\mariadb\bin gives C:\mariadb\data.
        var dataDir = Path.GetFullPath(Path.Combine(binDir, "..", "data"));
        // An existing data\mysql counts as initialised, so mysql_install_db runs at most until it
        // has created that folder.
        if (Directory.Exists(Path.Combine(dataDir, "mysql"))) return null;

        var installDb = Path.Combine(binDir, "mysql_install_db.exe");
        // Without the installer no failure is raised, and any problem shows up when the server
        // starts.
        if (!File.Exists(installDb)) return null;

        try
        {
            // An EMPTY folder is removed first so mysql_install_db can create it.
            // A folder with content is left alone and any refusal is reported.
            if (Directory.Exists(dataDir) && !Directory.EnumerateFileSystemEntries(dataDir).Any())
                Directory.Delete(dataDir);

            var info = new ProcessStartInfo
            {
                FileName = installDb,
                Arguments = $"--datadir=\"{dataDir}\" --port={Definition.Port}",
                WorkingDirectory = binDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(info);
            if (process == null)
                return new ServiceFailure(Kind, "mysql_install_db could not be started.");

            // Both streams are drained while the process runs, so a full pipe cannot stall it
            // before exit.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The two-minute cap is linked to the caller's token. Either cancellation throws from
            // WaitForExitAsync and is reported by the catch below with the exception's message.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);

            var output = await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false);
            // Exit code 0 is success. Any other code returns stdout and stderr joined as the
            // excerpt.
            return process.ExitCode == 0
                ? null
                : new ServiceFailure(Kind, "MariaDB could not create its data folder.", null, output.Trim());
        }
        catch (Exception ex)
        {
            return new ServiceFailure(Kind, "MariaDB could not create its data folder.", null, ex.Message);
        }
    }

    /// <summary>
    /// The cluster folder is "data" under the working directory, or beside postgres.exe when there
    /// is none.
    /// </summary>
    private string PostgresData
        => Path.Combine(Definition.WorkingDirectory ?? Path.GetDirectoryName(Definition.ExecutablePath)!, "data");

    protected override async Task<ServiceFailure?> ValidateAsync(CancellationToken ct)
    {
        // MariaDB returns here, so the install check below never applies to it. MySQL itself gets
        // no validation.
        if (IsMariaDb) return await EnsureMariaDbDataAsync(ct).ConfigureAwait(false);
        if (!IsPostgres) return null;
        if (!Definition.IsInstalled)
            return new ServiceFailure(Kind, "PostgreSQL is not installed.",
                LogExcerpt: "Open the database card's list and press Download next to PostgreSQL.");
        // PG_VERSION marks an initialised cluster, so initdb runs only until it has written one.
        if (File.Exists(Path.Combine(PostgresData, "PG_VERSION"))) return null;

        var initdb = Path.Combine(Path.GetDirectoryName(Definition.ExecutablePath)!, "initdb.exe");
        if (!File.Exists(initdb))
            return new ServiceFailure(Kind, "initdb.exe was not found beside postgres.exe.", null, initdb);

        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(PostgresData);
            var info = new ProcessStartInfo
            {
                FileName = initdb,
                // -A trust: a local development cluster with a postgres superuser and no
                // password. -E UTF8 --no-locale: a UTF-8 cluster without a locale.
                Arguments = $"-D \"{PostgresData}\" -U postgres -A trust -E UTF8 --no-locale",
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var process = Process.Start(info);
            if (process == null)
                return new ServiceFailure(Kind, "initdb could not be started.");
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            // Same two-minute cap as MariaDB; a timeout ends in the catch below.
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var output = await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false);
            return process.ExitCode == 0 ? null
                : new ServiceFailure(Kind, "PostgreSQL could not create its database cluster.", null, output.Trim());
        }
        catch (Exception ex)
        {
            return new ServiceFailure(Kind, "PostgreSQL could not create its database cluster.", null, ex.Message);
        }
    }

    // The Windows service names an installed server may run under, so a running or
    // stopped service holding the port is recognised.
    protected override IReadOnlyList<string> WindowsServiceNames
        => IsPostgres
            ? ["postgresql-x64-18", "postgresql-x64-17", "postgresql-x64-16"]
            : ["MySQL", "MySQL80", "MySQL84", "MariaDB", "mysql"];

    // A database can take a long time on first start to create its tables and accept
    // connections, so this start waits longer for the port than the other services.
    protected override TimeSpan StartTimeout => TimeSpan.FromSeconds(40);

    // A database needs more grace than Apache or nginx: `mysqladmin shutdown` can spend
    // a few seconds flushing tables and writing the redo log, and killing it mid-flush
    // leaves InnoDB to replay on next start.
    protected override TimeSpan GraceBeforeKill => TimeSpan.FromSeconds(10);

    protected override string BuildArguments()
    {
        // Example: -D "C:\pgsql\data" -p 5432.
        if (IsPostgres) return $"-D \"{PostgresData}\" -p {Definition.Port}"; // postgres.exe takes its data folder and port directly.

        var config = Definition.ConfigPath;

        // --defaults-file must come before other options, and --console keeps mysqld's
        // log on the process's own standard streams so we can read failures. A missing
        // config file means no --defaults-file.
        var arguments = $"--console --port={Definition.Port}";
        // Example: C:\mysql\my.ini on port 3306 gives --defaults-file="C:\mysql\my.ini" --console
        // --port=3306.
        if (!string.IsNullOrEmpty(config) && File.Exists(config))
            arguments = $"--defaults-file=\"{config}\" " + arguments;
        return arguments;
    }

    // PostgreSQL's shutdown is pg_ctl stop -m fast and MySQL's is mysqladmin shutdown;
    // both tools live beside the server executable.
    protected override (string FileName, string Arguments)? GracefulStopCommand()
    {
        var binDir = Path.GetDirectoryName(Definition.ExecutablePath);
        // Null means there is no polite stop command, leaving only the process-tree kill described
        // above.
        if (binDir == null) return null;
        if (IsPostgres)
        {
            var pgCtlPath = Path.Combine(binDir, "pg_ctl.exe");
            return File.Exists(pgCtlPath)
                ? (pgCtlPath, $"stop -D \"{PostgresData}\" -m fast")
                : null;
        }
        var shutdownPath = Path.Combine(binDir, "mysqladmin.exe");
        // MariaDB takes this path too. Without mysqladmin.exe there is no polite stop.
        return File.Exists(shutdownPath)
            ? (shutdownPath, $"--port={Definition.Port} -u root shutdown")
            : null;
    }

    /// <summary>
    ///  Confirms the server actually answers the wire protocol, not just that a process
    ///  is holding the port. A TCP connect succeeds the instant anything is listening;
    ///  MySQL sends a handshake packet immediately after it starts. Used by the UI's
    ///  "Test" action and never on the start path, so a slow server cannot stall launch.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Connect, write and read share one three-second budget, linked to the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));

            await client.ConnectAsync("127.0.0.1", Definition.Port, timeout.Token).ConfigureAwait(false);

            // PostgreSQL waits for the client to speak first. An SSLRequest is answered
            // with a single 'S' or 'N', which proves it is speaking PostgreSQL.
            if (IsPostgres)
            {
                var sslRequest = new byte[] { 0, 0, 0, 8, 0x04, 0xD2, 0x16, 0x2F };
                await client.GetStream().WriteAsync(sslRequest, timeout.Token).ConfigureAwait(false);
                var reply = new byte[1];
                var got = await client.GetStream().ReadAsync(reply, timeout.Token).ConfigureAwait(false);
                // A read of 0 means the server closed the connection, which fails the test.
                return got == 1 && (reply[0] == (byte)'S' || reply[0] == (byte)'N');
            }

            // The server's first packet is its handshake. Reading more than 4 bytes proves
            // it is speaking MySQL rather than holding the socket.
            var buffer = new byte[16];
            var read = await client.GetStream().ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
            // A read of 0 means the connection closed, and 1 to 4 bytes also fail.
            return read > 4;
        }
        catch
        {
            // Refusal, timeout, cancellation and reset all read as "not answering".
            return false;
        }
    }
}
