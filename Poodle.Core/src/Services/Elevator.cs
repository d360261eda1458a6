using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Poodle.Core.Abstractions;

namespace Poodle.Core.Services;

/// <summary>
/// Runs a command with Windows elevation and waits for it to finish.
///
/// Used where Poodle genuinely cannot help itself: Apache will not bind port 80 or 443 for a normal user, and
/// writing the hosts file is always an elevated act. Asking once per run is the correct behaviour, not an
/// inconvenience -- making Poodle permanently elevated would be a far worse trade.
///
/// Declining is a normal result, never an exception: a UAC prompt the user dismisses reports
/// <see cref="Win32Exception"/> with error 1223, which is turned into a plain false.
/// </summary>
public sealed class Elevator : IElevator
{
    /// <summary>
    /// Elevation is checked once per instance and reused.
    /// </summary>
    private readonly Lazy<bool> _isElevated = new(() =>
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    });

    /// <summary>True when Poodle itself is already running elevated, in which case prompting is needless.</summary>
    public bool IsElevated => _isElevated.Value;

    /// <summary>
    /// Launches <paramref name="fileName"/> elevated, waits, and reports whether it exited cleanly.
    /// Returns false when the user declines the prompt rather than throwing.
    /// </summary>
    public async Task<bool> RunElevatedAsync(string fileName, string arguments, CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true, // required for the runas verb to take effect
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using Process? process = Process.Start(psi);
            // Process.Start can return null when no new process was started.
            if (process is null)
            {
                return false;
            }

            // On cancellation the OperationCanceledException reaches the caller, and the elevated
            // process keeps running.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            // Only an exit code of 0 counts as success.
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            // ERROR_CANCELLED (1223) when the user dismisses the UAC prompt. Not exceptional.
            return false;
        }
    }
}
