/*
 * Enumerates thirteen page identifiers; Dashboard, listed first, has underlying value zero.
 */
namespace Poodle.App.ViewModels;

public enum Page
{
    Dashboard,
    Php,
    Logs,
    Info,
    Tools,
    Frameworks,
    PublicServer,
    Projects,
    VirtualHosts,
    Notifications,
    Settings,
    Databases,
    Terminal,
}
