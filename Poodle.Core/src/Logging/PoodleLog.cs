using System.Text;
using System.Threading.Channels;

namespace Poodle.Core.Logging;

/// <summary>
/// Poodle's own log, poodle.log in the data folder. Lines are queued and written by one background
/// writer, so a call from the UI thread never waits on the disk; the Logs page tails the same file.
/// Before <see cref="Initialize"/> nothing is written, which keeps tests and early start-up quiet.
/// </summary>
public static class PoodleLog
{
    /// <summary>Past this size the log is rolled to poodle.old.log at start-up, so it never grows without bound.</summary>
    private const long RollBytes = 5 * 1024 * 1024;

    private static Channel<string>? _queue;
    private static Task? _writer;

    /// <summary>The log file; empty until <see cref="Initialize"/> has run.</summary>
    public static string FilePath { get; private set; } = string.Empty;

    public static void Initialize(string dataDirectory)
    {
        if (_queue != null) return;
        Directory.CreateDirectory(dataDirectory);
        FilePath = Path.Combine(dataDirectory, "poodle.log");
        try
        {
            var info = new FileInfo(FilePath);
            if (info.Exists && info.Length > RollBytes)
                File.Move(FilePath, Path.Combine(dataDirectory, "poodle.old.log"), overwrite: true);
        }
        catch { }

        var queue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        _queue = queue;
        _writer = Task.Run(() => WriteAsync(queue.Reader, FilePath));
    }

    public static void Info(string message) => Write(LogLevel.Info, message, null);

    public static void Warn(string message) => Write(LogLevel.Warn, message, null);

    public static void Error(string message, Exception? exception = null) => Write(LogLevel.Error, message, exception);

    /// <summary>
    /// For a process that is going down: written straight to the file, because the background
    /// writer may never get another turn.
    /// </summary>
    public static void Emergency(string message, Exception? exception = null)
    {
        if (string.IsNullOrEmpty(FilePath)) return;
        try { File.AppendAllText(FilePath, Format(LogLevel.Error, message, exception), Encoding.UTF8); }
        catch { }
    }

    /// <summary>Waits until every queued line is on disk, then stops the writer.</summary>
    public static async Task ShutdownAsync()
    {
        var queue = _queue;
        var writer = _writer;
        if (queue == null || writer == null) return;
        queue.Writer.TryComplete();
        try { await writer.ConfigureAwait(false); } catch { }
        _queue = null;
        _writer = null;
    }

    private static void Write(LogLevel level, string message, Exception? exception) =>
        _queue?.Writer.TryWrite(Format(level, message, exception));

    private static string Format(LogLevel level, string message, Exception? exception)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
        if (exception != null) line += Environment.NewLine + exception;
        return line + Environment.NewLine;
    }

    private static async Task WriteAsync(ChannelReader<string> reader, string path)
    {
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            var batch = new StringBuilder();
            while (reader.TryRead(out var line)) batch.Append(line);
            try
            {
                // Shared so the Logs page can read while lines are appended.
                await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(batch.ToString());
                await stream.WriteAsync(bytes).ConfigureAwait(false);
            }
            catch { }
        }
    }
}
