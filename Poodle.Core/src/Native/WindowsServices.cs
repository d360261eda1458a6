using System.Runtime.InteropServices;

namespace Poodle.Core.Native;

/// <summary>
/// Asks the Windows service manager which process runs a named service, so a port held by an
/// installed MySQL or Tomcat service is named as that service rather than as a bare process.
/// </summary>
internal static class WindowsServices
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;

    /// <summary>The process id of the running service, or 0 when it is not installed or not running.</summary>
    public static int ProcessIdOf(string serviceName)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) return 0;
        try
        {
            var service = OpenService(manager, serviceName, ServiceQueryStatus);
            if (service == IntPtr.Zero) return 0;
            try
            {
                return QueryServiceStatusEx(service, ScStatusProcessInfo, out var status,
                    Marshal.SizeOf<SERVICE_STATUS_PROCESS>(), out _)
                    ? (int)status.ProcessId
                    : 0;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS_PROCESS
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode;
        public uint CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level, out SERVICE_STATUS_PROCESS status,
        int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
