/*
 * Routes the command line to one of many headless or single-window modes, chosen mostly by an
 * exact, case-sensitive match on the first argument, and each mode ends the process itself through
 * Shutdown with an exit code. Modes that keep a window or timer alive switch ShutdownMode to
 * OnExplicitShutdown so that closing a window does not end the process before their callback calls
 * Shutdown. Any exception from a mode is appended to cli-errors.log under Backup.DataDir and gives
 * exit code 1. When no mode matches, startup falls through to a dispatcher error logger, a
 * background SelfHeal and the main window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WinMorph.Core;
using WinMorph.Live;
using WinMorph.Shell;
using Reg = WinMorph.Core.Reg;

namespace WinMorph;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Every mode checks a.Length before it indexes into a, so missing arguments skip that mode
        // rather than throw.
        var a = e.Args;
        // Shell mode gets ShellControl.EarlyStart before base startup and before the Loc and
        // RenderGuard setup below; RunShell itself is reached later in the dispatch.
        if (a.Length >= 1 && a[0] == "--shell")
            ShellControl.EarlyStart();
        base.OnStartup(e);
        // Language for CLI modes is decided before anything else.
        int li = Array.IndexOf(a, "--lang");
        // With "--selftest x --lang de", Loc.De becomes true, and any other value after --lang
        // sets it false. A trailing --lang with no value leaves Loc.De untouched.
        if (li >= 0 && li + 1 < a.Length) Loc.De = a[li + 1] == "de";
        RenderGuard.Start();
        try
        {
            // Only the slash switches use this lowercased copy, and StartsWith makes "/S" and
            // "/s:1234" both count as "/s".
            string mode = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            if (mode.StartsWith("/s"))     // /s = run now
            {
                // The lock screen's close callback calls Shutdown, so closing windows alone must
                // not end the process.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // A running shell takes the lock request over instead of opening a second window.
                if (ShellControl.IsRunning && ShellControl.RequestLock(2500))
                { Shutdown(); return; }
                // LastPreset is passed as null when the value is missing or is not a string.
                try { LockScreen.Show(Reg.Get("HKCU\\Software\\WinMorph", "LastPreset") as string, () => Shutdown(), true); }
                catch (Exception ex)
                {
                    // If the lock screen cannot be shown, the session is still locked through
                    // LockGuard, and a failure there is ignored so the error still gets logged.
                    try { LockGuard.LockNow(); } catch { }
                    File.AppendAllText(Path.Combine(Backup.DataDir, "lockscreen-errors.log"),
                        $"{DateTime.Now} {ex}{Environment.NewLine}");
                    Shutdown(1);
                }
                return;
            }
            // Preview and "/a" do nothing here and exit with code 0.
            if (mode.StartsWith("/p"))
            {
                Shutdown();
                return;
            }
            if (mode.StartsWith("/a")) { Shutdown(); return; }
            if (a.Length >= 1 && a[0] is "--restore-ui" or "--undo-ui")
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Interactive gets true for --undo-ui and false for --restore-ui.
                History.Interactive(a[0] == "--undo-ui");
                Shutdown();
                return;
            }
            if (a.Length >= 2 && a[0] == "--switcher-demo")   // alt-tab sheet previews
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var th = ShellThemes.For(a[1]);
                var wt = new WindowTracker(th, false);
                // The switcher starts at index 1 and the timer ticks every 1.5 s. Ticks one to
                // four each move the selection by one, and the fifth closes everything, so the
                // demo lasts about 7.5 s.
                var sw = new Switcher(th, wt.ByRecentUse(), 1); sw.Show();
                int n = 0;
                var tm = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                tm.Tick += (_, _) =>
                {
                    if (++n >= 5) { tm.Stop(); sw.Close(); wt.Dispose(); Shutdown(); return; }
                    sw.Move(1);
                };
                tm.Start();
                return;
            }
            if (a.Length >= 3 && a[0] == "--own-app")         // bench/capture: show one shell app for N seconds
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var th = ShellThemes.For(a[1]);
                var wt = new WindowTracker(th, false);        // live windows for the taskview
                // These static hooks are set before any app opens, so the app sees the theme and
                // the live window list in recent-use order.
                ShellActions.Own = th;
                ShellActions.Windows = () => wt.ByRecentUse();
                // For win7 task views a[3] must parse as an int; a non-number throws and ends in
                // the catch below with exit code 1.
                if (a[2] == "tasks" && a[1] == "win7" && a.Length > 3)
                    SevenTasks.Open(int.Parse(a[3]));
                else if (a[2] == "tasks")
                    ShellActions.TaskManager();
                else if (a[2] == "run")
                    ShellActions.RunDialog();
                else
                    ShellActions.Files(a.Length > 3 ? a[3] : null);    // optional start folder
                // Example: "--own-app win7 files C:\ 10" opens Files at C:\ and closes after 10 s.
                // Without a[4] the window stays 7 s.
                var tm = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(a.Length > 4 ? int.Parse(a[4]) : 7) };
                tm.Tick += (_, _) => { tm.Stop(); wt.Dispose(); Shutdown(); };
                tm.Start();
                return;
            }
            if (a.Length >= 1 && a[0] == "--undo")
            { History.UndoLast(true); Shutdown(); return; }
            if (a.Length >= 3 && a[0] == "--lockscreen-preview")
            {
                // Unlisted: render of the lock screen for a preset id.
                var src = LockScreen.Render(a[1], 1600, 900, 2.0, true);
                // Writes the 1600x900 render at scale 2.0 as a PNG to a[2], overwriting any
                // existing file.
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                using (var fs = File.Create(a[2])) enc.Save(fs);
                Shutdown();
                return;
            }
            // CustomLock render test:
            if (a.Length >= 3 && a[0] == "--lock-test")
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CustomLock.RenderTest(a[1], a[2], () => Shutdown());
                return;
            }
            // UI test with an optional custom flow.
            if (a.Length >= 4 && a[0] == "--ui-test")
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                UiTest.Run(a[1], a[2], a[3], () => Shutdown()); return;
            }
            if (a.Length >= 3 && a[0] == "--lock-design")
            {
                // Exit code 2 means the render returned no file; otherwise the result is copied to
                // a[2] and overwritten if present.
                string? f = LockScreen.RenderForWindows(Presets.Find(a[1]));
                if (f != null) File.Copy(f, a[2], true);
                Shutdown(f != null ? 0 : 2); return;
            }
            if (a.Length >= 3 && a[0] == "--lock-setup")
            {
                // Both steps' codes are OR-combined, and "-" as a[1] skips the elevated setup.
                int code = 0;
                if (a[1] != "-") code |= LockGuard.SetupElevated(a[1]);
                code |= Applier.ClearLockScreen(a[2]);
                Shutdown(code); return;
            }
            if (a.Length >= 2 && a[0] == "--restore-hklm")
            {
                // Exit code 1 when any restore entry failed.
                var r = Restorer.Run(new Backup(a[1]), true, false, false);
                Shutdown(r.Failed != 0 ? 1 : 0); return;
            }
            if (a.Length >= 1 && a[0] == "--restore")
            {
                Shutdown(History.RestoreOriginal(true).Complete ? 0 : 1); return;
            }
            if (a.Length >= 2 && a[0] == "--apply")
            {
                var p = Presets.Find(a[1]);
                // Exit code 2 marks an unknown preset id.
                if (p == null) { Shutdown(2); return; }
                // Changes are recorded into the default backup file, with a fresh step from
                // Backup.NewStep as its mirror.
                new Applier(new Backup(Backup.DefaultFile) { Mirror = Backup.NewStep() }, Loc.De).Apply(p, ApplyOptions.For(p), null);
                Shutdown(0); return;
            }
            if (a.Length >= 3 && a[0] == "--shell-preview")
            {
                var p = Presets.Find(a[1]); var th = ShellThemes.For(a[1]);
                if (p == null || th == null) { Shutdown(2); return; }
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var host = new ShellHost(th, true);
                // The preview is drawn only after AppCatalog signals Loaded, so the menu can show
                // catalog entries.
                AppCatalog.LoadAsync(Dispatcher);
                bool menu = a.Length > 3 && a[3] == "menu";
                AppCatalog.Loaded += () =>
                {
                    // ApplicationIdle priority lets pending layout and render work on the
                    // dispatcher finish before the snapshot is taken.
                    Dispatcher.BeginInvoke(() =>
                    {
                        var src = host.RenderPreview(p, 1600, 900, menu, 2.0);
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                        using (var fs = File.Create(a[2])) enc.Save(fs);
                        Shutdown();
                    }, DispatcherPriority.ApplicationIdle);
                };
                return;
            }
            if (a.Length >= 1 && a[0] == "--live")
            {
                // No Shutdown here, because process lifetime is left to RunHost.
                LiveWall.RunHost(this);
                return;
            }
            if (a.Length >= 1 && a[0] == "--live-stop")
            { LiveWall.Stop(); Shutdown(); return; }
            if (a.Length >= 2 && a[0] == "--live-set")
            {
                // Download (if video), then apply.
                var item = WallCatalog.Find(a[1]);
                var b = new Backup(Backup.DefaultFile) { Mirror = Backup.NewStep() };
                // An unknown catalog id applies an empty spec with no poster.
                if (item == null) { LiveWall.Apply(b, "", null, true); Shutdown(); return; }
                if (item.IsVideo && !item.Downloaded)
                    System.Threading.Tasks.Task.Run(() => WallCatalog.EnsureDownloaded(item, null)).Wait();
                var m = W32.PrimaryMonitor(out _);
                // The poster is sized to the primary monitor, so a monitor rect from 0,0 to
                // 2560,1440 gives 2560x1440.
                string poster = LiveWall.Poster(item, m.rcMonitor.Right - m.rcMonitor.Left, m.rcMonitor.Bottom - m.rcMonitor.Top);
                LiveWall.Apply(b, item.Spec, poster, true);
                Shutdown(); return;
            }
            if (a.Length >= 3 && a[0] == "--live-preview")
            {
                // Rendered at 3200x1800 with scale 4.0, then saved as a PNG to a[2].
                var src = LiveView.Snapshot(a[1], 3200, 1800, 4.0, true);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                using (var fs = File.Create(a[2])) enc.Save(fs);
                Shutdown(); return;
            }
            if (a.Length >= 1 && a[0] == "--shell")           // replacement shell mode
            { ShellControl.RunShell(this); return; }
            if (a.Length >= 1 && a[0] == "--shell-stop")
            { ShellControl.Stop(false); Shutdown(); return; }
            if (a.Length >= 2 && a[0] == "--selftest")
            { Shutdown(SelfTest.Run(a[1])); return; }
            if (a.Length >= 1 && a[0] == "--post-install")
            { Installer.PostInstall(); Shutdown(); return; }
            if (a.Length >= 1 && a[0] == "--uninstall-cleanup")
            { Installer.Cleanup(); Shutdown(); return; }
            if (a.Length >= 1 && a[0] == "--uninstall")
            { ShutdownMode = ShutdownMode.OnExplicitShutdown; Installer.Uninstall(); Shutdown(); return; }
            if (a.Length >= 2 && a[0] == "--wifi-list") // scan received networks (signal -> file); diagnostics
            {
                // The 4 s sleep gives the scan time to report results before the list is read.
                Wlan.Scan(); System.Threading.Thread.Sleep(4000);
                // Writes one tab-separated line per network, for example "Name<TAB>72%<TAB>auth
                // ...".
                File.WriteAllLines(a[1], Wlan.Networks().Select(n => $"{n.Ssid}\t{n.Signal}%\tauth {n.Auth}\tsecured {n.Secured}\tprofile {n.Profile}\tconnected {n.Connected}"));
                Shutdown(); return;
            }
            if (a.Length >= 2 && a[0] == "--make-icon")     // copy the app icon to a file
            { MakeIcon(a[1]); Shutdown(); return; }
            if (a.Length >= 2 && a[0] == "--render-walls")  // wallpaper art as PNG files
            {
                Directory.CreateDirectory(a[1]);
                // One PNG per preset, named after its Id, at 3840x2160, in a directory that is
                // created first.
                foreach (var p in Presets.All)
                    WallpaperArt.RenderToFile(p, Path.Combine(a[1], p.Id + ".png"), 3840, 2160);
                Shutdown(); return;
            }
        }
        catch (Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(Backup.DataDir, "cli-errors.log"),
                    $"{DateTime.Now} {string.Join(" ", a)}{Environment.NewLine}{ex}{Environment.NewLine}");
            }
            catch { }
            // Only the no-argument and interactive restore/undo paths show a dialog; scripted
            // modes report through the exit code and the log alone.
            if (a.Length == 0 || a[0] is "--restore-ui" or "--undo-ui")
                MessageBox.Show(ex.Message, "WinMorph");   // interactive paths need feedback
            Shutdown(1); return;
        }

        // Registered only for the main-window path; errors are logged and marked handled so the
        // window keeps running.
        DispatcherUnhandledException += (_, ev) =>
        {
            try { File.AppendAllText(Path.Combine(Backup.DataDir, "ui-errors.log"), $"{DateTime.Now} {ev.Exception}{Environment.NewLine}"); }
            catch { }
            ev.Handled = true;
        };
        // Runs on the thread pool so window creation does not wait on registry or process work.
        SelfHeal();   // opportunistic repair runs behind the window
        var wnd = new MainWindow();
        MainWindow = wnd;
        if (a.Length >= 2 && a[0] == "--screenshot")
            wnd.ScreenshotMode(a[1], a.Length > 2 ? a[2] : null, a.Length > 3 && a[3] == "de");
        wnd.Show();
    }

    /// <summary>Removes values left over from older builds and re-enables the shell
    /// for the current preset if the flag got lost; with neither flag nor process
    /// the taskbar is given back.</summary>
    static void SelfHeal()
    {
        // The whole repair runs in the background, and any exception is appended to cli-errors.log
        // tagged "self-heal".
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                using (var m = Reg.Open("HKCU\\Software\\WinMorph", true))
                {
                    // The false arguments make both deletes silent when the value or key is
                    // already absent.
                    m?.DeleteValue("MacDark", false);
                    m?.DeleteSubKeyTree("Parts", false);
                }
                string? pid = WinMorph.Shell.ShellControl.CurrentPreset;
                // has is true only when a current preset id exists and ShellThemes knows a theme
                // for it.
                bool has = pid != null && WinMorph.Shell.ShellThemes.For(pid) != null;
                if (has) WinMorph.Shell.ShellControl.Enable(pid!);     // flag first, then process
                // With the shell already running there is nothing more to do. Otherwise it is
                // started for a themed preset, or the taskbar is released if it was taken or
                // native parts were hidden.
                if (WinMorph.Shell.ShellControl.IsRunning) return;
                if (has) WinMorph.Shell.ShellControl.Start();
                else if (WinMorph.Shell.ShellControl.TaskbarTaken || WinMorph.Shell.ShellControl.NativeHidden)
                    WinMorph.Shell.ShellControl.Release();                // neither flag nor process - give it back
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Backup.DataDir, "cli-errors.log"),
                        $"{DateTime.Now} self-heal {ex}{Environment.NewLine}");
                }
                catch { }
            }
        });
    }

    static void MakeIcon(string path)
    {
        // Reads the icon embedded in the application through its pack URI and copies it byte for
        // byte; File.Create overwrites an existing target.
        using var s = GetResourceStream(new Uri("pack://application:,,,/WinMorph.ico")).Stream;
        using var f = File.Create(path);
        s.CopyTo(f);
    }
}
