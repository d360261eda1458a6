using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>
/// DatabaseAdmin against the MariaDB and PostgreSQL servers <c>.ci/run</c> starts on 127.0.0.1, through
/// the orchestrator's database controller the way App.cs joins them.
/// </summary>
public sealed class DatabaseAdminTests : IDisposable
{
    /// <summary>The password <c>.ci/run</c> gives root (MariaDB) and postgres (PostgreSQL) for TCP logins.</summary>
    private const string RootPassword = "poodle";

    private readonly string _dir = Directory.CreateTempSubdirectory("poodle-db-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("mariadb")]
    [InlineData("postgresql")]
    public async Task ListsCreatesExportsImportsMakesAUserAndDrops(string provider)
    {
        var admin = await AdminAsync(provider);
        var name = "poodle_" + Guid.NewGuid().ToString("N")[..10];
        var copy = name + "_copy";
        try
        {
            var (before, error) = await admin.ListAsync();
            Assert.Null(error);
            Assert.Contains(before, d => d.IsSystem);

            Assert.True((await admin.CreateAsync(name)).Ok);
            var seed = Path.Combine(_dir, "seed.sql");
            File.WriteAllText(seed, "CREATE TABLE notes (id INT PRIMARY KEY, body VARCHAR(40)); INSERT INTO notes VALUES (1, 'héllo');");
            Assert.True((await admin.ImportAsync(name, seed)).Ok);

            var backup = Path.Combine(_dir, name + ".sql.gz");
            var exported = await admin.ExportAsync(name, backup);
            Assert.True(exported.Ok, exported.Message);
            Assert.False(File.Exists(backup + ".partial"));

            // Restoring into a name that does not exist yet creates that database first.
            var imported = await admin.ImportAsync(copy, backup);
            Assert.True(imported.Ok, imported.Message);
            var (after, _) = await admin.ListAsync();
            Assert.Equal(1, after.Single(d => d.Name == copy).Tables);
            var plain = Path.Combine(_dir, copy + ".sql");
            Assert.True((await admin.ExportAsync(copy, plain)).Ok);
            Assert.Contains("héllo", File.ReadAllText(plain));

            // A quote and a backslash in the password must survive each server's quoting rules.
            const string password = @"pa'ss\word";
            var made = await admin.CreateUserAsync("poodle_test_user", password, copy);
            Assert.True(made.Ok, made.Message);
            Assert.Equal("1", await AsUserAsync(provider, "poodle_test_user", password, copy, "SELECT count(*) FROM notes;"));

            Assert.True((await admin.DropAsync(copy)).Ok);
            var (left, _) = await admin.ListAsync();
            Assert.DoesNotContain(left, d => d.Name == copy);
        }
        finally
        {
            await admin.DropAsync(name);
            await admin.DropAsync(copy);
        }
    }

    [Theory]
    [InlineData("mariadb", "mysql")]
    [InlineData("postgresql", "postgres")]
    public async Task AFailingStatementReportsTheServersReasonWithoutItsPrefix(string provider, string existing)
    {
        var admin = await AdminAsync(provider);

        var result = await admin.CreateAsync(existing);

        Assert.False(result.Ok);
        Assert.Contains("exists", result.Message);
        Assert.DoesNotContain("ERROR", result.Message);
        Assert.DoesNotContain("psql:", result.Message);
    }

    /// <summary>
    /// A DatabaseAdmin over the running server, with Debian's clients linked in under the Windows
    /// names it looks for beside the server executable.
    /// </summary>
    private async Task<DatabaseAdmin> AdminAsync(string provider)
    {
        var postgres = provider == "postgresql";
        var bin = Directory.CreateDirectory(Path.Combine(_dir, provider, "bin")).FullName;
        (string Exe, string Target)[] clients = postgres
            ? [("psql", PgTool("psql")), ("pg_dump", PgTool("pg_dump"))]
            : [("mysql", "/usr/bin/mariadb"), ("mysqldump", "/usr/bin/mariadb-dump")];
        foreach (var (exe, target) in clients) File.CreateSymbolicLink(Path.Combine(bin, exe + ".exe"), target);

        var definition = new ServiceDefinition
        {
            Kind = ServiceKind.MySql,
            DisplayName = postgres ? "PostgreSQL" : "MariaDB",
            ProviderId = provider,
            ExecutablePath = Path.Combine(bin, postgres ? "postgres.exe" : "mysqld.exe"),
            Port = postgres ? 5432 : 3306,
            ProcessName = postgres ? "postgres" : "mariadbd",
        };
        var settings = new TestSettingsStore(new PoodleSettings { DatabaseRootPassword = RootPassword });
        // The controller finds the server .ci/run started by its port and process name, as a
        // refresh does for a server already running when Poodle starts.
        var server = new MySqlController(definition, new PortScanner(), new ProcessMonitor(), new Poodle.Core.Native.JobObject(), settings);
        await server.RefreshAsync();
        Assert.Equal(ServiceState.Running, server.Current.State);
        return new DatabaseAdmin(new ServiceOrchestrator([server]), settings);
    }

    /// <summary>Debian keeps the real PostgreSQL clients per version; the newest is taken.</summary>
    private static string PgTool(string name) =>
        Path.Combine(Directory.GetDirectories("/usr/lib/postgresql").MaxBy(d => int.Parse(Path.GetFileName(d)))!, "bin", name);

    /// <summary>Runs one query as the given user, to prove the login and its rights work.</summary>
    private static async Task<string> AsUserAsync(string provider, string user, string password, string database, string sql)
    {
        var postgres = provider == "postgresql";
        var info = postgres
            ? new ProcessStartInfo(PgTool("psql"), ["-h", "127.0.0.1", "-U", user, "-At", "-d", database, "-c", sql])
            : new ProcessStartInfo("/usr/bin/mariadb", ["-h", "127.0.0.1", "-u", user, "--batch", "--skip-column-names", database, "-e", sql]);
        info.Environment[postgres ? "PGPASSWORD" : "MYSQL_PWD"] = password;
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        using var process = Process.Start(info)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var errors = process.StandardError.ReadToEndAsync(timeout.Token);
        await process.WaitForExitAsync(timeout.Token);
        return process.ExitCode == 0 ? (await output).Trim() : await errors;
    }
}
