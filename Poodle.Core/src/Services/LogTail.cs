using System.Text;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Reads log files in 64 KiB chunks that never grow with the file, so logs of any size
/// are browsable without loading them into memory. Follow just checks whether the file
/// has grown and reads what was appended.
/// </summary>
public sealed class LogTail
{
    private const int ChunkSize = 65_536;

    public string Path { get; }

    public LogTail(string path) => Path = path;

    public bool Exists => File.Exists(Path);

    public long Length
    {
        get
        {
            try { return new FileInfo(Path).Length; }
            catch { return 0; }
        }
    }

    /// <summary>The newest lines, ending at the end of the file.</summary>
    public Task<LogPage> ReadTailAsync(int lineCount, CancellationToken ct = default) =>
        ReadBackwardsAsync(Length, lineCount, ct);

    /// <summary>Lines ending just before <paramref name="offset"/> - scrollback for the viewer.</summary>
    public Task<LogPage> ReadBeforeAsync(long offset, int lineCount, CancellationToken ct = default) =>
        ReadBackwardsAsync(offset, lineCount, ct);

    /// <summary>What was written since <paramref name="fromOffset"/>: the live-update read.</summary>
    public async Task<LogPage> ReadAppendedAsync(long fromOffset, CancellationToken ct = default)
    {
        if (!Exists) return LogPage.Empty;
        await using var stream = OpenShared();
        var fileLength = stream.Length;
        // Nothing new, or the file was truncated below the offset: an empty page at the same
        // offset, so the caller keeps polling from there.
        if (fileLength <= fromOffset)
            return new LogPage(Array.Empty<string>(), fromOffset, fromOffset, fileLength);

        stream.Seek(fromOffset, SeekOrigin.Begin);
        // The growth since the last read; a huge jump is capped and the rest arrives next poll.
        var toRead = (int)Math.Min(fileLength - fromOffset, 256 * 1024);
        var buffer = new byte[toRead];
        var read = await stream.ReadAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
        var lines = Encoding.UTF8.GetString(buffer, 0, read)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r'))
            .ToArray();
        // The end offset advances by the bytes actually read, so a short read is resumed next poll
        // rather than skipped.
        return new LogPage(lines, fromOffset, fromOffset + read, fileLength);
    }

    private async Task<LogPage> ReadBackwardsAsync(long endOffset, int lineCount, CancellationToken ct)
    {
        if (!Exists) return LogPage.Empty;
        await using var stream = OpenShared();
        var fileLength = stream.Length;
        endOffset = Math.Min(endOffset, fileLength);
        if (endOffset <= 0)
            return new LogPage(Array.Empty<string>(), 0, 0, fileLength);

        // Read backwards chunk by chunk and stop once enough lines are in hand; the first
        // (partial) line of each chunk joins the one read before it.
        var lines = new LinkedList<string>();
        var position = endOffset;
        var carry = string.Empty;
        var chunk = new byte[ChunkSize];
        var full = false;

        // Continues while lines.Count <= lineCount so one extra line is read; its arrival proves
        // the page is full and fixes where the kept lines begin.
        while (position > 0 && lines.Count <= lineCount && !full)
        {
            ct.ThrowIfCancellationRequested();
            var bytesToRead = (int)Math.Min(ChunkSize, position);
            position -= bytesToRead;
            stream.Seek(position, SeekOrigin.Begin);
            var read = await stream.ReadAsync(chunk.AsMemory(0, bytesToRead), ct).ConfigureAwait(false);
            // Decoded as UTF-8 chunk by chunk.
            var parts = (Encoding.UTF8.GetString(chunk, 0, read) + carry).Split('\n');

            // parts[0] is the tail of an earlier line unless this chunk reached the file's start.
            carry = position > 0 ? parts[0] : string.Empty;
            var firstComplete = position > 0 ? 1 : 0;
            for (var i = parts.Length - 1; i >= firstComplete; i--)
            {
                var line = parts[i].TrimEnd('\r');
                // Only the last part of the first chunk can be the file's trailing newline; in
                // later chunks the last part is the carried line joined with the text before it.
                if (line.Length == 0 && i == parts.Length - 1) continue; // trailing newline, not a blank line
                lines.AddFirst(line);
                if (lines.Count > lineCount)
                {
                    // older lines stay for the next call, which starts where the kept ones begin
                    lines.RemoveFirst();
                    // Example: parts "a","b","c" with i = 1 means "a\nb" (3 bytes) plus its
                    // newline lie before the kept lines, so position moves forward 4 bytes to the
                    // start of "c".
                    position += Encoding.UTF8.GetByteCount(string.Join('\n', parts, 0, i + 1)) + 1;
                    full = true;
                    break;
                }
            }
        }

        // The start offset is what ReadBeforeAsync takes next to scroll further back; 0 means the
        // file's start was reached.
        return new LogPage(lines.ToArray(), position, endOffset, fileLength);
    }

    /// <summary>
    /// ReadWrite and Delete sharing let the server keep writing to, rotating or deleting the log
    /// while it is read.
    /// </summary>
    private FileStream OpenShared() => new(
        Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, ChunkSize,
        FileOptions.Asynchronous | FileOptions.SequentialScan);

    /// <summary>Empties the log.</summary>
    public void Clear()
    {
        try
        {
            // Opening with Truncate empties the file; the stream is disposed at once because
            // nothing needs to be written.
            using var stream = new FileStream(Path, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite);
        }
        catch
        {
            // busy or gone
        }
    }
}
