namespace Poodle.Core.Models;

/// <summary>
/// Starting and Stopping are transitional states between Stopped and Running.
/// </summary>
public enum ServiceState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}
