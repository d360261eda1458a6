/*
 * Fixed strings for the project's website and its display label, donation page and author credit.
 * The last four are install-lifecycle endpoints for register, ping, heartbeat and uninstall calls.
 */
namespace Poodle.Core.Models;

public static class PoodleInfo
{
    public const string Website = "https://webstack.example";
    /// <summary>
    /// Same host as Website, with the scheme removed.
    /// </summary>
    public const string WebsiteLabel = "webstack.example";
    public const string DonateUrl = "https://www.webstack.example/donate";
    public const string Author = "Alex Sample";
    public const string InstallRegisterEndpoint = "https://www.webstack.example/api/install/register";
    public const string InstallPingEndpoint = "https://www.webstack.example/api/install/ping";
    public const string InstallHeartbeatEndpoint = "https://www.webstack.example/api/install/heartbeat";
    public const string InstallUninstallEndpoint = "https://www.webstack.example/api/install/uninstall";
}
