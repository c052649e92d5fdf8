using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>Live list of open windows (taskbar-style): hooks shell events so it updates on open,
/// close, retitle and focus changes; a slow poll catches the rest.</summary>
public sealed class WindowTracker : IDisposable
{
    readonly Dispatcher ui;
    readonly DispatcherTimer debounce;
    readonly DispatcherTimer poll;
    readonly W32.WinEventProc proc;
    readonly ShellTheme theme;
    /// <summary>Window we last styled as active, so a focus change only restyles that one and the new one.</summary>
    nint lastStyledActive;
    /// <summary>Handles of our own windows that may be shown.</summary>
    public static readonly HashSet<nint> OwnApps = new();
    /// <summary>Executable path each of our own windows stands for, registered through StandsFor.</summary>
    static readonly Dictionary<nint, string> ownAs = new();

    readonly bool styleFrames;

    /// <summary>Raised when the list of windows, a title or a minimized state changed.</summary>
    public event Action? Changed;
    /// <summary>Display name of the window's app.</summary>
    public string NameOf(WinInfo w) => w.AppName;

    /// <summary>Current foreground window.</summary>
    public nint Foreground { get; private set; }
    public List<WinInfo> Windows { get; private set; } = new();
    /// <summary>Live-preview mode: no hooks, fixed set of demo windows.</summary>
    public static WindowTracker Demo(ShellTheme theme) => new(theme, demoWindows: 4);

    readonly List<nint> hooks = new();
    readonly Dictionary<nint, ImageSource?> iconCache = new();
    /// <summary>
    /// Path and app id are looked up once per handle. Entries are dropped together with iconCache,
    /// whose keys match, because Refresh calls GetIcon for every window it lists.
    /// </summary>
    readonly Dictionary<nint, (string? ExePath, string? AppId)> identity = new();
    /// <summary>
    /// Index 0 is the most recently focused window.
    /// </summary>
    readonly List<nint> mru = new();
    readonly HashSet<nint> styled = new();
    readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;

    /// <summary>
    /// The preview constructor leaves debounce, poll and proc unset and installs no hooks. With
    /// fewer pinned apps than names, fewer demo windows appear.
    /// </summary>
    WindowTracker(ShellTheme theme, int demoWindows)
    {
        this.theme = theme;
        this.styleFrames = false;
        ui = Dispatcher.CurrentDispatcher;
        var names = new[] { Loc.De ? "Dokumente" : "Documents", Loc.De ? "WinMorph – Startseite" : "WinMorph – Home", "Terminal", Loc.De ? "Notizen.txt – Editor" : "Notes.txt – Notepad" };
        var pins = AppCatalog.Pinned();
        for (int i = 0; i < Math.Min(pins.Count, names.Length); i++)
            Windows.Add(new WinInfo { Hwnd = (nint)(i + 1), Title = names[i], ExePath = pins[i].ExePath, AppId = pins[i].ParsingPath, Icon = pins[i].Icon });
        // Marks the second demo window as active.
        Foreground = (nint)2;
    }

    public WindowTracker(ShellTheme theme, bool styleFrames = true)
    {
        this.theme = theme;
        this.styleFrames = styleFrames;
        ui = Dispatcher.CurrentDispatcher;
        // Title changes arrive in bursts; one refresh at the end.
        debounce = new DispatcherTimer(TimeSpan.FromMilliseconds(90), DispatcherPriority.Background, (_, _) => { debounce.Stop(); Refresh(); }, ui);
        // This DispatcherTimer constructor starts the timer, so it is stopped here; otherwise a
        // refresh would fire 90 ms after construction.
        debounce.Stop();
        poll = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => Refresh(), ui);

        proc = OnEvent; // keep the delegate alive (GC)
        // out-of-context events are delivered through this thread's message loop
        hooks.Add(W32.SetWinEventHook(W32.EVENT_SYSTEM_FOREGROUND, W32.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, proc, 0, 0, W32.WINEVENT_OUTOFCONTEXT));
        hooks.Add(W32.SetWinEventHook(W32.EVENT_SYSTEM_MINIMIZESTART, W32.EVENT_SYSTEM_MINIMIZEEND, IntPtr.Zero, proc, 0, 0, W32.WINEVENT_OUTOFCONTEXT));
        // CREATE through HIDE also covers destroy and show. Process and thread 0 hook every
        // process.
        hooks.Add(W32.SetWinEventHook(W32.EVENT_OBJECT_CREATE, W32.EVENT_OBJECT_HIDE, IntPtr.Zero, proc, 0, 0, W32.WINEVENT_OUTOFCONTEXT));
        hooks.Add(W32.SetWinEventHook(W32.EVENT_OBJECT_NAMECHANGE, W32.EVENT_OBJECT_NAMECHANGE, IntPtr.Zero, proc, 0, 0, W32.WINEVENT_OUTOFCONTEXT));
        // Read before the first Refresh, so the first styling pass gives the active caption to the
        // right window.
        Foreground = W32.GetForegroundWindow();
        Refresh();
        poll.Start();
    }

    void OnEvent(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Only events about the window itself count; events for child objects inside it are
        // ignored.
        if (idObject != W32.OBJID_WINDOW || hwnd == 0) return;

        if (ev == W32.EVENT_SYSTEM_FOREGROUND)
        {
            // Only another app may take the focus mark – our own windows never steal it.
            W32.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid != ownPid)
            {
                Foreground = hwnd;
                StyleActive(hwnd);
                // Moved to the front of the MRU list; Remove does nothing if the handle is absent.
                mru.Remove(hwnd);
                mru.Insert(0, hwnd);
            }
        }
        if (ev == W32.EVENT_OBJECT_SHOW)
            StyleFrame(hwnd, hwnd == W32.GetForegroundWindow()); // windows not styled at the first pass
        // OnEvent starts the timer only when it is idle, so later events don't push it back: the
        // refresh lands 90 ms after the first event of a burst.
        if (!debounce.IsEnabled) debounce.Start();
    }

    /// <summary>Registers a window of ours as standing for a system executable, already at load, so
    /// the first pass's icon lookup finds it.</summary>
    public static void StandsFor(Window w, string exe)
    {
        // explorer.exe lives in the Windows folder; every other exe is resolved in System32.
        string path = System.IO.Path.Combine(Environment.GetFolderPath(exe == "explorer.exe"
            ? Environment.SpecialFolder.Windows : Environment.SpecialFolder.System), exe);
        nint h = IntPtr.Zero;
        // The handle exists only after SourceInitialized. It is captured so Closed removes the
        // same key.
        w.SourceInitialized += (_, _) => { h = new WindowInteropHelper(w).Handle; ownAs[h] = path; };
        w.Closed += (_, _) => ownAs.Remove(h);
    }

    /// <summary>Windows that may be shown: visible, titled, not cloaked, no tool, non-activating or owned
    /// style unless WS_EX_APPWINDOW forces it; windows of our own process only if registered.</summary>
    public static bool IsAppWindow(nint h, uint ownPid)
    {
        if (!W32.IsWindowVisible(h)) return false;
        int ex = W32.GetWindowLong(h, W32.GWL_EXSTYLE);
        // WS_EX_APPWINDOW overrides only the tool, no-activate and owner checks; the title, cloak,
        // own-process and class checks still apply.
        bool forced = (ex & W32.WS_EX_APPWINDOW) != 0;
        if ((ex & W32.WS_EX_TOOLWINDOW) != 0 && !forced) return false;   // tray icons, tool popups
        if ((ex & W32.WS_EX_NOACTIVATE) != 0 && !forced) return false;   // non-activating overlays
        if (W32.GetWindow(h, W32.GW_OWNER) != 0 && !forced) return false; // owned popups (menus, tooltips)
        if (W32.GetWindowTextLength(h) == 0) return false;
        if (W32.IsCloaked(h)) return false;                              // cloaked windows
        W32.GetWindowThreadProcessId(h, out uint pid);
        if (pid == ownPid && !OwnApps.Contains(h)) return false;         // own shell windows stay out
        string cls = W32.ClassOf(h);
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        return true;
    }

    public void Refresh()
    {
        var found = new List<WinInfo>();
        W32.EnumWindows((h, _) =>
        {
            if (!IsAppWindow(h, ownPid)) return true;
            var info = new WinInfo { Hwnd = h, Title = W32.Text(h), Minimized = W32.IsIconic(h) };
            // A registered own window overwrites its cached identity on every pass.
            if (ownAs.TryGetValue(h, out string? stands)) identity[h] = (stands, null);
            if (!identity.TryGetValue(h, out var id))
            {
                string? exePath = W32.ProcessPath(h, out uint pid);
                string? aumid = W32.AppId(h);
                // A frame host without an app id says nothing about the app; don't record it as the path.
                if (exePath != null && exePath.EndsWith("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase) && aumid == null) exePath = null;
                identity[h] = id = (exePath, aumid);
            }
            info.ExePath = id.ExePath;
            info.AppId = id.AppId;
            // Must come after ExePath and AppId are set, since the icon source depends on them.
            info.Icon = GetIcon(h, info);
            found.Add(info);
            // Windows not yet styled get their frame on this pass.
            if (!styled.Contains(h)) StyleFrame(h, h == Foreground);
            return true;
        }, 0);
        // Stable order: keep prior positions, append new windows.
        var old = Windows.Select(w => w.Hwnd).ToList();
        // OrderBy is stable, so new windows keep their enumeration order at the end. For example,
        // old [A,B] and found [C,B,A] give [A,B,C].
        found = found.OrderBy(w => { int i = old.IndexOf(w.Hwnd); return i < 0 ? int.MaxValue : i; }).ToList();

        var alive = found.Select(w => w.Hwnd).ToHashSet();
        foreach (nint dead in iconCache.Keys.Where(k => !alive.Contains(k)).ToList()) { iconCache.Remove(dead); identity.Remove(dead); }
        mru.RemoveAll(h => !alive.Contains(h));
        foreach (var w in found) if (!mru.Contains(w.Hwnd)) mru.Add(w.Hwnd);
        // Pruned by IsWindow, not by alive, so hidden windows that still exist stay recorded and
        // ResetFrames can restore them.
        styled.RemoveWhere(h => !W32.IsWindow(h)); // forget destroyed windows
        // Compares by position. The count check short-circuits first, so Windows[i] is always in
        // range. Icon changes alone do not count.
        bool changed = found.Count != Windows.Count || found.Where((w, i) => w.Hwnd != Windows[i].Hwnd || w.Title != Windows[i].Title || w.Minimized != Windows[i].Minimized).Any();
        Windows = found;
        // notifiedFg is also updated on a full change, so the next unchanged pass does not raise
        // ForegroundChanged again.
        if (changed) { notifiedFg = Foreground; Changed?.Invoke(); }
        else if (notifiedFg != Foreground) { notifiedFg = Foreground; ForegroundChanged?.Invoke(); }
    }

    /// <summary>Changes that don't need the taskbar list rebuilt – e.g. only which window is active.</summary>
    public event Action? ForegroundChanged;
    nint notifiedFg;

    /// <summary>Windows ordered by most recently focused.</summary>
    public List<WinInfo> ByRecentUse()
    {
        // Refreshes first so the MRU list holds exactly the live windows.
        Refresh();
        return Windows.OrderBy(w => { int i = mru.IndexOf(w.Hwnd); return i < 0 ? int.MaxValue : i; }).ToList();
    }

    /// <summary>Icon for a window: the shell icon for packaged apps, else the window's icon, the class icon,
    /// then the executable's file icon. Cached per window.</summary>
    ImageSource? GetIcon(nint h, WinInfo info)
    {
        if (iconCache.TryGetValue(h, out var icon)) return icon;
        ImageSource? bmp = null;
        // Packaged apps (WindowsApps paths, the frame host or no path at all) with an app id: the app's shell icon.
        if (info.AppId != null && (info.ExePath == null || info.ExePath.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0 ||
            info.ExePath.EndsWith("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)))
            bmp = W32.ShellItemIcon($@"shell:AppsFolder\{info.AppId}", 64);
        // WM_GETICON (big → small2 → small); then the class icon.
        if (bmp == null) foreach (int type in new[] { W32.ICON_BIG, W32.ICON_SMALL2, W32.ICON_SMALL })
            {
                // A 60 ms timeout with ABORTIFHUNG keeps a hung window from stalling enumeration
                // on the UI thread.
                W32.SendMessageTimeout(h, W32.WM_GETICON, (nint)type, 0, W32.SMTO_ABORTIFHUNG, 60, out nint hi);
                if (hi != 0 && (bmp = W32.IconFromHandle(hi, false)) != null) break;
            }
        if (bmp == null) bmp = W32.IconFromHandle(W32.GetClassLongPtr(h, W32.GCLP_HICON), false);
        if (bmp == null && info.ExePath != null) bmp = W32.FileIcon(info.ExePath, true);
        // Null is cached too, so a window with no icon is not queried again on every poll.
        iconCache[h] = bmp;
        return bmp;
    }

    /// <summary>
    /// DWM takes COLORREF order 0x00BBGGRR. For example, R 0x12, G 0x34, B 0x56 gives 0x563412.
    /// </summary>
    static int Bgr(System.Windows.Media.Color c) => c.R | (c.G << 8) | (c.B << 16);

    void StyleFrame(nint h, bool active)
    {
        // Rechecks IsAppWindow, because SHOW events also arrive for popups and tool windows.
        if (!styleFrames || theme.Frame is not { } f || !IsAppWindow(h, ownPid)) return;
        int caption = Bgr(active ? f.Caption : f.CaptionInactive), text = Bgr(active ? f.Text : f.TextInactive);
        W32.DwmSetWindowAttribute(h, W32.DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
        W32.DwmSetWindowAttribute(h, W32.DWMWA_TEXT_COLOR, ref text, sizeof(int));
        int square = f.Square ? 1 : 0;
        W32.DwmSetWindowAttribute(h, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref square, sizeof(int));
        styled.Add(h);
    }

    void StyleActive(nint h)
    {
        if (!styleFrames || theme.Frame == null) return;
        // The previous window is restyled inactive only if it is a different window that still
        // exists.
        if (lastStyledActive != IntPtr.Zero && lastStyledActive != h && W32.IsWindow(lastStyledActive))
            StyleFrame(lastStyledActive, false);
        StyleFrame(h, true);
        lastStyledActive = h;
    }

    public void ResetFrames()
    {
        // -1 is DWMWA_COLOR_DEFAULT and corner preference 0 is the system default.
        int def = -1, none = 0;
        foreach (nint h in styled.ToList())
            if (W32.IsWindow(h))
            {
                W32.DwmSetWindowAttribute(h, W32.DWMWA_CAPTION_COLOR, ref def, sizeof(int));
                W32.DwmSetWindowAttribute(h, W32.DWMWA_TEXT_COLOR, ref def, sizeof(int));
                W32.DwmSetWindowAttribute(h, W32.DWMWA_BORDER_COLOR, ref def, sizeof(int));
                W32.DwmSetWindowAttribute(h, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref none, sizeof(int));
            }
        styled.Clear();
    }

    public void Dispose()
    {
        poll?.Stop();
        foreach (nint h in hooks) if (h != 0) W32.UnhookWinEvent(h);
        hooks.Clear();
        // Runs after unhooking, so no event can restyle a window once its frame is reset.
        ResetFrames();
    }
}
