using Poodle.Core.Abstractions;
using Poodle.Core.Models;

namespace Poodle.Core.Tests;

/// <summary>Settings held in memory, so a test points the code at its own temporary folders.</summary>
internal sealed class TestSettingsStore(PoodleSettings current) : ISettingsStore
{
    public PoodleSettings Current { get; } = current;
    public event EventHandler<PoodleSettings>? Changed;
    public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
    public void Save() => Changed?.Invoke(this, Current);
    public void SaveNow() => Save();
    public Task FlushAsync(CancellationToken ct = default) => Task.CompletedTask;
}
