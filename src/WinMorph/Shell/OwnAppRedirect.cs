using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Win = System.Windows.Interop.WindowInteropHelper;

namespace WinMorph.Shell
{
    /// <summary>While our shell runs, Explorer folder windows (CabinetWClass)
    /// are hidden as they appear, their folder is read, and they are closed and
    /// reopened through ShellActions. Windows whose folder cannot be placed are
    /// shown again and left alone.</summary>
    /// 
    internal static class OwnAppRedirect
    {
        /// <summary>
        /// Kept in a static field so the delegate stays alive while the native hook holds it.
        /// </summary>
        static W32.WinEventProc proc;
        static IntPtr hook;
        static readonly HashSet<IntPtr> busy = new();
        /// <summary>Windows we chose to leave be, so the retries do not pile up.</summary>
        static readonly HashSet<IntPtr> leave = new();
        /// <summary>Our own launches of the stock app (ShellActions.Native).</summary>
        static DateTime bypassUntil;
        const string ThisPc = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        const string Home = "::{F874310E-B6B7-47DC-BC84-B9E6B38F5903}";

        public static void Start()
        {
            // Calling Start twice installs only one hook.
            if (hook != IntPtr.Zero) return;
            proc = OnShow;
            hook = W32.SetWinEventHook(W32.EVENT_OBJECT_SHOW, W32.EVENT_OBJECT_SHOW,
                IntPtr.Zero, proc, 0, 0, W32.WINEVENT_OUTOFCONTEXT);
        }

        public static void Stop()
        {
            if (hook != IntPtr.Zero) W32.UnhookWinEvent(hook);
            hook = IntPtr.Zero;
            busy.Clear();
            leave.Clear();
        }

        /// <summary>Our own Open calls the stock app for real (Native); those
        /// windows must not bounce back into our surfaces.</summary>
        public static void Bypass() => bypassUntil = DateTime.Now.AddSeconds(4);

        static void OnShow(IntPtr h, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
        {
            // Only events about whole windows, not their child objects.
            if (idObject != W32.OBJID_WINDOW || hwnd == IntPtr.Zero) return;
            // Only while our shell runs and no Settings lock is active.
            if (ShellActions.Own == null || CustomLock.Active) return;
            // busy skips windows still being resolved; leave skips windows already given back,
            // whose SW_SHOW raises this event again.
            if (DateTime.Now < bypassUntil || busy.Contains(hwnd) || leave.Contains(hwnd)) return;
            if (W32.ClassOf(hwnd) == "CabinetWClass") Explorer(hwnd);
        }

        static void Explorer(IntPtr hwnd)
        {
            // Hidden at once so the window does not appear before it is redirected.
            busy.Add(hwnd);
            W32.ShowWindow(hwnd, W32.SW_HIDE);
            int tries = 0;
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            tm.Tick += (_, _) =>
            {
                string path = FolderOf(hwnd);
                // Polls every 60 ms, up to 30 tries (about 1.8 s). It stops early once the window
                // is gone.
                if (path == null && ++tries < 30 && W32.IsWindow(hwnd)) return;  // still loading: ask again
                tm.Stop();
                busy.Remove(hwnd);
                if (!W32.IsWindow(hwnd)) return;
                // ThisPc and Home become "", meaning the This PC view. Other paths pass only if
                // they are existing directories; anything else stays with Explorer.
                string target = path == null ? null
                    : path.Equals(ThisPc, StringComparison.OrdinalIgnoreCase)
                      || path.Equals(Home, StringComparison.OrdinalIgnoreCase) ? ""
                    : System.IO.Directory.Exists(path) ? path : null;
                if (target == null)
                {
                    // Marked before showing, so the show event this causes is ignored.
                    leave.Add(hwnd);
                    W32.ShowWindow(hwnd, W32.SW_SHOW);
                    W32.Activate(hwnd);
                    return;
                }
                // Posted, not sent, so the close does not wait on Explorer.
                W32.PostMessage(hwnd, W32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                if (target.Length == 0) ShellActions.ThisPC();
                else ShellActions.Files(target);
            };
            tm.Start();
        }

        /// <summary>The folder an Explorer window shows, read late-bound from
        /// Shell.Application's window list; null when it cannot be found.</summary>
        /// 
        static string FolderOf(IntPtr hwnd)
        {
            try
            {
                var t = Type.GetTypeFromProgID("Shell.Application");
                object shell = Activator.CreateInstance(t);
                try
                {
                    object wins = Call(shell, "Windows");
                    int n = (int)Get(wins, "Count");
                    for (int i = 0; i < n; i++)
                    {
                        object w = Call(wins, "Item", i);
                        if (w == null) continue;
                        try
                        {
                            // Compared as 64-bit integers so the handle matches whatever numeric
                            // type HWND comes back as.
                            if (Convert.ToInt64(Get(w, "HWND")) != hwnd.ToInt64()) continue;
                            var doc = Get(w, "Document");
                            var folder = doc == null ? null : Get(doc, "Folder");
                            var self = folder == null ? null : Get(folder, "Self");
                            return self == null ? null : Get(self, "Path") as string;
                        }
                        catch { }
                    }
                }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch { }
            return null;
        }

        static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);
        static object Call(object o, string name, params object[] args) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, o, args);
    }
}
