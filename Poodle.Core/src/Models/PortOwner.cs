namespace Poodle.Core.Models;

/// <summary>
/// Who currently holds a TCP port. An immutable value; <see cref="IsFree"/> means no process was
/// found holding the port.
/// </summary>
public readonly record struct PortOwner(
    int Port,
    int ProcessId,
    string ProcessName,
    string? ExecutablePath)
{
    /// <summary>A port nobody is listening on.</summary>
    public bool IsFree => ProcessId == 0;

    /// <summary>A stand-in for a free port; <see cref="IsFree"/> is true.</summary>
    public static PortOwner Free(int port) => new(port, 0, string.Empty, null);
}
