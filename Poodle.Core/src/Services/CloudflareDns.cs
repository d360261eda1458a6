namespace Poodle.Core.Services;

// ---------------------------------------------------------------------------
//  Shapes
// ---------------------------------------------------------------------------

/// <summary>A DNS record as Cloudflare keeps it.</summary>
public sealed record DnsRecord(
    string Id,
    string Type,
    string Name,
    string Content,
    bool Proxied,
    int Ttl,
    int? Priority,
    string? Comment)
{
    /// <summary>CNAME → *.cfargotunnel.com: this row belongs to a tunnel.</summary>
    public bool PointsToTunnel => Type == "CNAME"
                                  && Content.EndsWith(".cfargotunnel.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>Cloudflare will only proxy A / AAAA / CNAME.</summary>
    public bool CanBeProxied => Type is "A" or "AAAA" or "CNAME";
}

/// <param name="Type">A, AAAA, CNAME, MX, TXT or SRV. (Cloudflare calls these "types".)</param>
/// <param name="Ttl">1 = automatic. Any other value is seconds, 60..86400.</param>
public sealed record DnsRecordInput(
    string Type,
    string Name,
    string Content,
    bool Proxied,
    int Ttl,
    int? Priority = null,
    string? Comment = null);

/// <summary>The outcome of a Cloudflare call, with Cloudflare's own message and code where it gave them.</summary>
public sealed record DnsResult(bool Ok, string Message, string? Code = null)
{
    /// <summary>
    /// Success carries an empty message and the code "ok", so callers can test Ok or Code without
    /// checking for null.
    /// </summary>
    public static readonly DnsResult Success = new(true, string.Empty, "ok");
}
