namespace Poodle.Core.Services;

/// <summary>Result of opening public traffic through a tunnel provider, with its public URL when it worked.</summary>
public sealed record PublicTunnelResult(bool Ok, string? Url, string Message, bool NeedsAuthtoken = false, string? Code = null);
