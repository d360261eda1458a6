using System.Text.Json;
using Poodle.Core.Abstractions;
using Poodle.Core.Data;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Keeps <see cref="PoodleSettings"/> in the Poodle database. Pages call <see cref="Save"/> on
/// every keystroke or toggle, so those calls are gathered into one write a moment later instead of
/// one write each.
/// </summary>
public sealed class SettingsStore : ISettingsStore, IAsyncDisposable
{
    private const string Key = "settings";

    /// <summary>How long a burst of Save calls is collected before the one write goes out.</summary>
    private static readonly TimeSpan CoalesceDelay = TimeSpan.FromMilliseconds(400);

    private static readonly JsonSerializerOptions Json = new() { IgnoreReadOnlyProperties = true };

    private readonly PoodleDatabase _database;
    private readonly object _gate = new();
    private readonly object _writeGate = new();
    private PoodleSettings _current = new();
    private CancellationTokenSource? _waiting;
    private Task _pending = Task.CompletedTask;

    public SettingsStore(PoodleDatabase database) => _database = database;

    public PoodleSettings Current => _current;

    public event EventHandler<PoodleSettings>? Changed;

    /// <summary>Reads the saved settings; with none saved, or none readable, the defaults stay.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var json = await Task.Run(() => _database.GetValue(Key), ct).ConfigureAwait(false);
        if (json is null) return;
        try
        {
            var loaded = JsonSerializer.Deserialize<PoodleSettings>(json, Json);
            if (loaded is null) return;
            loaded.DatabaseRootPassword = Reveal(loaded.DatabaseRootPassword);
            loaded.NgrokAuthtoken = Reveal(loaded.NgrokAuthtoken);
            _current = loaded;
        }
        catch (JsonException ex)
        {
            PoodleLog.Warn("The saved settings could not be read; the defaults are used: " + ex.Message);
        }
    }

    public void Save()
    {
        lock (_gate)
        {
            // A write is already waiting and will carry this change too.
            if (_waiting is not null) return;
            _waiting = new CancellationTokenSource();
            _pending = WriteAfterDelayAsync(_waiting.Token);
        }
    }

    public void SaveNow() => Write();

    /// <summary>Sends a waiting write out at once and waits for it.</summary>
    public Task FlushAsync(CancellationToken ct = default)
    {
        Task pending;
        lock (_gate)
        {
            _waiting?.Cancel();
            pending = _pending;
        }
        return pending.WaitAsync(ct);
    }

    public async ValueTask DisposeAsync() => await FlushAsync().ConfigureAwait(false);

    private async Task WriteAfterDelayAsync(CancellationToken hurry)
    {
        try { await Task.Delay(CoalesceDelay, hurry).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        lock (_gate)
        {
            _waiting?.Dispose();
            _waiting = null;
        }
        Write();
    }

    /// <summary>
    /// Writes the settings and then tells listeners. A failed write is logged, never thrown: a
    /// setting that could not be kept must not break the page that changed it.
    /// </summary>
    private void Write()
    {
        var settings = _current;
        try
        {
            // The lock keeps two writes from overtaking each other with older settings.
            lock (_writeGate)
            {
                var stored = settings.Clone();
                stored.DatabaseRootPassword = Hide(stored.DatabaseRootPassword);
                stored.NgrokAuthtoken = Hide(stored.NgrokAuthtoken);
                _database.SetValue(Key, JsonSerializer.Serialize(stored, Json));
            }
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("The settings could not be saved: " + ex.Message);
            return;
        }
        Changed?.Invoke(this, settings);
    }

    /// <summary>
    /// Secrets go to disk through <see cref="SecretProtector"/> on Windows, where DPAPI exists;
    /// elsewhere they are kept as they are.
    /// </summary>
    private static string Hide(string secret) =>
        OperatingSystem.IsWindows() && !string.IsNullOrEmpty(secret) ? SecretProtector.Protect(secret) : secret;

    /// <summary>A secret protected under another account or machine comes back empty.</summary>
    private static string Reveal(string stored) =>
        OperatingSystem.IsWindows() && !string.IsNullOrEmpty(stored) ? SecretProtector.Unprotect(stored) ?? string.Empty : stored ?? string.Empty;
}
