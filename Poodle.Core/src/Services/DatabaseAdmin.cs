using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Lists, creates, drops, backs up and restores the databases held by the installed database server,
/// and creates users with full rights over one database (<see cref="CreateUserAsync"/>).
/// </summary>
/// <remarks>
/// Runs the command-line clients installed beside the server (<c>mysql.exe</c> / <c>psql.exe</c> and
/// their dump tools) as one-shot processes. Backups are gzipped when the file name ends in <c>.gz</c>.
/// </remarks>
public sealed partial class DatabaseAdmin
{
    private readonly ServiceOrchestrator _orchestrator;
    private readonly ISettingsStore _settings;

    /// <summary>Names the server creates for itself. They are marked as system databases and never dropped.</summary>
    private static readonly HashSet<string> MySqlSystem = new(StringComparer.OrdinalIgnoreCase)
    {
        "mysql", "information_schema", "performance_schema", "sys"
    };

    private static readonly HashSet<string> PostgresSystem = new(StringComparer.OrdinalIgnoreCase)
    {
        "postgres", "template0", "template1"
    };

    public DatabaseAdmin(ServiceOrchestrator orchestrator, ISettingsStore settings)
    {
        _orchestrator = orchestrator;
        _settings = settings;
    }

    private IServiceController Server => _orchestrator[ServiceKind.MySql];

    /// <summary>True when the installed server is PostgreSQL rather than MySQL or MariaDB.</summary>
    public bool IsPostgres => Server.Definition.ProviderId.Equals("postgresql", StringComparison.OrdinalIgnoreCase);

    public bool IsRunning => Server.Current.State == ServiceState.Running;

    public string ServerName => Server.Definition.DisplayName;

    /// <summary>
    /// 0 or a negative port means none is configured; the server's default port is used instead.
    /// </summary>
    private int Port => Server.Definition.Port > 0 ? Server.Definition.Port : IsPostgres ? 5432 : 3306;

    /// <summary>Lists databases with their size and table count.</summary>
    public async Task<(IReadOnlyList<DatabaseInfo> Items, string? Error)> ListAsync(CancellationToken ct = default)
    {
        var sql = IsPostgres
            ? "SELECT datname, pg_database_size(datname), 0 FROM pg_database WHERE datallowconn ORDER BY datname;"
            : "SELECT s.SCHEMA_NAME, COALESCE(SUM(t.DATA_LENGTH + t.INDEX_LENGTH), 0), COUNT(t.TABLE_NAME) " +
              "FROM information_schema.SCHEMATA s LEFT JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = s.SCHEMA_NAME " +
              "GROUP BY s.SCHEMA_NAME ORDER BY s.SCHEMA_NAME;";
        var (ok, output, error) = await QueryAsync(sql, null, ct).ConfigureAwait(false);
        if (!ok) return (Array.Empty<DatabaseInfo>(), error);

        var items = new List<DatabaseInfo>();
        foreach (var row in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = row.TrimEnd('\r').Split('\t');
            // Empty lines and rows without a name are skipped, so trailing blank output cannot
            // produce an unnamed entry.
            if (c.Length < 1 || c[0].Length == 0) continue;
            // A missing or unparsable size or count falls back to 0 rather than dropping the row.
            var size = c.Length > 1 && long.TryParse(c[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0L;
            var tables = c.Length > 2 && int.TryParse(c[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : 0;
            items.Add(new DatabaseInfo(c[0], size, tables, IsSystem(c[0])));
        }

        if (IsPostgres)
        {
            // pg_database carries no table count, so each non-system database (up to 40) is asked for its own.
            for (var i = 0; i < items.Count && i < 40; i++)
            {
                if (items[i].IsSystem) continue;
                var (tableOk, tableOut, _) = await QueryAsync(
                    "SELECT count(*) FROM information_schema.tables WHERE table_schema NOT IN ('pg_catalog','information_schema');",
                    items[i].Name, ct).ConfigureAwait(false);
                // Each database is queried through a separate connection, because PostgreSQL
                // counts tables only in the database it is connected to.
                if (tableOk && int.TryParse(tableOut.Trim(), out var n)) items[i] = items[i] with { Tables = n };
            }
        }
        return (items, null);
    }

    /// <summary>Creates a database with UTF-8 defaults.</summary>
    public async Task<DatabaseResult> CreateAsync(string name, CancellationToken ct = default)
    {
        if (!IsValidName(name)) return DatabaseResult.Failure(InvalidNameMessage);
        var sql = IsPostgres
            ? "CREATE DATABASE \"" + name + "\" ENCODING 'UTF8' TEMPLATE template0;"
            : "CREATE DATABASE `" + name + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;";
        var (ok, _, error) = await QueryAsync(sql, null, ct).ConfigureAwait(false);
        return ok ? DatabaseResult.Success("Created " + name + ".")
                  : DatabaseResult.Failure(error ?? name + " could not be created.");
    }

    public async Task<DatabaseResult> DropAsync(string name, CancellationToken ct = default)
    {
        if (!IsValidName(name)) return DatabaseResult.Failure(InvalidNameMessage);
        // System names are rejected before any statement is sent, whatever the server would allow.
        if (IsSystem(name)) return DatabaseResult.Failure(name + " belongs to the server itself and is not removed.");
        // WITH (FORCE) ends other sessions connected to the database, which would otherwise make
        // the drop fail.
        var sql = IsPostgres ? "DROP DATABASE \"" + name + "\" WITH (FORCE);" : "DROP DATABASE `" + name + "`;";
        var (ok, _, error) = await QueryAsync(sql, null, ct).ConfigureAwait(false);
        return ok ? DatabaseResult.Success("Deleted " + name + ".")
                  : DatabaseResult.Failure(error ?? name + " could not be deleted.");
    }

    /// <summary>
    /// Creates a login and grants it every privilege over <paramref name="database"/>, reusing the
    /// account and resetting its password when it already exists. The secret travels in the statement
    /// on standard input, never on the command line, and no copy of it is kept.
    /// </summary>
    public async Task<DatabaseResult> CreateUserAsync(string user, string password, string database, CancellationToken ct = default)
    {
        // The 32-character cap is MySQL's longest user name on current servers, stricter than the
        // 64 allowed for database names.
        if (!IsValidName(user) || user.Length > 32) return DatabaseResult.Failure("Use up to 32 letters, digits, _ or - for the user name.");
        if (!IsValidName(database)) return DatabaseResult.Failure(InvalidNameMessage);
        if (string.IsNullOrEmpty(password)) return DatabaseResult.Failure("Choose a password for the new user.");

        // MySQL treats a backslash as an escape inside string literals, so it is doubled as well
        // as the quote; PostgreSQL's standard strings take backslashes literally and need only the
        // quote doubled. For example, a'b\c becomes 'a''b\\c' for MySQL and 'a''b\c' for
        // PostgreSQL.
        var literalMy = "'" + password.Replace("\\", "\\\\").Replace("'", "''") + "'";
        var literalPg = "'" + password.Replace("'", "''") + "'";
        // MySQL keeps an account per host, so the account is created and granted for both localhost
        // and 127.0.0.1; the name was just checked against IsValidName so it cannot break the literal.
        var sql = IsPostgres
            ? $"DO $$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '{user}') THEN CREATE ROLE \"{user}\" LOGIN; END IF; END $$; "
              + $"ALTER ROLE \"{user}\" WITH LOGIN PASSWORD {literalPg}; "
              + $"GRANT ALL PRIVILEGES ON DATABASE \"{database}\" TO \"{user}\"; "
              + $"ALTER DATABASE \"{database}\" OWNER TO \"{user}\";"
            : $"CREATE USER IF NOT EXISTS '{user}'@'localhost' IDENTIFIED BY {literalMy}; "
              + $"ALTER USER '{user}'@'localhost' IDENTIFIED BY {literalMy}; "
              + $"CREATE USER IF NOT EXISTS '{user}'@'127.0.0.1' IDENTIFIED BY {literalMy}; "
              + $"ALTER USER '{user}'@'127.0.0.1' IDENTIFIED BY {literalMy}; "
              + $"GRANT ALL PRIVILEGES ON `{database}`.* TO '{user}'@'localhost'; "
              + $"GRANT ALL PRIVILEGES ON `{database}`.* TO '{user}'@'127.0.0.1'; "
              + "FLUSH PRIVILEGES;";
        var (ok, _, error) = await QueryAsync(sql, null, ct).ConfigureAwait(false);
        // PostgreSQL's database grant does not reach the tables already in it, such as a restored
        // dump's, so those are granted from inside the database.
        if (ok && IsPostgres)
            (ok, _, error) = await QueryAsync($"GRANT ALL ON ALL TABLES IN SCHEMA public TO \"{user}\"; "
                + $"GRANT ALL ON ALL SEQUENCES IN SCHEMA public TO \"{user}\";", database, ct).ConfigureAwait(false);
        return ok ? DatabaseResult.Success(user + " can now use " + database + ".")
                  : DatabaseResult.Failure(error ?? user + " could not be created.");
    }

    /// <summary>
    /// Dumps one database to <paramref name="file"/>, gzipping on the way out when the name ends in
    /// <c>.gz</c>. The dump is written to a temporary file and only moved into place once it
    /// finished, so a failed or cancelled run never leaves a truncated backup behind.
    /// </summary>
    public async Task<DatabaseResult> ExportAsync(string database, string file, CancellationToken ct = default)
    {
        if (!IsValidName(database)) return DatabaseResult.Failure(InvalidNameMessage);
        var executable = IsPostgres ? Tool("pg_dump") : Tool("mysqldump", "mariadb-dump");
        if (executable is null) return DatabaseResult.Failure(MissingTool(IsPostgres ? "pg_dump.exe" : "mysqldump.exe"));

        // --single-transaction snapshots InnoDB tables without taking a server-wide lock, and
        // --hex-blob keeps binary columns intact across the import.
        var arguments = IsPostgres
            ? $"-h 127.0.0.1 -p {Port} -U postgres --no-owner --clean --if-exists --encoding=UTF8 -d \"{database}\""
            : $"-h 127.0.0.1 -P {Port} -u root --default-character-set=utf8mb4 --single-transaction " +
              $"--routines --triggers --events --hex-blob --add-drop-table \"{database}\"";

        var temporary = file + ".partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            using var process = Start(executable, arguments, redirectInput: false);
            using var guard = new Reaper(process);
            // Standard error is drained in parallel with standard output; reading them one after
            // the other could stall the client once the unread pipe's buffer fills.
            var errors = process.StandardError.ReadToEndAsync(ct);
            // The gzip stream is disposed before the file stream, which writes the gzip trailer;
            // leaveOpen keeps the underlying file open until its own using closes it.
            await using (var target = File.Create(temporary))
            await using (Stream sink = file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                ? new GZipStream(target, CompressionLevel.Optimal, leaveOpen: true)
                : target)
            {
                await process.StandardOutput.BaseStream.CopyToAsync(sink, ct).ConfigureAwait(false);
                await sink.FlushAsync(ct).ConfigureAwait(false);
            }

            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            var message = (await errors.ConfigureAwait(false)).Trim();
            if (process.ExitCode != 0)
            {
                TryDelete(temporary);
                return DatabaseResult.Failure(message.Length > 0 ? message : $"The backup stopped with code {process.ExitCode}.");
            }

            // The move happens only after a zero exit and after the gzip stream was disposed, so
            // the target name never holds a partial or unterminated archive; an existing backup of
            // the same name is replaced.
            File.Move(temporary, file, overwrite: true);
            var size = new DatabaseInfo(database, new FileInfo(file).Length, 0, false).SizeText;
            return DatabaseResult.Success($"Saved {database} to {Path.GetFileName(file)} ({size}).");
        }
        catch (OperationCanceledException)
        {
            TryDelete(temporary);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(temporary);
            PoodleLog.Warn("Database export of " + database + ": " + ex.Message);
            return DatabaseResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Restores a dump into <paramref name="database"/>, creating the database first when it does not
    /// already exist. The dump is piped into the client's standard input so a gzipped backup needs no
    /// temporary copy; the client stops at the first error, so a truncated file fails loudly instead
    /// of half-applying.
    /// </summary>
    public async Task<DatabaseResult> ImportAsync(string database, string file, CancellationToken ct = default)
    {
        if (!IsValidName(database)) return DatabaseResult.Failure(InvalidNameMessage);
        if (!File.Exists(file)) return DatabaseResult.Failure("That file no longer exists.");

        var (existing, listError) = await ListAsync(ct).ConfigureAwait(false);
        if (listError is not null) return DatabaseResult.Failure(listError);
        // The name comparison ignores case, so a database differing only in case counts as
        // existing and is not created again.
        if (!existing.Any(d => d.Name.Equals(database, StringComparison.OrdinalIgnoreCase)))
        {
            var created = await CreateAsync(database, ct).ConfigureAwait(false);
            if (!created.Ok) return created;
        }

        var executable = IsPostgres ? Tool("psql") : Tool("mysql", "mariadb");
        if (executable is null) return DatabaseResult.Failure(MissingTool(IsPostgres ? "psql.exe" : "mysql.exe"));

        var arguments = IsPostgres
            ? $"-h 127.0.0.1 -p {Port} -U postgres -v ON_ERROR_STOP=1 -q -d \"{database}\""
            : $"-h 127.0.0.1 -P {Port} -u root --default-character-set=utf8mb4 --max-allowed-packet=1G \"{database}\"";
        try
        {
            using var process = Start(executable, arguments, redirectInput: true);
            using var guard = new Reaper(process);
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var errors = process.StandardError.ReadToEndAsync(ct);
            await using (var source = File.OpenRead(file))
            await using (Stream input = file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                ? new GZipStream(source, CompressionMode.Decompress)
                : source)
            {
                // The pipe breaks when the client stops, which is what a bad statement does.
                try { await input.CopyToAsync(process.StandardInput.BaseStream, ct).ConfigureAwait(false); }
                catch (IOException) { }
                finally { try { process.StandardInput.Close(); } catch { } }
            }

            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            // Standard output is awaited only so the pipe is drained; its text is not used.
            await output.ConfigureAwait(false);
            var message = (await errors.ConfigureAwait(false)).Trim();
            return process.ExitCode == 0
                ? DatabaseResult.Success($"Restored {Path.GetFileName(file)} into {database}.")
                : DatabaseResult.Failure(message.Length > 0 ? FirstLines(message, 6) : $"The restore stopped with code {process.ExitCode}.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            PoodleLog.Warn("Database import into " + database + ": " + ex.Message);
            return DatabaseResult.Failure(ex.Message);
        }
    }

    /// <summary>An <c>.env</c> block a project can be configured with, credentials inline.</summary>
    public string EnvSnippet(string database, string? user = null, string? password = null)
    {
        // With no user given, the snippet names the server's superuser and an empty password.
        if (!IsPostgres)
            return $"DB_CONNECTION=mysql\nDB_HOST=127.0.0.1\nDB_PORT={Port}\nDB_DATABASE={database}\nDB_USERNAME={user ?? "root"}\nDB_PASSWORD={password ?? string.Empty}";
        return $"DB_CONNECTION=pgsql\nDB_HOST=127.0.0.1\nDB_PORT={Port}\nDB_DATABASE={database}\nDB_USERNAME={user ?? "postgres"}\nDB_PASSWORD={password ?? string.Empty}";
    }

    private async Task<(bool Ok, string Output, string? Error)> QueryAsync(string sql, string? database, CancellationToken ct)
    {
        if (!IsRunning)
            return (false, string.Empty, ServerName + " is not running. Start it on the dashboard first.");
        var executable = IsPostgres ? Tool("psql") : Tool("mysql", "mariadb");
        if (executable is null) return (false, string.Empty, MissingTool(IsPostgres ? "psql.exe" : "mysql.exe"));

        // `--batch` plus the root password supplied from Settings replaces every prompt, which a
        // supervised process has no terminal to answer anyway.
        var arguments = IsPostgres
            ? $"-h 127.0.0.1 -p {Port} -U postgres -At -F \"\t\" -v ON_ERROR_STOP=1 -d \"{database ?? "postgres"}\""
            : $"-h 127.0.0.1 -P {Port} -u root --default-character-set=utf8mb4 --batch --skip-column-names" +
              (database is null ? string.Empty : " \"" + database + "\"");
        try
        {
            using var process = Start(executable, arguments, redirectInput: true);
            using var guard = new Reaper(process);
            // Both output pipes are read before any input is written, so a client that writes a
            // large answer while still reading its statement cannot block on a full pipe.
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var errors = process.StandardError.ReadToEndAsync(ct);
            await process.StandardInput.WriteAsync(sql.AsMemory(), ct).ConfigureAwait(false);
            // Closing standard input marks the end of the script; the client waits for more input
            // until it is closed.
            process.StandardInput.Close();
            // The minute applies only to waiting for exit, not to writing the statement; the
            // linked source keeps caller cancellation distinguishable from the timeout in the
            // catch filters below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var text = await output.ConfigureAwait(false);
            var message = (await errors.ConfigureAwait(false)).Trim();
            return process.ExitCode == 0
                ? (true, text, null)
                : (false, text, message.Length > 0 ? FirstLines(message, 4) : $"The client stopped with code {process.ExitCode}.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, string.Empty, "The database server did not answer within a minute.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, string.Empty, ex.Message);
        }
    }

    private Process Start(string file, string arguments, bool redirectInput)
    {
        var startInfo = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            // The client runs from its own directory rather than the caller's.
            WorkingDirectory = Path.GetDirectoryName(file),
        };
        // UTF8Encoding(false): MySQL's client refuses to run statements whose first three bytes are
        // the BOM a default UTF8Encoding would prepend, reporting the very first one as a syntax error.
        if (redirectInput) startInfo.StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var password = _settings.Current.DatabaseRootPassword;
        // The password goes through the environment so it never shows on the command line; when
        // none is set, the client connects without one.
        if (!string.IsNullOrEmpty(password)) startInfo.Environment[IsPostgres ? "PGPASSWORD" : "MYSQL_PWD"] = password;
        if (IsPostgres) startInfo.Environment["PGCLIENTENCODING"] = "UTF8";
        return Process.Start(startInfo) ?? throw new InvalidOperationException(Path.GetFileName(file) + " could not be started.");
    }

    /// <summary>The client that ships in the same directory as the server itself.</summary>
    private string? Tool(params string[] names)
    {
        var executable = Server.Definition.ExecutablePath;
        if (string.IsNullOrWhiteSpace(executable)) return null;
        var directory = Path.GetDirectoryName(executable);
        if (directory is null) return null;
        foreach (var name in names)
        {
            // Names are tried in order, so the first given wins when both clients are present.
            var candidate = Path.Combine(directory, name + ".exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private string MissingTool(string name) =>
        $"{name} was not found beside {ServerName}. Reinstall {ServerName} from the database card.";

    /// <summary>Keeps the error lines of a client's message, without their prefixes, up to <paramref name="count"/> lines.</summary>
    private static string FirstLines(string text, int count)
    {
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        // When any line looks like an error, only those lines are kept, which drops notices and
        // context lines around them.
        var errors = lines.Where(l => l.StartsWith("ERROR", StringComparison.Ordinal) || l.StartsWith("psql:", StringComparison.Ordinal)).ToList();
        if (errors.Count > 0) lines = errors;
        // Lines of dashes are dropped and the prefix is stripped before the count is applied, so
        // separators never take up one of the kept lines.
        return string.Join(Environment.NewLine, lines.Where(l => !l.StartsWith("-----", StringComparison.Ordinal)).Select(l => ErrorPrefix().Replace(l, string.Empty)).Take(count));
    }

    /// <summary>MySQL prefixes every error with its code, psql with its location in the script; dropped so only the cause remains.</summary>
    [GeneratedRegex(@"^(?:ERROR \d+ \([0-9A-Z]+\)(?: at line \d+)?: |psql:[^:]*:\d+: (?:ERROR:\s*)?|ERROR:\s+)")]
    private static partial Regex ErrorPrefix();

    private static void TryDelete(string path)
    {
        // Clean-up failures are ignored so they cannot hide the error that caused the clean-up.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Empty or whitespace names are refused before the pattern is tried.
    /// </summary>
    public static bool IsValidName(string name) => !string.IsNullOrWhiteSpace(name) && SafeName().IsMatch(name);

    public bool IsSystem(string name) => (IsPostgres ? PostgresSystem : MySqlSystem).Contains(name);

    private const string InvalidNameMessage = "Use letters, digits, _ or - for the database name (up to 64 characters).";

    /// <summary>Kills the client if it is still running when disposed, so a cancelled or failed call
    /// cannot leave a detached client behind to hold a connection open.</summary>
    private sealed class Reaper(Process process) : IDisposable
    {
        public void Dispose()
        {
            // Killing the whole tree also ends any child the client started; errors are ignored
            // because the process may exit between the check and the kill.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>Letters, digits, underscore and dash, up to 64 characters, starting with a letter,
    /// underscore or digit: short enough for every server's identifier limit, and safe to place
    /// inside quoted identifiers and string literals in SQL.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_\-]{0,63}$")]
    private static partial Regex SafeName();
}
