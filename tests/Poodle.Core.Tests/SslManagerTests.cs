/*
 * Drives SslManager against a temporary Apache tree whose httpd.conf looks like a stock one. One
 * test checks that enabling HTTPS wires in mod_ssl and a separate SSL include, and that disabling
 * takes them out again. The other checks that a new certificate authority leads to the site
 * certificate being issued again. Settings point ApachePath at bin/httpd.exe, which is never
 * created; the Apache root is the folder above bin. Dispose deletes the whole tree.
 */
using System.Security.Cryptography.X509Certificates;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class SslManagerTests : IDisposable
{
    /// <summary>
    /// Two top-level LoadModule lines come before an IfModule block and the vhosts include, so the
    /// test can check exactly where the SSL block lands.
    /// </summary>
    private const string HttpdConf =
        "ServerRoot \"C:/poodle/apache\"\n" +
        "LoadModule mime_module modules/mod_mime.so\n" +
        "LoadModule rewrite_module modules/mod_rewrite.so\n" +
        "<IfModule mime_module>\n    TypesConfig conf/mime.types\n</IfModule>\n" +
        "Include conf/extra/httpd-vhosts.conf\n";

    private readonly string _apache = Directory.CreateTempSubdirectory("poodle-ssl-").FullName;

    public void Dispose() => Directory.Delete(_apache, recursive: true);

    [Fact]
    public async Task WiresHttpdConfForHttpsAndUnwiresItAgain()
    {
        Directory.CreateDirectory(Path.Combine(_apache, "modules"));
        // An empty file named mod_ssl.so is all the modules folder holds for the SSL module.
        File.WriteAllText(Path.Combine(_apache, "modules", "mod_ssl.so"), string.Empty);
        var conf = Path.Combine(_apache, "conf", "httpd.conf");
        Directory.CreateDirectory(Path.GetDirectoryName(conf)!);
        // Apache's own SSL include binds 443 too, so wiring has to switch it off.
        File.WriteAllText(conf, HttpdConf + "Include conf/extra/httpd-ssl.conf\n");
        // ApacheSslPort 8443 is the port the generated include is expected to Listen on.
        var ssl = new SslManager(new TestSettingsStore(new PoodleSettings
        {
            ApachePath = Path.Combine(_apache, "bin", "httpd.exe"),
            ApacheSslPort = 8443
        }));

        var enabled = await ssl.EnableAsync(["shop.poodle"], trust: false);

        Assert.True(enabled.Ok, enabled.Message);
        Assert.True(SslManager.IsApacheSslWired(_apache));
        var wired = File.ReadAllText(conf);
        // mod_ssl loads after the last top-level LoadModule and before the hosts that use it.
        var block = wired.IndexOf("# >>> poodle ssl >>>", StringComparison.Ordinal);
        Assert.True(block > wired.IndexOf("mod_rewrite.so", StringComparison.Ordinal));
        Assert.True(block < wired.IndexOf("<IfModule mime_module>", StringComparison.Ordinal));
        // The marker shows the stock httpd-ssl.conf include is commented out and kept in the file
        // rather than deleted.
        Assert.Contains("# disabled by Poodle", wired);
        Assert.Contains("Listen 8443", File.ReadAllText(Path.Combine(_apache, "conf", "extra", "httpd-poodle-ssl.conf")));
        // FindCertificate, given only the Apache path, locates the files written by EnableAsync.
        Assert.NotNull(SslManager.FindCertificate(new PoodleSettings { ApachePath = Path.Combine(_apache, "bin", "httpd.exe") }));

        var disabled = await ssl.DisableAsync();

        Assert.True(disabled.Ok, disabled.Message);
        Assert.False(SslManager.IsApacheSslWired(_apache));
        // Line endings are normalised because the rewritten file may use CRLF. The original text
        // must come back at the start; the commented httpd-ssl.conf line after it is not compared.
        Assert.StartsWith(HttpdConf, File.ReadAllText(conf).Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task ANewAuthorityReissuesTheSiteCertificateStillInDate()
    {
        // This httpd.conf has no httpd-ssl.conf include.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_apache, "conf")).FullName, "httpd.conf"), HttpdConf);
        var ssl = new SslManager(new TestSettingsStore(new PoodleSettings { ApachePath = Path.Combine(_apache, "bin", "httpd.exe") }));
        Assert.True((await ssl.EnableAsync(["shop.poodle"], trust: false)).Ok);
        // With the authority's files gone, the next enable makes a new authority.
        foreach (var file in Directory.GetFiles(_apache, "poodle-ca.*", SearchOption.AllDirectories)) File.Delete(file);

        Assert.True((await ssl.EnableAsync(["shop.poodle"], trust: false)).Ok);

        // The chain trusts only the current authority file, so Build succeeds only if the site
        // certificate was signed again by the new authority.
        var files = SslManager.FindCertificate(new PoodleSettings { ApachePath = Path.Combine(_apache, "bin", "httpd.exe") })!;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadCertificateFromFile(files.Authority!));
        // With revocation checks off, the result rests on the signature chain alone.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(X509CertificateLoader.LoadCertificateFromFile(files.Certificate)));
    }
}
