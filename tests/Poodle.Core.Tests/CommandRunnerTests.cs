/*
 * Runs shell commands through CommandRunner.RunAsync and checks the streamed lines and
 * LastExitCode.
 */
using System.Diagnostics;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class CommandRunnerTests
{
    [Fact]
    public async Task StreamsBothOutputsAndTheExitCode()
    {
        var runner = new CommandRunner();
        var lines = new List<string>();

        // Written to run the same in cmd.exe and /bin/sh.
        await foreach (var line in runner.RunAsync("echo one&& echo two 1>&2&& exit 3", Path.GetTempPath(), null))
            lines.Add(line.Text.Trim());

        // Standard output and standard error are separate streams, so only the set of lines is
        // compared, not their order.
        Assert.Equal(["one", "two"], lines.Order());
        Assert.Equal(3, runner.LastExitCode);
    }

    [Fact]
    public async Task HandsOverEachLineAtOnceAndStopsTheCommandWhenLeft()
    {
        var runner = new CommandRunner();
        var clock = Stopwatch.StartNew();

        await foreach (var line in runner.RunAsync("echo first; sleep 20", null, new Dictionary<string, string> { ["X"] = "1" }))
        {
            Assert.Equal("first", line.Text);
            break;
        }

        // Breaking out of the loop must stop the command well before its 20-second sleep ends, and
        // no exit code is recorded then.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Null(runner.LastExitCode);
    }
}
