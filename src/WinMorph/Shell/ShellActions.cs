/*
 * Maps shell commands such as launching, opening folders, the run dialog, volume, locking and
 * power to the active theme's own windows, or to native Windows fallbacks. Own holds the theme in
 * force, and its Id picks the themed implementation; when Own is null, most actions fall back to
 * Explorer, Windows-key chords or system executables. Locking escalates step by step: the
 * in-process custom lock, then a request to a running shell process, then the WinMorph
 * screensaver, and finally the workstation lock. Shut down, restart and sign out ask for
 * confirmation first; the Now variants do not.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using WinMorph.Core;

namespace WinMorph.Shell
{
    internal static class ShellActions
    {
        /// <summary>
        /// Virtual-key code of the left Windows key, sent as the first key of every chord such as
        /// Win+R.
        /// </summary>
        const byte LWIN = 0x5B;

        [DllImport("user32.dll")] static extern bool LockWorkStation();
        [DllImport("powrprof.dll")] static extern bool SetSuspendState(bool hibernate, bool force, bool wakeup);
        [DllImport("secur32.dll", CharSet = CharSet.Unicode)] static extern bool GetUserNameEx(int format, StringBuilder name, ref uint size);
        [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Picks German over English for the confirmation prompts.
        /// </summary>
        static bool De => Loc.De;

        /// <summary>
        /// The theme active in this process; null means no themed shell, so every Id check below is
        /// false and actions take their native route.
        /// </summary>
        internal static ShellTheme Own;

        internal static Func<System.Collections.Generic.List<WinInfo>> Windows;

        public static void Run(string target, string args = null)
        {
            // A null args becomes an empty string. UseShellExecute lets URIs such as ms-settings:
            // and https links open through their handler. Any launch failure is swallowed, so
            // callers get no signal.
            try { Process.Start(new ProcessStartInfo(target, args ?? "") { UseShellExecute = true }); } catch { }
        }

        static bool Seven => Own?.Id == "win7";
        static bool Hacker => Own?.Id == "terminal";
        static bool ZenLook => Own?.Id == "zen";
        static bool MacLook => Own?.Id == "macos";

        public static void Folder(Environment.SpecialFolder f) => Files(Environment.GetFolderPath(f));
        public static void Downloads()
        {
            // With any theme, Downloads opens as a plain path through Files; without one, Explorer
            // resolves the shell:Downloads name.
            if (Own != null)
            {
                Files(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
                return;
            }
            Run("explorer.exe", "shell:Downloads");
        }
        public static void ThisPC()
        {
            // The themed checks must come before the generic Own != null branch. The terminal
            // theme has no case here, so it reaches Files(null) and opens HackerFiles with a null
            // path.
            if (Seven) { SevenFiles.Open("::computer"); return; }
            if (ZenLook) { ZenFiles.Open(""); return; }
            if (MacLook) { MacFiles.Open(""); return; }
            if (Own != null) { Files(null); return; }
            Run("explorer.exe", "shell:MyComputerFolder");
        }
        public static void ControlPanel() => Run("control.exe");
        public static void Settings() => Run("ms-settings:");

        public static void RunDialog()
        {
            if (Seven) { SevenRun.Open(); return; }
            if (ZenLook) { ZenRun.Open(); return; }
            if (MacLook) { MacSpotlight.Toggle(null); return; }
            if (Hacker) { HackerPanel.Toggle("run", Own, default(Rect)); return; }
            // Without a matching theme, Win+R opens the native Run box.
            W32.SendKeys(LWIN, (byte)'R');
        }
        public static void Search() => W32.SendKeys(LWIN, (byte)'S');
        public static void QuickSettings() => W32.SendKeys(LWIN, (byte)'A');
        public static void Notifications() => W32.SendKeys(LWIN, (byte)'N');
        public static void ShowDesktop() => W32.SendKeys(LWIN, (byte)'D');
        /// <summary>
        /// 0x09 is the Tab key, so this sends Win+Tab.
        /// </summary>
        public static void TaskView() => W32.SendKeys(LWIN, 0x09);
        public static void TaskManager() { if (Seven) SevenTasks.Open(); else if (ZenLook) ZenTasks.Open(); else if (MacLook) MacTasks.Open(); else if (Hacker) HackerTasks.Open(Own); else Run("taskmgr.exe"); }
        public static void Files(string path = null)
        {
            if (Seven) { SevenFiles.Open(path); return; }
            if (ZenLook) { ZenFiles.Open(path); return; }
            if (MacLook) { MacFiles.Open(path); return; }
            if (Hacker) { HackerFiles.Open(Own, path, null); return; }
            // The path is quoted so spaces keep it one argument; a null path opens Explorer at its
            // default location.
            Run("explorer.exe", path == null ? null : "\"" + path + "\"");
        }
        public static void WinMorphApp() => Run(Process.GetCurrentProcess().MainModule.FileName);

        // web results in the browser; an empty question opens the ChatGPT app
        public static void WebSearch(string q) => Run("https://www.bing.com/search?q=" + Uri.EscapeDataString(q));
        public static void AskAi(string q = null)
        {
            // A blank or whitespace question starts the catalog app instead of building a URL.
            if (string.IsNullOrWhiteSpace(q)) { AppCatalog.ChatGpt().Start(); return; }
            Run("https://chatgpt.com/?q=" + Uri.EscapeDataString(q));
        }

        /// <summary>
        /// 0x10 is Shift, making the chord Win+Shift+S.
        /// </summary>
        public static void Screenshot() => W32.SendKeys(LWIN, 0x10, (byte)'S');

        /// <summary>dir: 1 up, -1 down, 0 mute — audio API first, volume keys as fallback</summary>
        public static void Volume(int dir)
        {
            // Through the audio API, a step is dir * 10; for example, dir = -1 passes -10 to
            // Change.
            if (Audio.Available)
            {
                if (dir == 0) Audio.Muted = !Audio.Muted;
                else Audio.Change(dir * 10);
                return;
            }
            // The fallback uses the media keys 0xAF up, 0xAE down and 0xAD mute. A step is five
            // taps, while mute is a single tap because a second tap would toggle it back.
            byte vk = dir > 0 ? (byte)0xAF : dir < 0 ? (byte)0xAE : (byte)0xAD;
            for (int i = 0; i < (dir == 0 ? 1 : 5); i++) KeyHook.Tap(vk);
        }

        // starts WinMorph with its regular UI
        public static void Restore() => Run(Process.GetCurrentProcess().MainModule.FileName, "--restore-ui");

        /// <summary>WinMorph is the registered screensaver</summary>
        public static bool SaverReady()
        {
            try
            {
                object scr = Reg.Get(@"HKCU\Control Panel\Desktop", "SCRNSAVE.EXE");
                Reg.Get(@"HKCU\Control Panel\Desktop", "ScreenSaverIsSecure");
                // Ready only when the registered saver path ends in WinMorph.scr and the file
                // exists; any registry error counts as not ready.
                return scr is string s && s.EndsWith("WinMorph.scr", StringComparison.OrdinalIgnoreCase)
                    && System.IO.File.Exists(s);
            }
            catch { return false; }
        }

        // Secured lock only - never a weaker fallback. The ready screensaver is the
        // WinMorph one.
        public static void Lock()
        {
            // In the shell process, the custom lock is tried first; if it did not become active,
            // the workstation lock follows, so the screen is not left open.
            if (ShellControl.InShell)
            {
                CustomLock.Show();
                if (CustomLock.Active) return;
                RealLock(); return;
            }
            // Outside the shell, a running shell process is asked to lock; RequestLock waits up to
            // 2500 ms for its shown signal.
            if (ShellControl.IsRunning && ShellControl.RequestLock(2500)) return;
            if (!SaverReady()) { RealLock(); return; }   // never a pixel lock, never black-with-cursor
            // WM_SYSCOMMAND with SC_SCREENSAVE, sent to the desktop window, starts the configured
            // screensaver.
            SendMessage(GetDesktopWindow(), 0x0112, (IntPtr)0xF140, IntPtr.Zero);    // SC_SCREENSAVE
            // One-shot check after 1800 ms: if neither the saver process nor LockGuard's lock is
            // seen, the workstation is locked. The DispatcherTimer needs a running dispatcher on
            // the calling thread for Tick to fire.
            var check = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            check.Tick += (s, e) =>
            {
                check.Stop();
                if (!SaverRunning() && !LockGuard.Locked()) RealLock();
            };
            check.Start();
        }

        public static void RealLock()
        {
            // Runs on a worker thread; LockWorkStation is used only when LockGuard.LockNow returns
            // false.
            Task.Run(() => { if (!LockGuard.LockNow()) LockWorkStation(); });       // the only lock Windows knows
        }

        static bool SaverRunning()
        {
            bool found = false;
            try
            {
                // A saver counts as running only if a WinMorph process's main module ends in .scr.
                // Processes whose module cannot be read are skipped, and each one is disposed.
                foreach (var p in Process.GetProcessesByName("WinMorph"))
                {
                    try { if (p.MainModule.FileName.EndsWith(".scr", StringComparison.OrdinalIgnoreCase)) found = true; }
                    catch { }
                    p.Dispose();
                }
            }
            catch { }
            return found;
        }

        // power
        public static void Sleep() => SetSuspendState(false, false, false);
        /// <summary>
        /// Immediate shutdown with a zero timeout and no prompt, unlike Shutdown below.
        /// </summary>
        public static void ShutdownNow() => Run("shutdown.exe", "/s /t 0");
        public static void RestartNow() => Run("shutdown.exe", "/r /t 0");

        // with a confirmation - the one thing in the shell that must not be a mis-click
        public static void Shutdown() { if (Confirm(De ? "Computer jetzt herunterfahren?" : "Shut down now?")) Run("shutdown.exe", "/s /t 0"); }
        public static void Restart() { if (Confirm(De ? "Computer jetzt neu starten?" : "Restart now?")) Run("shutdown.exe", "/r /t 0"); }
        /// <summary>
        /// /l signs the current user out.
        /// </summary>
        public static void SignOut() { if (Confirm(De ? "Jetzt abmelden?" : "Sign out now?")) Run("shutdown.exe", "/l"); }

        /// <summary>
        /// Only an explicit Yes returns true; closing the box counts as No.
        /// </summary>
        static bool Confirm(string text) =>
            System.Windows.MessageBox.Show(text, "WinMorph", MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

        /// <summary>
        /// Cached display name; the first result, including the fallback, is kept for the process
        /// lifetime.
        /// </summary>
        static string user;

        /// <summary>the display name of the Windows account (Microsoft name, not the login id)</summary>
        public static string UserName
        {
            get
            {
                if (user != null) return user;
                try
                {
                    var sb = new StringBuilder(256);
                    uint size = 256;
                    // Format 3 asks for the display name into a 256-character buffer. If the call
                    // fails or returns empty, Environment.UserName is used and cached, so the API
                    // is not retried.
                    if (GetUserNameEx(3, sb, ref size) && sb.Length > 0) return user = sb.ToString();
                }
                catch { }
                return user = Environment.UserName;
            }
        }
    }
}
