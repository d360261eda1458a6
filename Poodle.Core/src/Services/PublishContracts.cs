namespace Poodle.Core.Services;

/// <summary>
/// One named site to publish, pairing its public hostname with the local
/// site name Apache serves it as.
///
/// The hostname is recorded exactly as the user typed it, in <see cref="NamedSite.Hostname"/>.
///
/// <see cref="Also"/> carries any further hostnames that should answer the
/// same page.
/// </summary>
/// <param name="Hostname">The hostname exactly as the user entered it, for example <c>blog.example.com</c>.</param>
/// <param name="LocalName">The Apache vhost name, for example <c>www.blog.example.com</c>.</param>
/// <param name="Also">Extra hostnames that answer the same page. May be empty or null.</param>
public sealed record NamedSite(
    string Hostname,
    string LocalName,
    IReadOnlyList<string>? Also = null);

/// <summary>
/// A site that generated and landed cleanly.
/// </summary>
/// <param name="LocalName">The Apache vhost name that was written.</param>
/// <param name="Url">Where the site answers.</param>
public sealed record PublishedSite(string LocalName, string Url);

/// <summary>
/// A site that did not land.
/// </summary>
/// <param name="LocalName">The Apache vhost name that failed.</param>
/// <param name="Hostname">The hostname the user entered.</param>
/// <param name="Code">The generator's result code.</param>
/// <param name="Message">A readable description of the failure.</param>
public sealed record SiteFailure(
    string LocalName,
    string Hostname,
    string Code,
    string Message);

/// <summary>
/// The outcome of publishing a batch of sites.
/// </summary>
public sealed record MultiPublishResult(
    bool Ok,
    IReadOnlyList<PublishedSite> Published,
    IReadOnlyList<SiteFailure> Failed,
    string Message,
    string? Code = null);
