using System.Diagnostics;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>Settings that scale with the machine instead of being fixed.</summary>
public static class MachinePower
{
    /// <summary>
    /// TotalAvailableMemoryBytes can be limited by a container or GC setting, so it may be less
    /// than the physical RAM; the floor of 1 keeps the tiers below from seeing a fraction.
    /// </summary>
    public static double RamGb { get; } = Math.Max(1,
        GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024);

    /// <summary>The logical processor count the OS reports.</summary>
    public static int Cores { get; } = Math.Max(1, Environment.ProcessorCount);

    public static int OpcacheMb => RamGb switch { >= 32 => 1024, >= 12 => 512, _ => 256 };
    /// <summary>JIT memory as an ini value, with the M suffix PHP expects.</summary>
    public static string JitBuffer => RamGb >= 12 ? "128M" : "64M";
    public static int MemoryLimitMb => RamGb switch { >= 32 => 2048, >= 12 => 1024, _ => 512 };

    /// <summary>Worker threads for Apache's MPM: 64 per core, between 300 and 1500.</summary>
    public static int ApacheThreads => Math.Clamp(Cores * 64, 300, 1500);

    /// <summary>
    /// The database's buffer pool - a quarter of the machine's RAM, between 512 MB and 8 GB,
    /// rounded down to a multiple of 128 MB.
    /// </summary>
    public static int InnoDbPoolMb =>
        (int)Math.Clamp(RamGb * 1024 / 4, 512, 8192) / 128 * 128;

    /// <summary>
    /// Raises (or, with <paramref name="raise"/> false, restores) CPU priority of the named
    /// processes. AboveNormal is the ceiling. Processes outside <paramref name="underFolder"/>
    /// are not ours and are left alone.
    /// </summary>
    public static int Prioritize(IEnumerable<string> processNames, string? underFolder = null,
        bool raise = true)
    {
        var changed = 0;
        foreach (var name in processNames)
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    // MainModule throws for processes the caller cannot inspect; the catch below
                    // then skips them, the same way a missing file name does.
                    if (underFolder is not null
                        && (process.MainModule?.FileName is not { } file
                            || !file.StartsWith(underFolder, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // High and RealTime are never lowered and never raised further.
                    if (raise && process.PriorityClass is ProcessPriorityClass.Normal
                        or ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal)
                    {
                        process.PriorityClass = ProcessPriorityClass.AboveNormal;
                        changed++;
                    }
                    else if (!raise && process.PriorityClass == ProcessPriorityClass.AboveNormal)
                    {
                        process.PriorityClass = ProcessPriorityClass.Normal;
                        changed++;
                    }
                }
                catch
                {
                    // gone between enumeration and touch, or no rights - not worth reporting
                }
                finally
                {
                    // Every Process from GetProcessesByName holds a handle, so each is disposed,
                    // skipped ones included.
                    process.Dispose();
                }
            }
        if (changed > 0)
            PoodleLog.Info($"Boost: {changed} server process(es) set to {(raise ? "above-normal" : "normal")} CPU priority.");
        return changed;
    }

    public static readonly string[] ServerProcesses =
        { "httpd", "nginx", "caddy", "php-cgi", "mysqld", "mariadbd" };
}
