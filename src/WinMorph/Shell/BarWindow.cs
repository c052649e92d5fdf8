using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace WinMorph.Shell;

/// <summary>One bar on one edge of one monitor: borderless, topmost, out of Alt+Tab, registered as an
/// app bar so the work area shrinks by its thickness. Steps aside while a full-screen window covers
/// its monitor.</summary>
internal sealed class BarWindow : Window
{
    public Edge Edge { get; }
    public int MonitorIndex { get; }

    /// <summary>Explorer came back (TaskbarCreated): the app bar is registered again.</summary>
    public event Action? ExplorerRestarted;
    /// <summary>Monitors, DPI or the work area changed.</summary>
    public event Action? DisplayChanged;

    static readonly uint taskbarCreated = W32.RegisterWindowMessage("TaskbarCreated");
    static readonly uint appBarMsg = W32.RegisterWindowMessage("WinMorphAppBar");
    static readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;

    readonly double thickness;
    IntPtr hwnd;
    bool registered, full;
    W32.RECT monitor, lastWork;

    // flags: reserved, the shell passes 0
    public BarWindow(Edge edge, double thickness, bool blur, uint flags, int monitorIndex)
    {
        Edge = edge;
        MonitorIndex = monitorIndex;
        this.thickness = thickness;
        Title = "WinMorph";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        RenderGuard.Watch(this);
        SourceInitialized += (_, _) =>
        {
            hwnd = new WindowInteropHelper(this).Handle;
            // out of Alt+Tab, never takes the focus from the app in front
            W32.SetWindowLong(hwnd, W32.GWL_EXSTYLE, W32.GetWindowLong(hwnd, W32.GWL_EXSTYLE) | W32.WS_EX_TOOLWINDOW | W32.WS_EX_NOACTIVATE);
            HwndSource.FromHwnd(hwnd).AddHook(WndProc);
            if (blur) W32.SetBlur(hwnd, 3, 0);   // blur behind: the Win7 glass
            Place();
        };
        Closed += (_, _) =>
        {
            if (!registered) return;
            var abd = new W32.APPBARDATA { cbSize = Marshal.SizeOf<W32.APPBARDATA>(), hWnd = hwnd };
            W32.SHAppBarMessage(W32.ABM_REMOVE, ref abd);
            registered = false;
        };
    }

    /// <summary>Registers the app bar if needed, reserves the strip on its edge and moves the window
    /// there. Safe to call again at any time.</summary>
    public void Place()
    {
        if (hwnd == IntPtr.Zero) return;
        IntPtr mon = MonitorHandle();
        monitor = W32.Monitor(mon, out double scale).rcMonitor;
        int px = (int)Math.Round(thickness * scale);
        var abd = new W32.APPBARDATA { cbSize = Marshal.SizeOf<W32.APPBARDATA>(), hWnd = hwnd, uEdge = (uint)Edge, rc = monitor };
        if (!registered)
        {
            abd.uCallbackMessage = appBarMsg;
            registered = W32.SHAppBarMessage(W32.ABM_NEW, ref abd) != UIntPtr.Zero;
        }
        Strip(ref abd.rc, px);
        W32.SHAppBarMessage(W32.ABM_QUERYPOS, ref abd);
        // the system may have moved the strip past other bars: keep our thickness from its outer side
        Strip(ref abd.rc, px);
        W32.SHAppBarMessage(W32.ABM_SETPOS, ref abd);
        var r = abd.rc;
        W32.SetWindowPos(hwnd, W32.HWND_TOPMOST, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, W32.SWP_NOACTIVATE);
        lastWork = W32.Monitor(mon, out _).rcWork;
    }

    IntPtr MonitorHandle()
    {
        var mons = W32.Monitors();
        return mons[Math.Min(MonitorIndex, mons.Count - 1)];
    }

    void Strip(ref W32.RECT r, int px)
    {
        switch (Edge)
        {
            case Edge.Left: r.Right = r.Left + px; break;
            case Edge.Top: r.Bottom = r.Top + px; break;
            case Edge.Right: r.Left = r.Right - px; break;
            default: r.Top = r.Bottom - px; break;
        }
    }

    /// <summary>Hides the bar while the front window of another app covers this whole monitor, and
    /// brings it back (placed again) when that ends. Called every second, so cheap.</summary>
    public void CheckFullscreen()
    {
        if (hwnd == IntPtr.Zero) return;
        bool now = Covered(W32.GetForegroundWindow());
        if (now == full) return;
        full = now;
        if (full) Hide();
        else { Show(); Place(); }
    }

    bool Covered(IntPtr fg)
    {
        if (fg == IntPtr.Zero) return false;
        W32.GetWindowThreadProcessId(fg, out uint pid);
        if (pid == ownPid) return false;
        if (W32.ClassOf(fg) is "Progman" or "WorkerW") return false;
        return W32.GetWindowRect(fg, out var r) && r.Left <= monitor.Left && r.Top <= monitor.Top
            && r.Right >= monitor.Right && r.Bottom >= monitor.Bottom;
    }

    /// <summary>An element's rectangle on the screen, in DIPs: the anchor for menus and flyouts.</summary>
    public Rect ScreenRectOf(FrameworkElement el)
    {
        var m = PresentationSource.FromVisual(el)?.CompositionTarget.TransformToDevice ?? Matrix.Identity;
        var p = el.PointToScreen(new Point(0, 0));
        return new Rect(p.X / m.M11, p.Y / m.M22, el.ActualWidth, el.ActualHeight);
    }

    IntPtr WndProc(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == (int)taskbarCreated)
        {
            // a new explorer knows no app bars: register again
            registered = false;
            Place();
            ExplorerRestarted?.Invoke();
        }
        else if (msg == (int)appBarMsg)
        {
            if ((int)w == W32.ABN_POSCHANGED) Place();
            else if ((int)w == W32.ABN_FULLSCREENAPP) CheckFullscreen();
        }
        else if (msg == W32.WM_DISPLAYCHANGE || msg == W32.WM_DPICHANGED)
            DisplayChanged?.Invoke();
        else if (msg == W32.WM_SETTINGCHANGE && (int)w == W32.SPI_SETWORKAREA && WorkAreaMoved())
            DisplayChanged?.Invoke();
        return IntPtr.Zero;
    }

    /// <summary>Our own SETPOS changes the work area too; only a change we did not place counts.</summary>
    bool WorkAreaMoved()
    {
        var work = W32.Monitor(MonitorHandle(), out _).rcWork;
        bool moved = work.Left != lastWork.Left || work.Top != lastWork.Top || work.Right != lastWork.Right || work.Bottom != lastWork.Bottom;
        lastWork = work;
        return moved;
    }
}
