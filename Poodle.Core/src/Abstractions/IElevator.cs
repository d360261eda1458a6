namespace Poodle.Core.Abstractions;

/// <summary>
/// Runs a command with administrator rights. Callers that need the hosts file, the firewall or a
/// privileged port go through this so a declined prompt comes back as false instead of an exception.
/// </summary>
public interface IElevator
{
    bool IsElevated { get; }
    Task<bool> RunElevatedAsync(string fileName, string arguments, CancellationToken ct = default);
}
