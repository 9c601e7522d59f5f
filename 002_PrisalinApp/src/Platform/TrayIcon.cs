/*
 * Registers one notification-area icon for the main window through Shell_NotifyIconW and routes
 * its mouse callbacks to a stored click action. Create builds the icon data once and keeps it in
 * _data. Remove reuses that same data, matched by window handle and uID, to delete the icon at
 * process exit. The window calls HandleMessage for each tray callback message, and the action runs
 * only on a left-button release or double-click.
 */
using System.Runtime.InteropServices;

namespace Prisalin.App.Platform;

/// <summary>
/// Notification-area icon (Shell_NotifyIcon). Its callback message is WM_USER + 1, which the main
/// window's subclass passes to <see cref="HandleMessage"/>; a click restores the window.
/// </summary>
public static class TrayIcon
{
    private const uint WM_TRAYICON = 0x0401; // WM_USER + 1, as in MainWindow
    private const uint NIM_ADD = 0, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4;
    private const uint WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10, LR_DEFAULTSIZE = 0x40;
    private static readonly nint IDI_APPLICATION = 32512;

    /// <summary>
    /// Field order and string sizes follow the Win32 NOTIFYICONDATAW layout. cbSize, set from this
    /// struct's marshalled size, tells the shell which layout to read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint dwMessage, ref NOTIFYICONDATAW lpData);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint hInst, string name, uint type, int cx, int cy, uint fuLoad);
    [DllImport("user32.dll")]
    private static extern nint LoadIconW(nint hInstance, nint lpIconName);

    private static NOTIFYICONDATAW? _data;
    private static Action? _onClick;

    /// <summary>Adds the icon once; <paramref name="onClick"/> runs on a left click or double-click.</summary>
    public static void Create(nint hwnd, Action onClick)
    {
        // _data is set only after the shell accepts the icon, so a failed add leaves it null and a
        // later call tries again.
        if (_data != null) return;
        _onClick = onClick;
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Prisalin.ico");
            // The icon falls back to the stock application icon when the file is missing or fails
            // to load.
            var icon = File.Exists(iconPath) ? LoadImageW(0, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE) : 0;
            var data = new NOTIFYICONDATAW
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
                hWnd = hwnd,
                uID = 1,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_TRAYICON,
                hIcon = icon != 0 ? icon : LoadIconW(0, IDI_APPLICATION),
                szTip = "Prisalin",
                szInfo = "",
                szInfoTitle = "",
            };
            // On failure neither _data nor the exit handler is set, but the click action is kept.
            if (!Shell_NotifyIconW(NIM_ADD, ref data))
            {
                Console.WriteLine("[TrayIcon] Shell_NotifyIcon add failed");
                return;
            }
            _data = data;
            // Without this the icon stays in the tray after exit until the mouse passes over it.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Remove();
        }
        catch (Exception ex) { Console.WriteLine($"[TrayIcon] create error: {ex}"); }
    }

    /// <summary>Returns true when the tray message was a click it handled.</summary>
    public static bool HandleMessage(nint wParam, nint lParam)
    {
        // The mouse message arrives in the low word of lParam. Right clicks, moves and other
        // messages return false.
        var mouseMsg = (uint)(lParam.ToInt64() & 0xFFFF);
        if (mouseMsg != WM_LBUTTONUP && mouseMsg != WM_LBUTTONDBLCLK) return false;
        _onClick?.Invoke();
        return true;
    }

    private static void Remove()
    {
        // Does nothing if the icon was never added. Clearing _data afterwards makes a second call
        // do nothing.
        if (_data is not { } data) return;
        Shell_NotifyIconW(NIM_DELETE, ref data);
        _data = null;
    }
}
