/*
 * Checks that StackLocator.BuildDefinitions, given a stack folder, returns one definition per
 * ServiceKind in enum order. Each definition is filled from the folder layout, and the paths found
 * are written back into the settings. Only the Apache and Redis files are created, so the
 * PostgreSQL definition gets its paths but is not marked installed.
 */
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class StackLocatorTests : IDisposable
{
    private readonly string _stack = Directory.CreateTempSubdirectory("poodle-locate-").FullName;

    public void Dispose() => Directory.Delete(_stack, recursive: true);

    [Fact]
    public void StackFolderGivesEachSlotItsProgramAndFolders()
    {
        // Apache sits two folders deep under apache; the locator is expected to find it there and
        // use Apache24 as the working directory.
        var apache = Path.Combine(_stack, "apache", "httpd-2.4.62", "Apache24");
        Directory.CreateDirectory(Path.Combine(apache, "bin"));
        File.WriteAllText(Path.Combine(apache, "bin", "httpd.exe"), "");
        Directory.CreateDirectory(Path.Combine(_stack, "redis"));
        File.WriteAllText(Path.Combine(_stack, "redis", "redis-server.exe"), "");
        // MySqlPort becomes the database port even though the provider is PostgreSQL, as the 5433
        // assertion shows.
        var settings = new PoodleSettings { StackRoot = _stack, DatabaseProvider = "postgresql", MySqlPort = 5433 };

        var defs = StackLocator.BuildDefinitions(settings, initial: false);

        Assert.Equal(Enum.GetValues<ServiceKind>(), defs.Select(d => d.Kind));
        var web = defs[0];
        Assert.True(web.IsInstalled);
        Assert.Equal(apache, web.WorkingDirectory);
        Assert.Equal(Path.Combine(apache, "conf", "httpd.conf"), web.ConfigPath);
        Assert.Equal(Path.Combine(apache, "logs", "error.log"), web.LogPath);
        Assert.Equal("httpd", web.ProcessName);
        // BuildDefinitions stores the httpd.exe it found into settings.ApachePath.
        Assert.Equal(web.ExecutablePath, settings.ApachePath);

        var database = defs[1];
        Assert.Equal(("postgresql", "PostgreSQL", 5433), (database.ProviderId, database.DisplayName, database.Port));
        Assert.False(database.IsInstalled);
        Assert.Equal(Path.Combine(_stack, "pgsql", "bin", "postgres.exe"), database.ExecutablePath);

        // Index 5 is Redis in the enum order checked above; its log file is written in its own
        // folder.
        var redis = defs[5];
        Assert.Equal(Path.Combine(_stack, "redis"), redis.WorkingDirectory);
        Assert.Equal(Path.Combine(_stack, "redis", "redis.log"), redis.LogPath);
        Assert.Equal(Path.Combine(_stack, "redis"), settings.RedisPath);
    }
}
