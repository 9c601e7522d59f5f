/*
 * Hosts the app's root frame in a window whose native handle is subclassed through comctl32. The
 * subclass passes tray-icon messages to Platform.TrayIcon, swallows maximize gestures when the
 * presenter disallows maximizing, and enforces a DPI-scaled minimum size. The constructor opens
 * UIPI filters for drag-and-drop messages and draws content into the title bar. It applies theme
 * and font preferences and then navigates to the splash page. Title bar row height and caption
 * column width are resynced from AppWindow.TitleBar, and caption button colors follow the frame's
 * actual theme.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Windows.Graphics;
using WinRT.Interop;

namespace Prisalin.App;

public sealed partial class MainWindow : Window
{
    public Microsoft.UI.Xaml.Controls.Frame AppFrame => RootFrame;

    /// <summary>窗口置顶状态（内存态；重启恢复为 false）。</summary>
    private bool _alwaysOnTop;

    // ==================== 窗口最小尺寸钩子 ====================
    private const int MinWidthDip  = 360;
    /// <summary>
    /// Sizes in device-independent pixels; MinSizeSubclass converts them to physical pixels for the
    /// window's current DPI.
    /// </summary>
    private const int MinHeightDip = 560;
    private const uint WM_GETMINMAXINFO = 0x0024;
    /// <summary>
    /// Messages with this ID reach MinSizeSubclass and are offered to
    /// Platform.TrayIcon.HandleMessage before any other check.
    /// </summary>
    private const uint WM_TRAYICON = 0x0401; // WM_USER + 1

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    /// <summary>
    /// Field order follows the Win32 MINMAXINFO layout so that PtrToStructure and StructureToPtr
    /// read and write the right offsets; only ptMinTrackSize is changed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint hWnd);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc cb, uint id, nint refData);
    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    private void HookMinWindowSize()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            // The delegate is kept in a field so it stays reachable while native code calls it; a
            // delegate held only in a local could be collected while still registered.
            _minSizeSubclassProc = MinSizeSubclass;
            // Subclass ID 1 with no reference data; the return value is not checked, so a failed
            // install leaves no tray handling, minimum size or maximize blocking.
            SetWindowSubclass(hwnd, _minSizeSubclassProc, 1u, nint.Zero);
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] HookMinWindowSize error: {ex}"); }
    }

    /// <summary>
    /// Also false when the presenter is not an OverlappedPresenter, which makes the subclass block
    /// maximize gestures.
    /// </summary>
    private bool IsMaximizable => AppWindow.Presenter is OverlappedPresenter p && p.IsMaximizable;

    private SubclassProc? _minSizeSubclassProc;
    private const uint WM_NCLBUTTONDBLCLK = 0x00A3;
    private const uint WM_SYSCOMMAND = 0x0112;
    private const int HTCAPTION = 2;
    private const int SC_MAXIMIZE = 0xF030;

    private nint MinSizeSubclass(nint hWnd, uint uMsg, nint wParam, nint lParam, uint uIdSubclass, nint dwRefData)
    {
        // When HandleMessage returns false the message falls through to the checks below and
        // finally to DefSubclassProc.
        if (uMsg == WM_TRAYICON && Platform.TrayIcon.HandleMessage(wParam, lParam))
            return nint.Zero;

        if (!IsMaximizable)
        {
            // Returning zero here stops a caption double-click from maximizing the window.
            if (uMsg == WM_NCLBUTTONDBLCLK && wParam.ToInt32() == HTCAPTION)
                return nint.Zero;

            // The low four bits of wParam are masked off before the comparison, so for example
            // 0xF032 becomes 0xF030 and still counts as maximize.
            if (uMsg == WM_SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == SC_MAXIMIZE)
                return nint.Zero;
        }

        if (uMsg == WM_GETMINMAXINFO)
        {
            // A DPI of 0 falls back to scale 1.0. At 144 DPI the scale is 1.5, so the minimum
            // track size becomes 540 by 840 physical pixels.
            var dpi  = GetDpiForWindow(hWnd);
            var scale = dpi == 0 ? 1.0 : dpi / 96.0;
            var mm = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            mm.ptMinTrackSize.X = (int)(MinWidthDip  * scale);
            mm.ptMinTrackSize.Y = (int)(MinHeightDip * scale);
            // The edited struct is written back into the system-supplied buffer, and returning
            // zero marks the message as handled.
            Marshal.StructureToPtr(mm, lParam, false);
            return nint.Zero;
        }
        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilter(uint message, uint dwFlag);

    private const uint WM_DROPFILES = 0x0233;
    private const uint WM_COPYDATA = 0x004A;
    private const uint WM_COPYGLOBALDATA = 0x0049;
    private const uint MSGFLT_ADD = 1;

    private delegate nint SubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam,
                                       uint uIdSubclass, nint dwRefData);

    /// <summary>
    /// 让本窗口支持跨权限级别的拖放：UIPI 默认会屏蔽权限级别低的进程（如
    /// 当前以管理员运行的 Prisalin）向本进程投递拖放/数据消息，导致管理员权限运行时
    /// 资源管理器拖过来的文件无反应。因此用 ChangeWindowMessageFilter 把
    /// WM_DROPFILES / WM_COPYDATA / WM_COPYGLOBALDATA 放行（MSGFLT_ADD）。
    /// </summary>
    private void AllowDragDropAcrossElevation()
    {
        try
        {
            // Each failure is logged with its Win32 error code and the loop continues, so one
            // rejected message does not stop the others from being allowed.
            foreach (var msg in new[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
            {
                if (!ChangeWindowMessageFilter(msg, MSGFLT_ADD))
                    Console.WriteLine($"[MainWindow] ChangeWindowMessageFilter failed for 0x{msg:X4}: {Marshal.GetLastWin32Error()}");
            }
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] AllowDragDropAcrossElevation error: {ex}"); }
    }

    // ==================== 构造 ====================

    public MainWindow()
    {
        InitializeComponent();
        TrySetIcon();

        HookMinWindowSize();
        AllowDragDropAcrossElevation();
        // Together with SetTitleBar, this makes the XAML DragRegion act as the draggable caption
        // area over app-drawn content.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);

        // Called once now and again whenever size or visibility changes, because those changes can
        // alter the title bar height and right inset.
        SyncTitleBarMetrics();
        AppWindow.Changed += (_, args) =>
        {
            if (args.DidSizeChange || args.DidVisibilityChange) SyncTitleBarMetrics();
        };

        RootGrid.RequestedTheme = Platform.ThemeManager.ToTheme(Platform.ThemeManager.Current);
        // Brushes are dark when the theme is explicitly Dark, or when it is Default and the
        // application theme is Dark.
        Platform.ThemeManager.SyncBrushes(RootGrid.RequestedTheme == ElementTheme.Dark
            || (RootGrid.RequestedTheme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Dark));

        // 应用持久化的字号偏好（必须先于 SplashPage 导航）。
        Platform.FontSizePreference.Apply();

        ApplyTitleBarTheme();
        // Brushes and caption colors are recomputed whenever the frame's effective theme changes
        // at runtime.
        RootFrame.ActualThemeChanged += (_, _) =>
        {
            Platform.ThemeManager.SyncBrushes(RootFrame.ActualTheme == ElementTheme.Dark);
            ApplyTitleBarTheme();
        };

        RootFrame.Navigate(typeof(Views.SplashPage));

        Activated += OnActivated;
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Every activation state other than Deactivated counts as active.
        Platform.NotificationService.SetWindowActive(
            args.WindowActivationState != WindowActivationState.Deactivated);
    }

    /// <summary>Restore window from tray, bring to foreground, and activate.</summary>
    public void RestoreAndActivate()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            // The window is restored and brought forward through Win32 before the WinUI Activate
            // call; the results of ShowWindow and SetForegroundWindow are ignored.
            ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
            Activate();
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] RestoreAndActivate error: {ex}"); }
    }

    /// <summary>Open a specific chat triggered by notification click.</summary>
    public void OpenChatFromNotification(long peerId, int type)
    {
        try
        {
            // The request takes effect only after the frame has navigated to MainShellPage; while
            // another page is shown it is dropped without notice.
            if (RootFrame.Content is Views.MainShellPage shell)
                shell.OpenChatFromExternal(peerId, type);
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] OpenChatFromNotification error: {ex}"); }
    }

    // ==================== 标题栏 ====================

    private void SyncTitleBarMetrics()
    {
        try
        {
            // TitleBar metrics are in physical pixels and XAML uses DIPs, so both are divided by
            // the scale; for example, a height of 48 at 150% becomes 32.
            var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
            var scale = dpi == 0 ? 1.0 : dpi / 96.0;

            var titleBar = AppWindow.TitleBar;

            // A zero height or zero inset leaves the existing XAML size unchanged.
            if (titleBar.Height > 0)
                TitleBarRowDef.Height = new GridLength(titleBar.Height / scale);

            var rightDip = titleBar.RightInset / scale;
            if (rightDip > 0)
                CaptionButtonsColumn.Width = new GridLength(rightDip);
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] SyncTitleBarMetrics error: {ex}"); }
    }

    public void ApplyTitleBarTheme()
    {
        try
        {
            var tb = AppWindow.TitleBar;
            var isDark = RootFrame.ActualTheme == ElementTheme.Dark;

            // Transparent backgrounds let the app-drawn title bar show through behind the caption
            // buttons.
            tb.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            tb.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;

            tb.ButtonForegroundColor = isDark
                ? Windows.UI.Color.FromArgb(0xFF, 0xE9, 0xED, 0xEF)
                : Windows.UI.Color.FromArgb(0xFF, 0x11, 0x1B, 0x21);
            tb.ButtonInactiveForegroundColor = isDark
                ? Windows.UI.Color.FromArgb(0xFF, 0x86, 0x96, 0xA0)
                : Windows.UI.Color.FromArgb(0xFF, 0x66, 0x77, 0x81);

            tb.ButtonHoverBackgroundColor = isDark
                ? Windows.UI.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)
                : Windows.UI.Color.FromArgb(0x14, 0x00, 0x00, 0x00);
            // Hover and pressed states reuse the active foreground, so only their translucent
            // backgrounds differ.
            tb.ButtonHoverForegroundColor = tb.ButtonForegroundColor;

            tb.ButtonPressedBackgroundColor = isDark
                ? Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)
                : Windows.UI.Color.FromArgb(0x22, 0x00, 0x00, 0x00);
            tb.ButtonPressedForegroundColor = tb.ButtonForegroundColor;
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] ApplyTitleBarTheme error: {ex}"); }
    }

    // ==================== 窗口置顶按钮 ====================

    private void OnPinClick(object sender, RoutedEventArgs e)
    {
        // The flag flips before the presenter is updated, so the icon and tooltip follow the new
        // flag even when the presenter is not overlapped or the call throws.
        _alwaysOnTop = !_alwaysOnTop;

        try
        {
            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.IsAlwaysOnTop = _alwaysOnTop;
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] pin toggle error: {ex}"); }

        // Both resource keys must exist and hold brushes, because these casts run outside the try
        // block.
        PinIcon.Foreground = _alwaysOnTop
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["BrandBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];

        PinButton.Background = _alwaysOnTop
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(0x22, 0x25, 0xD3, 0x66))
            : new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Microsoft.UI.Colors.Transparent);

        // The tooltip names the action the next click will perform.
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(PinButton,
            _alwaysOnTop ? "取消置顶" : "窗口置顶");
    }

    // ==================== 辅助方法 ====================

    private void TrySetIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Prisalin.ico");
            // When the file is missing the window keeps its default icon and nothing is logged.
            if (File.Exists(iconPath))
                AppWindow.SetIcon(iconPath);
        }
        catch (Exception ex) { Console.WriteLine($"[MainWindow] SetIcon error: {ex}"); }
    }
}
