using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Anonymous install counting: a random id kept in the data folder is registered once, pinged on
/// later starts and sends a heartbeat while Poodle runs. Nothing leaves the machine while usage
/// analytics are off, and since none of it matters to the user, every failure is swallowed.
/// </summary>
public sealed class InstallTelemetryService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

    private readonly ISettingsStore _settings;
    private readonly string _identityFile;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _gate = new();
    private InstallIdentity? _identity;
    private bool _initialized;
    private CancellationTokenSource? _presence;

    /// <summary>Field names are the JSON keys of install.json.</summary>
    private sealed record InstallIdentity(string Uid, bool Registered);

    public InstallTelemetryService(ISettingsStore settings, string dataDirectory)
    {
        _settings = settings;
        _identityFile = Path.Combine(dataDirectory, "install.json");
        try
        {
            if (File.Exists(_identityFile))
                _identity = JsonSerializer.Deserialize<InstallIdentity>(File.ReadAllText(_identityFile));
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("install.json could not be read: " + ex.Message);
        }
    }

    /// <summary>The first eight characters of the install id, or "-" while there is none.</summary>
    public string DisplayUid => _identity?.Uid is { Length: >= 8 } uid ? uid[..8].ToUpperInvariant() : "-";

    public event EventHandler? IdentityChanged;

    /// <summary>
    /// Registers this install the first time (until the site has accepted it) and pings after
    /// that. Runs once per start unless <paramref name="force"/>, which Settings passes when the
    /// user switches analytics back on.
    /// </summary>
    public async Task InitializeAsync(string appVersion, bool force = false)
    {
        if (!_settings.Current.UsageAnalyticsEnabled) return;
        lock (_gate)
        {
            if (_initialized && !force) return;
            _initialized = true;
        }

        var identity = _identity;
        if (identity is null)
        {
            identity = new InstallIdentity(Guid.NewGuid().ToString("N"), false);
            Keep(identity);
        }

        if (identity.Registered)
            await PostAsync(PoodleInfo.InstallPingEndpoint, identity.Uid, appVersion, CancellationToken.None).ConfigureAwait(false);
        else if (await PostAsync(PoodleInfo.InstallRegisterEndpoint, identity.Uid, appVersion, CancellationToken.None).ConfigureAwait(false))
            Keep(identity with { Registered = true });
    }

    public void StartPresence(string appVersion)
    {
        lock (_gate)
        {
            if (_presence is not null) return;
            _presence = new CancellationTokenSource();
            _ = PresenceAsync(appVersion, _presence.Token);
        }
    }

    public void StopPresence()
    {
        lock (_gate)
        {
            _presence?.Cancel();
            _presence?.Dispose();
            _presence = null;
        }
    }

    /// <summary>Analytics are checked on every beat, so switching them off stops the sending
    /// at once without stopping the loop.</summary>
    private async Task PresenceAsync(string appVersion, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(HeartbeatInterval);
        try
        {
            do
            {
                if (_settings.Current.UsageAnalyticsEnabled && _identity is { Registered: true } identity)
                    await PostAsync(PoodleInfo.InstallHeartbeatEndpoint, identity.Uid, appVersion, ct).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
    }

    private async Task<bool> PostAsync(string endpoint, string uid, string appVersion, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(endpoint, new
            {
                uid,
                version = appVersion,
                os = RuntimeInformation.OSDescription,
                arch = RuntimeInformation.OSArchitecture.ToString(),
            }, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            PoodleLog.Info("Install analytics could not be sent: " + ex.Message);
            return false;
        }
    }

    /// <summary>Remembers the identity; a folder that cannot be written only costs a new id next start.</summary>
    private void Keep(InstallIdentity identity)
    {
        var isNew = _identity?.Uid != identity.Uid;
        _identity = identity;
        try
        {
            File.WriteAllText(_identityFile, JsonSerializer.Serialize(identity));
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("install.json could not be written: " + ex.Message);
        }
        if (isNew) IdentityChanged?.Invoke(this, EventArgs.Empty);
    }
}
