using System.Text;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>Reads and writes a config file.</summary>
public sealed class ConfigFileService
{
    private const long MaxEditableBytes = 8 * 1024 * 1024;

    /// <summary>Returns the text and whether it is a truncated view the editor must not save.</summary>
    public async Task<(string Text, bool IsTruncated)> LoadAsync(string path, CancellationToken ct = default)
    {
        // A missing file loads as empty and editable, so saving it creates the file.
        if (!File.Exists(path)) return (string.Empty, false);

        var length = new FileInfo(path).Length;
        // Files over 8 MB (8,388,608 bytes) come back as their last 2000 lines with IsTruncated
        // set, so the caller can refuse to save a partial text.
        if (length > MaxEditableBytes)
        {
            // Same view the 2000-line log tail uses—reused, not reimplemented.
            var page = await new LogTail(path).ReadTailAsync(2000, ct).ConfigureAwait(false);
            return (string.Join(Environment.NewLine, page.Lines), true);
        }

        return (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), false);
    }

    /// <summary>Backs up the original, then writes via temp-and-move.</summary>
    public async Task SaveAsync(string path, string text, CancellationToken ct = default)
    {
        // The backup is taken before the temp write so the previous contents survive even if the
        // move fails.
        Backup(path);

        var temp = path + ".poodle.tmp";
        await File.WriteAllTextAsync(temp, text, new UTF8Encoding(false), ct).ConfigureAwait(false);
        // Writing to a temp file then moving over the original means a failed write leaves the
        // original intact.
        File.Move(temp, path, overwrite: true);
    }

    public static void Backup(string path)
    {
        if (!File.Exists(path)) return;

        // Stamps have one-second resolution, so two saves in the same second overwrite one backup.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backup = $"{path}.{stamp}.bak";

        File.Copy(path, backup, overwrite: true);
        Prune(path);
    }

    private static void Prune(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (dir is null) return;

            var name = Path.GetFileName(path) + ".*.bak";

            // Keep the five most recent. A failed prune must never block a save.
            var stale = new DirectoryInfo(dir)
                .GetFiles(name)
                .OrderByDescending(f => f.CreationTimeUtc)
                .Skip(5);

            foreach (var file in stale) file.Delete();
        }
        catch { }
    }
}
