namespace Poodle.Core.Services
{
    /// <summary>
    /// Represents a DNS zone.
    /// </summary>
    public sealed record DnsZone(string Id, string Name);
}
