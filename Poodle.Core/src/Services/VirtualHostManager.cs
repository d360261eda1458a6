using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;

namespace Poodle.Core.Services;

/// <summary>
/// Virtual hosts live in their own marker block inside Apache's vhosts file, so the rest of that
/// file is never rewritten and every rewrite can be undone by deleting one block. The previous file
/// is kept beside it as a <c>.poodle.bak</c> copy before each write. Host entries are a separate
/// block in the Windows hosts file. Site records are also stored in the settings; where the file
/// and the stored records both name a site, the file wins.
/// </summary>
public sealed partial class VirtualHostManager : IVirtualHostManager
{
    private const string Begin = "# >>> poodle vhosts >>>";
    private const string End = "# <<< poodle vhosts <<<";
    private const string HostsBegin = "# >>> poodle hosts >>>";
    private const string HostsEnd = "# <<< poodle hosts <<<";

    private readonly ISettingsStore _settings;
    private readonly IElevator _elevator;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public VirtualHostManager(ISettingsStore settings, IElevator elevator)
    {
        _settings = settings;
        _elevator = elevator;
    }

    private static readonly string HostsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    private string? VhostsPath
    {
        get
        {
            string? bin = Path.GetDirectoryName(_settings.Current.ApachePath);
            return bin is null ? null : Path.GetFullPath(Path.Combine(bin, "..", "conf", "extra", "httpd-vhosts.conf"));
        }
    }

    /// <summary>
    /// One site per name, read from the marker block of the vhosts file. A setting the marker line
    /// does not carry is taken from the stored record of the same name, and stored records the file
    /// does not name are appended after the parsed ones.
    /// </summary>
    public async Task<IReadOnlyList<VirtualHost>> LoadAsync(CancellationToken ct = default)
    {
        // Reads share the gate with writes, so a read never sees a write half done.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadCoreAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<VirtualHost>> LoadCoreAsync(CancellationToken ct)
    {
        IReadOnlyList<VirtualHost> stored = LoadStoredHosts();
        string? path = VhostsPath;
        if (path is null || !File.Exists(path)) return stored;

        string text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        string? block = ExtractBlock(text);
        if (block is null) return stored;

        var parsed = new List<VirtualHost>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in VhostBlock().Matches(block))
        {
            string body = match.Groups["body"].Value;
            Match server = ServerNameLine().Match(body);
            Match root = DocumentRootLine().Match(body);
            // A block without both a ServerName line and a quoted DocumentRoot line is not a site
            // and is skipped.
            if (!server.Success || !root.Success) continue;

            string name = server.Groups["name"].Value.Trim();
            string documentRoot = root.Groups["root"].Value.Trim();
            // The generated default sites are all named localhost, so they are skipped here. Only
            // the first block for a name counts; the later ones are dropped, which also collapses
            // the HTTP and HTTPS blocks of one site.
            if (name.Length == 0 || documentRoot.Length == 0 ||
                name.Equals("localhost", StringComparison.OrdinalIgnoreCase) || !seen.Add(name)) continue;

            // The pattern only matches digits, so parsing fails only on a number too large for
            // int, and then the port falls back to 80.
            int port = int.TryParse(match.Groups["port"].Value, out int p) ? p : 80;
            Dictionary<string, string> meta = ParseMeta(match.Groups["meta"].Value);
            VirtualHost? known = stored.FirstOrDefault(h => h.ServerName.Equals(name, StringComparison.OrdinalIgnoreCase));
            string framework = meta.GetValueOrDefault("framework", "folder");
            // "folder" is also the value when the marker line has no framework key, so a stored
            // framework replaces it. An explicit non-folder value in the file wins.
            if (framework == "folder" && known is not null && !string.IsNullOrWhiteSpace(known.Framework)) framework = known.Framework;
            string? projectPath = meta.GetValueOrDefault("project");
            if (string.IsNullOrWhiteSpace(projectPath)) projectPath = known?.ProjectPath;
            bool isPublicOnly = meta.GetValueOrDefault("public") == "1" || (known?.PublicOnly ?? false);
            // A public-only site never gets a hosts entry, whatever the stored record says.
            // Otherwise the stored choice holds, and a site with no stored record gets one.
            parsed.Add(new VirtualHost(name, documentRoot, port, HostsEntry: !isPublicOnly && (known?.HostsEntry ?? true), Enabled: true)
            {
                PublicOnly = isPublicOnly,
                Https = meta.GetValueOrDefault("https") == "1" || (known?.Https ?? false),
                Lan = meta.GetValueOrDefault("lan") == "1" || (known?.Lan ?? false),
                HttpsPort = int.TryParse(meta.GetValueOrDefault("httpsport"), out int hp) ? hp : (known?.HttpsPort ?? 443),
                ProxyPort = int.TryParse(meta.GetValueOrDefault("proxyport"), out int pp) ? pp : (known?.ProxyPort ?? 0),
                Framework = framework,
                ProjectPath = projectPath,
                PhpVersion = meta.TryGetValue("php", out string? v) ? (PhpRuntimes.Branch(v) ?? null) : known?.PhpVersion
            });
        }

        // A stored record that is not in the file yet is still shown. A name the file does have is
        // already covered above, and the file is the truth about it.
        foreach (VirtualHost record in stored)
            if (seen.Add(record.ServerName)) parsed.Add(record);
        return parsed;
    }

    private IReadOnlyList<VirtualHost> LoadStoredHosts()
    {
        // Bad or empty JSON in the settings gives an empty list instead of an error, so a damaged
        // record store never blocks loading the file.
        try { return JsonSerializer.Deserialize<List<VirtualHost>>(_settings.Current.VirtualHostsJson) ?? []; }
        catch { return []; }
    }

    private void PersistHosts(IReadOnlyList<VirtualHost> hosts)
    {
        _settings.Current.VirtualHostsJson = JsonSerializer.Serialize(hosts);
        _settings.SaveNow();
    }

    /// <summary>Everything after <c>poodle:</c> on the host's marker line is a bag of key=value pairs.</summary>
    private static Dictionary<string, string> ParseMeta(string line)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(line)) return map;
        foreach (Match pair in MetaPair().Matches(line))
        {
            string key = pair.Groups["key"].Value;
            Group quoted = pair.Groups["quoted"];
            // A quoted value is kept exactly as written, including any ';'. A bare value ends at
            // the next ';' or line break and is trimmed. A repeated key keeps its last value.
            map[key] = quoted.Success ? quoted.Value : pair.Groups["bare"].Value.Trim();
        }
        return map;
    }

    public async Task<bool> AddAsync(VirtualHost host, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IReadOnlyList<VirtualHost> current = await LoadCoreAsync(ct).ConfigureAwait(false);
            var existing = current.ToList();
            // A name that is already present, compared without case, leaves everything unchanged
            // and returns false.
            if (existing.Any(h => h.ServerName.Equals(host.ServerName, StringComparison.OrdinalIgnoreCase))) return false;
            existing.Add(host);
            await WriteVhostsAsync(existing, ct).ConfigureAwait(false);
            PersistHosts(existing);
            // The hosts file is only rewritten when the new site asks for an entry, so adding a
            // site without one never brings up the elevation prompt.
            if (host.HostsEntry) await WriteHostsFileAsync(existing, ct).ConfigureAwait(false);
            return true;
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> UpdateAsync(VirtualHost host, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IReadOnlyList<VirtualHost> current = await LoadCoreAsync(ct).ConfigureAwait(false);
            var existing = current.ToList();
            int index = existing.FindIndex(h => h.ServerName.Equals(host.ServerName, StringComparison.OrdinalIgnoreCase));
            // Only an existing name can be updated; the name itself cannot change here, because it
            // is the key that is looked up.
            if (index < 0) return false;
            existing[index] = host;
            await WriteVhostsAsync(existing, ct).ConfigureAwait(false);
            PersistHosts(existing);
            await WriteHostsFileAsync(existing, ct).ConfigureAwait(false);
            return true;
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> RemoveAsync(VirtualHost host, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IReadOnlyList<VirtualHost> current = await LoadCoreAsync(ct).ConfigureAwait(false);
            // Removing a name that is not present still rewrites both files and returns true.
            var existing = current.Where(h => !h.ServerName.Equals(host.ServerName, StringComparison.OrdinalIgnoreCase)).ToList();
            await WriteVhostsAsync(existing, ct).ConfigureAwait(false);
            PersistHosts(existing);
            await WriteHostsFileAsync(existing, ct).ConfigureAwait(false);
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Moves every site to the given HTTP port. <paramref name="httpsPort"/> of 0 leaves a site's
    /// HTTPS port as it is; a positive value renumbers every site's.
    /// </summary>
    public async Task<bool> SyncPortsAsync(int httpPort, int httpsPort, CancellationToken ct = default)
    {
        // Zero or negative ports are rejected before the gate is taken, so nothing is read or
        // written.
        if (httpPort <= 0) return false;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IReadOnlyList<VirtualHost> current = await LoadCoreAsync(ct).ConfigureAwait(false);
            var existing = current.ToList();
            bool changed = false;
            for (int i = 0; i < existing.Count; i++)
            {
                VirtualHost host = existing[i];
                // Example: httpPort 8080 and httpsPort 0 move a site from 80 to 8080 and keep its
                // 443, while httpsPort 8443 also moves 443 to 8443.
                int secure = httpsPort > 0 ? httpsPort : host.HttpsPort;
                if (host.Port == httpPort && host.HttpsPort == secure) continue;
                existing[i] = host with { Port = httpPort, HttpsPort = secure };
                changed = true;
            }
            // Written even when no record changed: the file on disk can have fallen behind the
            // stored records, and the write is a no-op when the two already agree.
            bool rewrote = await WriteVhostsAsync(existing, ct).ConfigureAwait(false);
            if (changed) PersistHosts(existing);
            return changed || rewrote;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Switches HTTPS for <i>every</i> virtual host. When turning it on, a positive
    /// <paramref name="httpsPort"/> renumbers each site's HTTPS port; turning it off keeps the port.
    /// </summary>
    public async Task<bool> SetHttpsForAllAsync(bool https, int httpsPort, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await SetHttpsForAllCoreAsync(https, httpsPort, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<bool> SetHttpsForAllCoreAsync(bool https, int httpsPort, CancellationToken ct)
    {
        IReadOnlyList<VirtualHost> current = await LoadCoreAsync(ct).ConfigureAwait(false);
        var existing = current.ToList();
        bool changed = false;
        for (int i = 0; i < existing.Count; i++)
        {
            VirtualHost host = existing[i];
            // Example: turning HTTPS on with httpsPort 8443 moves every site to 8443. Turning it
            // off with 8443 leaves each site's own port as it was.
            int targetSecure = https && httpsPort > 0 ? httpsPort : host.HttpsPort;
            if (host.Https == https && host.HttpsPort == targetSecure) continue;
            existing[i] = host with { Https = https, HttpsPort = targetSecure };
            changed = true;
        }
        bool rewrote = await WriteVhostsAsync(existing, ct).ConfigureAwait(false);
        if (changed) PersistHosts(existing);
        return changed || rewrote;
    }

    private async Task<bool> WriteVhostsAsync(IReadOnlyList<VirtualHost> hosts, CancellationToken ct)
    {
        string? file = VhostsPath;
        if (string.IsNullOrWhiteSpace(file)) return false;
        // Creates the conf/extra folder if it is missing, so a missing folder never stops the
        // write; the file is then started from empty text.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        string text = File.Exists(file) ? await File.ReadAllTextAsync(file, ct).ConfigureAwait(false) : string.Empty;

        string? sslDirectory = SslDirectory;
        string errorFolder = ErrorPageInstaller.FolderFor(PoodlePaths.StackRoot(_settings.Current));
        string? errorAlias = File.Exists(ErrorPageInstaller.ServerPathFor(PoodlePaths.StackRoot(_settings.Current)))
            ? errorFolder
            : null;
        var block = new StringBuilder();
        block.AppendLine(Begin);
        block.AppendLine("<IfModule log_config_module>");
        block.AppendLine("    LogFormat \"%v %>s %D %B %{X-Poodle-Probe}i\" poodlestat");
        block.AppendLine("    CustomLog \"logs/poodle-stats.log\" poodlestat");
        block.AppendLine("</IfModule>");

        // One default site per port in use, named "localhost", so names that are not a Local Domain
        // are served from the default document root.
        if (hosts.Count > 0)
        {
            string defaultRoot = DefaultRoot();
            // Ports of zero or below get no default site, and each port gets only one default
            // however many sites share it.
            foreach (int defaultPort in hosts.Select(h => h.Port).Where(p => p > 0).Distinct())
            {
                block.AppendLine("# poodle-default: the site for names that are not a Local Domain");
                block.AppendLine($"<VirtualHost *:{defaultPort}>");
                block.AppendLine("    ServerName localhost");
                block.AppendLine("    ServerAlias 127.0.0.1");
                block.AppendLine($"    DocumentRoot \"{Fwd(defaultRoot)}\"");
                block.AppendLine($"    <Directory \"{Fwd(defaultRoot)}\">");
                block.AppendLine("        Options Indexes FollowSymLinks");
                block.AppendLine("        AllowOverride All");
                block.AppendLine("        Require local");
                block.AppendLine("        DirectoryIndex index.php index.html index.htm");
                block.AppendLine("    </Directory>");
                block.AppendLine("</VirtualHost>");
            }
        }

        foreach (VirtualHost host in hosts)
        {
            // This marker line must stay directly above its VirtualHost line, because VhostBlock
            // only reads metadata from the line right before the block.
            block.Append("# poodle: framework=").Append(host.Framework);
            block.Append("; https=").Append(host.Https ? '1' : '0');
            block.Append("; httpsport=").Append(host.HttpsPort);
            block.Append("; lan=").Append(host.Lan ? '1' : '0');
            block.Append("; proxyport=").Append(host.ProxyPort);
            string? phpMeta = PhpRuntimes.Branch(host.PhpVersion);
            if (phpMeta is not null) block.Append("; php=").Append(phpMeta);
            if (host.PublicOnly) block.Append("; public=1");
            // The project path is quoted so that a path containing ';' survives ParseMeta.
            if (!string.IsNullOrWhiteSpace(host.ProjectPath)) block.Append("; project=\"").Append(host.ProjectPath).Append('"');
            block.AppendLine();
            // Zero means no FastCGI worker was found for this version, and WriteBlock then adds no
            // PHP handler.
            int phpPort = PhpRuntimes.WorkerFor(_settings.Current, host.PhpVersion)?.Item2 ?? 0;
            WriteBlock(block, host, host.Port, false, sslDirectory, errorAlias, phpPort);
            // Guarded, so the file still loads on an Apache without mod_ssl.
            if (host.Https && sslDirectory is not null)
            {
                block.AppendLine("<IfModule ssl_module>");
                WriteBlock(block, host, host.HttpsPort, true, sslDirectory, errorAlias, phpPort);
                block.AppendLine("</IfModule>");
            }
        }
        block.AppendLine(End);

        string updated = ReplaceBlock(text, Begin, End, block.ToString());
        // An identical result writes nothing and leaves the backup alone, so calling this with
        // unchanged records reports false and keeps the last real backup.
        if (string.Equals(updated, text, StringComparison.Ordinal)) return false;
        // The backup is overwritten on every real write, so it only ever holds the file as it was
        // just before the most recent write.
        if (File.Exists(file)) File.Copy(file, file + ".poodle.bak", overwrite: true);
        await File.WriteAllTextAsync(file, updated, ct).ConfigureAwait(false);
        return true;
    }

    private async Task WriteHostsFileAsync(IReadOnlyList<VirtualHost> hosts, CancellationToken ct)
    {
        // The hosts file and the cmd.exe copy below are Windows'; elsewhere there is none to keep.
        if (!OperatingSystem.IsWindows()) return;
        string text = File.Exists(HostsFile) ? await File.ReadAllTextAsync(HostsFile, ct).ConfigureAwait(false) : string.Empty;
        var block = new StringBuilder();
        block.AppendLine(HostsBegin);
        foreach (VirtualHost host in hosts.Where(h => h.HostsEntry))
            block.AppendLine($"127.0.0.1\t{host.ServerName}");
        block.AppendLine(HostsEnd);

        string updated = ReplaceBlock(text, HostsBegin, HostsEnd, block.ToString());
        if (updated == text) return;

        // A fixed temp name, so two writes at once would clash. The gate prevents that within this
        // instance.
        string staging = Path.Combine(Path.GetTempPath(), "poodle-hosts.txt");
        await File.WriteAllTextAsync(staging, updated, ct).ConfigureAwait(false);
        if (_elevator.IsElevated)
            File.Copy(staging, HostsFile, overwrite: true);
        else if (!await _elevator.RunElevatedAsync("cmd.exe", $"/c copy /y \"{staging}\" \"{HostsFile}\"", ct).ConfigureAwait(false))
            throw new UnauthorizedAccessException(
                "Windows did not allow Poodle to update the hosts file. Approve the administrator prompt and try Install / repair again.");
    }

    private static string? ExtractBlock(string text)
    {
        int begin = text.IndexOf(Begin, StringComparison.Ordinal);
        int end = text.IndexOf(End, StringComparison.Ordinal);
        // Null unless both markers are present with the end after the begin. Only the first of
        // each marker counts, so a second block further down is never read.
        return begin >= 0 && end >= 0 && end >= begin ? text[(begin + Begin.Length)..end] : null;
    }

    private static string ReplaceBlock(string text, string begin, string end, string block)
    {
        int start = text.IndexOf(begin, StringComparison.Ordinal);
        int finish = text.IndexOf(end, StringComparison.Ordinal);
        // With no complete marker pair the block is appended after the trimmed text and one blank
        // line. If only one marker is present it stays where it is and a second block is added.
        if (start < 0 || finish < 0) return $"{text.TrimEnd()}{Environment.NewLine}{Environment.NewLine}{block}";
        // Whatever followed the old end marker keeps its text, but leading blank lines are dropped
        // so repeated rewrites do not pile up empty lines between the block and the rest of the
        // file.
        return text[..start] + block + text[(finish + end.Length)..].TrimStart('\r', '\n');
    }

    private static void WriteBlock(StringBuilder builder, VirtualHost host, int port, bool secure, string? sslDirectory, string? errorAlias, int phpPort = 0)
    {
        builder.AppendLine($"<VirtualHost *:{port}>");
        builder.AppendLine($"    ServerName {host.ServerName}");
        // In Local Network mode the site also answers for the machine's LAN address and its
        // wildcard name.
        if (host.Lan)
        {
            if (LanAccess.LocalAddress is { } local)
                builder.AppendLine($"    ServerAlias {local}");

            if (LanAccess.WildcardName(host.ServerName) is { } wildcard)
                builder.AppendLine($"    ServerAlias {wildcard}");
        }
        string documentRoot = Fwd(host.DocumentRoot);
        builder.AppendLine($"    DocumentRoot \"{documentRoot}\"");
        // On every vhost, so a project with its own docroot still reaches the error pages.
        if (errorAlias is not null) builder.AppendLine($"    Alias /poodle-status \"{Fwd(errorAlias)}\"");
        // The installed server page answers the errors Apache itself raises.
        if (errorAlias is not null)
            foreach (var code in new[] { 403, 404, 500, 502, 503 })
                builder.AppendLine($"    ErrorDocument {code} {ErrorPageInstaller.AliasPath}/server-error.php");
        if (secure && sslDirectory is not null)
        {
            builder.AppendLine("    SSLEngine on");
            builder.AppendLine($"    SSLCertificateFile \"{Fwd(Path.Combine(sslDirectory, "poodle-local.crt"))}\"");
            builder.AppendLine($"    SSLCertificateKeyFile \"{Fwd(Path.Combine(sslDirectory, "poodle-local.key"))}\"");
            builder.AppendLine($"    SSLCertificateChainFile \"{Fwd(Path.Combine(sslDirectory, "poodle-ca.crt"))}\"");
        }
        if (host.ProxyPort > 0)
        {
            // Excludes the status alias from the proxy, so the error pages are served locally
            // instead of being forwarded to the backend.
            if (errorAlias is not null)
                builder.AppendLine("    ProxyPass /poodle-status !");

            // retry=0 lets Apache try the backend again at once after a failure, instead of
            // waiting out a retry period.
            builder.AppendLine($"    ProxyPass / http://127.0.0.1:{host.ProxyPort}/ retry=0 timeout=60");
            builder.AppendLine($"    ProxyPassReverse / http://127.0.0.1:{host.ProxyPort}/");
            builder.AppendLine($"    RequestHeader set X-Forwarded-Host \"{host.ServerName}\"");
            builder.AppendLine($"    RequestHeader set X-Forwarded-Proto \"{(secure ? "https" : "http")}\"");
            builder.AppendLine("    <Location \"/\">");
            AppendRequire(builder, host, "        ");
            builder.AppendLine("    </Location>");
        }
        else
        {
            builder.AppendLine($"    <Directory \"{documentRoot}\">");
            builder.AppendLine("        Options Indexes FollowSymLinks");
            // So a project's own .htaccess is honoured rather than silently ignored.
            builder.AppendLine("        AllowOverride All");
            AppendRequire(builder, host, "        ");
            builder.AppendLine("        DirectoryIndex index.php index.html index.htm");
            // A client-routed single-page app has no file for most of its URLs, so paths that are
            // neither a file nor a directory fall back to index.html.
            if (IsSpaFramework(host.Framework))
            {
                builder.AppendLine("        RewriteEngine On");
                builder.AppendLine("        RewriteCond %{REQUEST_FILENAME} !-f");
                builder.AppendLine("        RewriteCond %{REQUEST_FILENAME} !-d");
                builder.AppendLine("        RewriteRule ^ index.html [L]");
            }
            builder.AppendLine("    </Directory>");
            // Scoped to .php per site, so static files are served directly rather than through FastCGI.
            if (phpPort > 0)
            {
                builder.AppendLine("    <IfModule proxy_fcgi_module>");
                builder.AppendLine("        ProxyFCGIBackendType GENERIC");
                builder.AppendLine("        <FilesMatch \"\\.php$\">");
                builder.AppendLine($"            SetHandler \"proxy:fcgi://127.0.0.1:{phpPort}\"");
                builder.AppendLine("        </FilesMatch>");
                builder.AppendLine("    </IfModule>");
            }
        }
        builder.AppendLine("</VirtualHost>");
    }

    private static void AppendRequire(StringBuilder builder, VirtualHost host, string indent)
    {
        if (host.Lan)
        {
            // Loopback plus the three private IPv4 ranges. Public addresses are still refused in
            // LAN mode.
            builder.Append(indent).AppendLine("Require ip 127.0.0.1 ::1 10.0.0.0/8 172.16.0.0/12 192.168.0.0/16");
            return;
        }

        builder.Append(indent).AppendLine("Require local");
    }

    private static bool IsSpaFramework(string? framework) =>
        framework?.ToLowerInvariant() is "react" or "solid" or "astro" or "vue" or "angular" or "flutter" or "svelte" or "preact" or "gatsby" or "html";

    private string? SslDirectory
    {
        get
        {
            string directory = SslManager.CertificateDirectory(_settings.Current);
            // Null when the certificate file is missing, which turns off every HTTPS block at
            // once.
            return File.Exists(Path.Combine(directory, "poodle-local.crt")) ? directory : null;
        }
    }

    /// <summary>
    /// Apache config paths are written with forward slashes, so Windows backslashes are converted
    /// before quoting.
    /// </summary>
    private static string Fwd(string path) => path.Replace('\\', '/');

    /// <summary>
    /// The document root of the default site: the first project root that exists, otherwise the
    /// stack's own htdocs.
    /// </summary>
    private string DefaultRoot()
    {
        PoodleSettings settings = _settings.Current;
        string? firstRoot = (settings.ProjectRoots ?? string.Empty)
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(Directory.Exists);

        return string.IsNullOrWhiteSpace(firstRoot)
            ? (string.IsNullOrWhiteSpace(settings.StackRoot) ? Path.Combine(PoodlePaths.Root, "htdocs") : Path.Combine(settings.StackRoot, "htdocs"))
            : firstRoot;
    }

    /// <summary>
    /// Singleline with a lazy body, so each match ends at the first closing tag. A nested
    /// VirtualHost would cut the body short.
    /// </summary>
    [GeneratedRegex(@"(?:#[ \t]*poodle:[ \t]*(?<meta>[^\r\n]*)\r?\n[ \t]*)?<VirtualHost \*:(?<port>\d+)>(?<body>.*?)</VirtualHost>", RegexOptions.Compiled | RegexOptions.Singleline)]
    private static partial Regex VhostBlock();

    /// <summary>
    /// The name must be the only thing on the line apart from spaces, so a ServerName line with
    /// trailing words does not match.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*ServerName[ \t]+(?<name>\S+)[ \t]*(?=\r?$)", RegexOptions.Compiled | RegexOptions.Multiline)]
    private static partial Regex ServerNameLine();

    /// <summary>
    /// Only a quoted DocumentRoot matches, which is the form WriteBlock always writes.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*DocumentRoot[ \t]+""(?<root>[^""]+)""[ \t]*(?=\r?$)", RegexOptions.Compiled | RegexOptions.Multiline)]
    private static partial Regex DocumentRootLine();

    /// <summary>
    /// Keys are letters only, so a key with digits or '_' is never read. Matching is
    /// case-insensitive through the map's comparer.
    /// </summary>
    [GeneratedRegex(@"(?<key>[A-Za-z]+)\s*=\s*(?:""(?<quoted>[^""]*)""|(?<bare>[^;\r\n]*))", RegexOptions.Compiled)]
    private static partial Regex MetaPair();
}
