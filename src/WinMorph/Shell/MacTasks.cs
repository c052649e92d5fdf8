/*
 * Shows a live process list with a search field, a CPU/memory switch and sortable columns, above a
 * bar with totals, a history graph and thread and process counts. The constructor builds the
 * layout, calls SetTab once, and starts a two-second DispatcherTimer on Loaded. Each tick runs
 * Refresh. Refresh samples system times on the UI thread and enumerates processes on a worker
 * task. Back on the UI thread it formats the rows and calls Show, Stats and DrawGraph. Previous
 * per-process CPU times, the last sample time and the last system times persist between ticks, so
 * every rate is computed from deltas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Polygon = System.Windows.Shapes.Polygon;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace WinMorph.Shell;

/// <summary>Mac-Aktivitätsanzeige: Prozessliste mit Suchfeld, Segmentumschalter (CPU/Speicher) und sortierbaren Spalten,
/// Kennzahlenleiste (System/Benutzer/Inaktiv bzw. Speicher, Verlaufsgraph, Threads/Prozessanzahl) –
/// über Win32-GetSystemTimes/CPU-Zeit/WorkingSet.</summary>
internal sealed class MacTasks : MacWindow
{
    /// <summary>
    /// Holds the open instance for Open. The Closed handler resets it to null, but only while it
    /// still points at this window.
    /// </summary>
    private static MacTasks current;
    public static void Open() => Single(ref current, () => new MacTasks());

    private readonly ListBox list;
    private readonly Grid heads;
    private readonly TextBox filter;
    private readonly TextBlock subtitle;
    private readonly StackPanel stats;
    private readonly StackPanel counts;
    private readonly Canvas graph;
    private readonly TextBlock graphTitle;
    private readonly DispatcherTimer tick;
    /// <summary>
    /// Per-PID TotalProcessorTime from the previous enumeration. It is null until the first one
    /// finishes, so the first tick shows 0.0 % CPU for every process.
    /// </summary>
    private Dictionary<int, TimeSpan> lastCpu;
    /// <summary>
    /// System and user percentages per tick. Refresh trims this to the newest 90 entries, which is
    /// also the number of slots DrawGraph divides the width into.
    /// </summary>
    private readonly Queue<(double sys, double user)> cpuHist = new();
    private readonly Queue<double> memHist = new();
    /// <summary>
    /// Time of the previous enumeration. It starts at construction, so the first CPU rate spans
    /// from window creation to the first tick.
    /// </summary>
    private DateTime lastAt = DateTime.Now;
    /// <summary>
    /// Set when Refresh starts and cleared in its continuation. A tick arriving while an
    /// enumeration is still running is skipped instead of starting a second one.
    /// </summary>
    private bool busy;
    /// <summary>
    /// One of name, cpu, time, threads, pid or mem. These are the keys used in Cols, in the Show
    /// sort selector and in the Template binding map.
    /// </summary>
    private string sortKey = "cpu";
    private bool sortDesc = true;
    private bool memTab;
    private Border cpuSeg, memSeg;
    /// <summary>
    /// Rows from the last completed enumeration. Show filters and sorts this list without
    /// re-reading processes, and Stats sums its thread counts.
    /// </summary>
    private List<Proc> lastProcs = new();

    private MacTasks() : base(L("Aktivitätsanzeige", "Activity Monitor"), L("Aktivitätsanzeige", "Activity Monitor"), "activity", 900, 620)
    {
        // — Kopf: Ampel, Aktionen, Anzeige-Umschalter (CPU · Speicher), Suche —
        Border Seg(string text, Action r)
        {
            // Builds one segment of the CPU/Memory switch. SetTab later colours its background to
            // mark the active tab.
            Border t = new() { Child = MacStyle.Text(text, 13, MacStyle.Label, FontWeights.Medium), Padding = new Thickness(14, 4, 14, 5), CornerRadius = new CornerRadius(13), Cursor = Cursors.Arrow };
            // Marks the click handled so it does not bubble to parent elements before the tab
            // action runs.
            t.MouseLeftButtonUp += (_, e) => { e.Handled = true; r(); };
            // Lets the segment receive mouse input where it sits inside the window chrome's
            // caption area.
            WindowChrome.SetIsHitTestVisibleInChrome(t, true);
            return t;
        }

        WindowTracker.StandsFor(this, "taskmgr.exe");

        MinWidth = 700;
        MinHeight = 420;
        DockPanel root = new();
        DockPanel head = new() { Height = 52, Margin = new Thickness(18, 0, 12, 0) };
        StackPanel ampel = MacStyle.TrafficLights(this, 13);
        ampel.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(ampel, Dock.Left);
        head.Children.Add(ampel);
        StackPanel ident = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
        ident.Children.Add(MacStyle.Text(Title, 13, MacStyle.Label, FontWeights.Bold));
        subtitle = MacStyle.Text(L("Alle Prozesse", "All Processes"), 11, MacStyle.Secondary);
        ident.Children.Add(subtitle);
        DockPanel.SetDock(ident, Dock.Left);
        head.Children.Add(ident);
        Border act = Capsule(ToolButton("xmark.circle", Stop, L("Prozess beenden", "Quit Process"), 34),
                             ToolButton("info.circle", Location, L("Speicherort", "Location"), 34));
        DockPanel.SetDock(act, Dock.Left);
        head.Children.Add(act);
        (Border fieldB, TextBox ft) = MacStyle.Field(L("Suchen", "Search"), 170, "magnifyingglass", 30, 13);
        fieldB.Background = Ui.B(0xFFFFFF, 235);
        WindowChrome.SetIsHitTestVisibleInChrome(fieldB, true);
        DockPanel.SetDock(fieldB, Dock.Right);
        head.Children.Add(fieldB);
        filter = ft;
        // SetTab reads cpuSeg and memSeg, so both must be assigned before the SetTab(false) call
        // further down.
        cpuSeg = Seg("CPU", () => SetTab(false));
        memSeg = Seg(L("Speicher", "Memory"), () => SetTab(true));
        Border seg = Capsule(cpuSeg, memSeg);
        seg.HorizontalAlignment = HorizontalAlignment.Center;
        head.Children.Add(seg);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // — Kennzahlen-Zeile unten: links System/Benutzer/Inaktiv bzw. Speicher; Mitte Verlaufsgraph; rechts Threads/Prozessanzahl —
        Grid stat = new() { Height = 128, Background = Ui.B(0xF6F6F7) };
        stat.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stat.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        stat.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stats = new StackPanel { Margin = new Thickness(26, 16, 10, 10) };
        stat.Children.Add(stats);
        StackPanel graphBox = new() { Margin = new Thickness(8, 12, 8, 12) };
        graphTitle = MacStyle.Text("", 10.5, MacStyle.Secondary, FontWeights.SemiBold);
        graphTitle.HorizontalAlignment = HorizontalAlignment.Center;
        graphBox.Children.Add(graphTitle);
        graph = new() { Height = 82, ClipToBounds = true, Background = Ui.B(0xFFFFFF), Margin = new Thickness(0, 4, 0, 0) };
        graphBox.Children.Add(new Border { Child = graph, BorderBrush = Ui.B(0, 40), BorderThickness = new Thickness(0.6) });
        Grid.SetColumn(graphBox, 1);
        stat.Children.Add(graphBox);
        // This local shares the field's name. It is copied into this.counts before the timer can
        // run, and Stats writes through the field.
        StackPanel counts = new() { Margin = new Thickness(18, 16, 26, 10), Name = "counts" };
        Grid.SetColumn(counts, 2);
        stat.Children.Add(counts);
        Border statBar = new() { Child = stat, BorderBrush = Ui.B(MacStyle.Line), BorderThickness = new Thickness(0, 0.6, 0, 0) };
        DockPanel.SetDock(statBar, Dock.Bottom);
        root.Children.Add(statBar);

        // — Tabellenkopf (dynamisch nach Tab) + Liste —
        this.counts = counts;
        DockPanel body = new();
        heads = new Grid { Height = 24, Margin = new Thickness(18, 0, 18, 0) };
        Border hb = new() { Child = heads, BorderBrush = Ui.B(MacStyle.Line), BorderThickness = new Thickness(0, 0.6, 0, 0.6) };
        DockPanel.SetDock(hb, Dock.Top);
        body.Children.Add(hb);
        list = List(true);
        list.SelectionMode = SelectionMode.Single;
        list.Margin = new Thickness(10, 0, 10, 0);
        // Double-click and Return both act on the selected row. Delete asks to quit it.
        list.MouseDoubleClick += (_, _) => SwitchTo();
        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete) { Stop(); e.Handled = true; }
            else if (e.Key == Key.Return) { SwitchTo(); e.Handled = true; }
        };
        // Rechtsklick: Kontextmenü – Wechseln zu · Im Finder zeigen · Beenden
        list.MouseRightButtonUp += (_, e) =>
        {
            // The menu acts on list.SelectedItem. With no selection, nothing is shown.
            Proc pr = list.SelectedItem as Proc;
            if (pr == null) return;
            List<MacMenu.Item> mi = [];
            // Offered only when Refresh matched a top-level window to this PID.
            if (pr.Hwnd != IntPtr.Zero) mi.Add(new() { Text = L("Wechseln zu", "Switch To"), Run = SwitchTo });
            mi.Add(new() { Text = L("Im Finder zeigen", "Show in Finder"), Enabled = pr.PathV != null, Run = Location });
            mi.Add(MacMenu.Item.Sep);
            mi.Add(new() { Text = L("Beenden", "Quit"), Run = Stop });
            MacMenu.AtCursor(mi);
        };
        body.Children.Add(list);
        root.Children.Add(body);
        // Each keystroke re-filters the cached lastProcs. No process enumeration happens.
        filter.TextChanged += (_, _) => Show();
        Content = root;
        // Builds the initial headers and row template. At this point the graph has no size yet, so
        // DrawGraph defers itself.
        SetTab(false);

        // — Timer: alle 2 s — Prozessliste bauen + Kennzahlen —
        tick = new() { Interval = TimeSpan.FromSeconds(2) };
        tick.Tick += (_, _) => Refresh();
        // Baseline idle/kernel/user times, so the first Refresh measures from construction instead
        // of from system boot.
        GetSystemTimes(out li, out lk, out lu);
        // Runs one Refresh immediately, rather than leaving the list empty for the first two
        // seconds.
        Loaded += (_, _) => { Refresh(); tick.Start(); };
        // Stops the timer so no further ticks update a closed window.
        Closed += (_, _) => { tick.Stop(); if (current == this) current = null; };
    }

    // — Spaltenplan je Tab (Titel, Sortierschlüssel, Breite, rechtsbündig) —
    private (string, string, GridLength, bool)[] Cols => memTab
        ? [(L("Prozessname", "Process Name"), "name", new GridLength(1, GridUnitType.Star), false), (L("Speicher", "Memory"), "mem", new GridLength(110), true), ("Threads", "threads", new GridLength(80), true), ("PID", "pid", new GridLength(80), true)]
        : [(L("Prozessname", "Process Name"), "name", new GridLength(1, GridUnitType.Star), false), ("% CPU", "cpu", new GridLength(80), true), (L("CPU-Zeit", "CPU Time"), "time", new GridLength(100), true), ("Threads", "threads", new GridLength(80), true), ("PID", "pid", new GridLength(80), true)];

    /// <summary>
    /// Switching tabs resets the sort to the tab's main metric (cpu or mem), descending. It then
    /// rebuilds header cells, column widths and the row template from Cols, because the CPU tab has
    /// five columns and the memory tab has four.
    /// </summary>
    private void SetTab(bool mem)
    {
        memTab = mem;
        sortKey = mem ? "mem" : "cpu";
        sortDesc = true;
        cpuSeg.Background = mem ? Brushes.Transparent : Ui.B(0, 22);
        memSeg.Background = mem ? Ui.B(0, 22) : Brushes.Transparent;
        heads.Children.Clear();
        heads.ColumnDefinitions.Clear();
        int g = 0;
        foreach ((string t, string k, GridLength w, bool right) in Cols)
        {
            heads.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            StackPanel cell = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, Background = Brushes.Transparent, Margin = new Thickness(0, 0, right ? 8 : 0, 0) };
            cell.Children.Add(MacStyle.Text(t, 11.5, MacStyle.Label, FontWeights.SemiBold));
            if (k == sortKey) { FrameworkElement caret = MacStyle.Sym(sortDesc ? "chevron.down" : "chevron.up", 9, MacStyle.Secondary); caret.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(caret); }
            // Clicking the active column flips its direction. Clicking another column selects it,
            // descending by default except name, which starts ascending. SetTabKeep then rebuilds
            // while keeping that choice.
            cell.MouseLeftButtonUp += (_, e) => { if (sortKey == k) sortDesc = !sortDesc; else { sortKey = k; sortDesc = k != "name"; } SetTabKeep(); };
            Grid.SetColumn(cell, g++);
            heads.Children.Add(cell);
        }
        // The template must be rebuilt here because its column count and bindings are taken from
        // Cols at creation time.
        list.ItemTemplate = Template();
        graphTitle.Text = mem ? L("SPEICHERDRUCK", "MEMORY PRESSURE") : L("CPU-LAST", "CPU LOAD");
        Show();
        DrawGraph();
    }
    /// <summary>Kopf neu bauen OHNE das Sortierkriterium zu verlieren (SetTab würde sortKey setzen).</summary>
    private void SetTabKeep() { string k = sortKey, d = sortDesc ? "1" : ""; SetTab(memTab); sortKey = k; sortDesc = d == "1"; SetHeadsOnly(); Show(); }
    /// <summary>Kopfzeile aktualisieren ohne die Liste neu zu erzeugen.</summary>
    private void SetHeadsOnly()
    {
        // Called by SetTabKeep after SetTab has drawn the caret for the tab's default key. It
        // pairs each header cell with Cols by position, strips every child after the title text,
        // and adds a caret only to the restored sort column.
        int g = 0;
        foreach (StackPanel cell in heads.Children.OfType<StackPanel>())
        {
            string key = Cols[g++].Item2;
            while (cell.Children.Count > 1) cell.Children.RemoveAt(1);                                                  // altes Caret weg
            if (key == sortKey) { FrameworkElement caret = MacStyle.Sym(sortDesc ? "chevron.down" : "chevron.up", 9, MacStyle.Secondary); caret.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(caret); }
        }
    }

    /// <summary>Zeilenvorlage: Icon+Name, danach die Zahlenspalten des aktuellen Tabs (rechtsbündig).</summary>
    private DataTemplate Template()
    {
        // The row template has one Grid per row. Column 0 holds the icon and name, and one
        // right-aligned TextBlock follows for each remaining entry in Cols.
        DataTemplate t = new(typeof(Proc));
        FrameworkElementFactory g = new(typeof(Grid));
        g.SetValue(HeightProperty, 20.0);
        // Widths are captured now, so a template always matches the tab that was active when it
        // was built.
        GridLength[] widths = Cols.Select(c => c.Item3).ToArray();
        // A FrameworkElementFactory cannot add ColumnDefinitions, so each row Grid adds them
        // itself when it loads.
        g.AddHandler(LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            Grid row = (Grid)s;
            // Loaded can fire more than once for the same element. This check stops the columns
            // from being added twice.
            if (row.ColumnDefinitions.Count > 0) return;
            foreach (GridLength w in widths) row.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        }));
        FrameworkElementFactory host = new(typeof(StackPanel));
        host.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        FrameworkElementFactory icon = new(typeof(Image));
        icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
        icon.SetValue(WidthProperty, 16.0); icon.SetValue(HeightProperty, 16.0);
        icon.SetValue(MarginProperty, new Thickness(0, 0, 7, 0));
        host.AppendChild(icon);
        FrameworkElementFactory nm = new(typeof(TextBlock));
        nm.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        nm.SetValue(TextBlock.FontSizeProperty, 12.0);
        nm.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        nm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        host.AppendChild(nm);
        g.AppendChild(host);
        // Maps sort keys to the Proc string properties bound in each cell. Any new column key
        // needs an entry here, otherwise map[k] throws KeyNotFoundException.
        Dictionary<string, string> map = new() { { "cpu", "Cpu" }, { "time", "CpuTime" }, { "threads", "Threads" }, { "pid", "PidText" }, { "mem", "Mem" } };
        int col = 1;
        // Skip(1) leaves out the name column, which the icon and name host in column 0 already
        // covers. That is why col starts at 1.
        foreach ((_, string k, _, bool right) in Cols.Skip(1))
        {
            FrameworkElementFactory x = new(typeof(TextBlock));
            x.SetBinding(TextBlock.TextProperty, new Binding(map[k]));
            x.SetValue(Grid.ColumnProperty, col++);
            x.SetValue(TextBlock.FontSizeProperty, 12.0);
            x.SetValue(HorizontalAlignmentProperty, right ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            x.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            x.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            x.SetValue(TextBlock.FontFamilyProperty, MacStyle.Font);
            x.SetValue(Typography.NumeralAlignmentProperty, System.Windows.FontNumeralAlignment.Tabular);                // Zahlen: gleich breit
            g.AppendChild(x);
        }
        t.VisualTree = g;
        return t;
    }

    /// <summary>Aktualisiert (2 s-Timer): Prozessliste (Task.Run) + Kennzahlenleiste (Balken/%-Graph).</summary>
    private void Refresh()
    {
        // Skips this tick while the previous worker task has not yet returned.
        if (busy) return;
        busy = true;
        // GetSystemTimes kernel time includes idle time, so the system share is kernel minus idle
        // over kernel plus user. Example: di=150, dk=200, du=100 gives ds=300,
        // sys=100·50/300≈16.67 and user≈33.33, which leaves 50 % idle in Stats.
        GetSystemTimes(out long i0, out long k0, out long u0);
        long di = i0 - li, dk = k0 - lk, du = u0 - lu, ds = dk + du;
        li = i0; lk = k0; lu = u0;
        // Clamps to zero in case idle exceeds kernel time in a sample. When ds is zero, both
        // shares are 0.
        double sys = ds > 0 ? Math.Max(0, 100d * (dk - di) / ds) : 0;
        double user = ds > 0 ? 100d * du / ds : 0;
        cpuHist.Enqueue((sys, user));
        while (cpuHist.Count > 90) cpuHist.Dequeue();
        // Stored as the percentage that DrawGraph plots against the graph height and compares with
        // 90.
        memHist.Enqueue(SysStats.Mem());
        while (memHist.Count > 90) memHist.Dequeue();
        // Fenster-Zuordnung vorab: je PID das erste gefundene Fenster
        Dictionary<int, nint> winOf = [];
        // Keeps the first window found per PID. Any exception while listing windows is swallowed,
        // which leaves the map partly filled or empty, so those rows get no Hwnd. A null Windows
        // delegate gives an empty map.
        try { foreach (WinInfo w in ShellActions.Windows?.Invoke() ?? []) { W32.GetWindowThreadProcessId(w.Hwnd, out uint pid); if (!winOf.ContainsKey((int)pid)) winOf[(int)pid] = w.Hwnd; } } catch { }
        // Process enumeration and per-process queries run off the UI thread. Only plain data is
        // returned to the continuation.
        Task.Run(() =>
        {
            DateTime now = DateTime.Now;
            Dictionary<int, TimeSpan> cur = [];
            List<Proc> data = [];
            // The interval is clamped to at least 0.2 s, so two ticks very close together cannot
            // divide by almost zero.
            double secs = Math.Max(0.2, (now - lastAt).TotalSeconds);
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    double cpu = 0;
                    TimeSpan ct = TimeSpan.Zero;
                    try
                    {
                        // TotalProcessorTime can throw for processes this one may not query. Such
                        // a process keeps 0 CPU and zero time, and its PID is not stored in cur.
                        ct = p.TotalProcessorTime;
                        cur[p.Id] = ct;
                        // CPU share of all cores. Example: 0.5 s more processor time over secs=2
                        // on 8 cores gives 0.5/2·100/8=3.125, shown as 3.1. A PID absent from
                        // lastCpu shows 0.
                        if (lastCpu != null && lastCpu.TryGetValue(p.Id, out TimeSpan old)) cpu = (ct - old).TotalSeconds / secs * 100 / Environment.ProcessorCount;
                    }
                    catch { }
                    string path = null;
                    // MainModule may throw. A null path means no icon, no file description, and a
                    // disabled Location action.
                    try { path = p.MainModule?.FileName; } catch { }
                    int th = 0;
                    try { th = p.Threads.Count; } catch { }
                    data.Add(new Proc { Pid = p.Id, Name = p.ProcessName, CpuV = cpu, MemV = p.WorkingSet64, PathV = path, TimeV = ct, ThreadsV = th, Hwnd = winOf.TryGetValue(p.Id, out nint h) ? h : IntPtr.Zero });
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Replaced rather than merged, so exited processes drop out and only PIDs read this
            // tick serve as the next baseline.
            lastCpu = cur;
            lastAt = now;
            return data;
        }).ContinueWith(t =>
        {
            // Runs on the UI thread through the captured synchronization context, because Refresh
            // itself runs from the UI thread. busy is cleared before the rows are processed.
            busy = false;
            lastProcs = t.Result;
            foreach (Proc p in lastProcs)
            {
                p.Cpu = p.CpuV.ToString("0.0", CultureInfo.CurrentCulture);
                // Hours appear only from one hour up. Example: 1 h 2 min 3.45 s gives
                // "1:02:03.45", while 2 min 3.45 s gives "02:03.45".
                p.CpuTime = (p.TimeV.TotalHours >= 1 ? ((int)p.TimeV.TotalHours) + ":" : "") + p.TimeV.ToString(@"mm\:ss\.ff");
                p.Threads = p.ThreadsV.ToString();
                p.PidText = p.Pid.ToString();
                // Uses GB from 2^30 bytes upward, otherwise MB. Example: 1.5·2^30 bytes gives
                // "1.50 GB", and 300·2^20 bytes gives "300.0 MB".
                p.Mem = p.MemV >= 1024L * 1024 * 1024 ? (p.MemV / 1_073_741_824d).ToString("0.00") + " GB" : (p.MemV / 1_048_576d).ToString("0.0") + " MB";
                if (p.PathV != null)
                {
                    // The cache is static and keyed case-insensitively by path, so each
                    // executable's icon is loaded only once across ticks and windows.
                    if (!iconCache.TryGetValue(p.PathV, out ImageSource ic)) iconCache[p.PathV] = ic = W32.FileIcon(p.PathV);
                    p.Icon = ic;
                    // A non-blank file description replaces the process name. It then becomes the
                    // text that the filter and the name sort use.
                    try { string desc = FileVersionInfo.GetVersionInfo(p.PathV).FileDescription; if (!string.IsNullOrWhiteSpace(desc)) p.Name = desc; } catch { }
                }
            }
            // The rows are shown first. Stats then sums lastProcs, and DrawGraph uses the history
            // queues filled before the task started.
            Show();
            Stats(sys, user);
            DrawGraph();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Filter + Sortierung anwenden.</summary>
    private void Show()
    {
        IEnumerable<Proc> src = lastProcs;
        string f = filter.Text.Trim();
        // A row matches when its name contains the text, ignoring case, or when its PID equals the
        // text exactly.
        if (f.Length > 0) src = src.Where(p => p.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0 || p.Pid.ToString() == f);
        // Any key not listed falls through to CPU, the default for the CPU tab.
        Func<Proc, object> key = sortKey == "name" ? p => p.Name : sortKey == "mem" ? p => p.MemV : sortKey == "time" ? p => p.TimeV : sortKey == "threads" ? p => p.ThreadsV : sortKey == "pid" ? p => p.Pid : p => p.CpuV;
        List<Proc> rows = (sortDesc ? src.OrderByDescending(key) : src.OrderBy(key)).ToList();
        int sel = (list.SelectedItem as Proc)?.Pid ?? -1;                                                                // Auswahl über Refresh hinweg halten
        list.ItemsSource = rows;
        // Refresh creates new Proc objects, so the previous selection is found again by PID. A PID
        // that has vanished leaves nothing selected.
        Proc same = rows.FirstOrDefault(p => p.Pid == sel);
        if (same != null) list.SelectedItem = same;
        // The row count appears only while a filter is active.
        subtitle.Text = L("Alle Prozesse", "All Processes") + (f.Length > 0 ? $" ({rows.Count})" : "");
    }

    /// <summary>Kennzahlenleiste: links System/Benutzer/Inaktiv (CPU-Tab) bzw. Speicherwerte (Speicher-Tab); rechts Threads/Prozessanzahl.</summary>
    private void Stats(double sys, double user)
    {
        // Both columns are rebuilt from scratch on every call. Only the left column depends on the
        // active tab.
        stats.Children.Clear();
        counts.Children.Clear();
        CultureInfo c = CultureInfo.CurrentCulture;
        if (memTab)
        {
            // Totals are in bytes and converted to GB via 2^30. Used memory is total minus
            // available.
            SysStats.MemTotals(out ulong total, out ulong avail);
            StatRow(stats, L("Physischer Speicher:", "Physical Memory:"), (total / 1_073_741_824d).ToString("0.00", c) + " GB");
            StatRow(stats, L("Belegter Speicher:", "Memory Used:"), ((total - avail) / 1_073_741_824d).ToString("0.00", c) + " GB");
            StatRow(stats, L("Verfügbar:", "Available:"), (avail / 1_073_741_824d).ToString("0.00", c) + " GB");
        }
        else
        {
            StatRow(stats, "System:", sys.ToString("0.00", c) + " %", SysRed);
            StatRow(stats, L("Benutzer:", "User:"), user.ToString("0.00", c) + " %", UserBlue);
            // Idle is the remainder, clamped at zero.
            StatRow(stats, L("Inaktiv:", "Idle:"), Math.Max(0, 100 - sys - user).ToString("0.00", c) + " %");
        }
        StatRow(counts, "Threads:", lastProcs.Sum(p => p.ThreadsV).ToString("N0", c));
        StatRow(counts, L("Prozesse:", "Processes:"), lastProcs.Count.ToString("N0", c));
    }

    private static readonly Color SysRed = Ui.C(0xE0443E);
    private static readonly Color UserBlue = Ui.C(0x2F7CF6);

    /// <summary>
    /// Builds one line with the value docked to the right and the label filling the rest. The
    /// optional colour tints the label only.
    /// </summary>
    internal static void StatRow(StackPanel to, string k, string v, Color? c = null)
    {
        DockPanel row = new() { Margin = new Thickness(0, 1, 0, 1) };
        TextBlock vt = MacStyle.Text(v, 12, MacStyle.Label);
        DockPanel.SetDock(vt, Dock.Right);
        row.Children.Add(vt);
        row.Children.Add(MacStyle.Text(k, 12, c ?? MacStyle.Label));
        to.Children.Add(row);
    }

    /// <summary>CPU-/Speicher-Verlauf über die letzten 90 Abtastungen (2 s, ~3 min). CPU = rote Balken (System) + blaue (Benutzer);
    /// Speicher = grüne Fläche, rot sobald >90 % belegt.</summary>
    private void DrawGraph()
    {
        // The graph is redrawn completely from the history queues on every call.
        graph.Children.Clear();
        double w = graph.ActualWidth, h = graph.ActualHeight;
        // Before layout the canvas has no width. Drawing is then retried once at Loaded priority,
        // and only if a width exists by then.
        if (w <= 0)
        { graph.Dispatcher.BeginInvoke(() => { if (graph.ActualWidth > 0) DrawGraph(); }, DispatcherPriority.Loaded); return; }
        // The width is split into 90 slots, one per sample. Example: w=450 gives bw=5, and the
        // newest CPU bar starts at x=445.
        double bw = w / 90;
        if (memTab)
        {
            // The polygon starts at the bottom right and walks from the newest sample to the
            // oldest leftwards. It closes at the bottom below the oldest sample, so a short
            // history fills only the right part.
            PointCollection pts = [new System.Windows.Point(w, h)];
            double[] m = memHist.ToArray();
            for (int g = m.Length - 1, i = 0; g >= 0; g--, i++) pts.Add(new System.Windows.Point(w - i * bw, h - h * m[g] / 100));
            pts.Add(new System.Windows.Point(w - m.Length * bw, h));
            graph.Children.Add(new Polygon()
            { Points = pts, Fill = Ui.B(Ui.A(m.Length > 0 && m[m.Length - 1] > 90 ? MacStyle.Red : MacStyle.Green, 200)) });
            return;
        }
        (double sys, double user)[] hs = cpuHist.ToArray();
        for (int g = hs.Length - 1, i = 0; g >= 0; g--, i++)
        {
            // Bar heights are proportional to the percentages. Example: h=82 and sys=50 give a
            // 41-unit system bar.
            double x = w - (i + 1) * bw, sh = h * hs[g].sys / 100, uh = h * hs[g].user / 100;
            Rectangle a = new() { Width = Math.Max(1, bw - 0.6), Height = sh, Fill = Ui.B(SysRed) };
            Canvas.SetLeft(a, x);
            Canvas.SetTop(a, h - sh);
            Rectangle b = new() { Width = Math.Max(1, bw - 0.6), Height = uh, Fill = Ui.B(UserBlue) };
            Canvas.SetLeft(b, x);
            // The user bar sits directly on top of the system bar, so together they show total
            // load.
            Canvas.SetTop(b, h - sh - uh);
            graph.Children.Add(a);
            graph.Children.Add(b);
        }
    }

    #region Kommandoleisten-Interna (Ablage/Bearbeiten/Darstellung)

    /// <summary>Menüeinträge der Menüleiste für das Aktivitätsfenster mit diesem Handle.</summary>
    public static List<MacMenu.Item> BarMenu(nint hwnd, string key)
    {
        // Finds the open window whose native handle equals hwnd. If there is none, an empty menu
        // is returned.
        MacTasks m = System.Windows.Application.Current?.Windows.OfType<MacTasks>().FirstOrDefault(f => new System.Windows.Interop.WindowInteropHelper(f).Handle == hwnd);
        List<MacMenu.Item> menu = [];
        if (m == null) return menu;
        Proc sel = m.list.SelectedItem as Proc;
        // Only the file, edit and view keys add items. Any other key gives an empty list.
        switch (key)
        {
            case "file":
                menu.Add(new() { Text = L("Fenster schließen", "Close Window"), Shortcut = "⌃W", Run = m.Close });
                break;
            case "edit":
                // sel is captured when the menu is built, so Copy uses the row that was selected
                // at that moment.
                menu.Add(new() { Text = L("Kopieren", "Copy"), Shortcut = "⌃C", Enabled = sel != null, Run = () => { try { System.Windows.Clipboard.SetText(sel.Name + " (PID " + sel.Pid + ")"); } catch { } } });
                menu.Add(new() { Text = L("Suchen", "Find"), Shortcut = "⌃F", Run = () => { m.filter.Focus(); m.filter.SelectAll(); } });
                break;
            case "view":
                menu.Add(new() { Text = "CPU", Checked = !m.memTab, Run = () => m.SetTab(false) });
                menu.Add(new() { Text = L("Speicher", "Memory"), Checked = m.memTab, Run = () => m.SetTab(true) });
                menu.Add(MacMenu.Item.Sep);
                menu.Add(new() { Text = L("Prozess beenden", "Quit Process"), Enabled = sel != null, Run = m.Stop });
                menu.Add(new() { Text = L("Zum Fenster wechseln", "Switch to Window"), Enabled = sel != null && sel.Hwnd != IntPtr.Zero, Run = m.SwitchTo });
                menu.Add(new() { Text = L("Im Finder zeigen", "Show in Finder"), Enabled = sel?.PathV != null, Run = m.Location });
                break;
        }
        return menu;
    }
    #endregion

    /// <summary>
    /// Shared by all instances for the lifetime of the process. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> iconCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the idle, kernel and user times as FILETIME-sized counts in 100-ns units. Only the
    /// differences between calls are used.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    /// <summary>
    /// The previous GetSystemTimes readings that Refresh subtracts from.
    /// </summary>
    private long li, lk, lu;

    /// <summary>
    /// One row. The string properties are the binding targets of the template. The public fields
    /// hold raw values for sorting, totals and actions, and they cannot serve as binding sources.
    /// </summary>
    public sealed class Proc
    {
        public ImageSource Icon { get; set; }
        public string Name { get; set; }
        public string Cpu { get; set; }
        public string CpuTime { get; set; }
        public string Threads { get; set; }
        public string Mem { get; set; }
        public string PidText { get; set; }
        public int Pid;
        public double CpuV;
        public long MemV;
        public nint Hwnd;
        public string PathV;
        public TimeSpan TimeV;
        public int ThreadsV;
    }

    /// <summary>
    /// Asks before acting. Force Quit ends the process by PID. Quit closes the matched window when
    /// there is one, otherwise it also ends the process by PID. Both then call Refresh, which does
    /// nothing if an enumeration is still running.
    /// </summary>
    private void Stop()
    {
        if (list.SelectedItem is not Proc p) return;
        MacAlert.Ask(L("Möchtest du diesen Prozess wirklich beenden?", "Are you sure you want to quit this process?"), "„" + p.Name + "“", MacStyle.Own("activity"),
            [(L("Abbrechen", "Cancel"), null, false),
             (L("Sofort beenden", "Force Quit"), () => { HackerPanel.Kill(p.Pid, p.Name); Refresh(); }, false),
             (L("Beenden", "Quit"), () => { if (p.Hwnd != IntPtr.Zero) W32.Close(p.Hwnd); else HackerPanel.Kill(p.Pid, p.Name); Refresh(); }, true)]);
    }

    /// <summary>
    /// Does nothing when no row is selected or no window was matched to it.
    /// </summary>
    private void SwitchTo() { if (list.SelectedItem is Proc p && p.Hwnd != IntPtr.Zero) W32.Activate(p.Hwnd); }

    private void Location()
    {
        // Opens the folder containing the executable, and only for rows where a path could be
        // read.
        if (list.SelectedItem is Proc p && p.PathV != null) ShellActions.Files(Path.GetDirectoryName(p.PathV));
    }
}
