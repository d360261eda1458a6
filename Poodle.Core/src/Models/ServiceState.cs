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
    Error,
    /// <summary>The process is alive but no longer answers on its port.</summary>
    Degraded
}
