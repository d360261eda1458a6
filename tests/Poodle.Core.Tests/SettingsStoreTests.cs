/*
 * Tests SettingsStore over a PoodleDatabase in a temporary folder. Values saved by one store come
 * back in a new store over a reopened database. A burst of Save calls gives one Changed event and
 * one write after a flush. A database file that does not yet exist gives default values.
 */
using Poodle.Core.Data;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("poodle-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The data subfolder does not exist yet; the missing-database test expects the file to appear
    /// there after initialization.
    /// </summary>
    private string DbPath => Path.Combine(_folder, "data", "poodle.db");

    /// <summary>
    /// The database has to be initialized before a store loads from it.
    /// </summary>
    private static async Task<SettingsStore> LoadedStoreAsync(PoodleDatabase database)
    {
        await database.InitializeAsync();
        var store = new SettingsStore(database);
        await store.LoadAsync();
        return store;
    }

    [Fact]
    public async Task SavedSettingsComeBackFromANewStore()
    {
        // This scope disposes the first store and database before reopening, so the values have to
        // come from the file, not from memory.
        await using (var database = new PoodleDatabase(DbPath))
        {
            await using var store = await LoadedStoreAsync(database);
            store.Current.ApachePort = 8088;
            store.Current.Language = "ckb";
            store.Current.DatabaseRootPassword = "s3cret";
            store.SaveNow();
        }

        await using var reopened = new PoodleDatabase(DbPath);
        await using var again = await LoadedStoreAsync(reopened);

        Assert.Equal(8088, again.Current.ApachePort);
        Assert.Equal("ckb", again.Current.Language);
        Assert.Equal("s3cret", again.Current.DatabaseRootPassword);
    }

    [Fact]
    public async Task ABurstOfSavesIsOneWrite()
    {
        await using var database = new PoodleDatabase(DbPath);
        await using var store = await LoadedStoreAsync(database);
        var changes = 0;
        store.Changed += (_, _) => Interlocked.Increment(ref changes);

        // Fifty saves in a row; after FlushAsync, Changed is expected to have fired once, and a
        // second store sees the last value, 9049.
        for (var port = 9000; port < 9050; port++)
        {
            store.Current.RedisPort = port;
            store.Save();
        }
        await store.FlushAsync();

        Assert.Equal(1, changes);
        await using var other = await LoadedStoreAsync(database);
        Assert.Equal(9049, other.Current.RedisPort);
    }

    [Fact]
    public async Task AMissingDatabaseGivesDefaults()
    {
        await using var database = new PoodleDatabase(DbPath);
        await using var store = await LoadedStoreAsync(database);

        Assert.True(File.Exists(DbPath));
        // Defaults when nothing is stored: Apache on port 80 and English.
        Assert.Equal(80, store.Current.ApachePort);
        Assert.Equal("en", store.Current.Language);
    }
}
