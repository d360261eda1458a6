using System.Diagnostics;
using System.Globalization;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

/// <summary>
/// The always-on half of the Sites tab's "is it fast?" check: while Poodle runs it
/// keeps a small per-site record of the last how-long reading -- timed against THAT site's own vhost on the
/// loopback interface, so it can't be confused by anything you're typing into a browser -- and of how many
/// page requests arrived since the last reading, counted from each server's rotating request log. Nothing
/// here invents a number: a site that hasn't answered yet is shown as checking, a site whose request log
/// hasn't turned up is shown without a count rather than with a zero, and the disk column is simply missing
/// on a site whose folder hasn't been measured yet.
/// </summary>
public sealed class SiteMonitor : IDisposable
{
    // Must be the same name Apache/nginx/Caddy write their access log to (TransferLogPath /
    // AccessLogPath). Expanded server variables don't propagate into spawned httpd.exe children, so Poodle's
    // multiplexing config writes this literal relative name instead -- the server resolves it against its
    // own CWD (AppRoot, since it's launched with WorkingDirectory = AppRoot) below SRVROOT, server-wide.
    public const string StatsFileName = "poodle-stats.log";

    // Once a request log is larger than this and every line in it has been read, it is started over.
    private const long TrimAt = 2097152L;

    // Every reading but the disk size -- the probe, process working sets, the site's own request log --
    // is taken every second. Site *size* is considered differently, though: enumerating a whole WordPress
    // tree once counted 30,000+ uploads, several seconds of steady disk walking per site, for a number
    // that's only there to say how much space is taken -- a site's files grow while an admin's making
    // changes, not in the background, so a minute past the last walk is close enough to "still the same
    // size" and SiteMonitor then holds off walking that site again for this long.
    private static readonly TimeSpan DiskEvery = TimeSpan.FromSeconds(60);

    private readonly Func<IEnumerable<string>> _statsFiles;
    private readonly HttpClient _http;
    private readonly HttpClient _internet;

    private CancellationTokenSource _cts;
    private IReadOnlyList<MonitoredSite> _sites = Array.Empty<MonitoredSite>();
    private readonly Dictionary<string, LinkSample> _links = new Dictionary<string, LinkSample>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _checkingLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<MonitoredLink> _publicLinks = Array.Empty<MonitoredLink>();
    private readonly Dictionary<string, long> _positions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (double? ms, int status)> _lastProbe = new Dictionary<string, (double? ms, int status)>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (long bytes, DateTime at)> _disk = new Dictionary<string, (long bytes, DateTime at)>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _probing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _counting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new object();

    public SiteMonitor(Func<IEnumerable<string>> statsFiles)
    {
        _statsFiles = statsFiles;
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 4
        })
        {
            // Never the default 100s: a site that doesn't answer at all is already reported by what
            // failed, not by how long the probe sat there.
            Timeout = TimeSpan.FromSeconds(5)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/Monitor");

        _internet = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            MaxConnectionsPerServer = 2
        })
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        _internet.DefaultRequestHeaders.UserAgent.ParseAdd("Poodle/Monitor");
    }

    public event EventHandler<MonitorTick> Ticked;

    public bool IsRunning => _cts != null;

    /// <summary>Starts sampling <paramref name="sites"/> -- or swaps in a new list and keeps going if
    /// already running, so adding a domain doesn't force two loops to briefly fight over the same log
    /// files. <paramref name="links"/> are the tunnel/public URLs, measured by the same cheap probe
    /// through their own HTTP client.</summary>
    public void Start(IReadOnlyList<MonitoredSite> sites, IReadOnlyList<MonitoredLink> links = null)
    {
        lock (_lock)
        {
            _sites = sites;
            _publicLinks = links ?? Array.Empty<MonitoredLink>();
            // Samples for links no longer in the list are dropped, so a link added back later
            // starts again from zero checks.
            foreach (string key in _links.Keys.Where(k => _publicLinks.All(l => !l.Url.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
                _links.Remove(key);
        }
        // A second Start only swaps the lists above; one loop keeps running against the same read
        // positions.
        if (_cts != null) return;

        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        // Start each request log at its CURRENT end -- history from before Poodle opened this page
        // isn't what the tab is trying to show.
        foreach (string file in _statsFiles()) _positions[file] = SafeLength(file);

        _ = Task.Run(() => this.LoopAsync(token), token);
    }

    public void Stop()
    {
        // The field is cleared before cancelling so IsRunning turns false at once and a second
        // Stop returns early.
        CancellationTokenSource cts = _cts;
        _cts = null;
        if (cts == null) return;
        try { cts.Cancel(); } catch { }
        cts.Dispose();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                IReadOnlyList<MonitoredSite> sites;
                IReadOnlyList<MonitoredLink> links;
                lock (_lock) { sites = _sites; links = _publicLinks; }

                foreach (MonitoredSite site in sites)
                {
                    this.ProbeInBackground(site, ct);
                    this.CountDiskInBackground(site, ct);
                }
                foreach (MonitoredLink link in links) this.CheckLinkInBackground(link, ct);

                (Dictionary<string, Counter> perSite, bool logs) = this.ReadNewRequests();
                (long serverMemory, long phpMemory) = WebServerMemory();
                long databaseMemory = DatabaseMemory();

                var samples = new Dictionary<string, SiteSample>(StringComparer.OrdinalIgnoreCase);
                foreach (MonitoredSite site in sites)
                {
                    (double? ms, int status) probe;
                    long? bytes;
                    lock (_lock)
                    {
                        // A site with no finished probe yet is reported with no time and status 0.
                        probe = _lastProbe.TryGetValue(site.ServerName, out (double? ms, int status) p) ? p : (null, 0);
                        bytes = _disk.TryGetValue(site.ServerName, out (long bytes, DateTime at) d) ? d.bytes : (long?)null;
                    }
                    // A site absent from this tick's log gets a default Counter: zero requests and
                    // no average time.
                    perSite.TryGetValue(site.ServerName, out Counter counter);
                    samples[site.ServerName] = new SiteSample(
                        site.ServerName, probe.ms, probe.status,
                        counter.Count, counter.Count > 0 ? counter.TotalMs / counter.Count : null,
                        counter.Errors, counter.Bytes, bytes);
                }

                Dictionary<string, LinkSample> linkSamples;
                lock (_lock)
                {
                    linkSamples = links.ToDictionary(
                        l => l.Url,
                        l => _links.TryGetValue(l.Url, out LinkSample s) ? s : new LinkSample(l.Url, null, 0, "checking", null, 0, 0),
                        StringComparer.OrdinalIgnoreCase);
                }

                // A throwing subscriber is logged and skipped, so one bad handler never stops the
                // loop.
                try { this.Ticked?.Invoke(this, new MonitorTick(samples, serverMemory, phpMemory, logs) { Links = linkSamples, DatabaseBytes = databaseMemory }); }
                catch (Exception ex) { PoodleLog.Warn($"Site monitor subscriber failed: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { /* Stop() */ }
        catch (Exception ex) { PoodleLog.Warn($"Site monitor stopped: {ex.Message}"); }
    }

    // A GET against the site's loopback origin, with Host set to that site's own ServerName, so this
    // measures that one site's own vhost rather than "whatever localhost happens to resolve to first".
    //
    // Several samples can be in flight at once for the same site (one every
    // second, for as long as the background read itself outlasts one tick); _probing keeps that to one
    // socket per site rather than as many as are piling up, since a stalled origin is exactly when
    // opening those extra sockets would be least useful.
    private void ProbeInBackground(MonitoredSite site, CancellationToken ct)
    {
        // Checked and marked under the lock so only one probe per site is ever outstanding.
        lock (_lock) { if (!_probing.Add(site.ServerName)) return; }  // one in flight already
        _ = Task.Run(async () =>
        {
            var watch = Stopwatch.StartNew();
            (double? ms, int status) outcome = (null, 0);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, site.LoopbackOrigin);
                request.Headers.Host = site.ServerName;
                // Not a rule of the web server -- just an honest marker for whoever reads an access log
                // and wonders what generated all this idle traffic to a site nobody's on. The origin's
                // SetEnvIf X-Poodle-Probe rule reads it to keep this measurement traffic out of that
                // site's own request log (SiteStatsConfig.cs).
                request.Headers.Add("X-Poodle-Probe", "1");
                using HttpResponseMessage response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                outcome = (Math.Round(watch.Elapsed.TotalMilliseconds, 1), (int)response.StatusCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { outcome = (null, 0); }  // connection refused, reset, timeout: genuinely unreachable
            finally { lock (_lock) { if (!ct.IsCancellationRequested) _lastProbe[site.ServerName] = outcome; _probing.Remove(site.ServerName); } }
        }, ct);
    }

    private void CheckLinkInBackground(MonitoredLink link, CancellationToken ct)
    {
        lock (_lock) { if (!_checkingLinks.Add(link.Url)) return; }
        _ = Task.Run(async () =>
        {
            var watch = Stopwatch.StartNew();
            double? ms = null;
            int status = 0;
            string colo = null;
            string state;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, link.Url);
                request.Headers.Add("X-Poodle-Probe", "1");
                using HttpResponseMessage response = await _internet.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                ms = Math.Round(watch.Elapsed.TotalMilliseconds, 1);
                status = (int)response.StatusCode;
                if (response.Headers.TryGetValues("CF-RAY", out IEnumerable<string> rays) && rays.FirstOrDefault() is { } ray)
                {
                    int separator = ray.LastIndexOf('-');
                    // The data-centre code is whatever follows the last '-' in the first CF-RAY
                    // value; a ray with no '-' or ending in one leaves it unset, and the previous
                    // one is kept.
                    if (separator > 0 && separator < ray.Length - 1) colo = ray[(separator + 1)..];
                }
                bool cloudflare = response.Headers.Server.ToString().Contains("cloudflare", StringComparison.OrdinalIgnoreCase);
                // A 2xx or 3xx is live. A 502, 503 or 504 from Cloudflare with no X-Powered-By
                // header is read as the origin behind the tunnel being down; a 530 as the tunnel
                // itself; every other status is an application error.
                state = status switch
                {
                    < 400 => "live",
                    502 or 503 or 504 when cloudflare && !response.Headers.Contains("X-Powered-By") => "origin_down",
                    530 => "tunnel_down",
                    >= 400 and < 500 => "app_error",
                    _ => "app_error",
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { lock (_lock) _checkingLinks.Remove(link.Url); return; }
            catch { state = "unreachable"; }
            lock (_lock)
            {
                LinkSample prior = _links.TryGetValue(link.Url, out LinkSample value) ? value : null;
                int checks = (prior?.Checks ?? 0) + 1;
                // An app_error still counts as a good check because the link answered; only
                // origin_down, tunnel_down and unreachable lower the ratio.
                int good = (prior?.Good ?? 0) + (state is "live" or "app_error" ? 1 : 0);
                // A reading that finishes after Stop is dropped, but the in-flight marker is still
                // cleared below so a later Start can check this link again.
                if (!ct.IsCancellationRequested) _links[link.Url] = new LinkSample(link.Url, ms, status, state, colo ?? prior?.DataCenter, checks, good);
                _checkingLinks.Remove(link.Url);
            }
        }, ct);
    }

    private (Dictionary<string, Counter> perSite, bool logsSeen) ReadNewRequests()
    {
        // At most this much of a request log is read in one tick -- a busy site's log is only ever read past
        // the last position, so reading more than a bounded window per tick just caps an unusually large
        // burst of requests between ticks at "slightly approximate" rather than at "read the whole file".
        const long MaxBytesPerTick = 1048576;

        var perSite = new Dictionary<string, Counter>(StringComparer.OrdinalIgnoreCase);
        bool seen = false;
        foreach (string file in _statsFiles())
        {
            try
            {
                if (!File.Exists(file)) continue;
                seen = true;

                using var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                long end = stream.Length;
                long start = _positions.TryGetValue(file, out long p) ? p : end;
                // If the log shrank below the saved position, counting restarts from the top; a
                // file seen for the first time starts at its current end, so its earlier lines are
                // never counted.
                if (end < start) start = 0;  // WE rotated or trimmed it -- see TrimAt below -- or it's brand new

                if (end > start)
                {
                    // Never trust that a log grew slowly just because it usually does -- a busy site
                    // between two ticks can leave far more than one second's worth of lines behind.
                    if (end - start > MaxBytesPerTick) start = end - MaxBytesPerTick;
                    stream.Position = start;

                    byte[] buffer = new byte[end - start];
                    int read = stream.Read(buffer, 0, buffer.Length);
                    string text = System.Text.Encoding.UTF8.GetString(buffer, 0, read);

                    // Only ever advance to the last COMPLETE line -- a writer that's halfway through the
                    // line the log ends on right now gets picked up whole on the next tick, not
                    // half-counted (and then counted again, now complete, on the one after).
                    int lastBreak = text.LastIndexOf('\n');
                    if (lastBreak >= 0)
                    {
                        Parse(text.AsSpan(0, lastBreak), perSite);
                        // The position advances by the UTF-8 byte length of the consumed text, not
                        // its character count, so multi-byte characters in a line keep the offset
                        // aligned with the file.
                        start += System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(0, lastBreak + 1));
                    }
                }

                // The log is emptied only when it is over TrimAt (2 MiB) and everything up to its
                // length at open was consumed; a trailing partial line leaves start below end, so
                // the file is kept.
                if (end > TrimAt && start >= end)
                {
                    // Every line present when we looked has now been read -- and nothing new came in since
                    // (start >= end) -- so there's genuinely nothing left to lose by starting the file over.
                    stream.SetLength(0);
                    start = 0;
                }
                // The saved position is per file path; it persists across Stop and Start, but
                // Start resets it to the file's current length.
                _positions[file] = start;
            }
            catch (IOException) { }  // momentarily unreadable at the exact moment we reached out for it
            catch (UnauthorizedAccessException) { }
        }
        return (perSite, seen);
    }

    internal static void Parse(System.ReadOnlySpan<char> text, Dictionary<string, Counter> perSite)
    {
        Span<Range> fields = stackalloc Range[6];
        foreach (Range lineRange in text.Split('\n'))
        {
            ReadOnlySpan<char> line = text[lineRange].Trim();
            if (line.IsEmpty) continue;

            // A fifth field of "1" marks the monitor's own probe requests (the X-Poodle-Probe header),
            // which are not counted.
            int count = line.Split(fields, ' ', StringSplitOptions.RemoveEmptyEntries);
            if (count < 4) continue;
            // A line with exactly four fields has no probe marker and is always counted.
            if ((count >= 5 ? line[fields[4]] : ReadOnlySpan<char>.Empty).SequenceEqual("1".AsSpan())) continue;

            // The first field is the site's host, possibly followed by a colon and a port. No real
            // ServerName contains a colon, so cutting at the first one can't mislabel a real site.
            string site = line[fields[0]].ToString();
            int colon = site.IndexOf(':');
            if (colon > 0) site = site[..colon];

            int.TryParse(line[fields[1]], NumberStyles.Integer, CultureInfo.InvariantCulture, out int status);
            // A time written with a decimal point is in seconds, a whole one in microseconds; both are
            // turned into milliseconds here.
            ReadOnlySpan<char> seconds = line[fields[2]];
            double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out double raw);
            // Worked example: "0.250" becomes 250 ms, while "250000" is taken as microseconds and
            // also becomes 250 ms. A field that fails to parse counts as 0 ms but still adds to
            // Count.
            double timeMs = seconds.Contains('.') ? raw * 1000.0 : raw / 1000.0;
            long.TryParse(line[fields[3]], NumberStyles.Integer, CultureInfo.InvariantCulture, out long bytes);

            perSite.TryGetValue(site, out Counter counter);
            counter.Count++;
            counter.TotalMs += timeMs;
            counter.Bytes += bytes;
            // Only 5xx statuses count as errors; an unparseable status reads as 0 and is neither
            // an error nor skipped.
            if (status >= 500) counter.Errors++;
            perSite[site] = counter;
        }
    }

    // Whichever of mysqld or mariadbd is running makes up the whole database footprint.
    private static long DatabaseMemory() => SumMemory("mysqld") + SumMemory("mariadbd");

    private static long SumMemory(string name)
    {
        long total = 0;
        Process[] processes;
        // A name with no running process yields an empty array and a total of 0.
        try { processes = Process.GetProcessesByName(name); } catch { return 0; }
        foreach (Process process in processes)
        {
            try { total += process.WorkingSet64; }
            catch { /* exited between enumeration and the read */ }
            finally { process.Dispose(); }
        }
        return total;
    }

    private static (long serverMemory, long phpMemory) WebServerMemory()
    {
        long Sum(string name)
        {
            long total = 0;
            Process[] processes;
            try { processes = Process.GetProcessesByName(name); } catch { return 0; }
            foreach (Process process in processes)
            {
                try { total += process.WorkingSet64; }
                catch { /* exited between enumeration and the read */ }
                finally { process.Dispose(); }
            }
            return total;
        }
        // Working set, not private bytes -- the same measure the Processes tab reports everywhere else,
        // so the two never disagree about the same process.
        long serverMemory = 0;
        foreach (string family in new[] { "httpd", "nginx", "caddy" })
        {
            serverMemory += Sum(family);
        }
        // php-cgi serves PHP for every server family, so its total is reported on its own.
        return (serverMemory, Sum("php-cgi"));
    }

    // Every file under a site's folder counts, subfolders included; reparse points are skipped.
    // A WordPress tree is roughly thousands of PHP files spread over hundreds of subfolders -- a few
    // thousand directory reads, which really does take the better part of a second on NTFS, and is
    // exactly why this runs at most once per DiskEvery for each site rather than alongside the rest.
    private void CountDiskInBackground(MonitoredSite site, CancellationToken ct)
    {
        lock (_lock)
        {
            // Skipped while the last measurement is under DiskEvery old, or while a walk for this
            // site is already running.
            if (_disk.TryGetValue(site.ServerName, out (long bytes, DateTime at) d) && DateTime.UtcNow - d.at < DiskEvery) return;
            if (!_counting.Add(site.ServerName)) return;
        }
        _ = Task.Run(() =>
        {
            long total = 0;
            try
            {
                if (Directory.Exists(site.Folder))
                {
                    var options = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint  // never follow an unrelated junction off into somewhere else entirely
                    };
                    foreach (FileInfo file in new DirectoryInfo(site.Folder).EnumerateFiles("*", options))
                    {
                        // Returning on cancellation leaves the old size in place rather than
                        // storing a partial total.
                        if (ct.IsCancellationRequested) return;
                        try { total += file.Length; } catch { /* deleted or permission changed mid-walk */ }
                    }
                }
                // The size and time are stored only after a complete walk; a failed walk stores
                // nothing, so the next tick tries again.
                lock (_lock) { _disk[site.ServerName] = (total, DateTime.UtcNow); }
            }
            catch { /* folder removed, or IgnoreInaccessible still hit a drive-level error */ }
            finally { lock (_lock) { _counting.Remove(site.ServerName); } }
        }, ct);
    }

    private static long SafeLength(string file)
    {
        try { return File.Exists(file) ? new FileInfo(file).Length : 0; }
        catch { return 0; }
    }

    public void Dispose()
    {
        this.Stop();
        _http.Dispose();
        _internet.Dispose();
    }

    internal struct Counter
    {
        public int Count;
        public int Errors;
        public double TotalMs;
        public long Bytes;
    }
}
