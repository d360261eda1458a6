/*
 * Exercises the Core services behind several pages against real files in a temporary folder made
 * for each test instance. The tests cover paging through a log file by byte offsets, saving a
 * config file while keeping a limited set of backups, checking that every language's Info content
 * still holds the literal default ports, and reading tool state from a winget program found on
 * PATH. The class is in the ProcessEnvironment collection, so xUnit does not run it in parallel
 * with other classes in that collection. That matters because the winget test rewrites PATH for
 * the whole process.
 */
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

/// <summary>The Core code behind the Logs, Info, Tools and Settings pages.</summary>
[Collection("ProcessEnvironment")]
public sealed class PagesSupportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own uniquely named folder,
    /// and Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("poodle-pages-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task LogTailReadsTheTailOlderPagesAndAppendedText()
    {
        var path = Path.Combine(_dir, "poodle.log");
        File.WriteAllLines(path, Enumerable.Range(1, 10).Select(i => "line " + i));
        var tail = new LogTail(path);

        var last = await tail.ReadTailAsync(3);
        Assert.Equal(["line 8", "line 9", "line 10"], last.Lines);

        // Reading back from where the tail began returns the three lines just before it, so pages
        // join with no gap and no overlap.
        var older = await tail.ReadBeforeAsync(last.StartOffset, 3);
        Assert.Equal(["line 5", "line 6", "line 7"], older.Lines);

        File.AppendAllText(path, "line 11\nline 12\n");
        // Passing the earlier length reads only the bytes written since, and EndOffset is the new
        // length to pass on the next poll.
        var appended = await tail.ReadAppendedAsync(last.FileLength);
        Assert.Equal(["line 11", "line 12"], appended.Lines);
        Assert.Equal(new FileInfo(path).Length, appended.EndOffset);

        // Five lines before byte 3 would run past the start of the file, so StartOffset is
        // expected to stop at 0.
        var beginning = await tail.ReadBeforeAsync(3, 5);
        Assert.Equal(0, beginning.StartOffset);
    }

    [Fact]
    public async Task ConfigFileSaveKeepsTheOldTextAndOnlyFiveBackups()
    {
        var path = Path.Combine(_dir, "httpd.conf");
        File.WriteAllText(path, "Listen 80");
        // Makes six backups with suffixes 000000 to 000005; together with the one the save adds
        // that makes seven, so keeping five means the prune must remove two.
        for (var i = 0; i < 6; i++)
        {
            // Older backups, each a minute apart, so the prune has a clear order on any file system.
            var backup = $"{path}.20200101-00000{i}.bak";
            File.WriteAllText(backup, "old " + i);
            var stamp = new DateTime(2020, 1, 1, 0, i, 0, DateTimeKind.Utc);
            File.SetCreationTimeUtc(backup, stamp);
            File.SetLastWriteTimeUtc(backup, stamp);
        }

        var service = new ConfigFileService();
        await service.SaveAsync(path, "Listen 8080");

        Assert.Equal("Listen 8080", (await service.LoadAsync(path)).Text);
        var backups = Directory.GetFiles(_dir, "httpd.conf.*.bak");
        Assert.Equal(5, backups.Length);
        Assert.Contains(backups, b => File.ReadAllText(b) == "Listen 80");
        // The two removed are the oldest by timestamp, minutes 0 and 1.
        Assert.DoesNotContain(backups, b => b.EndsWith("000000.bak") || b.EndsWith("000001.bak"));
    }

    /// <summary>
    /// The Info page swaps these exact default values for the configured ports, so every language
    /// must still carry them word for word.
    /// </summary>
    [Theory]
    [InlineData("en")]
    [InlineData("ckb")]
    [InlineData("ar")]
    public void InfoContentCarriesTheDefaultPortsThePageReplaces(string language)
    {
        // Sections are keyed by their Key; ToDictionary throws if a language repeats a key, and
        // the indexer below throws if a section is missing.
        var sections = InfoContent.For(language).ToDictionary(s => s.Key);
        var expected = new Dictionary<string, string[]>
        {
            ["apache"] = ["http://localhost"],
            ["mysql"] = ["3306", "http://localhost/phpmyadmin/"],
            ["filezilla"] = ["21"],
            ["tomcat"] = ["http://localhost:8080", "8005"],
            ["mailpit"] = ["1025", "http://localhost:8025"],
            ["redis"] = ["6379"],
        };

        foreach (var (key, values) in expected)
            foreach (var value in values)
                Assert.Contains(sections[key].Facts, f => f.Value == value);
    }

    [Fact]
    public async Task ToolStateComesFromWingetList()
    {
        var bin = Directory.CreateDirectory(Path.Combine(_dir, "bin")).FullName;
        var winget = Path.Combine(bin, "winget.exe");
        // A shell script named winget.exe that prints a winget-style table: Git has a value in the
        // Available column, Node.js LTS has none, and Python is not listed.
        File.WriteAllText(winget, """
            #!/bin/sh
            echo 'Name          Id                 Version  Available Source'
            echo '--------------------------------------------------------------'
            echo 'Git           Git.Git            2.43.0   2.44.0    winget'
            echo 'Node.js LTS   OpenJS.NodeJS.LTS  20.11.1            winget'
            """);
        // Makes the script executable by its owner; SetUnixFileMode throws on Windows, so this
        // test only runs on Unix.
        File.SetUnixFileMode(winget, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the script folder first on PATH so a lookup for winget finds it before any other;
        // the finally block restores the old PATH even when an assertion fails.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var installer = new ToolInstaller(new ProjectTools(null!, null!));

            var git = await installer.GetStateAsync(new ToolInfo { Id = "git", Name = "Git", WingetId = "Git.Git" });
            var node = await installer.GetStateAsync(new ToolInfo { Id = "nodejs", Name = "Node.js", WingetId = "OpenJS.NodeJS.LTS" });
            var python = await installer.GetStateAsync(new ToolInfo { Id = "python", Name = "Python", WingetId = "Python.Python.3.14" });

            // The third ToolState value is true for Git, which shows 2.44.0 under Available, and
            // false for Node.js, whose row has no available version.
            Assert.Equal(new ToolState(true, "2.43.0", true), git);
            Assert.Equal(new ToolState(true, "20.11.1", false), node);
            Assert.False(python.Installed);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
