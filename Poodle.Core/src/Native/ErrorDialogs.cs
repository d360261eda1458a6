using System.Runtime.InteropServices;

namespace Poodle.Core.Native;

/// <summary>
/// Turns off Windows' modal error boxes ("No disk", "program has stopped working") for Poodle
/// and, because the mode is inherited, for the servers it starts: a box nobody sees would
/// otherwise stall a probe or keep a crashed server's port held until someone clicks it.
/// </summary>
public static class ErrorDialogs
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;

    public static void Suppress()
    {
        if (!OperatingSystem.IsWindows()) return;
        SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
        // The thread mode is separate and wins on this thread, so both are set.
        SetThreadErrorMode(SemFailCriticalErrors | SemNoOpenFileErrorBox, out _);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadErrorMode(uint newMode, out uint oldMode);
}
