using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Poodle.Core.Services;

/// <summary>
/// An immutable description of one site for the duration of a monitor run.
/// </summary>
public sealed record MonitoredSite(string ServerName, string LoopbackOrigin, string Folder);

/// <summary>
/// One sample of a site.
/// </summary>
/// <param name="ServerName">The virtual host that was measured.</param>
/// <param name="ResponseMs">
/// The response latency in milliseconds; <see langword="null" /> when there is none.
/// </param>
/// <param name="Status">The HTTP status code.</param>
public sealed record SiteSample(
    string ServerName,
    double? ResponseMs,
    int Status,
    int RequestsPerSecond,
    double? ServerMs,
    int Errors,
    long BytesPerSecond,
    long? DiskBytes);

/// <summary>
/// An immutable description of one external link for the duration of a monitor run.
/// </summary>
/// <param name="Url">The address to request.</param>
/// <param name="LocalName">The installed site the link points at, for display.</param>
public sealed record MonitoredLink(string Url, string LocalName);

/// <summary>
/// One sample of an external link.
/// </summary>
/// <param name="Url">The address that was requested.</param>
/// <param name="ResponseMs">
/// The response latency in milliseconds; <see langword="null" /> when there is none.
/// </param>
/// <param name="Status">The HTTP status code.</param>
/// <param name="State">What the answer means.</param>
public sealed record LinkSample(string Url, double? ResponseMs, int Status, string State,
    string DataCenter, int Checks, int Good);

/// <summary>
/// One second's worth of samples, which is the unit a chart is drawn from.
/// </summary>
/// <param name="Sites">The per-site samples, keyed by server name.</param>
/// <param name="WebServerBytes">The traffic rate of the web server, in bytes a second.</param>
/// <param name="PhpBytes">The same rate for the PHP interpreter.</param>
/// <param name="RequestsAvailable">
/// Whether <see cref="SiteSample.RequestsPerSecond" /> holds a measurement.
/// </param>
public sealed record MonitorTick(IReadOnlyDictionary<string, SiteSample> Sites,
    long WebServerBytes, long PhpBytes, bool RequestsAvailable)
{
    /// <summary>
    /// Set through an initializer rather than the constructor, so a tick created without it reports
    /// zero bytes instead of failing to compile; zero cannot be told apart from an idle database.
    /// </summary>
    public long DatabaseBytes { get; init; }

    /// <summary>
    /// Starts as an empty dictionary rather than null, so a tick built without links can be
    /// enumerated and looked up safely; a caller that sets it replaces the whole map and is not
    /// merged with it.
    /// </summary>
    public IReadOnlyDictionary<string, LinkSample> Links { get; init; } =
        new Dictionary<string, LinkSample>();
}
