namespace Poodle.Core.Models;

/// <summary>Represents a Poodle virtual host binding a local domain to a directory.</summary>
public sealed record VirtualHost(
    string  ServerName,
    string  DocumentRoot,
    int     Port         = 80,
    bool    HostsEntry   = true,
    bool    Enabled      = true)
{
    /// <summary>Detected or user-selected framework/source folder for UI grouping.</summary>
    public string Framework { get; init; } = "folder";

    /// <summary>Optional richer project path detected above the Apache DocumentRoot.</summary>
    public string? ProjectPath { get; init; }

    /// <summary>True when the host redirects HTTP to the bundled Pouka HTTPS proxy.</summary>
    public bool Https { get; init; }

    /// <summary>True when the host is restricted to localhost/private loopback addresses.</summary>
    public bool PublicOnly { get; init; }

    /// <summary>True when the host is available on the LAN through Pouka :443.</summary>
    public bool Lan { get; init; }

    /// <summary>Explicit HTTPS URL port; defaults to 443 for Pouka domains.</summary>
    public int HttpsPort { get; init; } = 443;

    /// <summary>Local Pouka proxy port for this virtual host; 0 means direct Apache.</summary>
    public int ProxyPort { get; init; }

    /// <summary>True when Pouka can route this vhost through its bundled proxy.</summary>
    public bool UsesProxy => ProxyPort > 0;

    /// <summary>Explicit PHP version for this virtual host; null means Poodle default.</summary>
    public string? PhpVersion { get; init; }

    /// <summary>Useful directory to reveal for development utilities.</summary>
    public string EditorTarget => string.IsNullOrWhiteSpace(ProjectPath) ? DocumentRoot : ProjectPath;

    /// <summary>URL for browser navigation.</summary>
    public string Url => Port == 80 ? $"http://{ServerName}" : $"http://{ServerName}:{Port}";

    /// <summary>HTTPS URL for browser navigation.</summary>
    public string SecureUrl => HttpsPort == 443 ? $"https://{ServerName}" : $"https://{ServerName}:{HttpsPort}";

    /// <summary>Preferred local URL for this vhost.</summary>
    public string PreferredUrl => Https ? SecureUrl : Url;
}
