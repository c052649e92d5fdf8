/*
 * Shows a task manager window with three tabs. Applications lists top-level windows, Processes
 * lists running processes with CPU, memory and description, and Performance draws meters,
 * scrolling history graphs and system counters. One instance is kept in the static current field,
 * which is cleared when the window closes. Refresh is the single update path: the one-second
 * timer, F5, tab changes, the View menu and column header clicks all call it. It always updates
 * the counters, graphs and status bar, then rebuilds only the list on the selected tab. The
 * process list is built on a worker thread by Build and applied on the UI thread, keeping the
 * selected process id and the scroll position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;

namespace WinMorph.Shell
{
    internal sealed class SevenTasks : SevenWindow
    {
        /// <summary>
        /// The open window, or null when none is open; the Closed handler resets it so the next
        /// Open builds a new window.
        /// </summary>
        private static SevenTasks current;

        private readonly ListView apps, procs;
        private readonly TabControl tabs;
        private readonly System.Windows.Controls.Primitives.StatusBarItem sbProcs, sbCpu, sbMem;
        private readonly Graph cpuGraph, memGraph;
        private readonly Meter cpuMeter, memMeter;
        private readonly TextBlock memTotal, memAvail, memUsed, sysHandles, sysThreads, sysProcs, sysUp;
        private readonly DispatcherTimer timer;

        public static void Open()
        {
            // SevenWindow.Single receives the field by ref together with a factory, so it can both
            // read and assign current.
            SevenWindow.Single(ref current, () => new SevenTasks());
        }

        /// <summary>
        /// The tab index follows the order the tabs are added in the constructor: 0 Applications, 1
        /// Processes, 2 Performance.
        /// </summary>
        internal static void Open(int tab)
        {
            Open();
            // Reads current right after Open, so this line depends on Open having stored a window
            // there.
            current.tabs.SelectedIndex = tab;
        }

        private SevenTasks()
            : base(L("Windows Task-Manager", "Windows Task Manager"), 500, 560)
        {
            WindowTracker.StandsFor(this, "taskmgr.exe");
            MinWidth = 420;
            MinHeight = 440;
            Icon = SysIcon("Taskmgr.exe", false);

            DockPanel root = new DockPanel();

            // menu: File, Options, View, ? — as in the real manager
            Menu menu = new Menu();
            MenuItem file = new MenuItem { Header = L("_Datei", "_File") };
            file.Items.Add(Item(L("Neuer Task (Ausführen...)", "New Task (Run...)"), () => SevenRun.Open()));
            file.Items.Add(new Separator());
            file.Items.Add(Item(L("Task-Manager beenden", "Exit Task Manager"), Close));
            MenuItem options = new MenuItem { Header = L("_Optionen", "_Options") };
            MenuItem onTop = new MenuItem { Header = L("Immer im Vordergrund", "Always On Top"), IsCheckable = true };
            // Topmost follows the checkable item's state on each click, so a second click turns it
            // off again.
            onTop.Click += delegate { Topmost = onTop.IsChecked; };
            options.Items.Add(onTop);
            MenuItem view = new MenuItem { Header = L("_Ansicht", "_View") };
            view.Items.Add(Item(L("Jetzt aktualisieren", "Refresh Now"), Refresh));
            MenuItem helpMenu = new MenuItem { Header = "_?" };
            helpMenu.Items.Add(Item(L("Info zu WinMorph", "About WinMorph"), ShellActions.WinMorphApp));
            menu.Items.Add(file);
            menu.Items.Add(options);
            menu.Items.Add(view);
            menu.Items.Add(helpMenu);
            DockPanel.SetDock(menu, Dock.Top);
            root.Children.Add(menu);

            // status bar with the live counters, as in the real manager
            System.Windows.Controls.Primitives.StatusBar bar = new System.Windows.Controls.Primitives.StatusBar();
            // The first two status items have fixed widths and the memory item takes what is left,
            // so the texts do not shift as the numbers change length.
            sbProcs = new System.Windows.Controls.Primitives.StatusBarItem { Width = 110 };
            sbCpu = new System.Windows.Controls.Primitives.StatusBarItem { Width = 140 };
            sbMem = new System.Windows.Controls.Primitives.StatusBarItem();
            bar.Items.Add(sbProcs);
            bar.Items.Add(new Separator());
            bar.Items.Add(sbCpu);
            bar.Items.Add(new Separator());
            bar.Items.Add(sbMem);
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);

            tabs = new TabControl { Margin = new Thickness(6, 6, 6, 4) };

            // Anwendungen
            apps = new ListView();
            GridView a1 = new GridView();
            a1.Columns.Add(new GridViewColumn { Header = "Task", Width = 300, CellTemplate = IconText("Icon", "Task") });
            a1.Columns.Add(new GridViewColumn { Header = "Status", Width = 110, DisplayMemberBinding = new Binding("Status") });
            apps.View = a1;
            // A double-click on a row behaves like the Switch To button.
            apps.MouseDoubleClick += delegate { SwitchTo(); };
            DockPanel ap = new DockPanel { Margin = new Thickness(6) };
            StackPanel abtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            abtns.Children.Add(Btn(L("Task beenden", "End Task"), EndTask, 90));
            abtns.Children.Add(Btn(L("Wechseln zu", "Switch To"), SwitchTo, 90));
            abtns.Children.Add(SevenWindow.Btn(L("Neuer Task...", "New Task..."), () => SevenRun.Open(), 90));
            DockPanel.SetDock(abtns, Dock.Bottom);
            ap.Children.Add(abtns);
            ap.Children.Add(apps);
            tabs.Items.Add(new TabItem { Header = L("Anwendungen", "Applications"), Content = ap });

            // Prozesse
            procs = new ListView();
            GridView p1 = new GridView();
            p1.Columns.Add(Col(L("Abbildname", "Image Name"), "Name", 150, "name"));
            p1.Columns.Add(Col("CPU", "Cpu", 44, "cpu", true));
            p1.Columns.Add(Col(L("Arbeitsspeicher", "Memory"), "Mem", 110, "mem", true));
            p1.Columns.Add(Col(L("Beschreibung", "Description"), "Desc", 170, "desc"));
            procs.View = p1;
            // Delete on the process list goes through the same confirmation and protection checks
            // as the End Process button.
            procs.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Delete) EndProcess(); };
            DockPanel pp = new DockPanel { Margin = new Thickness(6) };
            StackPanel pbtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            pbtns.Children.Add(Btn(L("Prozess beenden", "End Process"), EndProcess, 100));
            DockPanel.SetDock(pbtns, Dock.Bottom);
            pp.Children.Add(pbtns);
            pp.Children.Add(procs);
            tabs.Items.Add(new TabItem { Header = L("Prozesse", "Processes"), Content = pp });

            // Leistung
            Grid perf = new Grid { Margin = new Thickness(8) };
            perf.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(118) });
            perf.ColumnDefinitions.Add(new ColumnDefinition());
            // Rows 0 and 1 share the free height equally and hold the meters and graphs; row 2
            // sizes to the two counter tables beneath them.
            for (int i = 0; i < 3; i++)
                perf.RowDefinitions.Add(new RowDefinition { Height = i < 2 ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : System.Windows.GridLength.Auto });
            cpuMeter = new Meter();
            memMeter = new Meter { Mb = true };
            cpuGraph = new Graph();
            // The memory history line is yellow; the CPU graph keeps the green default from
            // Graph.Line.
            memGraph = new Graph { Line = Ui.C(0xFFFF00) };
            Place(perf, Group(L("CPU-Auslastung", "CPU Usage"), cpuMeter), 0, 0);
            Place(perf, Group(L("Verlauf der CPU-Auslastung", "CPU Usage History"), cpuGraph), 0, 1);
            Place(perf, Group(L("Arbeitsspeicher", "Memory"), memMeter), 1, 0);
            Place(perf, Group(L("Verlauf der physikalischen Speicherauslastung", "Physical Memory Usage History"), memGraph), 1, 1);
            Grid tables = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            tables.ColumnDefinitions.Add(new ColumnDefinition());
            tables.ColumnDefinitions.Add(new ColumnDefinition());
            // Each TextBlock from V is placed into exactly one table row below, and Refresh later
            // writes its text through these fields.
            memTotal = V(); memAvail = V(); memUsed = V();
            sysHandles = V(); sysThreads = V(); sysProcs = V(); sysUp = V();
            GroupBox pm = Table(L("Physikalischer Speicher (MB)", "Physical Memory (MB)"), new[] { (L("Insgesamt", "Total"), memTotal), (L("Verwendet", "In use"), memUsed), (L("Verfügbar", "Available"), memAvail) });
            GroupBox sysg = Table("System", new[] { ("Handles", sysHandles), ("Threads", sysThreads), (L("Prozesse", "Processes"), sysProcs), (L("Laufzeit", "Up Time"), sysUp) });
            sysg.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(sysg, 1);
            tables.Children.Add(pm);
            tables.Children.Add(sysg);
            Grid.SetRow(tables, 2);
            Grid.SetColumnSpan(tables, 2);
            perf.Children.Add(tables);
            tabs.Items.Add(new TabItem { Header = L("Leistung", "Performance"), Content = perf });

            root.Children.Add(tabs);
            Content = root;

            // SelectionChanged is a routed event that also bubbles up from the inner ListViews, so
            // the Source check limits this to actual tab switches.
            tabs.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) { if (e.Source == tabs) Refresh(); };
            Loaded += delegate { Refresh(); };
            // This DispatcherTimer constructor starts the timer at once; ticks skip the refresh
            // while the window is minimized or hidden, so no processes are enumerated then.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, delegate
            {
                if (WindowState != WindowState.Minimized && IsVisible) Refresh();
            }, Dispatcher);
            // Stopping the timer ends the ticks for this window, and clearing current lets Open
            // create a fresh one.
            Closed += delegate { timer.Stop(); current = null; };
            PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.F5) Refresh(); };
        }

        private static MenuItem Item(string header, Action a)
        {
            MenuItem m = new MenuItem { Header = header };
            m.Click += delegate { a(); };
            return m;
        }

        private static void Place(Grid g, UIElement el, int row, int col)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        private static GroupBox Group(string header, UIElement content)
        {
            return new GroupBox { Header = header, Content = content, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(4) };
        }

        /// <summary>
        /// Builds a two-column grid per group: the labels take the star column, and the value
        /// TextBlocks sit in an auto column on the right. Each tuple's TextBlock is added as a
        /// child here, so each can be passed only once.
        /// </summary>
        private static GroupBox Table(string header, params (string, TextBlock)[] rows)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto) });
            for (int i = 0; i < rows.Length; i++)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto) });
                TextBlock label = new TextBlock { Text = rows[i].Item1 };
                Grid.SetRow(label, i);
                g.Children.Add(label);
                Grid.SetRow(rows[i].Item2, i);
                Grid.SetColumn(rows[i].Item2, 1);
                g.Children.Add(rows[i].Item2);
            }
            return new GroupBox { Header = header, Content = g, Padding = new Thickness(4, 2, 4, 2) };
        }

        private static TextBlock V()
        {
            return new TextBlock { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        }

        /// <summary>
        /// Current process sort key and direction, changed by header clicks in Col and copied
        /// before each background build.
        /// </summary>
        private string sort = "cpu";
        private bool sortDesc = true;

        /// <summary>
        /// Creates a process column whose header click changes the sort and refreshes. Clicking the
        /// active key flips the direction. A new key starts descending for cpu and mem and
        /// ascending for name and desc.
        /// </summary>
        private GridViewColumn Col(string header, string path, double width, string key, bool right = false)
        {
            GridViewColumnHeader h = new GridViewColumnHeader { Content = header, HorizontalContentAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left };
            h.Click += delegate(object s, RoutedEventArgs e)
            {
                if (sort == key) sortDesc = !sortDesc; else { sort = key; sortDesc = key == "cpu" || key == "mem"; }
                Refresh();
            };
            GridViewColumn c = new GridViewColumn { Header = h, Width = width };
            // DisplayMemberBinding takes precedence over CellTemplate, so right-aligned columns
            // use a template instead. The TextBlock gets a fixed width set from the column's
            // initial width, because TextAlignment only takes effect inside a known width.
            if (right)
            {
                FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
                tb.SetBinding(TextBlock.TextProperty, new Binding(path));
                tb.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                tb.SetValue(WidthProperty, width - 14);
                c.CellTemplate = new DataTemplate { VisualTree = tb };
            }
            else c.DisplayMemberBinding = new Binding(path);
            return c;
        }

        /// <summary>
        /// Template showing a 16 by 16 image bound to the icon path, then the text bound to the
        /// text path, cut off with an ellipsis when too long.
        /// </summary>
        internal static DataTemplate IconText(string icon, string text)
        {
            FrameworkElementFactory sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory img = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            img.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(icon));
            img.SetValue(WidthProperty, 16.0);
            img.SetValue(HeightProperty, 16.0);
            img.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
            FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding(text));
            tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            tb.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            sp.AppendChild(img);
            sp.AppendChild(tb);
            return new DataTemplate { VisualTree = sp };
        }

        /// <summary>
        /// Hwnd is a plain field because only code reads it; the bound columns use the properties.
        /// </summary>
        private sealed class AppRow
        {
            public nint Hwnd;
            public ImageSource Icon { get; set; }
            public string Task { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Cpu and Mem are the formatted texts the columns bind to, while CpuV and MemV keep the
        /// raw numbers that Build sorts by.
        /// </summary>
        private sealed class ProcRow
        {
            public int Pid;
            public string Name { get; set; }
            public string Cpu { get; set; }
            public string Mem { get; set; }
            public string Desc { get; set; }
            public double CpuV;
            public long MemV;
        }

        [DllImport("user32.dll")]
        private static extern bool IsHungAppWindow(nint h);

        // name → description cache, so each executable is read only once
        private static readonly Dictionary<string, string> descriptions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Process names without ".exe" that EndProcess refuses to kill; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Idle", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
            "svchost", "dwm", "fontdrvhost", "Registry", "Memory Compression", "LsaIso", "sihost",
        };

        /// <summary>
        /// Looks up a file description by process name and caches it, including an empty result
        /// when the image path or version info cannot be read, so failing processes are not
        /// retried. Processes that share a name share the first description found. Called from the
        /// worker thread, hence the locks around the dictionary.
        /// </summary>
        private static string Describe(int pid, string name)
        {
            string d;
            lock (descriptions)
                if (descriptions.TryGetValue(name, out d)) return d;
            d = "";
            try
            {
                // A zero handle means the process could not be opened; d stays empty and is cached
                // as such.
                nint h = W32.OpenProcess(0x1000, false, (uint)pid);
                if (h != IntPtr.Zero)
                    try
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
                        // len goes in as the buffer capacity and comes back as the path length
                        // written.
                        int len = sb.Capacity;
                        if (W32.QueryFullProcessImageName(h, 0, sb, ref len))
                            d = System.Diagnostics.FileVersionInfo.GetVersionInfo(sb.ToString()).FileDescription ?? "";
                    }
                    finally { W32.CloseHandle(h); }
            }
            catch { }
            lock (descriptions) descriptions[name] = d;
            return d;
        }

        [DllImport("psapi.dll")]
        private static extern bool GetPerformanceInfo(out PERFINFO p, int size);

        [StructLayout(LayoutKind.Sequential)]
        private struct PERFINFO
        {
            public int cb;
            public nint CommitTotal, CommitLimit, CommitPeak;
            public nint PhysicalTotal, PhysicalAvailable, SystemCache;
            public nint KernelTotal, KernelPaged, KernelNonpaged;
            public nint PageSize;
            public int HandleCount, ProcessCount, ThreadCount;
        }

        private void Refresh()
        {
            // Runs on every Refresh call, whatever the selected tab, so the graphs keep filling
            // while another tab is shown. An F5 or header click adds an extra sample between timer
            // ticks.
            double cpu = SysStats.Cpu(), mem = SysStats.Mem();
            ulong total, avail;
            SysStats.MemTotals(out total, out avail);

            cpuGraph.Push(cpu);
            memGraph.Push(mem);
            cpuMeter.Set(cpu, cpu.ToString("0") + " %");
            // Memory in use is shown in GiB with two decimals; for example 8 GiB total and 3 GiB
            // available give "5.00 GB".
            memMeter.Set(mem, ((total - avail) / 1073741824.0).ToString("0.00") + " GB");

            PERFINFO info;
            // When the call fails, the handle, thread and process fields keep their previous text.
            if (GetPerformanceInfo(out info, System.Runtime.InteropServices.Marshal.SizeOf(typeof(PERFINFO))))
            {
                sysHandles.Text = info.HandleCount.ToString("N0");
                sysThreads.Text = info.ThreadCount.ToString("N0");
                sysProcs.Text = info.ProcessCount.ToString("N0");
                sbProcs.Content = L("Prozesse: ", "Processes: ") + info.ProcessCount;
            }
            TimeSpan up = SysInfo.Uptime;
            // Formatted as days:hours:minutes:seconds, so 1 day, 2 h, 3 min and 4 s reads
            // "1:02:03:04".
            sysUp.Text = ((int)up.TotalDays) + ":" + up.Hours.ToString("00") + ":" + up.Minutes.ToString("00") + ":" + up.Seconds.ToString("00");

            // Shifting by 20 bits turns bytes into MiB; 8 GiB shows as "8,192" in a culture with
            // comma grouping.
            memTotal.Text = (total >> 20).ToString("N0");
            memAvail.Text = (avail >> 20).ToString("N0");
            memUsed.Text = ((total - avail) >> 20).ToString("N0");
            sbCpu.Content = L("CPU-Auslastung: ", "CPU Usage: ") + cpu.ToString("0") + " %";
            sbMem.Content = L("Physikalischer Speicher: ", "Physical Memory: ") + mem.ToString("0") + " %";

            // The Performance tab (index 2) needs nothing beyond the counters above.
            if (tabs.SelectedIndex == 0) RefreshApps();
            else if (tabs.SelectedIndex == 1) RefreshProcs();
        }

        private void RefreshApps()
        {
            // The selected window handle is kept so the same window stays selected after the list
            // is rebuilt and re-sorted by title.
            nint keep = (apps.SelectedItem as AppRow)?.Hwnd ?? IntPtr.Zero;
            // When ShellActions.Windows is not set, the list comes out empty instead of throwing.
            List<AppRow> rows = (ShellActions.Windows?.Invoke() ?? new List<WinInfo>())
                .Select(w => new AppRow
                {
                    Hwnd = w.Hwnd, Icon = w.Icon, Task = w.Title,
                    Status = IsHungAppWindow(w.Hwnd) ? L("Keine Rückmeldung", "Not Responding") : L("Wird ausgeführt", "Running"),
                }).OrderBy(a => a.Task, StringComparer.CurrentCultureIgnoreCase).ToList();
            apps.ItemsSource = rows;
            int i = rows.FindIndex(a => a.Hwnd == keep);
            // If the previously selected window is gone, the first row is selected, or nothing
            // when the list is empty.
            apps.SelectedIndex = i >= 0 ? i : (rows.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// True while a background build is running, so timer ticks during a slow build do not
        /// start a second one.
        /// </summary>
        private bool loading;

        private void RefreshProcs()
        {
            if (loading) return;
            loading = true;
            // Sort settings are copied on the UI thread so the worker never reads the fields that
            // header clicks change.
            string by = sort;
            bool desc = sortDesc;
            // The continuation runs through the scheduler captured here, which is the UI thread's,
            // since Refresh is called on the dispatcher; only there may the ListView be touched.
            System.Threading.Tasks.Task.Run(() => { return Build(by, desc); }).ContinueWith(delegate(System.Threading.Tasks.Task<List<ProcRow>> t)
            {
                // Cleared before the checks, so a faulted build or a closed window does not block
                // later refreshes.
                loading = false;
                if (t.IsFaulted || !IsLoaded) return;
                int keep = (procs.SelectedItem as ProcRow)?.Pid ?? -1;
                // The offset is read before ItemsSource changes and restored afterwards, so the
                // list does not jump to the top each second.
                double pos = FindScroll(procs)?.VerticalOffset ?? 0;
                procs.ItemsSource = t.Result;
                int i = t.Result.FindIndex(r => r.Pid == keep);
                // A process that has exited leaves the selection to what the new ItemsSource
                // gives.
                if (i >= 0) procs.SelectedIndex = i;
                FindScroll(procs)?.ScrollToVerticalOffset(pos);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found, or null
        /// when none exists yet, for example before the template is applied.
        /// </summary>
        private static ScrollViewer FindScroll(DependencyObject d)
        {
            if (d is ScrollViewer sv) return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                ScrollViewer s = FindScroll(VisualTreeHelper.GetChild(d, i));
                if (s != null) return s;
            }
            return null;
        }

        // runs on a worker thread, once a second — must not touch WPF objects
        private readonly Dictionary<int, (TimeSpan, DateTime)> lastCpu = new Dictionary<int, (TimeSpan, DateTime)>();

        /// <summary>
        /// Builds one row per process except pid 0. CPU comes from the change in TotalProcessorTime
        /// since the previous build, kept per pid in lastCpu. Example: 500 ms of CPU over 1000 ms
        /// on 4 cores gives 500/1000*100/4 = 12.5, rounded to "12". A pid seen for the first time
        /// shows "00" until the next build.
        /// </summary>
        private List<ProcRow> Build(string by, bool desc)
        {
            DateTime now = DateTime.UtcNow;
            int cores = Environment.ProcessorCount;
            List<ProcRow> rows = new List<ProcRow>();
            HashSet<int> seen = new HashSet<int>();
            foreach (Process p in Process.GetProcesses())
                using (p)
                {
                    if (p.Id == 0) continue;     // the Idle process: real "usage" would only be its own spinning
                    ProcRow r = new ProcRow { Pid = p.Id, Name = p.ProcessName + ".exe" };
                    seen.Add(p.Id);
                    // Reading can fail for processes that exit meanwhile or deny access; the row
                    // then keeps 0 memory or 0 CPU instead of being dropped.
                    try { r.MemV = p.WorkingSet64; } catch { }
                    try
                    {
                        TimeSpan t = p.TotalProcessorTime;
                        lock (lastCpu)
                        {
                            if (lastCpu.TryGetValue(p.Id, out var prev))
                                r.CpuV = Math.Max(0, (t - prev.Item1).TotalMilliseconds / Math.Max(1, (now - prev.Item2).TotalMilliseconds) * 100 / cores);
                            lastCpu[p.Id] = (t, now);
                        }
                    }
                    catch { }
                    r.Desc = Describe(p.Id, p.ProcessName);
                    r.Cpu = Math.Round(r.CpuV).ToString("00");
                    // Working set in KiB with grouping, e.g. 52,428,800 bytes reads "51,200 K".
                    r.Mem = (r.MemV / 1024).ToString("N0") + " K";
                    rows.Add(r);
                }
            // Entries for exited pids are removed, so the dictionary does not grow and a reused
            // pid does not inherit an old sample.
            lock (lastCpu)
                foreach (int k in lastCpu.Keys.Where(k => !seen.Contains(k)).ToList())
                    lastCpu.Remove(k);
            IEnumerable<ProcRow> q;
            switch (by)
            {
                case "name": q = rows.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase); break;
                case "mem": q = rows.OrderBy(x => x.MemV); break;
                case "desc": q = rows.OrderBy(x => x.Desc, StringComparer.CurrentCultureIgnoreCase); break;
                // The cpu key and any unknown key sort by CPU, then by memory for ties.
                default: q = rows.OrderBy(x => x.CpuV).ThenBy(x => x.MemV); break;
            }
            List<ProcRow> list = q.ToList();
            // Every order is built ascending and reversed for descending, so ties also come out in
            // reverse order.
            if (desc) list.Reverse();
            return list;
        }

        private void EndTask()
        {
            if (apps.SelectedItem is AppRow r)
            {
                // RefreshApps right after the call lets a window that is already gone drop from
                // the list.
                W32.Close(r.Hwnd);
                RefreshApps();
            }
        }

        private void SwitchTo()
        {
            if (apps.SelectedItem is AppRow r) W32.Activate(r.Hwnd);
        }

        private void EndProcess()
        {
            if (!(procs.SelectedItem is ProcRow r)) return;
            // Build always appends ".exe", so the suffix is removed again before checking the
            // protected names.
            string name = r.Name.EndsWith(".exe") ? r.Name.Substring(0, r.Name.Length - 4) : r.Name;
            if (Protected.Contains(name))
            {
                MessageBox.Show(this, L("\"" + r.Name + "\" wird von Windows benötigt und kann nicht beendet werden.", "\"" + r.Name + "\" is needed by Windows and cannot be ended."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The default button is Cancel, so Enter does not end the process.
            if (MessageBox.Show(this, L("Möchten Sie \"" + r.Name + "\" beenden?\n\nWenn ein geöffnetes Programm diesem Prozess zugeordnet ist, wird es geschlossen und nicht gespeicherte Daten gehen verloren.",
                "Do you want to end \"" + r.Name + "\"?\n\nIf an open program is associated with this process, it will close and you will lose any unsaved data."),
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            // Kill errors, such as access denied or a process that has already exited, are shown
            // as a message; the list is refreshed either way.
            try { using (Process p = Process.GetProcessById(r.Pid)) p.Kill(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            RefreshProcs();
        }

        // ---------- strip charts, as the real perfmon shows them ----------

        private sealed class Graph : FrameworkElement
        {
            /// <summary>
            /// History line colour; green unless set, the memory graph uses yellow.
            /// </summary>
            public System.Windows.Media.Color Line = Ui.C(0x00FF00);
            private readonly List<double> values = new List<double>();
            private int shift;

            /// <summary>
            /// Adds a percent sample, keeps at most 200 (400 px at 2 px per sample) and moves the
            /// vertical grid by 2 px. shift cycles 0 to 5, so after six samples the 12 px grid has
            /// moved one full cell.
            /// </summary>
            public void Push(double v)
            {
                values.Add(v);
                if (values.Count > 200) values.RemoveAt(0);
                shift = (shift + 1) % 6;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext dc)
            {
                double w = ActualWidth, h = ActualHeight;
                // Too small to draw; this also covers the first render before layout has sized the
                // element.
                if (w < 4 || h < 4) return;
                dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new Rect(0, 0, w, h));
                Pen grid = new Pen(Ui.B(0x008040), 1);
                // Lines are rounded and offset by half a pixel so each 1 px line falls on one
                // pixel row instead of blurring across two.
                for (double y = h; y >= 0; y -= 12)
                    dc.DrawLine(grid, new Point(0, Math.Round(y) + .5), new Point(w, Math.Round(y) + .5));
                for (double x = w - shift * 2; x >= 0; x -= 12)
                    dc.DrawLine(grid, new Point(Math.Round(x) + .5, 0), new Point(Math.Round(x) + .5, h));
                if (values.Count < 2) return;
                StreamGeometry geo = new StreamGeometry();
                using (StreamGeometryContext c = geo.Open())
                {
                    for (int i = 0; i < values.Count; i++)
                    {
                        // The newest sample sits at the right edge and each older one 2 px further
                        // left. y maps 0–100 % into the height minus a 1 px margin; with h = 102,
                        // 0 % gives y = 101 and 100 % gives y = 1.
                        double x = w - (values.Count - 1 - i) * 2, y = h - 1 - values[i] / 100 * (h - 2);
                        // Samples more than 2 px off the left edge are skipped. The figure starts
                        // either at the first sample or at the first visible one in [-2, 0), so
                        // the line enters from just outside the edge.
                        if (x < -2) continue;
                        if (i == 0 || x - 2 < -2) c.BeginFigure(new Point(x, y), false, false);
                        else c.LineTo(new Point(x, y), true, false);
                    }
                }
                // Frozen before drawing, so the finished geometry can no longer be changed.
                geo.Freeze();
                dc.DrawGeometry(null, new Pen(Ui.B(Line), 1), geo);
            }
        }

        /// <summary>
        /// Draws a percentage as two columns of lit and unlit segments above a centred text label.
        /// </summary>
        private sealed class Meter : FrameworkElement
        {
            public bool Mb;   // memory meters are yellow, as in the original
            private double value;
            private string label = "";

            /// <summary>
            /// v is expected as a percent (0–100); the label is drawn as given.
            /// </summary>
            public void Set(double v, string text)
            {
                value = v;
                label = text;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext dc)
            {
                double w = ActualWidth, h = ActualHeight;
                if (w < 4 || h < 4) return;
                dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new Rect(0, 0, w, h));
                FormattedText ft = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Ui.B(Mb ? Ui.C(0xFFFF00) : Ui.C(0x00FF00)), 1);
                dc.DrawText(ft, new Point((w - ft.Width) / 2, h - ft.Height - 3));
                // The bars fill the space between 6 px from the top and just above the label, and
                // each is at most 16 px wide.
                double top = 6, bottom = h - ft.Height - 8, barW = Math.Min(16, (w - 20) / 2);
                // Each segment takes 3 px, with at least 4 segments. With h = 120 and a 15 px
                // label, bottom = 97 and segs = (97 - 6) / 3 = 30, so 50 % lights 15 segments.
                int segs = Math.Max(4, (int)((bottom - top) / 3));
                int lit = (int)Math.Round(value / 100 * segs);
                System.Windows.Media.SolidColorBrush on = Ui.B(Mb ? Ui.C(0xFFFF00) : Ui.C(0x00FF00));
                System.Windows.Media.SolidColorBrush off = Ui.B(0x008000);
                for (int i = 0; i < segs; i++)
                {
                    double y = bottom - (i + 1) * 3 + 1;
                    for (int b = 0; b < 2; b++)
                        dc.DrawRectangle(i < lit ? on : off, null, new Rect(w / 2 - barW - 1 + b * (barW + 2), y, barW, 2));
                }
            }
        }
    }
}
