using System.Collections.Concurrent;
using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// One timer for every watched server: each tick reads the processes' CPU time, working set and
/// start time and hands each watcher its sample. While counters are off (no window shows them)
/// the tick still comes, so a watcher can check its service, but nothing is measured.
/// </summary>
public sealed class ProcessMonitor : IProcessMonitor, IAsyncDisposable
{
    private readonly ConcurrentDictionary<Watcher, byte> _watchers = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly PeriodicTimer _timer = new(TimeSpan.FromMilliseconds(2000));
    private Task? _loop;
    private volatile bool _countersEnabled = true;

    public Task StartAsync(CancellationToken ct = default)
    {
        _loop ??= Task.Run(LoopAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public void SetCountersEnabled(bool enabled) => _countersEnabled = enabled;

    public void SetInterval(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero || interval == _timer.Period) return;
        _timer.Period = interval;
    }

    public IDisposable Watch(Process process, Action<ProcessSample?> onTick)
    {
        var watcher = new Watcher(this, process, onTick);
        _watchers[watcher] = 0;
        return watcher;
    }

    private async Task LoopAsync()
    {
        try
        {
            while (await _timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                var counters = _countersEnabled;
                foreach (var watcher in _watchers.Keys)
                {
                    try { watcher.Tick(counters); }
                    catch (Exception ex) { PoodleLog.Warn("Process monitor: " + ex.Message); }
                }
            }
        }
        catch (OperationCanceledException) { /* disposed */ }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _timer.Dispose();
        _stop.Dispose();
        _watchers.Clear();
    }

    private sealed class Watcher(ProcessMonitor owner, Process process, Action<ProcessSample?> onTick) : IDisposable
    {
        private TimeSpan _lastCpu;
        private long _lastAt;

        public void Tick(bool counters)
        {
            if (!counters)
            {
                // A fresh baseline when counters return, so the first CPU figure is not averaged
                // over the time they were off.
                _lastAt = 0;
                onTick(null);
                return;
            }
            ProcessSample sample;
            try
            {
                process.Refresh();
                // An exit is reported as a tick without a sample, so the watcher checks the process.
                if (process.HasExited) { onTick(null); return; }
                var cpu = process.TotalProcessorTime;
                var now = Stopwatch.GetTimestamp();
                var percent = _lastAt == 0
                    ? 0d
                    : (cpu - _lastCpu).TotalMilliseconds / Stopwatch.GetElapsedTime(_lastAt, now).TotalMilliseconds
                      / Environment.ProcessorCount * 100d;
                _lastCpu = cpu;
                _lastAt = now;
                sample = new ProcessSample(Math.Clamp(percent, 0d, 100d), process.WorkingSet64,
                    DateTime.Now - process.StartTime);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return; // exited or no longer readable between ticks
            }
            onTick(sample);
        }

        public void Dispose() => owner._watchers.TryRemove(this, out _);
    }
}
