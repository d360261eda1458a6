using System.Diagnostics;

namespace Poodle.Core.Abstractions;

/// <summary>
/// Samples CPU, memory and uptime of the managed processes. Counters can be switched off while no
/// window shows them, which keeps an idle Poodle from waking the CPU.
/// </summary>
public interface IProcessMonitor
{
    Task StartAsync(CancellationToken ct = default);
    void SetCountersEnabled(bool enabled);
    void SetInterval(TimeSpan interval);
    /// <summary>
    /// Calls <paramref name="onTick"/> at each interval while the process is watched, with a sample
    /// or, while counters are off, with null. Disposing the result stops the watch.
    /// </summary>
    IDisposable Watch(Process process, Action<ProcessSample?> onTick);
}

/// <summary>One reading of a process: CPU share of the whole machine, working set and time since it started.</summary>
public readonly record struct ProcessSample(double CpuPercent, long WorkingSetBytes, TimeSpan Uptime);
