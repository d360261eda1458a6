/*
 * Keeps one notification-area icon, using a hidden zero-size HwndSource whose hook receives the
 * shell callback and the TaskbarCreated broadcast. The constructor extracts the process icon,
 * fills the single NOTIFYICONDATA that every later Shell_NotifyIcon call reuses, and adds the
 * icon. If adding fails, a timer retries until it succeeds or reaches a limit. UpdateTooltip and
 * Notify modify that same struct and do nothing until the icon is added. Dispose removes the icon
 * and releases the icon handle and the window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Poodle.App.Services;

/// <summary>
/// Minimal notification-area icon (Shell_NotifyIcon — no extra packages): app icon,
/// tooltip, click to activate, right-click shows the menu. Messages arrive through an
/// HWND hook. No-ops safely if the tray isn't available (e.g.
/// headless), and re-adds itself if Explorer restarts (TaskbarCreated).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int NIM_ADD = 0x0;
    private const int NIM_MODIFY = 0x1;
    private const int NIM_DELETE = 0x2;
    private const int NIF_MESSAGE = 0x1;
    private const int NIF_ICON = 0x2;
    private const int NIF_TIP = 0x4;
    private const int NIF_INFO = 0x10;
    private const int WM_TRAY = 0x8001;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;
    private const int NIN_BALLOONUSERCLICK = 0x0405;
    private const int NIIF_INFO = 0x1;
    private const int NIIF_WARNING = 0x2;
    private const int NIIF_ERROR = 0x3;
    /// <summary>
    /// RegisterWindowMessage returns 0 on failure; WndProc checks for this so that message 0 is not
    /// taken for this broadcast.
    /// </summary>
    private static readonly int TaskbarCreated = RegisterWindowMessage("TaskbarCreated");

    private readonly HwndSource _source;
    private NOTIFYICONDATA _data;
    private nint _icon;
    private bool _added;
    private System.Windows.Threading.DispatcherTimer? _retry;
    private int _retries;
    private string? _balloonLink;

    public event EventHandler? Activated;
    public event Action<string?>? BalloonClicked;
    public event EventHandler? GaveUp;
    public ContextMenu? Menu { get; set; }
    public bool IsAdded => _added;

    public TrayIcon(string tooltip)
    {
        // This window exists only to receive messages: its handle goes into hWnd, so the shell
        // sends WM_TRAY callbacks to WndProc.
        _source = new HwndSource(new HwndSourceParameters("PoodleTray") { Width = 0, Height = 0, WindowStyle = 0 });
        _source.AddHook(WndProc);
        _icon = LoadAppIcon();
        // uID 1 together with hWnd identifies the icon in every later call; the tooltip is cut to
        // 127 characters so it fits the 128-char buffer with its terminator.
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _source.Handle,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAY,
            hIcon = _icon,
            szTip = Truncate(tooltip, 127),
            szInfo = string.Empty,
            szInfoTitle = string.Empty
        };

        _added = Shell_NotifyIcon(NIM_ADD, ref _data);

        // If the AppBar wasn't ready yet when we first tried, retry until it is (or
        // until the taskbar arrives, which also calls TryAdd via TaskbarCreated).
        if (!_added)
        {
            _retry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _retry.Tick += (_, _) =>
            {
                // Ticks every 2 seconds and stops after 15 failed attempts, about 30 s. If a
                // TaskbarCreated re-add succeeds in between, _added is set and the next tick stops
                // the timer without raising GaveUp.
                if (_added || TryAdd() || ++_retries >= 15)
                {
                    _retry?.Stop();
                    if (!_added)
                        GaveUp?.Invoke(this, EventArgs.Empty);
                }
            };
            _retry.Start();
        }
    }

    private bool TryAdd()
    {
        // Flags are reset because Notify leaves only NIF_INFO set, and an add with only that flag
        // would carry no icon, tooltip or callback.
        _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        _added = Shell_NotifyIcon(NIM_ADD, ref _data);
        return _added;
    }

    public void UpdateTooltip(string tooltip)
    {
        if (!_added)
            return;
        _data.szTip = Truncate(tooltip, 127);
        _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        Shell_NotifyIcon(NIM_MODIFY, ref _data);
    }

    public void Notify(string title, string message, int severity = 0, string? linkUrl = null)
    {
        if (!_added)
            return;
        // Only the latest balloon's link is kept; a newer Notify replaces it even if the earlier
        // balloon is clicked later.
        _balloonLink = linkUrl;
        // With only NIF_INFO set, this modify changes just the balloon and leaves the icon,
        // tooltip and callback alone; title and text are cut to 63 and 255 characters to fit the
        // 64- and 256-char buffers.
        _data.uFlags = NIF_INFO;
        _data.szInfoTitle = Truncate(title, 63);
        _data.szInfo = Truncate(message, 255);
        _data.dwInfoFlags = severity switch
        {
            2 => NIIF_ERROR,
            1 => NIIF_WARNING,
            _ => NIIF_INFO
        };
        Shell_NotifyIcon(NIM_MODIFY, ref _data);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == TaskbarCreated && TaskbarCreated != 0)
        {
            // After Explorer restarts the old icon is gone, so it is added again, and _added
            // reflects the outcome.
            TryAdd();
            return nint.Zero;
        }

        if (msg != WM_TRAY)
            return nint.Zero;

        // Shell_NotifyIcon callbacks must never throw.
        try
        {
            switch ((int)lParam)
            {
                case WM_LBUTTONUP:
                    Activated?.Invoke(this, EventArgs.Empty);
                    handled = true;
                    break;
                case NIN_BALLOONUSERCLICK:
                    BalloonClicked?.Invoke(_balloonLink);
                    // Cleared after one click, so any further balloon click passes null.
                    _balloonLink = null;
                    handled = true;
                    break;
                case WM_RBUTTONUP:
                    if (Menu is not null)
                    {
                        Menu.Placement = PlacementMode.MousePoint;
                        Menu.IsOpen = true;
                        System.Windows.Application.Current?.MainWindow?.Activate();
                        handled = true;
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Poodle.Core.Logging.PoodleLog.Error("Tray callback failed", ex);
            handled = true;
        }

        return nint.Zero;
    }

    private static nint LoadAppIcon()
    {
        try
        {
            // With a count of 1 the call returns how many icons it extracted; if ProcessPath is
            // null, the path falls back to Poodle.exe in the app directory.
            if (ExtractIconEx(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Poodle.exe"),
                              0, out var large, out var small, 1) > 0)
            {
                // The small icon is preferred and the unused large handle is destroyed. The
                // returned handle belongs to this instance and is destroyed in Dispose; any
                // failure yields zero.
                if (small != nint.Zero)
                {
                    if (large != nint.Zero)
                        DestroyIcon(large);
                    return small;
                }
                return large;
            }
        }
        catch { }
        return nint.Zero;
    }

    /// <summary>
    /// Keeps the first max characters, so a 200-character tooltip keeps 127; value must not be
    /// null.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length > max ? value[..max] : value;

    public void Dispose()
    {
        // The timer stops first so no TryAdd runs after removal. The icon is deleted before its
        // handle is destroyed, and the hook is removed before the window is disposed.
        _retry?.Stop();
        if (_added)
        {
            Shell_NotifyIcon(NIM_DELETE, ref _data);
            _added = false;
        }
        if (_icon != nint.Zero)
        {
            DestroyIcon(_icon);
            _icon = nint.Zero;
        }
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    /// <summary>
    /// Sequential Unicode layout that mirrors the shell struct. SizeConst fixes the inline buffer
    /// sizes, and cbSize, taken from Marshal.SizeOf, tells the shell how large a struct it was
    /// given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int ExtractIconEx(string file, int index, out nint large, out nint small, int count);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);
}
