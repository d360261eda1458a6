using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Finds a newer Poodle on the update feed, downloads it into the data folder and hands it to a
/// small script that replaces Poodle once this process has exited, since Windows will not let a
/// running program's files be overwritten.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>A check without force is skipped when the last one is more recent than this, so a
    /// restart or two does not ask the feed again.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);

    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly ISettingsStore _settings;
    private readonly string _downloadFolder;
    private readonly HttpClient _http;
    private bool _downloadedInstaller;

    public UpdateService(ISettingsStore settings, string dataDirectory)
    {
        _settings = settings;
        _downloadFolder = Path.Combine(dataDirectory, "updates");
        CurrentVersion = typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // Packages can be large and slow lines slow, so only the manifest gets a short timeout.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/" + CurrentVersion);
    }

    public string CurrentVersion { get; }
    public UpdateState State { get; private set; } = UpdateState.Idle;
    public UpdateManifest? Latest { get; private set; }
    public string? DownloadedFile { get; private set; }
    public string FeedUrl => _settings.Current.UpdateFeedUrl.Trim();
    public bool IsConfigured => FeedUrl.Length > 0;

    public event EventHandler<UpdateProgress>? Progress;

    public async Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken ct = default)
    {
        if (!IsConfigured)
            return new UpdateCheckResult { Error = "No update channel is set." };

        var settings = _settings.Current;
        if (!force && DateTimeOffset.TryParse(settings.LastUpdateCheck, out var last)
            && DateTimeOffset.UtcNow - last < CheckInterval)
            return new UpdateCheckResult { Available = Latest is not null, LatestVersion = Latest?.Version };

        Report(UpdateState.Checking);
        UpdateManifest? manifest;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ManifestTimeout);
            manifest = await _http.GetFromJsonAsync<UpdateManifest>(FeedUrl, Json, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            PoodleLog.Warn("The update feed could not be read: " + ex.Message);
            Report(UpdateState.Failed, message: "The update feed could not be read: " + ex.Message);
            return new UpdateCheckResult { Error = ex.Message };
        }

        settings.LastUpdateCheck = DateTimeOffset.UtcNow.ToString("o");
        _settings.Save();

        // Only a newer version with a package that can be verified is offered; a version the user
        // skipped stays down unless they asked for this check themselves.
        var offered = manifest is not null && manifest.Preferred is not null && IsNewer(manifest.Version)
            && (force || !string.Equals(manifest.Version, settings.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase));
        Latest = offered ? manifest : null;
        Report(offered ? UpdateState.Available : UpdateState.UpToDate);
        return new UpdateCheckResult { Available = offered, LatestVersion = manifest?.Version };
    }

    public async Task<bool> DownloadAsync(CancellationToken ct = default)
    {
        var manifest = Latest;
        var package = manifest?.Preferred;
        if (manifest is null || package is null) return false;

        var name = Path.GetFileName(new Uri(package.Url).LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = "Poodle-" + manifest.Version + (manifest.PrefersInstaller ? ".exe" : ".zip");
        var target = Path.Combine(_downloadFolder, name);
        var partial = target + ".part";
        Report(UpdateState.Downloading);
        try
        {
            Directory.CreateDirectory(_downloadFolder);
            string hash;
            long length;
            using (var response = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = package.Size > 0 ? package.Size : response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var file = File.Create(partial);
                (hash, length) = await CopyHashedAsync(source, file, total, ct).ConfigureAwait(false);
            }

            Report(UpdateState.Verifying, 100);
            if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase)
                || (package.Size > 0 && length != package.Size))
            {
                File.Delete(partial);
                PoodleLog.Warn($"The update {manifest.Version} was rejected: its checksum or size does not match the feed.");
                Report(UpdateState.Failed, message: "The download did not match the published checksum, so it was thrown away.");
                return false;
            }

            File.Move(partial, target, overwrite: true);
            DownloadedFile = target;
            _downloadedInstaller = manifest.PrefersInstaller;
            Report(UpdateState.Ready, 100);
            return true;
        }
        catch (Exception ex)
        {
            try { File.Delete(partial); } catch { }
            if (ct.IsCancellationRequested)
            {
                Report(UpdateState.Available);
                throw;
            }
            PoodleLog.Warn("The update could not be downloaded: " + ex.Message);
            Report(UpdateState.Failed, message: "The update could not be downloaded: " + ex.Message);
            return false;
        }
    }

    /// <summary>Copies the download to disk while hashing it, reporting whole percents.</summary>
    private async Task<(string Hash, long Length)> CopyHashedAsync(Stream source, Stream target, long total, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long length = 0;
        var shown = -1;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            length += read;
            var percent = total > 0 ? (int)Math.Min(100, length * 100 / total) : 0;
            if (percent == shown) continue;
            shown = percent;
            Report(UpdateState.Downloading, percent);
        }
        return (Convert.ToHexStringLower(sha.GetHashAndReset()), length);
    }

    /// <summary>
    /// Starts a hidden PowerShell script that waits for this process to exit, puts the update in
    /// place and opens Poodle again. Returns true once the script runs; the caller then exits.
    /// </summary>
    public Task<bool> ApplyAsync(CancellationToken ct = default)
    {
        var file = DownloadedFile;
        if (file is null || !File.Exists(file) || !OperatingSystem.IsWindows())
            return Task.FromResult(false);

        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Poodle.exe");
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // The installer is an Inno Setup build (the uninstaller is unins*.exe), so its silent
        // switches are used; a portable update is a zip of the program folder or the program
        // itself.
        var install = _downloadedInstaller
            ? $"Start-Process -FilePath '{PsQuote(file)}' -ArgumentList '/SILENT','/SUPPRESSMSGBOXES','/NORESTART' -Wait; "
            : file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? $"Expand-Archive -LiteralPath '{PsQuote(file)}' -DestinationPath '{PsQuote(folder)}' -Force; "
                : $"Copy-Item -LiteralPath '{PsQuote(file)}' -Destination '{PsQuote(exe)}' -Force; ";
        var script =
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            install +
            $"Start-Process -FilePath '{PsQuote(exe)}'";
        try
        {
            var start = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", script })
                start.ArgumentList.Add(argument);
            Process.Start(start)?.Dispose();
            Report(UpdateState.Installing, 100);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            PoodleLog.Error("The update could not be started", ex);
            Report(UpdateState.Failed, message: "The update could not be started: " + ex.Message);
            return Task.FromResult(false);
        }

        static string PsQuote(string value) => value.Replace("'", "''");
    }

    public void Skip(string version)
    {
        _settings.Current.SkippedUpdateVersion = version;
        _settings.Save();
        if (string.Equals(Latest?.Version, version, StringComparison.OrdinalIgnoreCase))
        {
            Latest = null;
            Report(UpdateState.Idle);
        }
    }

    private bool IsNewer(string version) =>
        TryParse(version, out var latest) && TryParse(CurrentVersion, out var current) && latest > current;

    /// <summary>Reads "v1.4.2" or "1.4.2-beta" as 1.4.2.</summary>
    private static bool TryParse(string text, out Version version) =>
        Version.TryParse(text.Trim().TrimStart('v', 'V').Split('-', '+')[0], out version!);

    private void Report(UpdateState state, double percent = 0, string message = "")
    {
        State = state;
        Progress?.Invoke(this, new UpdateProgress(state, percent, message));
    }
}
