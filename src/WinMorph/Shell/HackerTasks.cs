/*
 * Shows running processes as a sortable, filterable list that refreshes every two seconds and
 * whenever the filter or sort changes. Refresh collects app windows on the UI thread, then reads
 * processes and CPU deltas in a background task. It filters and sorts there, and a continuation on
 * the UI thread rebuilds the rows, restores the selection and rewrites the header lines. The
 * lastCpu table carries each process's previous CPU time from one refresh to the next, and the
 * loading flag keeps refreshes from overlapping. Kill, switch and location act on the Proc
 * snapshot of the selected row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// ‚task-manager‘: die prozesse als flutende liste mit balken. Kill,
    /// wechseln, suchen, ordner öffnen. Systemkritische prozesse werden
    /// nicht beendet.
    /// </summary>
    internal sealed class HackerTasks : HackerWindow
    {
        /// <summary>
        /// The open instance; the Closed handler sets it back to null.
        /// </summary>
        private static HackerTasks current;

        public static void Open(ShellTheme t)
        {
            Single(ref current, () => new HackerTasks(t));
        }

        private readonly ListBox list;
        private readonly TextBox filter;
        private readonly TextBlock head, bars, cols;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// True from the start of Refresh until its continuation runs; calls made in between are
        /// dropped, not queued.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Matched case-insensitively against ProcessName, which carries no ".exe", so "svchost"
        /// matches every svchost instance.
        /// </summary>
        private static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Idle", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
            "svchost", "dwm", "fontdrvhost", "Registry", "Memory Compression", "LsaIso", "sihost",
        };

        /// <summary>
        /// Snapshot of one process for one refresh; Cpu is a share of the whole machine and stays 0
        /// the first time a pid is seen, and Hwnd stays zero when the process has no app window.
        /// </summary>
        private sealed class Proc
        {
            public int Pid;
            public string Name;
            public string Path;
            public string Window;
            public double Cpu;
            public long Mem;
            public IntPtr Hwnd;
        }

        /// <summary>
        /// Last TotalProcessorTime and UTC sample time per pid; locked because background refreshes
        /// write it.
        /// </summary>
        private readonly Dictionary<int, (TimeSpan c, DateTime d)> lastCpu = new Dictionary<int, (TimeSpan c, DateTime d)>();
        private string sort = "cpu";

        private HackerTasks(ShellTheme theme) : base(theme, "top · " + L("Task-Manager", "task manager"), 860, 600)
        {
            WindowTracker.StandsFor(this, "taskmgr.exe");
            var root = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };

            head = Text("", G, 13.5); head.Margin = new Thickness(10, 0, 10, 0);
            bars = Text("", G, 13); bars.Margin = new Thickness(10, 2, 10, 6);

            var bar = new DockPanel { Margin = new Thickness(10, 0, 10, 6) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(Btn(L("beenden", "kill") + " ⌦", Kill));
            actions.Children.Add(Btn(L("wechseln", "switch") + " ⏎", SwitchTo));
            actions.Children.Add(Btn(L("ordner", "location"), Location));
            DockPanel.SetDock(actions, Dock.Right);
            bar.Children.Add(actions);
            var prompt = Text("filter> ", D, 13);
            DockPanel.SetDock(prompt, Dock.Left);
            bar.Children.Add(prompt);
            filter = Input();
            filter.TextChanged += (s, e) => Refresh();
            bar.Children.Add(filter);

            cols = Text("", D, 13); cols.Margin = new Thickness(10, 2, 10, 2);
            cols.Cursor = Cursors.Hand; cols.ToolTip = L("Klick: sortieren (cpu → ram → name)", "Click: sort (cpu → mem → name)");
            cols.MouseLeftButtonUp += (s, e) =>
            {
                // Each header click moves one step in the cycle: cpu → mem → name → cpu.
                sort = sort == "cpu" ? "mem" : sort == "mem" ? "name" : "cpu";
                Refresh();
            };
            list = List();
            list.MouseDoubleClick += (s, e) => SwitchTo();

            foreach (var x in new UIElement[] { head, bars, bar, cols })
            {
                DockPanel.SetDock(x, Dock.Top);
                root.Children.Add(x);
            }
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            root.Children.Add(list);
            Content = root;

            // A preview handler on the window sees keys before the filter box does, so Delete
            // kills the selected process even while typing.
            PreviewKeyDown += OnKey;

            Loaded += (s, e) => { filter.Focus(); Refresh(); };
            // This constructor overload starts the timer at once; ticks are skipped while the
            // window is minimized or hidden.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (s, e) =>
            {
                if (WindowState != System.Windows.WindowState.Minimized && IsVisible) Refresh();
            }, Dispatcher);
            Closed += (s, e) => { timer.Stop(); current = null; };
        }

        private void OnKey(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The first Escape clears a non-empty filter, and only an Escape on an empty
                // filter closes the window.
                if (filter.Text.Length > 0) filter.Text = ""; else Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete) { Kill(); e.Handled = true; }
            else if (e.Key == Key.Return) { SwitchTo(); e.Handled = true; }
            else if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Next || e.Key == Key.Prior)
            {
                var n = list.Items.Count;
                if (n == 0) return;
                // With 10 rows and index 3, PageDown gives 3+15=18, clamped to 9; with no
                // selection (-1), Down gives 0.
                var d = e.Key == Key.Next ? 15 : e.Key == Key.Prior ? -15 : e.Key == Key.Down ? 1 : -1;
                list.SelectedIndex = Math.Max(0, Math.Min(n - 1, list.SelectedIndex + d));
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The Proc stored in the selected row's Tag, or null when no row is selected.
        /// </summary>
        private Proc Selected => (list.SelectedItem as Row)?.Tag as Proc;

        private void Refresh()
        {
            if (loading) return;
            loading = true;
            var f = filter.Text.Trim();
            // Filter text and sort order are copied here because the background task must not
            // touch the controls.
            var by = sort;

            // Fenster sind haendewerk: auf dem ui-thread einsammeln, der rest
            // (prozesse, cpu) laeuft im hintergrund.
            var windows = new Dictionary<int, (IntPtr h, string t)>();
            W32.EnumWindows((h, l) =>
            {
                if (WindowTracker.IsAppWindow(h, 0))
                {
                    uint pid; W32.GetWindowThreadProcessId(h, out pid);
                    // Only the first app window found for a pid is kept.
                    if (!windows.ContainsKey((int)pid)) windows[(int)pid] = (h, W32.Text(h));
                }
                return true;
            }, IntPtr.Zero);

            Task.Run(() =>
            {
                var now = DateTime.UtcNow;
                var all = new List<Proc>();
                var cores = Environment.ProcessorCount;
                var seen = new HashSet<int>();
                // Each Process object is disposed after its values are copied into a Proc.
                foreach (var p in Process.GetProcesses())
                    using (p)
                    {
                        var x = new Proc { Pid = p.Id, Name = p.ProcessName };
                        seen.Add(p.Id);
                        // Processes that deny access keep Mem at 0 instead of aborting the whole
                        // run.
                        try { x.Mem = p.WorkingSet64; } catch { }
                        try
                        {
                            var t = p.TotalProcessorTime;
                            lock (lastCpu)
                            {
                                if (lastCpu.TryGetValue(p.Id, out var old))
                                    x.Cpu = Math.Max(0, (t - old.c).TotalMilliseconds / Math.Max(1, (now - old.d).TotalMilliseconds) * 100 / cores);
                                // The baseline is stored even on first sight, so the next refresh
                                // has something to subtract.
                                lastCpu[p.Id] = (t, now);
                            }
                        }
                        catch { }
                        if (windows.TryGetValue(p.Id, out var w)) { x.Hwnd = w.h; x.Window = w.t; }
                        all.Add(x);
                    }
                // Entries for pids that no longer exist are dropped, so the table does not grow
                // without limit.
                lock (lastCpu)
                    foreach (var k in lastCpu.Keys.Where(k => !seen.Contains(k)).ToList()) lastCpu.Remove(k);

                IEnumerable<Proc> view = all;
                // A row matches when the name contains the filter, the pid equals it exactly, or
                // the window title contains it.
                if (f.Length > 0)
                    view = view.Where(x => x.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                        || x.Pid.ToString() == f
                        || (x.Window ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
                view = by == "mem" ? view.OrderByDescending(x => x.Mem)
                    : by == "name" ? view.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    : view.OrderByDescending(x => x.Cpu).ThenByDescending(x => x.Mem);
                // The unfiltered list is returned as well, so the header counts all processes and
                // not just the visible ones.
                return (all, view.ToList());
            }).ContinueWith(tk =>
            {
                // The flag is cleared before the fault check so that a failed run does not block
                // all later refreshes.
                loading = false;
                // IsLoaded is false once the window has closed, and the result is then thrown
                // away.
                if (tk.IsFaulted || !IsLoaded) return;
                var (all, view) = tk.Result;

                // Row objects are rebuilt on every refresh, so the selection is carried over by
                // pid.
                var keep = Selected?.Pid ?? -1;
                // Columns are the pid padded to 7, the name fitted to 26, CPU with one decimal (or
                // "·" below 0.05) and memory. Rows turn red at 25% CPU or more and are dimmed when
                // the process has no window.
                var rows = view.Select(x => new Row
                {
                    Text = x.Pid.ToString().PadLeft(7) + "  " + Fit(x.Name, 26) + (x.Cpu >= 0.05 ? x.Cpu.ToString("0.0") : "·").PadLeft(6)
                        + "  " + Size(x.Mem).PadLeft(9) + "   " + (x.Hwnd != IntPtr.Zero ? "● " + x.Window : ""),
                    Fg = Ui.B(x.Cpu >= 25 ? Ui.C(0xFF2200, 255) : x.Hwnd != IntPtr.Zero ? G : Applier.Mix(G, System.Windows.Media.Colors.Black, .25)),
                    Tag = x,
                }).ToList();
                list.ItemsSource = rows;
                var idx = rows.FindIndex(r => ((Proc)r.Tag).Pid == keep);
                if (idx >= 0) list.SelectedIndex = idx;
                else if (rows.Count > 0 && list.SelectedIndex < 0) list.SelectedIndex = 0;

                var cpu = SysInfo.CpuSample(); var ram = SysStats.Mem();
                SysStats.MemTotals(out var tot, out var avail);
                head.Text = "top - " + DateTime.Now.ToString("HH:mm:ss") + "  up " + SysInfo.UptimeText
                    + "  ·  " + all.Count + " " + L("prozesse", "processes") + "  ·  "
                    + all.Count(x => x.Hwnd != IntPtr.Zero) + " " + L("fenster", "windows");
                bars.Text = "cpu [" + SysInfo.Bar(cpu, 24, '|', '·') + "] " + cpu.ToString("00") + "%    "
                    + "mem [" + SysInfo.Bar(ram, 24, '|', '·') + "] " + ram.ToString("00") + "%  " + Size((long)(tot - avail)) + " / " + Size((long)tot);

                // Marks the active sort column with ▼ and pads the other columns with a space so
                // they stay aligned.
                string arrow(string k) => sort == k ? "▼" : " ";
                cols.Text = "    PID  " + Fit("NAME" + arrow("name"), 26) + ("CPU%" + arrow("cpu")).PadLeft(6) + "  " + ("MEM" + arrow("mem")).PadLeft(9) + "   " + L("FENSTER", "WINDOW");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Kill()
        {
            var p = Selected;
            if (p == null) return;
            // The protection check goes by name only.
            if (Protected.Contains(p.Name)) { status.Text = "! " + p.Name + L(" wird von Windows gebraucht – nicht beendet.", " is needed by Windows – not killed."); return; }
            try
            {
                // The process is looked up again by pid, so one that has already exited or denies
                // access ends up in the catch and is reported in the status line.
                using (var ps = Process.GetProcessById(p.Pid)) ps.Kill();
                status.Text = L("beendet: ", "killed ") + p.Name + " (" + p.Pid + ")";
            }
            catch (Exception ex) { status.Text = "! " + p.Name + ": " + ex.Message; }
            // A refresh runs straight away so the killed row disappears, unless a refresh is
            // already in progress.
            Refresh();
        }

        private void SwitchTo()
        {
            var p = Selected; if (p == null) return;
            // Hwnd comes from the last refresh.
            if (p.Hwnd == IntPtr.Zero) { status.Text = p.Name + L(" hat kein Fenster.", " has no window."); return; }
            W32.Activate(p.Hwnd);
        }

        private void Location()
        {
            var p = Selected; if (p == null) return;
            try
            {
                string path;
                using (var ps = Process.GetProcessById(p.Pid))
                    path = ps.MainModule.FileName;
                HackerFiles.Open(t, Path.GetDirectoryName(path), Path.GetFileName(path));
            }
            catch { status.Text = L("! kein Zugriff auf den Pfad (Systemprozess)", "! no access to the path (system process)"); }
        }
    }
}
