/*
 * Shows a live process viewer: a header with CPU and memory graphs and a process count, a search
 * field with End task and Location buttons, and a list of processes. A 1.5 s timer and every
 * filter edit call Refresh. Refresh samples overall CPU and memory on the UI thread, then reads
 * all processes on a worker task, computing each one's CPU share from the difference to the
 * previous sample. Back on the UI thread it formats the rows, adds icons and friendly names,
 * filters, sorts and rebinds them, keeping the selected process. The busy flag allows one refresh
 * at a time, and lastCpu and lastAt carry the previous sample from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WinMorph.Shell
{
    // A task manager on the app window. Live CPU/memory with a history graph,
    // each process shown with its friendly name and its icon, filterable,
    // killable.
    internal sealed class ZenTasks : ZenWindow
    {
        /// <summary>
        /// Icon cache keyed by executable path, ignoring case, so each path's icon is looked up
        /// once. Because it is static it is shared by every ZenTasks window, and nothing here
        /// removes entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ImageSource> icons =
            new System.Collections.Generic.Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the column-header grid while the constructor fills it, and is passed by ref to
        /// AddHead.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct HeadRow { public Grid heads; }

        /// <summary>
        /// Icon, Name, Cpu and Mem are properties because the row template binds to them. They
        /// raise no change notifications, so Refresh fills them before the list is bound. CpuV and
        /// MemV are the raw numbers used for sorting. Hwnd is zero when no window was found for the
        /// process, and PathV is null when its module path could not be read.
        /// </summary>
        public sealed class Proc
        {
            public int Pid;
            public ImageSource Icon { get; set; }
            public string Name { get; set; }
            public string Cpu { get; set; }
            public string Mem { get; set; }
            public double CpuV;
            public long MemV;
            public IntPtr Hwnd;
            public string PathV;
        }

        /// <summary>
        /// The open instance, or null; Closed sets it back to null.
        /// </summary>
        private static ZenTasks current;
        public static void Open() { Single(ref current, () => new ZenTasks()); }

        private readonly ListBox list;
        private readonly TextBox filter;
        private readonly TextBlock status, cpuText, memText, countText;
        /// <summary>
        /// Each queue holds at most 60 samples (see Push), one per graph point.
        /// </summary>
        private readonly Queue<double> cpuHist = new Queue<double>();
        private readonly Queue<double> memHist = new Queue<double>();
        private readonly Polyline cpuLine, memLine;
        private readonly System.Windows.Threading.DispatcherTimer tick;

        // per-process CPU deltas need the previous sample
        private Dictionary<int, TimeSpan> lastCpu;
        /// <summary>
        /// Starts at construction time, so the first Refresh measures from here. lastCpu is still
        /// null then, so every process shows 0 % CPU on the first run.
        /// </summary>
        private DateTime lastAt = DateTime.Now;
        /// <summary>
        /// True while a worker sample is in flight; calls to Refresh during that time are dropped.
        /// </summary>
        private bool busy;

        private ZenTasks()
            : base(L("Aktivität", "Activity"), "\uE9D9", ZenStyle.Koi, 900, 640)
        {
            // This window stands in for Task Manager.
            WindowTracker.StandsFor(this, "taskmgr.exe");
            MinWidth = 600; MinHeight = 420;
            HeadRow row;
            var root = new DockPanel { Margin = new Thickness(16, 14, 16, 10) };

            // ---- the two live graphs ----
            var graphs = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // Two equal graph columns and a 170 px count column, separated by 14 px gaps in
            // columns 1 and 3.
            graphs.ColumnDefinitions.Add(new ColumnDefinition());
            graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            graphs.ColumnDefinitions.Add(new ColumnDefinition());
            graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            graphs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            // The out parameters hand back the value text and the polyline so Refresh can update
            // them each tick.
            var cpuCard = GraphCard(L("Prozessor", "Processor"), ZenStyle.Koi, out cpuText, out cpuLine);
            var memCard = GraphCard(L("Arbeitsspeicher", "Memory"), ZenStyle.Pond, out memText, out memLine);
            Grid.SetColumn(memCard, 2);
            graphs.Children.Add(cpuCard);
            graphs.Children.Add(memCard);
            var countBox = new StackPanel { Margin = new Thickness(14, 10, 0, 0) };
            countBox.Children.Add(Txt(L("Prozesse", "Processes"), 12, ZenStyle.Ink2, FontWeights.SemiBold));
            countText = Txt("", 30, ZenStyle.Ink, FontWeights.Light);
            countBox.Children.Add(countText);
            var countCard = new Border
            {
                Child = countBox, CornerRadius = new CornerRadius(18),
                Background = Ui.B(0xFFFFFFu, 130)
            };
            Grid.SetColumn(countCard, 4);
            graphs.Children.Add(countCard);
            DockPanel.SetDock(graphs, Dock.Top);
            root.Children.Add(graphs);

            // ---- search + actions ----
            var search = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Docked right before the Location pill, so End task sits at the far right.
            var kill = Pill(L("Beenden", "End task"), Kill, false, "\uE711");
            DockPanel.SetDock(kill, Dock.Right);
            search.Children.Add(kill);
            // And where the app lives on disk.
            var loc = Pill(L("Speicherort", "Location"), Location, false, "\uE838");
            loc.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(loc, Dock.Right);
            search.Children.Add(loc);
            // Field returns the container and its TextBox; the TextBox is kept as the filter.
            var f = Field(L("Prozesse suchen", "Search processes"), 260, "\uE721");
            filter = f.Item2;
            // The field is the last child of the search DockPanel and gets the remaining space, so
            // left alignment keeps it at its own width instead of stretching.
            f.Item1.HorizontalAlignment = HorizontalAlignment.Left;
            search.Children.Add(f.Item1);
            DockPanel.SetDock(search, Dock.Top);
            root.Children.Add(search);

            // status sits BELOW the list, so results appear where the user is looking
            status = Txt("", 12, ZenStyle.Ink2);
            status.Margin = new Thickness(6, 8, 0, 0);
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);

            // ---- process list ----
            var listCard = new DockPanel();
            row.heads = new Grid { Margin = new Thickness(10, 0, 10, 4) };
            // These widths must match the ones in Template, or the headers will not line up with
            // the row cells.
            foreach (var w in new[] { new GridLength(30), new GridLength(1, GridUnitType.Star),
                new GridLength(90), new GridLength(110) })
                row.heads.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            AddHead("Name", 1, ref row);
            AddHead(L("Prozessor", "CPU"), 2, ref row);
            AddHead(L("Speicher", "Memory"), 3, ref row);
            DockPanel.SetDock(row.heads, Dock.Top);
            listCard.Children.Add(row.heads);
            list = ZenList();
            // Single — the window buttons act on only that one process.
            list.SelectionMode = SelectionMode.Single;
            list.ItemTemplate = Template();
            list.MouseDoubleClick += (s, e) => SwitchTo();
            // Delete ends the task, Enter switches to it.
            list.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Delete) { Kill(); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.Enter) { SwitchTo(); e.Handled = true; }
            };
            // The menu is built from the current selection each time. Switch to is offered only
            // when a window handle is known for the process.
            list.MouseRightButtonUp += (s, e) =>
            {
                var sel = list.SelectedItem as Proc;
                if (sel == null) return;
                var items = new System.Collections.Generic.List<(string, Action)>();
                if (sel.Hwnd != IntPtr.Zero)
                    items.Add((L("Wechseln zu", "Switch to"), SwitchTo));
                items.Add((L("Speicherort öffnen", "Open file location"), Location));
                items.Add(("-", null));
                items.Add((L("Beenden", "End task"), Kill));
                MiniMenu.Show(Theme, items);
            };
            listCard.Children.Add(list);
            var wrap = new Border
            {
                Child = listCard, CornerRadius = new CornerRadius(18),
                Background = Ui.B(0xFFFFFFu, 110), Padding = new Thickness(6, 10, 6, 6)
            };
            // Added last and not docked, so the list fills whatever space the graphs, search bar
            // and status leave.
            root.Children.Add(wrap);

            // A keystroke that arrives while a refresh is busy is dropped. The new filter then
            // takes effect on the next timer tick.
            filter.TextChanged += (s, e) => Refresh();
            Body(root);

            tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            tick.Tick += (s, e) => Refresh();
            // show history already gathered by the background sampler
            foreach (var v in SysInfo.CpuHistory) Push(cpuHist, v);
            // The first refresh waits for Loaded, so the graph canvases already have a size; Draw
            // does nothing while the width is zero.
            Loaded += (s, e) => { Refresh(); tick.Start(); };
            Closed += (s, e) => { tick.Stop(); current = null; };
        }

        /// <summary>
        /// Builds the row template in code. A factory cannot fill ColumnDefinitions, so each row
        /// Grid adds them in its Loaded handler. The count check stops the columns from being added
        /// twice, because Loaded can fire more than once for the same element.
        /// </summary>
        private static DataTemplate Template()
        {
            var t = new DataTemplate(typeof(Proc));
            var f = new FrameworkElementFactory(typeof(Grid));
            f.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                var g = (Grid)s;
                if (g.ColumnDefinitions.Count > 0) return;
                foreach (var w in new[] { new GridLength(30), new GridLength(1, GridUnitType.Star),
                    new GridLength(90), new GridLength(110) })
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            }));
            // The icon has no column set, so it sits in the 30 px column 0.
            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Icon"));
            icon.SetValue(WidthProperty, 20.0);
            icon.SetValue(HeightProperty, 20.0);
            icon.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            f.AppendChild(icon);
            foreach (var (path, col, color) in new[]
            {
                ("Name", 1, ZenStyle.Ink), ("Cpu", 2, ZenStyle.Ink2), ("Mem", 3, ZenStyle.Ink2)
            })
            {
                var tb = new FrameworkElementFactory(typeof(TextBlock));
                tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
                tb.SetValue(Grid.ColumnProperty, col);
                tb.SetValue(TextBlock.ForegroundProperty, Ui.B(color));
                tb.SetValue(TextBlock.FontFamilyProperty, ZenStyle.Family);
                tb.SetValue(TextBlock.FontSizeProperty, 13.5);
                tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                tb.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                // The CPU and memory columns are right-aligned to match their headers.
                if (col > 1) tb.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
                f.AppendChild(tb);
            }
            t.VisualTree = f;
            return t;
        }

        // Processes are sampled OFF the UI thread — TotalProcessorTime and
        // MainModule are slow to read.
        private void Refresh()
        {
            if (busy) return;
            busy = true;
            // The overall figures and graphs update on the UI thread before the worker starts.
            double cpu = SysInfo.CpuSample();
            double mem = SysStats.Mem();
            Push(cpuHist, cpu);
            Push(memHist, mem);
            cpuText.Text = cpu.ToString("0") + " %";
            memText.Text = mem.ToString("0") + " %";
            Draw(cpuLine, cpuHist);
            Draw(memLine, memHist);

            // Maps each process id to the first window handle listed for it. If listing the
            // windows fails, every row simply gets a zero Hwnd.
            var windows = new Dictionary<int, IntPtr>();
            try
            {
                foreach (var win in ShellActions.Windows?.Invoke() ?? new List<WinInfo>())
                {
                    W32.GetWindowThreadProcessId(win.Hwnd, out uint pid);
                    if (!windows.ContainsKey((int)pid)) windows[(int)pid] = win.Hwnd;
                }
            }
            catch { }
            // The filter text is read here because the TextBox cannot be touched from the worker
            // thread.
            string filt = filter.Text.Trim();
            System.Threading.Tasks.Task.Run(() =>
            {
                var now = DateTime.Now;
                var cpuNow = new Dictionary<int, TimeSpan>();
                var list = new List<Proc>();
                // The 0.2 s floor keeps a refresh right after another, such as from a keystroke,
                // from dividing by a tiny interval.
                double elapsed = Math.Max(0.2, (now - lastAt).TotalSeconds);
                foreach (var pr in Process.GetProcesses())
                {
                    try
                    {
                        double c = 0;
                        try
                        {
                            // If this throws, the process gets no cpuNow entry and stays at 0 % on
                            // the next run too.
                            TimeSpan t = pr.TotalProcessorTime;
                            cpuNow[pr.Id] = t;
                            // The share of all cores. For example, 0.3 s of CPU over 1.5 s on 4
                            // cores gives 0.3 / 1.5 * 100 / 4 = 5 %.
                            if (lastCpu != null && lastCpu.TryGetValue(pr.Id, out var prev))
                                c = (t - prev).TotalSeconds / elapsed * 100 / Environment.ProcessorCount;
                        }
                        catch { }
                        string path = null;
                        // When this fails PathV stays null, so the row gets no icon or description
                        // and Location ignores it.
                        try { path = pr.MainModule?.FileName; } catch { }
                        list.Add(new Proc
                        {
                            Pid = pr.Id,
                            Name = pr.ProcessName,
                            CpuV = c,
                            MemV = pr.WorkingSet64,
                            PathV = path,
                            Hwnd = windows.TryGetValue(pr.Id, out var h) ? h : IntPtr.Zero
                        });
                    }
                    catch { }
                    finally { pr.Dispose(); }
                }
                // Becomes the baseline for the next run. Busy stops two workers from writing these
                // at once.
                lastCpu = cpuNow; lastAt = now;
                return list;
            }).ContinueWith(t =>
            {
                busy = false;
                var rows = t.Result;
                countText.Text = rows.Count.ToString();
                foreach (var r in rows)
                {
                    // 0.04 shows as "0 %", 3.46 as "3.5 %" and 12.7 as "13 %".
                    r.Cpu = r.CpuV < 0.05 ? "0 %" : r.CpuV.ToString(r.CpuV < 10 ? "0.0" : "0") + " %";
                    // Working set in MiB: 104857600 bytes shows as "100 MB".
                    r.Mem = (r.MemV / 1048576.0).ToString("0") + " MB";
                    if (r.PathV != null)
                    {
                        ImageSource icon;
                        if (!icons.TryGetValue(r.PathV, out icon))
                            icons[r.PathV] = icon = W32.FileIcon(r.PathV, false);
                        r.Icon = icon;
                        // The file's own description, where it has one, is
                        // the friendly name.
                        try
                        {
                            // The name is replaced before filtering, so a process with a
                            // description matches on that text, not on its process name.
                            var fvi = FileVersionInfo.GetVersionInfo(r.PathV);
                            if (!string.IsNullOrWhiteSpace(fvi.FileDescription))
                                r.Name = fvi.FileDescription;
                        }
                        catch { }
                    }
                }
                IEnumerable<Proc> shown = rows;
                if (filt.Length > 0)
                    shown = shown.Where(p =>
                        p.Name.IndexOf(filt, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        p.Pid.ToString() == filt);
                // Processes with a window come first, then higher CPU, then higher memory.
                var listed = shown.OrderByDescending(p => p.Hwnd != IntPtr.Zero)
                    .ThenByDescending(p => p.CpuV).ThenByDescending(p => p.MemV).ToList();
                // Every run creates new Proc objects, so the selection is found again by pid.
                int selPid = (list.SelectedItem as Proc)?.Pid ?? -1;
                list.ItemsSource = listed;
                var again = listed.FirstOrDefault(p => p.Pid == selPid);
                if (again != null) list.SelectedItem = again;
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Drops the oldest values so that at most 60 remain.
        /// </summary>
        private static void Push(Queue<double> q, double v)
        { q.Enqueue(v); while (q.Count > 60) q.Dequeue(); }

        /// <summary>
        /// The newest sample sits at the right edge, and samples are spaced w/59 apart, so 60
        /// samples span the width. The baseline is 6 px above the bottom, and 100 % rises 55 % of
        /// the height. For example, with h = 92, a value of 50 gives y = 92 - 6 - 25.3 = 60.7. The
        /// line's parent must be the Canvas that GraphCard creates.
        /// </summary>
        private static void Draw(Polyline line, Queue<double> hist)
        {
            var canvas = (System.Windows.Controls.Canvas)line.Parent;
            double w = canvas.ActualWidth, h = canvas.ActualHeight;
            if (w <= 0) return;
            var pts = new PointCollection();
            int i = 0, n = hist.Count;
            foreach (var v in hist)
            {
                double x = w - (n - 1 - i) * (w / 59.0);
                pts.Add(new Point(x, h - 6 - (h * 0.55) * v / 100.0));
                i++;
            }
            line.Points = pts;
        }

        private void Kill()
        {
            var a = list.SelectedItem as Proc; if (a == null) return;
            // Shows whatever text HackerPanel.Kill returns. The Refresh after it is dropped if a
            // sample is still running.
            status.Text = HackerPanel.Kill(a.Pid, a.Name);
            Refresh();
        }

        private void SwitchTo()
        {
            var a = list.SelectedItem as Proc;
            if (a != null && a.Hwnd != IntPtr.Zero) W32.Activate(a.Hwnd);
        }

        private void Location()
        {
            var a = list.SelectedItem as Proc;
            // Opens the folder that contains the executable.
            if (a != null && a.PathV != null)
                ShellActions.Files(System.IO.Path.GetDirectoryName(a.PathV));
        }

        // a titled live graph: small heading, graph underneath, value bottom right
        internal static Border GraphCard(string title, System.Windows.Media.Color c,
            out TextBlock value, out Polyline line)
        {
            var grid = new Grid { Height = 92 };
            line = new Polyline
            {
                Stroke = Ui.B(c), StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Bottom,
                Opacity = 0.9
            };
            // Clipping keeps points outside the canvas from being drawn. The canvas goes into the
            // grid first, so the heading and value text draw over the graph.
            var canvas = new System.Windows.Controls.Canvas { ClipToBounds = true };
            canvas.Children.Add(line);
            grid.Children.Add(canvas);
            var box = new StackPanel { Margin = new Thickness(14, 10, 0, 0) };
            box.Children.Add(Txt(title, 12, ZenStyle.Ink2, FontWeights.SemiBold));
            value = Txt("", 30, ZenStyle.Ink, FontWeights.Light);
            box.Children.Add(value);
            grid.Children.Add(box);
            return new Border
            {
                Child = grid, CornerRadius = new CornerRadius(18),
                Background = Ui.B(0xFFFFFFu, 130),
                ClipToBounds = true
            };
        }

        private static void AddHead(string t, int col, ref HeadRow a)
        {
            var x = Txt(t, 12, ZenStyle.Ink2, FontWeights.SemiBold);
            // Numeric columns are right-aligned to match the row cells in Template.
            if (col > 1) x.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(x, col);
            a.heads.Children.Add(x);
        }
    }
}
