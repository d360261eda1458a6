using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

namespace Poodle.Core.Services;

/// <summary>
/// Runs one command line and hands back each line it prints as soon as it is printed, so a long
/// install shows progress instead of a frozen wait. A command line can chain commands with
/// <c>&amp;&amp;</c> and quote paths, which takes a shell: cmd.exe on Windows, /bin/sh elsewhere.
/// </summary>
public sealed class CommandRunner
{
    /// <summary>
    /// The exit code of the last command, read once its lines have ended. Null while it runs and
    /// when it was stopped before exiting, so a caller never mistakes an unfinished run for success.
    /// </summary>
    public int? LastExitCode { get; private set; }

    /// <summary>Standard output and standard error arrive interleaved, in the order they were printed.</summary>
    public async IAsyncEnumerable<CommandOutputLine> RunAsync(string command, string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment, [EnumeratorCancellation] CancellationToken ct = default)
    {
        LastExitCode = null;
        // /s with the outer quotes keeps a command that itself starts with a quoted path intact.
        var info = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", $"/d /s /c \"{command}\"")
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        if (!string.IsNullOrWhiteSpace(workingDirectory)) info.WorkingDirectory = workingDirectory;
        if (environment is not null)
            foreach (var (key, value) in environment) info.Environment[key] = value;

        var lines = Channel.CreateUnbounded<CommandOutputLine>();
        // Each stream ends with a null line; the channel closes once both have ended.
        var open = 2;
        void Forward(object sender, DataReceivedEventArgs e)
        {
            if (e.Data is not null) lines.Writer.TryWrite(new CommandOutputLine(e.Data));
            else if (Interlocked.Decrement(ref open) == 0) lines.Writer.TryComplete();
        }

        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += Forward;
        process.ErrorDataReceived += Forward;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await foreach (var line in lines.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return line;
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            LastExitCode = process.ExitCode;
        }
        finally
        {
            // A cancelled or abandoned run takes its whole tree down, so an npm or pip started
            // through the shell does not keep running unseen.
            if (!process.HasExited)
                try { process.Kill(entireProcessTree: true); } catch { }
        }
    }
}
