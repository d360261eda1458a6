/*
 * Contract for holding the current settings, loading them, saving them, flushing them and raising
 * Changed with the new settings.
 */
using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

public interface ISettingsStore
{
    PoodleSettings Current { get; }
    event EventHandler<PoodleSettings>? Changed;
    Task LoadAsync(CancellationToken ct = default);
    void Save();
    void SaveNow();
    Task FlushAsync(CancellationToken ct = default);
}
