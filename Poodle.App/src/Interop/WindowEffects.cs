using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Poodle.App.Interop;

/// <summary>
/// Full screen for the main window (F11), and the Mica frame the UseMica setting asks for. The
/// taskbar is hidden while full screen lasts, because a maximized borderless window still leaves an
/// always-on-top taskbar over its bottom edge; App restores the taskbar on exit, since a hidden one
/// would otherwise outlive Poodle.
/// </summary>
public static class WindowEffects
{
    private const int SwHide = 0;
    private const int SwShow = 5;
    private const int SystemBackdropType = 38;
    private const int NoBackdrop = 1;
    private const int MicaBackdrop = 2;

    private static (WindowStyle Style, WindowState State, ResizeMode Resize)? _before;

    public static bool FullScreen => _before is not null;

    /// <summary>Enters full screen or goes back to the window as it was before.</summary>
    public static void ToggleFullScreen(Window window)
    {
        if (_before is { } before)
        {
            RestoreTaskbar();
            window.WindowStyle = before.Style;
            window.ResizeMode = before.Resize;
            window.WindowState = before.State;
            return;
        }

        _before = (window.WindowStyle, window.WindowState, window.ResizeMode);
        // A maximized window only takes the new style after it is restored and maximized again.
        window.WindowState = WindowState.Normal;
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowState = WindowState.Maximized;
        SetTaskbar(SwHide);
    }

    /// <summary>
    /// Windows 11's Mica backdrop (the UseMica setting) behind the window's frame; older Windows
    /// does not know the attribute and keeps its plain frame.
    /// </summary>
    public static void SetMica(Window window, bool on)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;
        int type = on ? MicaBackdrop : NoBackdrop;
        DwmSetWindowAttribute(handle, SystemBackdropType, ref type, sizeof(int));
    }

    public static void RestoreTaskbar()
    {
        _before = null;
        SetTaskbar(SwShow);
    }

    private static void SetTaskbar(int command)
    {
        var taskbar = FindWindow("Shell_TrayWnd", null);
        if (taskbar != nint.Zero) ShowWindow(taskbar, command);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);
}
