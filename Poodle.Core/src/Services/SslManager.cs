using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;
using Poodle.Core.Native;

namespace Poodle.Core.Services;

/// <summary>
/// Gives Poodle a certificate for localhost.
///
/// Everything here runs on the Windows side: System.Security.Cryptography for the
/// certificates, the Windows certificate store for trusting them, and httpd-poodle-ssl.conf
/// written with plain Windows paths so Apache sees the files too.
///
/// The trust prompt is not something to skip - it is the whole point of the button - so
/// trusting is on by default.
/// </summary>
public sealed partial class SslManager
{
    // Fenced, so Disable and a re-run can find what we wrote and change nothing else.
    private const string Begin = "# >>> poodle ssl >>>";
    private const string End = "# <<< poodle ssl <<<";

    private const string CaSubject = "CN=Poodle Local CA, O=Poodle, OU=Local development";
    private const string CaFriendlyName = "Poodle Local CA";

    private readonly ISettingsStore _settings;

    public SslManager(ISettingsStore settings) => _settings = settings;

    private string? ApacheRoot
    {
        get
        {
            var dir = Path.GetDirectoryName(_settings.Current.ApachePath);
            // ApachePath points at a file one folder below the Apache root, so the root is the
            // parent of that file's folder. This returns null when ApachePath has no directory
            // part.
            return string.IsNullOrEmpty(dir) ? null : Path.GetFullPath(Path.Combine(dir, ".."));
        }
    }

    /// <summary>
    /// Where the certificates live, for anything that needs to reach them without an
    /// SslManager of its own, such as code handed only a snapshot of the settings.
    /// </summary>
    /// <remarks>
    /// Takes the settings rather than reading Current, so a caller holding a snapshot
    /// looks in the folder that snapshot describes.
    /// </remarks>
    public static string CertificateDirectory(PoodleSettings settings)
    {
        var dir = Path.GetDirectoryName(settings.ApachePath);
        // When ApachePath has no directory part, certificates fall back to an "ssl" folder under
        // PoodlePaths.Root. Otherwise they go in <apache root>\conf\ssl.
        return string.IsNullOrEmpty(dir)
            ? Path.Combine(PoodlePaths.Root, "ssl")
            : Path.GetFullPath(Path.Combine(dir, "..", "conf", "ssl"));
    }

    /// <param name="settings">The configuration to look under, rather than reading
    /// _settings.Current.ApachePath - see CertificateDirectory.</param>
    public static CertificateFiles? FindCertificate(PoodleSettings settings)
    {
        var directory = CertificateDirectory(settings);
        var certificate = Path.Combine(directory, "poodle-local.crt");
        var key = Path.Combine(directory, "poodle-local.key");
        // Both the certificate and the key must exist. The CA path is passed along whether or not
        // that file exists.
        return File.Exists(certificate) && File.Exists(key)
            ? new CertificateFiles(certificate, key, Path.Combine(directory, "poodle-ca.crt"))
            : null;
    }

    private string SslDirectory => CertificateDirectory(_settings.Current);
    private string CaCertPath => Path.Combine(SslDirectory, "poodle-ca.crt");
    private string CaKeyPath => Path.Combine(SslDirectory, "poodle-ca.key");
    private string SiteCertPath => Path.Combine(SslDirectory, "poodle-local.crt");
    private string SiteKeyPath => Path.Combine(SslDirectory, "poodle-local.key");

    // ----------------------------------------------------------------------
    // Leaving Apache out of it

    /// <summary>
    /// Take the HTTPS block back out of httpd.conf, so Apache's configuration is
    /// self-contained again.
    /// </summary>
    /// <remarks>
    /// Leaving the block in would keep Apache loading mod_ssl and a configuration that
    /// points at Poodle's certificate files, which may no longer be there.
    ///
    /// Returns whether there was anything there to take out - false for an Apache that was
    /// never wired at all.
    /// </remarks>
    public static bool UnwireApache(string apacheRoot)
    {
        try
        {
            var path = Path.Combine(apacheRoot, "conf", "httpd.conf");
            if (!File.Exists(path)) return false;
            var conf = File.ReadAllText(path);
            var cleaned = RemoveBlock(conf);
            // An ordinal equality check tells "no block found" apart from "block removed", and the
            // file is only rewritten in the second case.
            if (string.Equals(conf, cleaned, StringComparison.Ordinal)) return false;
            File.WriteAllText(path, cleaned, new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not take HTTPS out of httpd.conf: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Put the HTTPS block back into httpd.conf, without issuing anything.
    /// </summary>
    /// <remarks>
    /// The opposite of UnwireApache. The certificate is left as it is: it is what the
    /// trusted authority signed, so there is nothing to make anew.
    ///
    /// Returns false when httpd.conf is not there to wire. True once it is wired,
    /// whether or not the block had to be written - already wired is not an error.
    /// </remarks>
    public static bool RewireApache(string apacheRoot)
    {
        try
        {
            var path = Path.Combine(apacheRoot, "conf", "httpd.conf");
            if (!File.Exists(path)) return false;
            var conf = File.ReadAllText(path);
            // If the Begin fence is already present, the file counts as wired and is left
            // untouched, even if its contents differ from ApacheBlock().
            if (conf.Contains(Begin, StringComparison.Ordinal)) return true;

            // Not simply at the end of the file: the modules have to be loaded before the
            // virtual hosts that use them.
            File.WriteAllText(path, PlaceApacheBlock(conf, ApacheBlock()), new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not put HTTPS back into httpd.conf: " + ex.Message);
            return false;
        }
    }

    private static string ApacheBlock()
    {
        var block = new StringBuilder();
        block.AppendLine(Begin);
        block.AppendLine("LoadModule ssl_module modules/mod_ssl.so");
        block.AppendLine("LoadModule socache_shmcb_module modules/mod_socache_shmcb.so");
        block.AppendLine("IncludeOptional conf/extra/httpd-poodle-ssl.conf");
        block.AppendLine(End);
        return block.ToString();
    }

    /// <summary>
    /// Whether Apache is currently wired for HTTPS, without loading the certificate.
    /// </summary>
    public static bool IsApacheSslWired(string apacheRoot)
    {
        try
        {
            var path = Path.Combine(apacheRoot, "conf", "httpd.conf");
            return File.Exists(path)
                && File.ReadAllText(path).Contains(Begin, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Move the HTTPS listen port without reissuing the certificate.
    /// </summary>
    /// <remarks>
    /// For when the HTTPS port is taken by something else: Apache needs a new port, and
    /// the poodle-local.crt that already exists does not need to change.
    ///
    /// Rewrites every .conf the generator writes rather than one: httpd-vhosts.conf carries
    /// a second vhost on the HTTPS port, and Apache refuses to start when that one still
    /// names the old port.
    ///
    /// Returns true when a file was updated, false when Apache is not wired for HTTPS or
    /// already uses this port.
    /// </remarks>
    public static bool RewriteApacheSslPort(string apacheRoot, int newPort)
    {
        var changed = false;

        var conf = Path.Combine(apacheRoot, "conf", "extra", "httpd-poodle-ssl.conf");
        if (File.Exists(conf))
        {
            var text = File.ReadAllText(conf);
            // ListenLine is anchored per line and to the end of the line, so it only rewrites a
            // bare "Listen <port>". The lookahead allows a CRLF line ending.
            var updated = ListenLine().Replace(text, "Listen " + newPort);
            // Every "<VirtualHost *:N>" in this file is moved. The generated file has only the one
            // HTTPS vhost.
            updated = AnyVirtualHostPort().Replace(updated, "<VirtualHost *:" + newPort + ">");
            // Nothing is written when the text is unchanged, so the method returns false when the
            // port is already the one asked for.
            if (!string.Equals(text, updated, StringComparison.Ordinal))
            {
                File.WriteAllText(conf, updated, new UTF8Encoding(false));
                changed = true;
            }
        }

        var vhosts = Path.Combine(apacheRoot, "conf", "extra", "httpd-vhosts.conf");
        if (File.Exists(vhosts))
        {
            var text = File.ReadAllText(vhosts);
            // Only the VirtualHost directly after <IfModule ssl_module> has its port moved. Plain
            // HTTP vhosts in the same file keep their ports.
            var updated = SecureTwinPort().Replace(text, m => m.Groups["head"].Value + newPort + ">");
            // The port noted alongside has to move with the vhost it describes.
            updated = HttpsPortMeta().Replace(updated, m => m.Groups["head"].Value + newPort);
            if (!string.Equals(text, updated, StringComparison.Ordinal))
            {
                File.WriteAllText(vhosts, updated, new UTF8Encoding(false));
                changed = true;
            }
        }

        return changed;
    }

    private string? ConfPath
    {
        get
        {
            var root = ApacheRoot;
            return root is null ? null : Path.Combine(root, "conf", "extra", "httpd-poodle-ssl.conf");
        }
    }

    private string? HttpdConfPath
    {
        get
        {
            var root = ApacheRoot;
            return root is null ? null : Path.Combine(root, "conf", "httpd.conf");
        }
    }

    // ----------------------------------------------------------------------
    // Reading what is there

    /// <summary>Read the current SSL state without changing anything.</summary>
    public SslStatus GetStatus()
    {
        try
        {
            if (!File.Exists(SiteCertPath)) return SslStatus.None;

            var conf = ConfPath;
            // ConfPath is null when ApacheRoot is null, and that reads as "not wired" rather than
            // as an error.
            var apache = conf is not null && File.Exists(conf) && IsWiredIntoHttpd();

            var cert = X509CertificateLoader.LoadCertificateFromFile(SiteCertPath);
            var names = ReadSubjectAlternativeNames(cert);

            return new SslStatus(
                apache,
                IsCaTrusted(),
                cert.NotAfter.ToUniversalTime(),
                names);
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not read the local certificate: " + ex.Message);
            return SslStatus.None;
        }
    }

    /// <summary>
    /// Whether this user's Windows certificate store trusts the Poodle authority, which
    /// is what decides whether the browser shows a warning page.
    /// </summary>
    public bool IsCaTrusted()
    {
        try
        {
            if (!File.Exists(CaCertPath)) return false;
            var ca = X509CertificateLoader.LoadCertificateFromFile(CaCertPath);

            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Matching by thumbprint means a renewed authority with the same subject does not
            // count as trusted until it has been added itself.
            return store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false).Count > 0;
        }
        catch
        {
            return false;
        }
    }

    // ----------------------------------------------------------------------
    // Turning it on

    public Task<SslResult> EnableAsync(
        IReadOnlyList<string> hostNames,
        bool trust = true,
        CancellationToken ct = default,
        bool wireApache = true)
        => Task.Run(() => Enable(hostNames, trust, wireApache), ct);

    private SslResult Enable(IReadOnlyList<string> hostNames, bool trust, bool wireApache = true)
    {
        var actions = new List<string>();
        try
        {
            // The directory is created before any certificate is loaded or written.
            Directory.CreateDirectory(SslDirectory);

            var wanted = BuildNameList(hostNames);
            var (ca, caKey) = LoadOrCreateAuthority(actions);
            IssueSiteCertificateIfNeeded(ca, caKey, wanted, actions);

            var apacheRoot = ApacheRoot;
            // Wiring is skipped when there is no Apache root or its folder is missing. The
            // certificates are still issued.
            if (wireApache && apacheRoot is not null && Directory.Exists(apacheRoot))
            {
                var problem = CheckModules(apacheRoot);
                if (problem is not null)
                {
                    // When mod_ssl is missing, the message goes into the result and the method
                    // still reports success, with Apache left unwired.
                    actions.Add(problem);
                }
                else
                {
                    WriteApacheConf(apacheRoot, actions);
                    WireIntoHttpdConf(actions);
                }
            }

            // Checked on every enable, not only when the authority is created, so trusting
            // that failed the time before is tried again.
            if (trust && !IsCaTrusted())
            {
                if (TrustAuthority(ca))
                    actions.Add("Added the Poodle authority to this user's trusted roots.");
                else
                    actions.Add("The certificate is in place, but the authority was not trusted - browsers will still warn until it is.");
            }

            // The CA key is disposed only on the success path.
            caKey.Dispose();
            return new SslResult(true, "HTTPS is ready.", actions);
        }
        catch (Exception ex)
        {
            PoodleLog.Error("Setting HTTPS up failed", ex);
            return new SslResult(false, "HTTPS could not be set up: " + ex.Message, actions);
        }
    }

    /// <summary>
    /// The one thing that can make this whole feature do nothing, and the only part of it
    /// that is worth checking rather than finding out from a dead connection.
    /// </summary>
    private static string? CheckModules(string apacheRoot)
    {
        if (!File.Exists(Path.Combine(apacheRoot, "modules", "mod_ssl.so")))
        {
            return "This Apache has no mod_ssl.so in its modules folder, so it cannot serve HTTPS. "
                + "Use the standard Apache Lounge Windows build, which includes it.";
        }
        return null;
    }

    // ----------------------------------------------------------------------
    // Turning it off

    public Task<SslResult> DisableAsync(CancellationToken ct = default)
        => Task.Run(Disable, ct);

    private SslResult Disable()
    {
        var actions = new List<string>();
        try
        {
            var httpdConf = HttpdConfPath;
            if (httpdConf is not null && File.Exists(httpdConf))
            {
                var text = File.ReadAllText(httpdConf);
                var cleaned = RemoveBlock(text);
                if (!string.Equals(text, cleaned, StringComparison.Ordinal))
                {
                    File.WriteAllText(httpdConf, cleaned, new UTF8Encoding(false));
                    actions.Add("Removed the HTTPS block from httpd.conf.");
                }
            }

            // The certificate and key stay. Re-enabling is then instant, and keeping the
            // same certificate also means the trust prompt does not need to come back.
            return new SslResult(true, "HTTPS is off.", actions);
        }
        catch (Exception ex)
        {
            return new SslResult(false, "HTTPS could not be turned off: " + ex.Message, actions);
        }
    }

    // ----------------------------------------------------------------------
    // Certificates

    private (X509Certificate2 Ca, RSA Key) LoadOrCreateAuthority(List<string> actions)
    {
        // An existing authority is reused while it has time left, so it does not have to
        // be put into the store again.
        if (File.Exists(CaCertPath) && File.Exists(CaKeyPath))
        {
            var existing = X509CertificateLoader.LoadCertificateFromFile(CaCertPath);
            // The authority is replaced once fewer than 30 days remain, not only after it has
            // expired. A replacement has a new thumbprint, so it has to be trusted again.
            if (existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(30))
            {
                var key = RSA.Create();
                key.ImportFromPem(File.ReadAllText(CaKeyPath));
                return (existing, key);
            }
            actions.Add("The local authority had expired, so a new one was created.");
        }

        var caKey = RSA.Create(2048);
        var request = new CertificateRequest(
            CaSubject, caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(certificateAuthority: true, hasPathLengthConstraint: true,
                pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        // This is not optional. The certificate issued for the site carries an
        // authorityKeyIdentifier, and OpenSSL only accepts an issuer whose
        // subjectKeyIdentifier is identical.
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));

        // Backdated a little, like the site certificate, so a clock that is slightly off
        // does not reject a certificate issued seconds ago.
        var ca = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Only the Windows store keeps a friendly name; other systems refuse to set one.
        if (OperatingSystem.IsWindows()) ca.FriendlyName = CaFriendlyName;

        WriteCertificateFile(CaCertPath, ca.ExportCertificatePem());
        WriteCertificateFile(CaKeyPath, caKey.ExportPkcs8PrivateKeyPem());

        // Protect runs after the move, because WriteCertificateFile clears the attributes on the
        // target file.
        Protect(CaKeyPath);

        actions.Add("Created a local certificate authority for this machine.");
        return (ca, caKey);
    }

    private bool TrustAuthority(X509Certificate2 ca)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Adding a root to the user store shows Windows' own Yes/No box, which could
            // otherwise sit behind whatever is in front at the time.
            //
            // The prompt is not optional and must not be suppressed.
            return DialogLifter.WhileLifting(() =>
            {
                // store.Add can throw when the user answers No in the prompt. The catch below
                // turns that into false.
                store.Add(ca);
                return true;
            });
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("The local authority was not trusted: " + ex.Message);
            return false;
        }
    }

    /// <summary>Remove the local authority from the user's trusted roots, if it is there.</summary>
    public bool Untrust()
    {
        try
        {
            if (!File.Exists(CaCertPath)) return false;
            var ca = X509CertificateLoader.LoadCertificateFromFile(CaCertPath);

            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false);
            foreach (var cert in found) store.Remove(cert);
            // This returns true even when nothing was found to remove.
            return true;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Could not remove the local authority: " + ex.Message);
            return false;
        }
    }

    private void IssueSiteCertificateIfNeeded(
        X509Certificate2 ca, RSA caKey, IReadOnlyList<string> wanted, List<string> actions)
    {
        if (File.Exists(SiteCertPath) && File.Exists(SiteKeyPath))
        {
            var existing = X509CertificateLoader.LoadCertificateFromFile(SiteCertPath);
            var covered = ReadSubjectAlternativeNames(existing);
            // Every wanted name has to be present; a certificate that is merely still within
            // date but doesn't name one is the case that shows a warning page, so both
            // conditions decide it.
            var fresh = existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(14);
            var complete = wanted.All(name => Covers(covered, name));
            // A certificate signed by an earlier authority is reissued under the current one.
            if (fresh && complete && IsIssuedBy(existing, ca)) return;
        }

        var site = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=localhost, O=Poodle", site, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // serverAuth

        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in wanted)
        {
            if (IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(name);
        }
        request.CertificateExtensions.Add(san.Build(false));
        // The match OpenSSL wants when a certificate names its issuer; see
        // LoadOrCreateAuthority above.
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // A random serial, with the top bit cleared so it reads as a positive number.
        var serial = new byte[16];
        RandomNumberGenerator.Fill(serial);
        // Clearing the top bit keeps the DER INTEGER positive, leaving 127 random bits.
        serial[0] &= 0x7F;

        // Measured from a day earlier for the ordinary reason: a client whose clock is
        // running behind must not find the certificate not valid yet.
        var cert = request.Create(
            ca.SubjectName,
            X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(397),
            serial);

        WriteCertificateFile(SiteCertPath, cert.ExportCertificatePem());
        WriteCertificateFile(SiteKeyPath, site.ExportPkcs8PrivateKeyPem());
        Protect(SiteKeyPath);

        site.Dispose();
        // The count includes the six default names. For example, two extra hosts give "8 names".
        actions.Add($"Issued a certificate covering {wanted.Count} names.");
    }

    private static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(issuer);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // With the issuer as the only trusted root, the chain builds only when the issuer signed it.
        return chain.Build(certificate);
    }

    private static List<string> BuildNameList(IReadOnlyList<string> hostNames)
    {
        // The names every certificate covers, then the ones asked for.
        var names = new List<string> { "localhost", "*.localhost", "*.poodle", "*.test", "127.0.0.1", "::1" };
        foreach (var host in hostNames)
        {
            var h = host?.Trim();
            // Duplicates are dropped ignoring case, and null or blank entries are skipped, so the
            // defaults always come first and appear only once.
            if (string.IsNullOrEmpty(h) || names.Contains(h, StringComparer.OrdinalIgnoreCase)) continue;
            names.Add(h);
        }
        return names;
    }

    internal static List<string> ReadSubjectAlternativeNames(X509Certificate2 certificate)
    {
        var names = new List<string>();
        foreach (var extension in certificate.Extensions)
        {
            if (extension.Oid?.Value != "2.5.29.17") continue;
            try
            {
                var san = extension as X509SubjectAlternativeNameExtension
                    ?? new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical);
                names.AddRange(san.EnumerateDnsNames());
                names.AddRange(san.EnumerateIPAddresses().Select(ip => ip.ToString()));
            }
            catch
            {
                // An unreadable extension is not worth failing the whole status over.
            }
        }
        return names;
    }

    internal static bool Covers(IReadOnlyCollection<string> covered, string name)
    {
        if (IPAddress.TryParse(name, out var wanted))
        {
            // IPs are compared as parsed addresses, so different spellings of the same address,
            // such as forms of ::1, still match.
            return covered.Any(c => IPAddress.TryParse(c, out var ip) && ip.Equals(wanted));
        }
        // DNS names are compared exactly, ignoring case. A wildcard like "*.test" does not count
        // as covering "a.test" here, so such a name causes a reissue that lists it explicitly.
        return covered.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteCertificateFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Written through a temp file and moved into place, with attributes cleared first:
        // a key file is hidden, and a hidden file cannot simply be written over.
        var tempPath = path + ".new";
        // A leftover .new file from an earlier failed write may be hidden or read-only, so its
        // attributes are cleared before it is written over.
        ClearAttributes(tempPath);
        File.WriteAllText(tempPath, text, new UTF8Encoding(false));
        ClearAttributes(path);
        File.Move(tempPath, path, overwrite: true);
    }

    private static void ClearAttributes(string path)
    {
        try
        {
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
        }
        catch
        {
            // The Move below reports anything that actually mattered.
        }
    }

    private static void Protect(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            File.SetAttributes(path, attributes | FileAttributes.Hidden);
        }
        catch
        {
            // Cosmetic only: hidden is just so that the key is not on show.
        }
    }

    // ----------------------------------------------------------------------
    // Apache

    private void WriteApacheConf(string apacheRoot, List<string> actions)
    {
        // A port of zero or below in the settings means 443.
        var port = _settings.Current.ApacheSslPort > 0 ? _settings.Current.ApacheSslPort : 443;

        // One server with a single VirtualHost, because that is what the certificate was
        // issued for. Sites keep working on the HTTP port.
        var documentRoot = _settings.Current.ProjectRootList.FirstOrDefault()
            ?? Path.Combine(Path.GetFullPath(Path.Combine(apacheRoot, "..")), "htdocs");

        var conf = new StringBuilder();
        conf.AppendLine("# Generated by Poodle. Every line here is rewritten whenever HTTPS is");
        conf.AppendLine("# set up again, so edits do not survive - change the settings instead.");
        conf.AppendLine();
        conf.AppendLine($"Listen {port}");
        conf.AppendLine();
        conf.AppendLine("<IfModule ssl_module>");
        conf.AppendLine("    SSLRandomSeed startup builtin");
        conf.AppendLine("    SSLRandomSeed connect builtin");
        conf.AppendLine();
        conf.AppendLine("    SSLCipherSuite HIGH:!aNULL:!MD5:!3DES");
        conf.AppendLine("    SSLProtocol -all +TLSv1.2 +TLSv1.3");
        conf.AppendLine("    SSLHonorCipherOrder off");
        conf.AppendLine($"    SSLSessionCache \"shmcb:{Fwd(Path.Combine(apacheRoot, "logs", "ssl_scache"))}(512000)\"");
        conf.AppendLine();
        conf.AppendLine($"    <VirtualHost *:{port}>");
        conf.AppendLine("        ServerName localhost");
        conf.AppendLine($"        DocumentRoot \"{Fwd(documentRoot)}\"");
        conf.AppendLine("        SSLEngine on");
        conf.AppendLine($"        SSLCertificateFile \"{Fwd(SiteCertPath)}\"");
        conf.AppendLine($"        SSLCertificateKeyFile \"{Fwd(SiteKeyPath)}\"");
        conf.AppendLine($"        SSLCertificateChainFile \"{Fwd(CaCertPath)}\"");
        conf.AppendLine($"        <Directory \"{Fwd(documentRoot)}\">");
        conf.AppendLine("            Options Indexes FollowSymLinks");
        conf.AppendLine("            AllowOverride All");
        conf.AppendLine("            Require local");
        conf.AppendLine("            DirectoryIndex index.php index.html");
        conf.AppendLine("        </Directory>");
        conf.AppendLine("    </VirtualHost>");
        conf.AppendLine("</IfModule>");

        var text = conf.ToString();
        // This is only reached after ApacheRoot was found to be non-null in Enable, so ConfPath is
        // not null here.
        var path = ConfPath!;

        // Skip the write when nothing would change, which keeps re-running setup from
        // reporting a step that did nothing.
        var current = File.Exists(path) ? File.ReadAllText(path) : null;
        // A missing file reads as null, which never equals the text, so the first run always
        // writes.
        if (string.Equals(current, text, StringComparison.Ordinal)) return;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new UTF8Encoding(false));
        actions.Add("Wrote conf\\extra\\httpd-poodle-ssl.conf.");
    }

    private bool IsWiredIntoHttpd()
    {
        var path = HttpdConfPath;
        if (path is null || !File.Exists(path)) return false;
        try
        {
            return File.ReadAllText(path).Contains(Begin, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Write the HTTPS block into httpd.conf, replacing any earlier one, after switching
    /// off what would clash with it.
    /// </summary>
    private void WireIntoHttpdConf(List<string> actions)
    {
        var path = HttpdConfPath;
        if (path is null || !File.Exists(path)) return;

        var current = File.ReadAllText(path);
        // Any earlier block is removed first. Otherwise its own LoadModule lines would be
        // commented out as duplicates below.
        var stripped = RemoveBlock(current);
        var block = ApacheBlock();
        var updated = PlaceApacheBlock(
            CommentStockSslInclude(CommentDuplicateSslModules(stripped, actions), actions),
            block);
        if (string.Equals(current, updated, StringComparison.Ordinal)) return;
        File.WriteAllText(path, updated, new UTF8Encoding(false));
        actions.Add("Loaded mod_ssl from httpd.conf, before the virtual hosts.");
    }

    /// <summary>
    /// Where the LoadModule lines belong in an httpd.conf: right after the last LoadModule
    /// at the top level, else just ahead of the include of httpd-vhosts.conf, else at the end.
    /// </summary>
    internal static string PlaceApacheBlock(string text, string block)
    {
        // The directive name must be followed by whitespace, so "LoadModuleX" or "Includes" does
        // not match.
        static bool IsDirective(string line, string name) =>
            line.Length > name.Length
            && line.StartsWith(name, StringComparison.OrdinalIgnoreCase)
            && char.IsWhiteSpace(line[name.Length]);

        // Detected then restored, so a CRLF httpd.conf keeps its line endings around what
        // was inserted instead of picking up a mix of the two.
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        block = block.Replace("\r\n", "\n").Replace("\n", newline);

        var lines = text.Split('\n');
        var depth = 0;
        int? lastLoadModule = null;  // last LoadModule at depth 0
        int? vhostsInclude = null; // Include of httpd-vhosts.conf

        for (var i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            if (t.Length == 0 || t.StartsWith('#')) continue;

            // Depth counts nested sections such as <IfModule> or <Directory>. A stray closing tag
            // clamps depth at zero instead of going negative, which would hide every later
            // top-level line.
            if (t.StartsWith("</", StringComparison.Ordinal)) { depth = Math.Max(0, depth - 1); continue; }
            if (t.StartsWith('<')) { depth++; continue; }
            // Only directives at the top level count. A LoadModule inside an <IfModule> section is
            // not where the block belongs.
            if (depth != 0) continue;

            if (IsDirective(t, "LoadModule"))
            {
                // This keeps overwriting, so after the loop it holds the last top-level
                // LoadModule. The first one found is not kept.
                lastLoadModule = i;
            }
            else if ((IsDirective(t, "Include") || IsDirective(t, "IncludeOptional"))
                     && t.Contains("httpd-vhosts.conf", StringComparison.OrdinalIgnoreCase))
            {
                vhostsInclude = i;
                // The scan stops at the vhosts include, so a LoadModule after it is never chosen.
                // The block then always lands before the vhosts that need mod_ssl.
                break;
            }
        }

        int resume;
        // The block goes on the line after the last LoadModule. For example, with the last
        // LoadModule at index 40, resume is 41.
        if (lastLoadModule is int a) resume = a + 1;
        else if (vhostsInclude is int s) resume = s;
        else return text.TrimEnd() + newline + newline + block;

        // Splitting on '\n' leaves any '\r' on its line, so joining with '\n' gives back the
        // original CRLF endings unchanged.
        var before = string.Join('\n', lines.Take(resume));
        var after = string.Join('\n', lines.Skip(resume));
        // With resume at 0 the block goes first, and the block already ends in a newline, so no
        // separator is added. Otherwise the lines before are joined back with '\n', because each
        // split line still carries its own '\r'.
        return resume == 0 ? block + after : before + "\n" + block + after;
    }

    /// <summary>
    /// Apache's own extra/httpd-ssl.conf binds port 443 itself, so once Poodle's Listen line
    /// is added the two clash and Apache does not start. Its include is commented out.
    /// </summary>
    private static string CommentStockSslInclude(string text, List<string> actions)
    {
        var changed = false;
        var edited = StockSslInclude().Replace(text, match =>
        {
            changed = true;
            return "# disabled by Poodle - replaced by httpd-poodle-ssl.conf, and its Listen 443 clashed with it: "
                 + match.Value.TrimStart();
        });
        if (changed) actions.Add("Switched off Apache's own httpd-ssl.conf, which was binding port 443 twice.");
        return edited;
    }

    /// <summary>
    /// Comments out LoadModule lines for mod_ssl and mod_socache_shmcb outside Poodle's
    /// block, so the modules are loaded only once, from the HTTPS block.
    /// </summary>
    private static string CommentDuplicateSslModules(string text, List<string> actions)
    {
        var lines = text.Split('\n');
        var changed = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimStart();
            // This runs on text with the Poodle block already removed, so only lines outside the
            // block can be disabled here.
            if (!trimmed.StartsWith("LoadModule", StringComparison.OrdinalIgnoreCase)) continue;
            // A substring match also catches lines that are already commented out, as long as
            // something precedes the "#". Lines starting with "#" fail the StartsWith check above.
            if (trimmed.Contains("ssl_module", StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("socache_shmcb_module", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = "# disabled by Poodle, loaded from the HTTPS block below: " + lines[i].TrimStart();
                changed = true;
            }
        }
        if (changed) actions.Add("Commented out a duplicate mod_ssl line that would have stopped Apache.");
        return string.Join('\n', lines);
    }

    private static string RemoveBlock(string text)
    {
        var start = text.IndexOf(Begin, StringComparison.Ordinal);
        var stop = text.IndexOf(End, StringComparison.Ordinal);
        // The text comes back unchanged when either fence is missing or End comes before Begin.
        // Callers compare with ordinal equality and treat that as "nothing removed".
        if (start < 0 || stop < 0 || stop < start) return text;

        // Whitespace on both sides of the block is trimmed and a single newline rejoins them, so
        // repeated wire and unwire cycles do not pile up blank lines.
        var before = text[..start].TrimEnd();
        var after = text[(stop + End.Length)..].TrimStart('\r', '\n');
        // The result always ends with exactly one Environment.NewLine, even when the block sat at
        // the end of the file.
        return (before + Environment.NewLine + after).TrimEnd() + Environment.NewLine;
    }

    /// <summary>Apache config wants forward slashes, and tolerates them on Windows.</summary>
    private static string Fwd(string path) => path.Replace('\\', '/');

    // ----------------------------------------------------------------------
    // Conf rewrites (RewriteApacheSslPort)

    [GeneratedRegex(@"^Listen[ \t]+\d+[ \t]*(?=\r?$)", RegexOptions.Multiline)]
    private static partial Regex ListenLine();

    [GeneratedRegex(@"<VirtualHost \*:\d+>")]
    private static partial Regex AnyVirtualHostPort();

    /// <summary>
    /// The *:port of a VirtualHost directly inside &lt;IfModule ssl_module&gt;, and no other.
    /// </summary>
    [GeneratedRegex(@"(?<head><IfModule ssl_module>\s*<VirtualHost \*:)\d+>")]
    private static partial Regex SecureTwinPort();

    /// <summary>The HTTPS port noted as httpsport= after a semicolon.</summary>
    [GeneratedRegex(@"(?<head>;\s*httpsport=)\d+")]
    private static partial Regex HttpsPortMeta();

    /// <summary>
    /// An include of the extra/httpd-ssl.conf the Apache distribution ships. Anchored to a
    /// directive at the start of a line and running to its end, so a comment mentioning the
    /// file does not match.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:Include|IncludeOptional)[ \t]+""?[^""\r\n]*httpd-ssl\.conf""?[ \t]*(?=\r?$)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex StockSslInclude();
}
