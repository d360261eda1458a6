using Microsoft.Data.Sqlite;

namespace Poodle.Core.Data;

/// <summary>
/// Poodle's own SQLite file (poodle.db in the data folder). Values are kept by key so the settings
/// and whatever else Poodle remembers can share one file that survives a start over.
/// </summary>
public sealed class PoodleDatabase : IAsyncDisposable
{
    private readonly string _path;
    private readonly string _connectionString;
    private readonly object _gate = new();
    private Task? _initialized;

    public PoodleDatabase(string path)
    {
        _path = path;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    /// <summary>
    /// Creates the file and its schema. Runs once; later calls, and the reads and writes below,
    /// wait for that same run, so nothing touches a table before it exists.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_gate)
            return _initialized ??= Task.Run(CreateSchema);
    }

    private void CreateSchema()
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        using var connection = Open();
        using var command = connection.CreateCommand();
        // WAL keeps a reader from waiting on a write that is in progress.
        command.CommandText =
            "PRAGMA journal_mode = WAL;" +
            "CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY NOT NULL, value TEXT NOT NULL);";
        command.ExecuteNonQuery();
    }

    /// <summary>The value stored under <paramref name="key"/>, or null when there is none.</summary>
    public string? GetValue(string key)
    {
        InitializeAsync().GetAwaiter().GetResult();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM kv WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, replacing any earlier value.</summary>
    public void SetValue(string key, string value)
    {
        InitializeAsync().GetAwaiter().GetResult();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO kv (key, value) VALUES ($key, $value) " +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Pooled connections keep the file open after use; clearing the pool lets the file be
    /// moved or deleted once Poodle is done with it.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        SqliteConnection.ClearPool(connection);
        return ValueTask.CompletedTask;
    }
}
