using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinMorph.Core;
using WinMorph.Shell;

namespace WinMorph.Live
{
    // Host a live scene, video or image directly on the desktop, behind the icons, on every
    // monitor, all inside one background process that owns and renders the windows.
    //
    //   * Rendering is paused while other windows cover a monitor or the input desktop is not
    //     the interactive one.
    //   * Shutdown destroys every window and lets the shell repaint the wallpaper bitmap.
    public static class LiveWall
    {
        /// <summary>
        /// Apply writes this Run value name and deletes it again.
        /// </summary>
        public const string RunValue = "WinMorph Live";
        /// <summary>
        /// These named objects are the only link between the control process and the host, so both
        /// sides must use the same names.
        /// </summary>
        const string MutexName = "WinMorphLive_v1";
        const string ExitName = "WinMorphLiveExit_v1";
        const string ReloadName = "WinMorphLiveReload_v1";

        [DllImport("user32.dll")] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr h);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr h, ref W32.POINT p);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out W32.RECT r);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);

        // ---------- control side ----------

        static string Exe { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        public static string Spec { get { return Reg.Get("HKCU\\Software\\WinMorph", "LiveWall") as string; } }

        public static bool IsRunning
        {
            get
            {
                try
                {
                    // Opening the mutex succeeds only while the host holds it. The host keeps it
                    // in a static field for as long as it runs.
                    using (Mutex.OpenExisting(MutexName)) return true;
                }
                catch { return false; }
            }
        }

        public static void Stop()
        {
            try
            {
                EventWaitHandle ev;
                if (EventWaitHandle.TryOpenExisting(ExitName, out ev))
                {
                    ev.Set();
                    ev.Dispose();
                }
            }
            catch { }
            // This waits up to 40 x 100 ms = 4 s for the mutex to go away, then returns even if
            // the host is still running.
            for (int i = 0; i < 40 && IsRunning; i++) Thread.Sleep(100); // can take a moment to repaint
        }

        public static void Start()
        {
            if (string.IsNullOrEmpty(Spec)) return;             // nothing chosen - never start an empty process
            if (IsRunning) { Reload(); return; }                    // already live - just swap the scene
            string exe = Exe;
            if (exe.EndsWith(".scr", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // The host checks for a second instance itself, so if two Start calls race, only
                // one host remains.
                Process.Start(new ProcessStartInfo(exe, "--live") { UseShellExecute = false });
            }
            catch { }
        }

        // Ask the running host to rebuild its windows from the current Spec.
        static void Reload()
        {
            try
            {
                EventWaitHandle ev;
                if (EventWaitHandle.TryOpenExisting(ReloadName, out ev))
                {
                    ev.Set();
                    ev.Dispose();
                }
            }
            catch { }
        }

        // Called by the wallpaper choice: record what to start at logon, start it immediately if
        // asked, and keep the poster as the still wallpaper underneath. An empty spec removes the
        // desktop host.
        public static void Apply(Backup bk, string spec, string posterFile, bool start = true)
        {
            // Both values are backed up before anything changes them, so a restore can put them
            // back.
            bk.Reg("HKCU\\Software\\WinMorph", "LiveWall");
            bk.Reg("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", RunValue);
            // Poster goes down as a plain wallpaper behind everything.
            if (posterFile != null && File.Exists(posterFile))
            {
                Applier.RecordWallpaper(bk);
                using (var p = Reg.Create("HKCU\\Control Panel\\Desktop"))
                {
                    p.SetValue("WallpaperStyle", "10");
                    p.SetValue("TileWallpaper", "0");
                }
                // The poster is set first, so it sits behind the live windows and remains visible
                // after the host stops.
                Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, posterFile, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
            }
            // The backup is saved before any live values are written or deleted.
            bk.Save();
            if (string.IsNullOrEmpty(spec))
            {
                // Stop is called before the value is removed, so the host exits through the exit
                // event instead of lingering until its next reload.
                Stop();
                using (var us = Reg.Open("HKCU\\Software\\WinMorph", true)) if (us != null) us.DeleteValue("LiveWall", false);
                using (var runKey = Reg.Open("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) if (runKey != null) runKey.DeleteValue(RunValue, false);
                return;
            }
            using (var us = Reg.Create("HKCU\\Software\\WinMorph")) us.SetValue("LiveWall", spec, RegistryValueKind.String);
            // The exe path is quoted so that a path containing spaces survives when the Run entry
            // starts it at logon.
            using (var runKey = Reg.Create("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run")) runKey.SetValue(RunValue, "\"" + Exe + "\" --live", RegistryValueKind.String);
            // If a host is already running, Start only signals a reload.
            if (start) Start();
        }

        // A still rendering of the scene, cached per scene, size and tint in the data dir.
        public static string Poster(WallItem it, int w, int h)
        {
            try
            {
                System.Windows.Media.Color tint = ShellThemes.HackerColor;
                // For example, the name is "live-<id>-1920x1080-00FF41.png". A different size or
                // tint gives a new file.
                string path = Path.Combine(Backup.DataDir, "live-" + it.Id + "-" + w + "x" + h +
                    "-" + tint.R.ToString("X2") + tint.G.ToString("X2") + tint.B.ToString("X2") + ".png");
                if (File.Exists(path)) return path;
                // An item without a scene is snapshotted as "matrix".
                BitmapSource bmp = LiveView.Snapshot(it.Scene ?? "matrix", w, h, 4, false);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(path)) enc.Save(fs);
                return path;
            }
            catch { return null; }
        }

        // Invoked by Program.Main when started as `--live`.
        public static void RunHost(Application app)
        {
            bool created;
            // The host owns this mutex from the start, and IsRunning and the single-instance check
            // rely on that. Keeping it in a static field stops it from being collected.
            mutex = new Mutex(true, MutexName, out created);
            if (!created) { app.Shutdown(0); return; }      // a host is already running

            // The host has no main window, so only an explicit Shutdown may end the app.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            System.Windows.Threading.Dispatcher ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // With AutoReset, one Set releases one wait. A Set made while nobody is waiting stays
            // signalled until the next wait.
            EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitName);
            EventWaitHandle reload = new EventWaitHandle(false, EventResetMode.AutoReset, ReloadName);
            // Teardown runs before RefreshDesktop, so the shell repaints only after the windows
            // are gone.
            Action quit = delegate
            {
                Teardown();
                RefreshDesktop();       // windows destroyed - tell the shell to repaint the wallpaper
                app.Shutdown(0);
            };
            new Thread(delegate()
            {
                exit.WaitOne();
                // The wait happens off the UI thread, and the work is marshalled back because the
                // windows belong to the UI thread.
                ui.BeginInvoke(quit);
            }) { IsBackground = true }.Start();
            // Rebuild onto the stored scene; an emptied Spec shuts the host down instead.
            new Thread(delegate()
            {
                // This loop never ends; as a background thread, it dies with the process.
                while (true)
                {
                    reload.WaitOne();
                    ui.BeginInvoke(new Action(delegate
                    {
                        Teardown();
                        // An emptied Spec shuts the host down, just as Stop would.
                        if (string.IsNullOrEmpty(Spec)) quit();
                        else Build();
                    }));
                }
            }) { IsBackground = true }.Start();

            // A render error is logged and the host keeps running instead of crashing.
            app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                Log(e.Exception);
                e.Handled = true;
            };
            // At logoff the windows are destroyed, but the wallpaper is not re-applied.
            app.SessionEnding += delegate { Teardown(); };

            // Build can leave hosts empty when there is no spec or no desktop window; the 2 s
            // timer below then retries.
            Build();

            // Pause while other windows cover the desktop.
            new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(600),
                System.Windows.Threading.DispatcherPriority.Background,
                delegate { UpdatePause(); }, ui);
            // Slower 2 s repair cycle: rebuild if the desktop host is gone, a window got destroyed
            // or the monitor count changed.
            new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(2),
                System.Windows.Threading.DispatcherPriority.Background,
                delegate
                {
                    // A rebuild is needed when nothing has been built yet, when the desktop window
                    // is gone, or when a monitor has been added or removed.
                    bool gone = hosts.Count == 0 || !W32.IsWindow(parent) || W32.Monitors().Count != monitorCount;
                    foreach (var h in hosts) if (!W32.IsWindow(h.Hwnd)) gone = true;
                    // The whole set is rebuilt rather than repairing a single monitor.
                    if (gone) { Teardown(); Build(); }
                    // Lock armed with no WinMorph shell left to clear it.
                    if (LockGuard.Armed && !ShellControl.IsRunning) LockGuard.Disarm();
                }, ui);
        }

        // ---------- host side ----------

        // One per monitor. A DesktopPainter for scene:, video: and image: specs; any other spec
        // gets an HwndSource child window.
        sealed class Host
        {
            public HwndSource Src;              // child-window mode only
            public IntPtr Hwnd;
            public IPausable View;
            public IntPtr Mon;
            /// <summary>
            /// This rectangle is in screen coordinates, and UpdatePause uses it for the coverage
            /// test.
            /// </summary>
            public W32.RECT Rect;
        }

        /// <summary>
        /// This list is used only on the UI dispatcher: Build, Teardown and UpdatePause all run
        /// from its timers or BeginInvoke.
        /// </summary>
        static readonly List<Host> hosts = new List<Host>();
        static IntPtr parent = IntPtr.Zero;
        static Mutex mutex;
        /// <summary>
        /// The monitor count at the last Build, which the repair timer compares against.
        /// </summary>
        static int monitorCount;

        static void Build()
        {
            string spec = Spec;
            if (string.IsNullOrEmpty(spec)) return;

            IntPtr insertAfter;
            parent = FindHost(out insertAfter);
            // If no desktop window is found, no windows are built and the repair timer tries
            // again.
            if (parent == IntPtr.Zero) return;
            List<IntPtr> mons = W32.Monitors();
            monitorCount = mons.Count;

            for (int i = 0; i < mons.Count; i++)
            {
                try
                {
                    double monitorScale;
                    W32.RECT r = W32.Monitor(mons[i], out monitorScale).rcMonitor;
                    W32.POINT org = new W32.POINT { X = r.Left, Y = r.Top };
                    // For example, if the parent's client origin is at screen (-1920, 0), a
                    // monitor at (0, 0) maps to (1920, 0).
                    ScreenToClient(parent, ref org);                // coordinates are relative to the desktop host
                    int w = r.Right - r.Left, h = r.Bottom - r.Top;

                    // Normal path: paint straight into the host window.
                    string path = spec.StartsWith("scene:") ? LiveView.Arg(spec) : spec;
                    if (spec.StartsWith("scene:") || spec.StartsWith("video:") || spec.StartsWith("image:"))
                    {
                        DesktopPainter dp = new DesktopPainter(parent, insertAfter, org.X, org.Y,
                            spec.StartsWith("scene:") ? LiveView.Arg(spec) : spec,
                            r.Left, r.Top, w, h,
                            i == 0 && (path == "matrix-hud" || path == "hacker-desk"));
                        // Mon and Rect are stored for UpdatePause.
                        hosts.Add(new Host { Hwnd = dp.Hwnd, View = dp, Mon = mons[i], Rect = r });
                        continue;
                    }

                    // Other specs: an HwndSource child window.
                    HwndSource src = new HwndSource(new HwndSourceParameters("WinMorphLiveWall")
                    {
                        ParentWindow = parent,
                        WindowStyle = 0x54000000,   // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS
                        PositionX = org.X,
                        PositionY = org.Y,
                        Width = w,
                        Height = h,
                        UsesPerPixelOpacity = insertAfter != IntPtr.Zero
                    });
                    // Honour the software-rendering guard.
                    if (RenderGuard.Software && src.CompositionTarget != null) src.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                    // The view's Width/Height are device-independent units, so size it by the
                    // device scale rather than in pixels.
                    double scale = src.CompositionTarget == null ? 1 : src.CompositionTarget.TransformToDevice.M11;
                    // For example, 2560 px at a scale of 1.5 gives 1706.67 units, which WPF
                    // renders back to 2560 px.
                    var view = new LiveView(spec, false, MouseMode.Desktop) { Width = w / scale, Height = h / scale };
                    src.RootVisual = view;
                    IPausable pausable = view;

                    // Passing defView as hWndInsertAfter places this window directly after it in
                    // z-order.
                    if (insertAfter != IntPtr.Zero)
                    {
                        // Stack directly above the icon view.
                        W32.SetWindowPos(src.Handle, insertAfter, org.X, org.Y, w, h,
                            W32.SWP_NOACTIVATE);
                    }
                    else
                    {
                        // There is no sibling to order against, so the window is only moved and
                        // sized and keeps its z-order.
                        W32.SetWindowPos(src.Handle, IntPtr.Zero, org.X, org.Y, w, h,
                            W32.SWP_NOACTIVATE | 0x0004 /* SWP_NOZORDER */);
                    }

                    // Src is kept so that Teardown can dispose the source.
                    hosts.Add(new Host { Src = src, Hwnd = src.Handle, View = pausable, Mon = mons[i], Rect = r });
                }
                catch (Exception ex) { Log(ex); }
            }
        }

        static void Teardown()
        {
            foreach (var h in hosts)
            {
                try
                {
                    ((h.View as IDisposable))?.Dispose();
                    // The view is detached from the source before the source is disposed.
                    if (h.Src != null) { h.Src.RootVisual = null; h.Src.Dispose(); }
                }
                catch { }
            }
            // The list is cleared even when disposal failed, so the next Build starts empty.
            hosts.Clear();
        }

        // Find the window that actually composites the wallpaper, plus the window to insert above.
        static IntPtr FindHost(out IntPtr insertAfter)
        {
            insertAfter = IntPtr.Zero;
            IntPtr progman = W32.FindWindow("Progman", null);
            // Returning zero makes Build skip; the repair timer then tries again.
            if (progman == IntPtr.Zero) return IntPtr.Zero;

            // Ask Explorer to split the desktop into a SHELLDLL_DefView host and a behind-worker.
            IntPtr res;
            // Each message has a 1 s timeout, so a hung shell cannot block the host.
            W32.SendMessageTimeout(progman, 0x052C, (IntPtr)0x0D, (IntPtr)0x01, 0, 1000, out res);
            W32.SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out res);

            // Two shapes exist:
            //   A) Progman            -> WorkerW(wallpaper) + SHELLDLL_DefView(icons)
            //   B) a top-level window hosts SHELLDLL_DefView, and the WorkerW after it is the wallpaper
            IntPtr worker = IntPtr.Zero;

            IntPtr defView = W32.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            IntPtr normalWorker = W32.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            // This is shape A.
            if (defView != IntPtr.Zero && normalWorker != IntPtr.Zero)
            {
                // insertAfter is set ONLY in the "Progman -> WorkerW + DefView" shape:
                // placing us straight above the icon host keeps icons on top.
                insertAfter = defView;
                return progman;
            }

            W32.EnumWindows(delegate(IntPtr hwnd, IntPtr l)
            {
                // This is shape B: the WorkerW that follows, among top-level windows, the window
                // holding SHELLDLL_DefView.
                if (W32.FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                {
                    IntPtr w = W32.FindWindowEx(IntPtr.Zero, hwnd, "WorkerW", null);
                    if (w != IntPtr.Zero) worker = w;
                }
                // Enumeration continues, so the last match wins.
                return true;
            }, IntPtr.Zero);

            // This may still be zero, and Build then skips.
            if (worker == IntPtr.Zero)
                worker = W32.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);

            return worker;
        }

        static void UpdatePause()
        {
            if (hosts.Count == 0) return;

            // Only the interactive desktop warrants rendering. When the input desktop cannot be
            // opened (lock screen, UAC secure desktop) every host is paused.
            bool stationBackground = true;
            // Only whether the open succeeds matters, so the handle is closed right away.
            IntPtr input = OpenInputDesktop(0, false, 0x0100 /* DESKTOP_READOBJECTS */);
            if (input != IntPtr.Zero) { stationBackground = false; CloseDesktop(input); }

            HashSet<IntPtr> covered = new HashSet<IntPtr>();

            if (!stationBackground)
            {
                W32.EnumWindows(delegate(IntPtr h, IntPtr l)
                {
                    // Hidden, minimised and cloaked windows cannot cover a monitor.
                    if (!W32.IsWindowVisible(h) || W32.IsIconic(h) || W32.IsCloaked(h)) return true;
                    int ex = W32.GetWindowLong(h, W32.GWL_EXSTYLE);
                    if ((ex & W32.WS_EX_TOOLWINDOW) != 0) return true;

                    string cls = W32.ClassOf(h);
                    // Desktop and taskbar windows never count as covering.
                    if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd") return true;

                    // A window that is on no monitor returns zero and is skipped.
                    IntPtr mon = MonitorFromWindow(h, 0 /* MONITOR_DEFAULTTONULL */);
                    if (mon == IntPtr.Zero) return true;
                    // A maximised window counts as covering without the rectangle test. It may
                    // fill only the work area, which would fail the full-monitor test below.
                    if (W32.IsZoomed(h))
                    {
                        covered.Add(mon);
                        return true;
                    }
                    W32.RECT wr;
                    if (GetWindowRect(h, out wr))
                    {
                        foreach (var host in hosts)
                        {
                            // Only a window whose rectangle contains the whole monitor counts,
                            // such as a fullscreen window. A partial cover does not pause the
                            // host.
                            if (host.Mon == mon &&
                                wr.Left <= host.Rect.Left && wr.Top <= host.Rect.Top &&
                                wr.Right >= host.Rect.Right && wr.Bottom >= host.Rect.Bottom)
                            {
                                covered.Add(mon);
                            }
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }

            // This is recomputed every 600 ms, so hosts on monitors that are no longer covered
            // resume.
            foreach (var h in hosts)
                h.View.Paused = stationBackground || covered.Contains(h.Mon);
        }

        // Re-apply the current wallpaper path so the shell repaints the desktop once our windows
        // are gone.
        static void RefreshDesktop()
        {
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                // This reads the current path into sb, up to its capacity of 1024, and then sets
                // the same path again, which makes the shell repaint.
                Native.SystemParametersInfo(0x0073, (uint)sb.Capacity, sb, 0);
                Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, sb.ToString(), Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
            }
            catch { }
        }

        // Lets other live components write to the same error log.
        internal static void LogError(Exception ex) { Log(ex); }

        static void Log(Exception ex)
        {
            try
            {
                // The per-user data dir, never the install dir.
                File.AppendAllText(Path.Combine(Backup.DataDir, "live-errors.log"),
                    DateTime.Now + "  " + ex + Environment.NewLine);
            }
            catch { }
        }
    }
}
