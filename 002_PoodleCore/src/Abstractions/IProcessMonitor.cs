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
}
