using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// The SHELL is a parallel process, started beside the running WinMorph; it hides
    /// the native taskbar. Release stops the process, and only then does the native bar
    /// come back, so a failed switch cannot leave Windows without a taskbar.
    /// </summary>
    public static class ShellControl
    {
        public const string SettingsKey = @"HKCU\Software\WinMorph";
        public const string RunKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
        public const string RunValue = "WinMorph Shell";

        const string MutexName = "WinMorphShell_v1";
        const string ExitName = "WinMorphShellExit_v1";
        const string SwitchName = "WinMorphShellSwitch_v1";   // shutdown for an immediate mode change: taskbar stays down
        const string OrigAutoHideValue = "OrigAutoHide";
        const string LockNowName = "WinMorphLockNow_v1";
        const string LockShownName = "WinMorphLockShown_v1";

        static ShellHost host;
        static System.Threading.Mutex mutex;

        static string Exe => Process.GetCurrentProcess().MainModule.FileName;

        // ---- presence ------------------------------------------------------

        public static bool IsRunning
        {
            get
            {
                try
                {
                    // The named mutex exists only while a shell process holds it. OpenExisting
                    // throws when it is absent, which maps to false.
                    using (System.Threading.Mutex.OpenExisting(MutexName)) return true;
                }
                catch { return false; }
            }
        }

        /// <summary>asks the shell process to give the taskbar back and quit; if it does not, plan B kills it hard.
        /// keepTaskbar: only a mode change - the mode flips the taskbar in the next breath, do not let it flash</summary>
        public static void Stop(bool keepTaskbar = false)
        {
            try
            {
                if (keepTaskbar)
                {
                    System.Threading.EventWaitHandle sw;
                    // The switch event must be set before the exit event, because the shell reads
                    // it when quitting to decide whether the taskbar stays down.
                    if (System.Threading.EventWaitHandle.TryOpenExisting(SwitchName, out sw)) { sw.Set(); sw.Dispose(); }
                }
                System.Threading.EventWaitHandle ev;
                if (System.Threading.EventWaitHandle.TryOpenExisting(ExitName, out ev)) { ev.Set(); ev.Dispose(); }
            }
            catch { }
            // This waits up to 40 × 100 ms = 4 s for the shell process to release its mutex.
            for (int i = 0; i < 40 && IsRunning; i++) Thread.Sleep(100);
            if (IsRunning) // no cooperation (frozen or not yet hooked): hard stop
            {
                object pid = Reg.Get(SettingsKey, "ShellPid");
                // The stored PID is checked against this process and against the process name. A
                // reused PID then cannot kill an unrelated program or the caller itself.
                if (pid is int p && p != Process.GetCurrentProcess().Id)
                {
                    try
                    {
                        using (var proc = Process.GetProcessById(p))
                            if (proc.ProcessName.Equals("WinMorph", StringComparison.OrdinalIgnoreCase))
                            {
                                proc.Kill();
                                proc.WaitForExit(3000);
                            }
                    }
                    catch { }
                }
            }
        }

        // ---- the original taskbar ------------------------------------------

        static IEnumerable<IntPtr> NativeBars()
        {
            // bottom bar and the extra bars on the other monitors
            IntPtr bar = W32.FindWindow("Shell_TrayWnd", null);
            if (bar != IntPtr.Zero) yield return bar;
            IntPtr child = IntPtr.Zero;
            // With a zero parent, FindWindowEx walks top-level windows, each search resuming after
            // the previous match, so every secondary bar is found once.
            while ((child = W32.FindWindowEx(IntPtr.Zero, child, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
                yield return child;
        }

        internal static void HideNative()
        {
            foreach (IntPtr bar in NativeBars())
                if (W32.IsWindowVisible(bar)) W32.ShowWindow(bar, W32.SW_HIDE);
        }

        internal static void ShowNative()
        {
            foreach (IntPtr bar in NativeBars())
                if (!W32.IsWindowVisible(bar)) W32.ShowWindow(bar, 8);              // SW_SHOWNA: no focus
        }

        public static bool NativeHidden
        {
            get
            {
                // This is true as soon as any bar is hidden, and false when no bar exists at all.
                foreach (IntPtr bar in NativeBars()) if (!W32.IsWindowVisible(bar)) return true;
                return false;
            }
        }

        /// <summary>stores the own taskbar mode once, returns the autohide mode in force</summary>
        internal static bool TakeTaskbar()
        {
            // Once a value is stored, later calls return it unchanged. A second take therefore
            // never records the shell-forced state as the original.
            if (Reg.Get(SettingsKey, OrigAutoHideValue) is int orig) return orig == 1;
            bool cur = Applier.GetAutoHide();
            using (var k = Reg.Create(SettingsKey))
                k.SetValue(OrigAutoHideValue, cur ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            return cur;
        }

        public static bool TaskbarTaken => Reg.Get(SettingsKey, OrigAutoHideValue) is int;

        public static void Release()
        {
            Stop();
            GiveBackTaskbar();
        }

        static void GiveBackTaskbar()
        {
            // Autohide is restored before the bars are shown again. The stored value is deleted so
            // the next TakeTaskbar records the state afresh.
            LockGuard.Disarm();                   // the password must never outlive the shell process
            CursorSkin.Reset();                   // cursors back to the own system set
            Notify.RestoreBanners();
            if (Reg.Get(SettingsKey, OrigAutoHideValue) is int orig)
            {
                Applier.SetAutoHideRaw(orig == 1);
                using (var k = Reg.Open(SettingsKey, true))
                    if (k != null) k.DeleteValue(OrigAutoHideValue, false);
            }
            ShowNative();
        }

        // ---- start / stop --------------------------------------------------

        /// <summary>(re)starts the shell process; true once it is up</summary>
        public static bool Start()
        {
            // Stopping with keepTaskbar keeps the native bar from reappearing between the old
            // shell quitting and the new one hiding it.
            Stop(keepTaskbar: true);
            try
            {
                Process.Start(new ProcessStartInfo(Exe, "--shell") { UseShellExecute = false });
            }
            catch { return false; }
            // This waits up to 80 × 100 ms = 8 s for the new process to create its mutex. False
            // means it did not come up in time.
            for (int i = 0; i < 80 && !IsRunning; i++) Thread.Sleep(100);
            return IsRunning;
        }

        public static void Enable(string presetId)
        {
            using (var k = Reg.Create(SettingsKey)) k.SetValue("ShellPreset", presetId);
            using (var run = Reg.Create(RunKey)) run.SetValue(RunValue, "\"" + Exe + "\" --shell");
            Autostart.Register(Exe);
        }

        public static void Disable()
        {
            Release();
            using (var k = Reg.Open(SettingsKey, true)) if (k != null) k.DeleteValue("ShellPreset", false);
            using (var run = Reg.Open(RunKey, true)) if (run != null) run.DeleteValue(RunValue, false);
            Autostart.Remove();
        }

        public static string CurrentPreset => Reg.Get(SettingsKey, "ShellPreset") as string;

        public static bool InShell => host != null;

        /// <summary>bitte die Sperre zeigen (blockierend, bis sie oben ist - true wenn sie es wird)</summary>
        public static bool RequestLock(int timeoutMs)
        {
            try
            {
                System.Threading.EventWaitHandle req, shown;
                // Both events exist only while a shell process is running. Without either one, no
                // request is sent and false is returned.
                if (!System.Threading.EventWaitHandle.TryOpenExisting(LockNowName, out req)) return false;
                if (!System.Threading.EventWaitHandle.TryOpenExisting(LockShownName, out shown)) { req.Dispose(); return false; }
                using (req) using (shown)
                {
                    req.Set();
                    // LockShown is manual-reset and cleared when the lock closes, so the wait only
                    // succeeds for a lock that is currently up.
                    return shown.WaitOne(timeoutMs);
                }
            }
            catch { return false; }
        }

        static Action emergency;

        /// <summary>last resort from outside: quit the shell right now</summary>
        public static void EmergencyStop() { emergency?.Invoke(); }

        static volatile bool earlyDone;

        /// <summary>Boot-time head start: keeps the taskbar hidden from the first ms of the process
        /// until RunShell has taken over (at most 30 s), but only if a shell theme is set.</summary>
        public static void EarlyStart()
        {
            // Profile-guided JIT startup is best effort. A failure here must not stop the early
            // hide.
            try { System.Runtime.ProfileOptimization.SetProfileRoot(Backup.DataDir); System.Runtime.ProfileOptimization.StartProfile("shell.jitprofile"); }
            catch { }
            if (ShellThemes.For(CurrentPreset ?? "") == null) return;
            new Thread(() =>
            {
                var until = DateTime.UtcNow.AddSeconds(30);
                // The bars are re-hidden every 40 ms because they can come back during boot. The
                // loop ends when RunShell sets earlyDone or after 30 s.
                while (!earlyDone && DateTime.UtcNow < until)
                {
                    try { HideNative(); } catch { }
                    Thread.Sleep(40);
                }
            }) { IsBackground = true, Name = "WinMorph early taskbar" }.Start();
        }

        /// <summary>logs what a start actually cost, last 20 lines next to the error log:
        /// ms from process start to shell up, and the PC's uptime at that moment.</summary>
        static void LogStart()
        {
            try
            {
                double ms = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
                string file = System.IO.Path.Combine(Backup.DataDir, "shell-start.log");
                var lines = System.IO.File.Exists(file) ? System.IO.File.ReadAllLines(file).ToList() : new List<string>();
                lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Math.Round(ms) + " ms  uptime " + Math.Round(Environment.TickCount64 / 1000.0) + " s");
                // Only the newest 20 lines are kept. For example, 25 lines skip the first 5.
                System.IO.File.WriteAllLines(file, lines.Skip(System.Math.Max(0, lines.Count - 20)));
            }
            catch { }
        }

        // ============ the shell process ============

        public static void RunShell(System.Windows.Application app)
        {
            bool created;
            // The mutex is taken owned, and the static field keeps it held for the process
            // lifetime. A second shell instance exits at once.
            mutex = new System.Threading.Mutex(true, MutexName, out created);
            if (!created) { app.Shutdown(); return; }

            // The PID is recorded for Stop's hard-kill path.
            using (var k = Reg.Create(SettingsKey)) k.SetValue("ShellPid", Process.GetCurrentProcess().Id, Microsoft.Win32.RegistryValueKind.DWord);
            // Closing windows, such as the lock or a recreated host, must not end the application.
            // Only quit does.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var theme = ShellThemes.For(CurrentPreset ?? "");
            // Without a valid theme, the early hide thread is stopped and the taskbar is handed
            // back before exiting.
            if (theme == null) { earlyDone = true; GiveBackTaskbar(); app.Shutdown(); return; }

            var exit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ExitName);
            var switching = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, SwitchName);
            // Any leftover set state is cleared so that only a Stop(keepTaskbar) during this run
            // keeps the taskbar down.
            switching.Reset();
            var ui = Dispatcher.CurrentDispatcher;
            Action quit = () =>
            {
                // WaitOne(0) only polls. It is true when the quit is part of a mode change.
                try { host?.Shutdown(switching.WaitOne(0)); }
                catch { }
                host = null;
                app.Shutdown();
            };

            var crashes = new System.Collections.Generic.List<DateTime>();
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log(e.Exception);
                e.Handled = true;
                if (CustomLock.Active)                 // crash while locked: never leave an unprotected screen
                {
                    try { LockGuard.LockNow(); } catch { }
                    try { CustomLock.ForceClose(); } catch { }
                }
                // Only crashes from the last 60 s count. Up to 3 rebuild the host; the 4th hands
                // the taskbar back and quits.
                crashes.RemoveAll(c => (DateTime.Now - c).TotalSeconds > 60);
                crashes.Add(DateTime.Now);
                bool retry = crashes.Count <= 3;        // one bad tick must not end the taskbar
                try { host?.Shutdown(retry); } catch { }
                host = null;
                if (retry)
                {
                    try { host = new ShellHost(theme, false); }
                    catch (Exception ex) { Log(ex); try { GiveBackTaskbar(); } catch { } quit(); }
                    return;
                }
                try { GiveBackTaskbar(); } catch { }
                quit();
            };
            emergency = quit;
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>   // non-UI thread, nothing to catch
            {
                Log(e.ExceptionObject as Exception);
                // The process is about to terminate here, so the lock is re-armed before anything
                // else.
                if (CustomLock.Active) { try { LockGuard.LockNow(); } catch { } }   // lock first, always
                try { host?.Shutdown(false); } catch { }
            };
            app.SessionEnding += (s, e) => { try { host?.Shutdown(true); } catch { } };
            // The exit event is signalled from other processes. Quit is marshalled to the UI
            // thread, which owns the host and the application.
            new Thread(() => { exit.WaitOne(); ui.BeginInvoke(quit); }) { IsBackground = true }.Start();

            // lock requests (screensaver) arrive via their own event - no extra IPC process
            var lockNow = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, LockNowName);
            var lockShown = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, LockShownName);
            new Thread(() =>
            {
                while (true)
                {
                    // AutoReset means each request shows the lock once. The loop runs for the
                    // process lifetime on a background thread.
                    lockNow.WaitOne();
                    ui.BeginInvoke(new Action(() =>
                    {
                        if (host != null)
                        {
                            CustomLock.Show();
                            if (CustomLock.Active) lockShown.Set();
                        }
                    }));
                }
            }) { IsBackground = true }.Start();
            // Clearing on close makes a later RequestLock wait for a new lock to come up.
            CustomLock.Closed += () => lockShown.Reset();

            host = new ShellHost(theme, false);
            // This is set only after the host exists, so the taskbar stays hidden through the
            // handover.
            earlyDone = true;                           // early head start done, main thread owns it now
            LogStart();
            // live wallpaper back on if one is set
            if (!string.IsNullOrEmpty(WinMorph.Live.LiveWall.Spec) && !WinMorph.Live.LiveWall.IsRunning)
                WinMorph.Live.LiveWall.Start();
            Task.Run(() => { try { Applier.InstallLockSaver(); } catch { } });   // off the boot critical path
            Updater.RunInShell();
        }

        static void Log(Exception ex)
        {
            try { System.IO.File.AppendAllText(Path.Combine(Backup.DataDir, "shell-errors.log"), DateTime.Now + "  " + ex + Environment.NewLine + Environment.NewLine); }
            catch { }
        }
    }
}
