/*
 * Puts the launcher into the notification area through a hidden zero-size window that receives the
 * shell's callback messages. The constructor only prepares that window, the icon and the tip;
 * nothing appears until Visible is set to true, and the icon is removed again by setting it false
 * or by Dispose. A left click or double click runs the show action, and a right click opens a menu
 * that runs show or exit. A TaskbarCreated broadcast re-adds the icon if it was showing, and
 * ShowBalloon does nothing while the icon is not added.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Ro3Emu.Launcher;

/// <summary>
/// A notification-area icon with a two-item menu (Show / Exit) and a balloon tip.
/// </summary>
/// <remarks>
/// Hand-rolled Shell_NotifyIcon rather than a WinForms NotifyIcon, so the handful of Win32 calls are done directly
/// and no extra framework is required.
/// </remarks>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// One above WM_APP (0x8000), so it cannot collide with system messages; the shell sends it
    /// back as uCallbackMessage with the mouse event in lParam.
    /// </summary>
    private const int WM_APP_TRAY = 0x8001;
    private const int WM_LBUTTONUP = 0x202;
    private const int WM_RBUTTONUP = 0x205;
    private const int WM_LBUTTONDBLCLK = 0x203;

    /// <summary>
    /// Shell_NotifyIcon commands, NOTIFYICONDATA field flags, and menu flags used with the Win32
    /// calls below.
    /// </summary>
    private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 16;
    private const uint MF_STRING = 0;
    private const uint TPM_RIGHTBUTTON = 2, TPM_RETURNCMD = 256;
    private const int CmdShow = 1, CmdExit = 2;

    private readonly HwndSource _window;
    private readonly System.IntPtr _icon;
    private readonly Action _show;
    private readonly Action _exit;
    private readonly uint _taskbarCreated;
    private readonly string _tip;
    private bool _added;

    public TrayIcon(string exePath, string tip, Action show, Action exit)
    {
        _show = show;
        _exit = exit;

        // Nothing is shown for this window; it exists so the shell has an HWND to post tray
        // messages to, and WndProc receives them.
        _window = new HwndSource(new HwndSourceParameters("Ro3EmuLauncherTray") { Width = 0, Height = 0, WindowStyle = 0 });
        _window.AddHook(WndProc);

        // The exe's own icon serves the tray as well; IDI_APPLICATION keeps the icon non-null if that ever fails.
        _icon = ExtractIcon(System.IntPtr.Zero, exePath, 0);

        // ExtractIcon returns zero when the file has no icons and 1 when it is not an icon-bearing
        // file, so both count as failure.
        if (_icon == System.IntPtr.Zero || _icon == new System.IntPtr(1))
        {
            _icon = LoadIcon(System.IntPtr.Zero, new System.IntPtr(32512));
        }

        // When explorer restarts it forgets every tray icon and announces itself; without re-adding, the icon would
        // permanently vanish after the first crash of the shell.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        _tip = tip;
    }

    public bool Visible
    {
        get => _added;
        set
        {
            if (value == _added)
            {
                return;
            }

            // Every call builds the same hWnd and uID pair, which is how the shell identifies this
            // icon for add, modify and delete.
            var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);

            // _added follows what the shell accepted, so a refused NIM_ADD leaves the icon
            // reported as hidden.
            _added = value && Shell_NotifyIcon(NIM_ADD, ref data);

            if (!value)
            {
                Shell_NotifyIcon(NIM_DELETE, ref data);
            }
        }
    }

    /// <summary>Shows a balloon tip.</summary>
    public void ShowBalloon(string title, string text)
    {
        if (!_added)
        {
            return;
        }

        // With only NIF_INFO set, NIM_MODIFY changes the balloon and leaves the icon and tip as
        // they are.
        var data = Data(NIF_INFO);
        data.szInfoTitle = title;
        data.szInfo = text;
        // In milliseconds; this field shares storage with the version value in the native struct.
        data.uTimeoutOrVersion = 4000;

        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    private NOTIFYICONDATA Data(int flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _window.Handle,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WM_APP_TRAY,
        hIcon = _icon,
        szTip = _tip,
        szInfo = "",
        szInfoTitle = "",
    };

    private nint WndProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
    {
        if (msg == WM_APP_TRAY)
        {
            // Without a declared notify version, the low word of lParam carries the mouse message
            // itself, for example 0x205 for a right-button release.
            var mouse = lParam.ToInt32() & 0xFFFF;

            if (mouse is WM_LBUTTONUP or WM_LBUTTONDBLCLK)
            {
                _show();
            }
            else if (mouse == WM_RBUTTONUP)
            {
                ShowMenu();
            }

            handled = true;
        }
        else if (msg == (int)_taskbarCreated && _added)
        {
            // Clearing the flag first stops the setter's early return, so it really issues NIM_ADD
            // again to the restarted shell.
            _added = false;
            Visible = true;
        }

        return System.IntPtr.Zero;
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();

        AppendMenu(menu, MF_STRING, CmdShow, "Show launcher");
        AppendMenu(menu, MF_STRING, CmdExit, "Exit");

        GetCursorPos(out var point);

        // Has to be foreground for the menu to dismiss on an outside click.
        SetForegroundWindow(_window.Handle);

        // TPM_RETURNCMD makes the call return the chosen id, or 0 when the menu is dismissed,
        // instead of posting WM_COMMAND.
        var choice = TrackPopupMenu(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD, point.X, point.Y, 0, _window.Handle, System.IntPtr.Zero);

        // The menu is destroyed before the chosen action runs.
        DestroyMenu(menu);

        if (choice == CmdShow)
        {
            _show();
        }
        else if (choice == CmdExit)
        {
            _exit();
        }
    }

    public void Dispose()
    {
        // Removes the icon before the window goes, since the shell addresses the icon by this
        // window's handle.
        Visible = false;
        _window.Dispose();

        if (_icon != System.IntPtr.Zero)
        {
            DestroyIcon(_icon);
        }
    }

    /// <summary>
    /// Field order and fixed string sizes follow the native layout; cbSize tells the shell which
    /// version of the struct it receives, and longer strings are cut to fit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public System.IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public System.IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public System.Guid guidItem;
        public System.IntPtr hBalloonIcon;
    }

    private struct POINT { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern System.IntPtr ExtractIcon(System.IntPtr instance, string file, int index);

    [DllImport("user32.dll")]
    private static extern System.IntPtr LoadIcon(System.IntPtr instance, System.IntPtr name);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(System.IntPtr icon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern System.IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(System.IntPtr menu, uint flags, int id, string text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(System.IntPtr menu, uint flags, int x, int y, int reserved, System.IntPtr hwnd, System.IntPtr rect);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(System.IntPtr menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(System.IntPtr hwnd);
}
