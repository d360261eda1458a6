using Poodle.Core.Abstractions;
using Poodle.Core.Models;

namespace Poodle.Core.Tests;

/// <summary>An in-memory settings store for tests: Save only counts and raises Changed.</summary>
internal sealed class TestSettingsStore : ISettingsStore
{
    public PoodleSettings Current { get; } = new();
    public int Saves { get; private set; }
    public event EventHandler<PoodleSettings>? Changed;
    public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
    public void Save() { Saves++; Changed?.Invoke(this, Current); }
    public void SaveNow() => Save();
    public Task FlushAsync(CancellationToken ct = default) => Task.CompletedTask;
}
