using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Keeps the certificate, the <c>https://</c> virtual hosts and the web server's SSL wiring
/// in agreement. The HTTPS setting itself is never cleared here; a pause is reported to the user.
/// </summary>
public sealed class HttpsAutomation
{
    private readonly ISettingsStore _settings;
    private readonly SslManager _ssl;
    private readonly IVirtualHostManager _hosts;
    private readonly ServiceOrchestrator _orchestrator;
    private readonly INotifier _notifier;

    // One run at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Kept with Interlocked so the Changed handler can tell a new pause reason from one it has
    /// already reported.
    /// </summary>
    private string _knownPause;
    private PoodleSettings _knownSettings;

    public HttpsAutomation(ISettingsStore settings, SslManager ssl, IVirtualHostManager hosts,
        ServiceOrchestrator orchestrator, INotifier notifier)
    {
        _settings = settings;
        _ssl = ssl;
        _hosts = hosts;
        _orchestrator = orchestrator;
        _notifier = notifier;
        _knownPause = settings.Current.HttpsPausedReason ?? string.Empty;
        _knownSettings = settings.Current;

        // The handler may run on any thread, which is why both fields are swapped atomically
        // rather than assigned.
        settings.Changed += (_, current) =>
        {
            var reason = current.HttpsPausedReason ?? string.Empty;
            // Swap in the new reason and snapshot, taking back the previous ones.
            var previous = Interlocked.Exchange(ref _knownPause, reason);
            var previousSettings = Interlocked.Exchange(ref _knownSettings, current);
            // Only warn for the same settings snapshot reporting a new, non-empty pause reason.
            if (!ReferenceEquals(previousSettings, current)) return;
            // An empty reason, or the same reason reported again, shows nothing, so a repeated
            // save does not warn twice.
            if (reason.Length == 0 || string.Equals(previous, reason, StringComparison.Ordinal)) return;
            _notifier.Warn("Poodle · HTTPS", "The web server could not start with HTTPS, so it started without it and your sites work over http:// for now. Reason: " + reason + " - Settings → Network & security → \"Set up or renew\" tries HTTPS again.");
        };
    }

    public bool Enabled => _settings.Current.HttpsEnabled;

    /// <summary>Why HTTPS is paused, or null when it is off or not paused.</summary>
    public string? PausedReason
    {
        get
        {
            var settings = _settings.Current;
            return settings.HttpsEnabled && !string.IsNullOrEmpty(settings.HttpsPausedReason)
                ? settings.HttpsPausedReason
                : null;
        }
    }

    /// <summary>The HTTPS port: the web server's registered secondary port, else the stored
    /// SSL port, else 443.</summary>
    public int HttpsPort
    {
        get
        {
            // A secondary port of zero or less means none is registered, so the stored port is
            // tried, and then 443.
            var picked = _orchestrator[ServiceKind.Apache].Definition.SecondaryPort;
            if (picked > 0) return picked;
            var stored = _settings.Current.ApacheSslPort;
            return stored > 0 ? stored : 443;
        }
    }

    /// <summary>The one entry point. Brings the certificate, the https flag of the virtual
    /// hosts and the SSL wiring in line with the HTTPS setting, and restarts the web server
    /// when anything changed.</summary>
    public async Task<SslResult> SyncAsync(bool userInitiated, CancellationToken ct = default)
    {
        // Runs are serialised: a second caller waits here until the first has finished, including
        // any restart.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var hosts = await _hosts.LoadAsync(ct).ConfigureAwait(false);

            // An explicit request, or HTTPS being off, lifts a pause.
            if (userInitiated || !_settings.Current.HttpsEnabled)
            {
                if (!string.IsNullOrEmpty(_settings.Current.HttpsPausedReason))
                {
                    // The flag is cleared and saved before PausedReason is read below, so this
                    // same run goes ahead.
                    _settings.Current.HttpsPausedReason = string.Empty;
                    _settings.Save();
                }
            }

            var pausedReason = PausedReason;
            if (pausedReason != null) return new SslResult(true, "HTTPS is paused: " + pausedReason, []);

            bool changed;
            SslResult result;
            if (_settings.Current.HttpsEnabled)
            {
                // A sync the user asks for still runs with no hosts, so the certificate and wiring
                // can be prepared ahead of time.
                if (hosts.Count == 0 && !userInitiated)
                    return new SslResult(true, "No Local Domains yet.", []);

                result = await CoverAsync(CertificateNames(hosts), userInitiated, ct).ConfigureAwait(false);
                // When the certificate fails, the hosts are left unmarked, so no https host points
                // at a missing certificate.
                if (!result.Ok) return result;

                changed = await _hosts.SetHttpsForAllAsync(true, HttpsPort, ct).ConfigureAwait(false);
                // Certificate or wiring actions count as a change even when no host flag moved.
                changed |= result.Actions.Count > 0;
            }
            else
            {
                // Hosts are unmarked before SSL is disabled, so no host is left asking for SSL
                // once the wiring is gone.
                changed = await _hosts.SetHttpsForAllAsync(false, 0, ct).ConfigureAwait(false);
                result = await _ssl.DisableAsync(ct).ConfigureAwait(false);
                changed |= result.Actions.Count > 0;
            }

            // A restart happens only on a change, and only when the server is already running.
            if (changed) await RestartWebServerAsync(ct).ConfigureAwait(false);
            // Read the pause after any restart above, so a pause it caused is reported.
            var paused = PausedReason;
            if (paused != null)
                return new SslResult(true, "The web server could not start with HTTPS, so HTTPS is paused: " + paused,
                    result.Actions);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Brings the certificate up to date for these names, and trusts the authority when
    /// that is wanted and has not been asked about yet. Does not restart the server.</summary>
    public async Task<SslResult> CoverAsync(IEnumerable<string> serverNames, bool userInitiated,
        CancellationToken ct = default)
    {
        var settings = _settings.Current;
        // The trust prompt is shown once by itself; after that it only comes up on a user request,
        // and never when the authority is already trusted.
        var trust = settings.HttpsTrustAuthority && (userInitiated || !settings.HttpsTrustPrompted)
                    && !_ssl.IsCaTrusted();

        if (trust)
            _notifier.Info("Poodle · HTTPS", "Windows will now ask whether to install \"Poodle Local CA\" - Poodle's own certificate for your local sites. Choose Yes to get the padlock.");

        // Run as a standalone action on a user request, or when HTTPS is not paused.
        var result = await _ssl.EnableAsync(serverNames.ToList(), trust, ct,
            wireApache: userInitiated || PausedReason == null).ConfigureAwait(false);

        if (trust)
        {
            // Marked as prompted whatever the user answered, so an automatic run never asks again.
            settings.HttpsTrustPrompted = true;
            _settings.Save();
        }
        return result;
    }

    /// <summary>The names the certificate must cover: every host, a wildcard for each host
    /// open to the LAN, and this machine's local address.</summary>
    public static List<string> CertificateNames(IEnumerable<VirtualHost> hosts)
    {
        var names = new List<string>();
        foreach (var host in hosts)
        {
            names.Add(host.ServerName);
            // Only hosts open to the LAN get a wildcard name as well.
            if (!host.Lan) continue;
            var wildcard = LanAccess.WildcardName(host.ServerName);
            if (wildcard != null) names.Add(wildcard);
        }

        var address = LanAccess.LocalAddress;
        if (address != null) names.Add(address);
        return names;
    }

    /// <summary>True when the host is marked https, HTTPS is on and not paused, the certificate
    /// can be found, and the web server's SSL wiring is in place.</summary>
    public bool IsServed(VirtualHost host)
    {
        if (!host.Https || !_settings.Current.HttpsEnabled || PausedReason != null) return false;
        if (SslManager.FindCertificate(_settings.Current) == null) return false;

        var definition = _orchestrator[ServiceKind.Apache].Definition;
        // An empty provider id is taken to be Apache.
        if (!string.Equals(definition.ProviderId, "apache", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(definition.ProviderId))
        {
            // A non-Apache web server: Apache's httpd.conf says nothing about it, so the host
            // flag and the certificate are enough.
            return true;
        }

        // The Apache root is taken to be the parent of the folder that holds the executable, and
        // that is where the SSL wiring is checked.
        var binDir = Path.GetDirectoryName(definition.ExecutablePath ?? _settings.Current.ApachePath);
        return !string.IsNullOrEmpty(binDir)
               && SslManager.IsApacheSslWired(Path.GetFullPath(Path.Combine(binDir, "..")));
    }

    private async Task RestartWebServerAsync(CancellationToken ct)
    {
        var controller = _orchestrator[ServiceKind.Apache];
        // A stopped server is left stopped; it picks up the new setup when it next starts.
        if (controller.Current.State != ServiceState.Running) return;

        var failure = await controller.RestartAsync(ct).ConfigureAwait(false);
        // A failed restart is only logged, and the sync result is returned unchanged.
        if (failure is not null)
            PoodleLog.Warn($"{controller.Definition.DisplayName} did not restart after the HTTPS change: {failure.Reason}");
    }
}
