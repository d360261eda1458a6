namespace Poodle.Core.Services;

/// <summary>What has been discovered about a site's certificate.</summary>
/// <param name="Configured">A certificate is present for the site.</param>
/// <param name="Trusted">The certificate is trusted.</param>
/// <param name="Expires">When the certificate stops being valid.</param>
/// <param name="Names">Every hostname the certificate vouches for.</param>
public sealed record SslStatus(bool Configured, bool Trusted, DateTime? Expires, IReadOnlyList<string> Names)
{
    /// <summary>True when the certificate expires within two weeks.</summary>
    public bool NeedsRenewal => Expires is { } expires && expires < DateTime.UtcNow.AddDays(14);

    /// <summary>Nothing is configured.</summary>
    public static readonly SslStatus None = new(false, false, null, Array.Empty<string>());
}

/// <summary>Where the certificate for a site lives on disk.</summary>
/// <param name="Certificate">Path to the certificate file.</param>
/// <param name="Key">Path to the matching private key, if known.</param>
/// <param name="Authority">The issuer of the certificate, if known.</param>
public sealed record CertificateFiles(string Certificate, string? Key, string? Authority);

/// <summary>The outcome of requesting or renewing a certificate.</summary>
/// <param name="Ok">True when the operation succeeded.</param>
/// <param name="Message">What happened, in operator terms.</param>
/// <param name="Actions">Bullets describing what would change, for a dry run.</param>
public sealed record SslResult(bool Ok, string Message, IReadOnlyList<string> Actions)
{
    /// <summary>Message followed by indented action bullets, when present.</summary>
    public string Summary => Actions.Count == 0 ? Message : Message + Environment.NewLine + string.Join(Environment.NewLine, Actions.Select(a => "  • " + a));
}
