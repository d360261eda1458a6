using System.Text.RegularExpressions;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// The database's on/off: one switch over the buffer pool - the memory MariaDB keeps
/// data and indexes in, and the single biggest lever on its speed. The switch raises it
/// to the size the machine allows. A copy of the original option file is kept for
/// one-step restore.
/// </summary>
public static class DatabaseBoost
{
    public static bool IsOn(string? iniPath)
    {
        if (iniPath is null || !File.Exists(iniPath)) return false;
        // Counted as on when the written size is at least the target, so a larger size the user
        // chose also reads as on.
        return CurrentPoolMb(File.ReadAllText(iniPath)) is { } mb && mb >= MachinePower.InnoDbPoolMb;
    }

    /// <summary>The pool size currently written, in MB.</summary>
    public static int? CurrentPoolMb(string ini)
    {
        // Only the first uncommented occurrence counts, in any section; dashes and underscores are
        // both accepted, as MariaDB does. No suffix means bytes.
        var m = Regex.Match(ini, @"(?im)^[ \t]*innodb[_-]buffer[_-]pool[_-]size[ \t]*=[ \t]*(\d+)[ \t]*([kmg]?)");
        if (!m.Success) return null;
        var n = long.Parse(m.Groups[1].Value);
        var unit = m.Groups[2].Value.ToLowerInvariant();
        // Example: 2G gives 2048, 512M gives 512, 134217728 with no suffix gives 128.
        return (unit == "g" ? (int)(n * 1024) : unit == "m" ? (int)n : unit == "k" ? (int)(n / 1024) : (int)(n / 1024 / 1024));
    }

    public static bool Apply(string? iniPath)
    {
        if (iniPath is null || !File.Exists(iniPath)) return false;
        var content = File.ReadAllText(iniPath);
        var want = MachinePower.InnoDbPoolMb;
        if (CurrentPoolMb(content) is { } current && current >= want) return false;
        var line = $"innodb_buffer_pool_size={want}M";
        string next;
        var existingLine = new Regex(@"(?im)^[ \t]*innodb[_-]buffer[_-]pool[_-]size[ \t]*=.*$");
        if (existingLine.IsMatch(content))
        {
            // Only the first matching line is replaced, the same line CurrentPoolMb reads.
            next = existingLine.Replace(content, line, 1);
        }
        else
        {
            // Not set yet: insert directly after the [mysqld] header, so the setting lands in
            // that section rather than in whichever section happens to come last.
            var header = new Regex(@"(?im)^[ \t]*\[mysqld\][ \t]*\r?$");
            var hm = header.Match(content);
            // Without a [mysqld] section there is no place where the setting would apply, so the
            // file is left unchanged.
            if (!hm.Success) return false;
            var nl = content.Contains("\r\n") ? "\r\n" : "\n";
            var after = content.IndexOf('\n', hm.Index);
            next = after < 0 ? content + nl + line + nl : content.Insert(after + 1, line + nl);
        }
        var backup = iniPath + ".poodle-boost.bak";
        // The first backup is never overwritten, so repeated Apply calls still restore the file as
        // it was before the first boost.
        if (!File.Exists(backup)) File.Copy(iniPath, backup);
        File.WriteAllText(iniPath, next);
        PoodleLog.Info($"Boost: {line} in {iniPath}.");
        return true;
    }

    public static bool Restore(string? iniPath)
    {
        var backup = iniPath + ".poodle-boost.bak";
        // The backup is left in place after restoring, so a later Apply does not create a new one.
        if (iniPath is null || !File.Exists(backup)) return false;
        File.Copy(backup, iniPath, overwrite: true);
        return true;
    }
}
