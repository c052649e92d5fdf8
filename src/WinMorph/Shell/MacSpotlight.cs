/*
 * Runs a keyboard-driven search popup: a borderless, topmost window with a query bar on top and a
 * result pane below it, kept to one instance through Toggle and CloseNow. Each keystroke calls
 * Search. Search narrows the file hits it already holds and calls Render, which builds the
 * application, action, setting, calculator and web groups right away. Search then restarts a short
 * debounce timer. When the timer fires, a background file search runs against the Windows Search
 * index over OLE DB, or against a cached folder walk if that fails, and its results re-render only
 * if no newer keystroke has happened. The rows list pairs each visual with its Hit; the sel index
 * drives the highlight, keyboard navigation and Run, which closes the window before invoking the
 * chosen hit.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WinMorph.Shell
{
    /// <summary>
    /// A WPF Window that builds its whole visual tree in code. Its static members hold the single
    /// open instance.
    /// </summary>
    internal sealed class MacSpotlight : Window
    {
        /// <summary>
        /// Reads the localization flag on every access, so L picks German or English text at the
        /// moment each string is built.
        /// </summary>
        private static bool De => Core.Loc.De;
        private static string L(string de, string en) => De ? de : en;

        /// <summary>
        /// Limits what a query searches. All mixes every source. Apps switches to an icon grid.
        /// Files shows only documents and folders. Actions shows only actions and system settings.
        /// </summary>
        private enum Scope { All, Apps, Files, Actions }

        /// <summary>
        /// One result entry. It is built by AppHit, CalcHit, WebHit, Actions, SettingsHits, Recents
        /// or FileHit, and turned into a visual by Row or ShowApps.
        /// </summary>
        private sealed class Hit
        {
            /// <summary>
            /// Key is a prefixed identity ("app:", "act:", "set:", "file:", "rec:", "calc", "web").
            /// Render uses it to keep the selection across re-renders and to label a top hit that
            /// has no Sub.
            /// </summary>
            public string Title, Sub, Path, Key;
            public ImageSource Icon;
            /// <summary>
            /// Fallback icon factory: it receives the pixel size and is used only when Icon is
            /// null.
            /// </summary>
            public Func<double, FrameworkElement> Glyph;
            /// <summary>
            /// Run is the normal activation. Reveal, used with Ctrl, opens the containing folder
            /// instead and may be null.
            /// </summary>
            public Action Run, Reveal;
            /// <summary>
            /// Set only for the top hit; Row then draws a 46-pixel-high row with a 34-pixel icon
            /// and a larger semibold title.
            /// </summary>
            public bool Big;
        }

        /// <summary>
        /// The open instance. The Closed handler sets it back to null only if it still points at
        /// that window, so a newer window is not lost.
        /// </summary>
        private static MacSpotlight current;
        public static Window Current => current;

        /// <summary>
        /// Opens the popup, or fades it out when it is already open, so the same call acts as a
        /// toggle. Before opening, it dismisses the menu and closes the panels so that only the
        /// popup remains in front.
        /// </summary>
        public static void Toggle(string text = null)
        {
            if (current != null) { current.FadeClose(); return; }
            MacMenu.Current?.Dismiss(true);
            MacPanels.CloseAll();
            current = new MacSpotlight();
            current.Show();
            current.Activate();
            // Activate alone may not bring a window to the foreground from a background context,
            // so the native call forces focus onto the new handle.
            W32.SetForegroundWindow(new WindowInteropHelper(current).Handle);
            // Setting Text raises TextChanged and runs Search at once. Putting the caret at the
            // end lets further typing continue the prefilled query.
            if (!string.IsNullOrEmpty(text)) { current.box.Text = text; current.box.CaretIndex = text.Length; }
        }

        /// <summary>
        /// Closes with no fade animation and ignores any exception thrown while closing.
        /// </summary>
        public static void CloseNow()
        {
            try { current?.Close(); } catch { }
        }

        /// <summary>
        /// The culture is fixed once at type initialization. When formats dates and times with it,
        /// so later language changes do not reach it.
        /// </summary>
        private static readonly CultureInfo Ci = new CultureInfo(Core.Loc.De ? "de-DE" : "en-US");
        private static readonly ShellTheme Mac = ShellThemes.For("macos");

        private const double PaneWidth = 700;
        private readonly TextBox box;
        private readonly TextBlock hint, chipText, empty;
        private readonly Border chip;
        private readonly Grid chipIcon;
        private readonly StackPanel cats, list;
        private readonly WrapPanel grid;
        private readonly Grid results;
        private readonly ScrollViewer scroller;
        /// <summary>
        /// The result pane's render transform. ShowResults animates its Y offset from -8 to 0 so
        /// the pane slides in.
        /// </summary>
        private readonly TranslateTransform resultsSlide = new TranslateTransform();
        /// <summary>
        /// Debounce timer for file searches. Search restarts it on every keystroke, so
        /// FindFilesAsync runs only after 110 ms without typing.
        /// </summary>
        private readonly DispatcherTimer fileTimer;
        /// <summary>
        /// The visible rows in display order. An index here is what sel, Select, Run and each row's
        /// click handler refer to, so it must be rebuilt together with the visuals.
        /// </summary>
        private readonly List<(Border B, Hit H)> rows = new List<(Border, Hit)>();
        /// <summary>
        /// sel is -1 when nothing is selected. gridCols is the number of tiles per row in the apps
        /// grid and sets the step of the Up and Down keys there.
        /// </summary>
        private int sel = -1, gridCols = 7;
        private Scope scope = Scope.All;
        /// <summary>
        /// Increased on every Search. A background file search records it at start and discards its
        /// results if it has changed by the time they arrive.
        /// </summary>
        private int version;
        /// <summary>
        /// The query that the current fileHits and folderHits were found for. While it differs from
        /// the text, the Files scope shows "Searching…" instead of "No Results".
        /// </summary>
        private string fileQuery;
        private List<Hit> fileHits = new List<Hit>(), folderHits = new List<Hit>();
        /// <summary>
        /// Set by FadeClose and by the Closed handler. The timer callback, pending thumbnail loads
        /// and file-search continuations check it and stop once the window is going away.
        /// </summary>
        private bool closing;

        /// <summary>
        /// Builds the layout. A glass bar holds the magnifier, the scope chip and the category
        /// buttons, with the text box filling the rest. Below it sits a separate glass result pane,
        /// hidden until needed, that holds the list, the apps grid and the empty-state label.
        /// </summary>
        private MacSpotlight()
        {
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; Topmost = true; AllowsTransparency = true;
            Background = Brushes.Transparent; SizeToContent = SizeToContent.Height; Width = 760;
            MacStyle.Prepare(this);
            MacStyle.ToolWindow(this);
            RenderGuard.Watch(this);

            var mag = MacStyle.Sym("magnifyingglass", 19, MacStyle.Secondary);
            mag.Margin = new Thickness(0, 0, 11, 0);
            DockPanel.SetDock(mag, Dock.Left);

            chipIcon = new Grid { Width = 15, Height = 15, Margin = new Thickness(0, 0, 5, 0) };
            chipText = MacStyle.Text("", 13, MacStyle.Label, FontWeights.Medium);
            var chipRow = new StackPanel { Orientation = Orientation.Horizontal };
            chipRow.Children.Add(chipIcon);
            chipRow.Children.Add(chipText);
            chip = new Border
            {
                Child = chipRow, CornerRadius = new CornerRadius(8), Background = Ui.B(0, 0x12), Padding = new Thickness(8, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Cursor = Cursors.Arrow
            };
            // Clicking the chip clears the scope. Marking the event handled keeps the click from
            // reaching elements behind it.
            chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; SetScope(Scope.All); };
            DockPanel.SetDock(chip, Dock.Left);

            cats = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            cats.Children.Add(Category("app", L("Programme", "Applications"), Scope.Apps));
            cats.Children.Add(Category("doc.text", L("Dateien", "Files"), Scope.Files));
            cats.Children.Add(Category("bolt", L("Aktionen", "Actions"), Scope.Actions));
            DockPanel.SetDock(cats, Dock.Right);

            box = new TextBox
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontFamily = MacStyle.Font, FontSize = 21,
                Foreground = Ui.B(MacStyle.Label), CaretBrush = Ui.B(MacStyle.Blue), VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0), SelectionBrush = Ui.B(MacStyle.Blue)
            };
            // The placeholder sits in the same Grid cell as the text box, behind it. Because it
            // ignores hit testing, clicks pass through to the box. Search hides the placeholder as
            // soon as the box holds any text.
            hint = MacStyle.Text(L("Spotlight-Suche", "Spotlight Search"), 21, Ui.C(0x3C3C43, 120));
            hint.IsHitTestVisible = false; hint.Margin = new Thickness(2, 0, 0, 0);
            var inputStack = new Grid();
            inputStack.Children.Add(hint);
            inputStack.Children.Add(box);

            var bar = new DockPanel { Height = 52, Margin = new Thickness(18, 0, 10, 0), LastChildFill = true };
            bar.Children.Add(mag);
            bar.Children.Add(chip);
            bar.Children.Add(cats);
            bar.Children.Add(inputStack);

            // macOS-Spotlight-Optik: die Leiste oben, die Ergebnisse als eigenständige Kachel darunter
            var barPane = MacStyle.Glass(bar, 26, Ui.C(0xF6F6F8, 196), true, true);

            list = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
            grid = new WrapPanel { Margin = new Thickness(8, 8, 8, 8), Visibility = Visibility.Collapsed };
            var items = new StackPanel();
            items.Children.Add(list);
            items.Children.Add(grid);
            // Focusable is off so arrow keys stay with the text box and OnKey, rather than
            // scrolling. MaxHeight caps the list and makes longer results scroll.
            scroller = new ScrollViewer
            {
                Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 452, Focusable = false
            };
            // Overlays the scroller in the same Grid. Render and ShowApps switch it on when a
            // searched scope produces no rows.
            empty = MacStyle.Text("", 14, MacStyle.Secondary);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 26, 0, 28);
            empty.Visibility = Visibility.Collapsed;
            var resultPanel = new Grid();
            resultPanel.Children.Add(scroller);
            resultPanel.Children.Add(empty);
            results = MacStyle.Glass(resultPanel, 22, Ui.C(0xF6F6F8, 206), true, true, true);
            results.Margin = new Thickness(0, 8, 0, 0);
            results.Visibility = Visibility.Collapsed;
            results.RenderTransform = resultsSlide;

            var column = new StackPanel { Margin = new Thickness(30, 14, 30, 40) };
            column.Children.Add(barPane);
            column.Children.Add(results);
            Content = column;

            // Stopping the timer inside its own Tick makes each Start produce exactly one search.
            fileTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
            fileTimer.Tick += (_, _) => { fileTimer.Stop(); FindFilesAsync(); };

            box.TextChanged += (_, _) => Search();
            // Losing activation, for example by clicking another window, fades the popup out.
            Deactivated += (_, _) => FadeClose();
            PreviewKeyDown += OnKey;
            // Marks the window as closing so late callbacks do nothing, and stops the timer so no
            // search starts after close.
            Closed += (_, _) => { closing = true; fileTimer.Stop(); if (current == this) current = null; };
            Loaded += (_, _) =>
            {
                // Bildschirmkoordinaten → WPF-DIPs
                var mi = W32.Monitor(W32.MonitorAtCursor(), out double s);
                // The monitor rectangle is in physical pixels. Dividing by the monitor scale s
                // gives device-independent units. For example, a monitor 2560 pixels wide at scale
                // 1.25 is 2048 units wide.
                double a = mi.rcMonitor.Left / s, w = (mi.rcMonitor.Right - mi.rcMonitor.Left) / s, t = mi.rcMonitor.Top / s, h = (mi.rcMonitor.Bottom - mi.rcMonitor.Top) / s;
                // Centers the window horizontally. With a width of 2048 and the 760-unit window,
                // Left = a + (2048 - 760) / 2 = a + 644.
                Left = a + (w - ActualWidth) / 2;
                Top = t + h * 0.20; // Spotlight sitzt hoch in der oberen Bildschirmhälfte
                MacStyle.Pop(barPane, new Point(0.5, 0.5), 0.96, 220);
                box.Focus();
            };
        }

        /// <summary>
        /// Builds a round icon button with hover and pressed shading. Releasing the mouse over it
        /// switches to the given scope.
        /// </summary>
        private Border Category(string sym, string tip, Scope s)
        {
            var b = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Brushes.Transparent,
                Child = MacStyle.Sym(sym, 15, MacStyle.Secondary), Margin = new Thickness(2, 0, 0, 0), ToolTip = tip, Cursor = Cursors.Arrow
            };
            b.MouseEnter += (_, _) => b.Background = Ui.B(0, 0x10);
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            b.MouseLeftButtonDown += (_, e) => { e.Handled = true; b.Background = Ui.B(0, 0x1E); };
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; b.Background = Brushes.Transparent; SetScope(s); };
            return b;
        }

        /// <summary>
        /// Switches scope. It shows or hides the chip with the matching icon and label, swaps the
        /// placeholder text, returns focus to the box, and reruns the search so results match the
        /// new scope.
        /// </summary>
        private void SetScope(Scope s)
        {
            scope = s;
            if (s == Scope.All) chip.Visibility = Visibility.Collapsed;
            else
            {
                chipIcon.Children.Clear();
                chipIcon.Children.Add(MacStyle.Sym(s == Scope.Files ? "doc.text" : s == Scope.Apps ? "app" : "bolt", 14, MacStyle.Label));
                chipText.Text = s == Scope.Files ? L("Dateien", "Files") : s == Scope.Apps ? L("Programme", "Applications") : L("Aktionen", "Actions");
                chip.Visibility = Visibility.Visible;
                MacStyle.Pop(chip, new Point(0, 0.5), 0.9, 160);
            }
            hint.Text = s == Scope.Files ? L("Dateien durchsuchen", "Search Files") : s == Scope.Apps ? L("Programme durchsuchen", "Search Applications") : s == Scope.Actions ? L("Aktionen durchsuchen", "Search Actions") : L("Spotlight-Suche", "Spotlight Search");
            box.Focus();
            Search();
        }

        /// <summary>
        /// Runs on every text change and scope switch. The Apps scope is handed to ShowApps. Every
        /// other scope renders at once from synchronous sources plus the cached file hits, then
        /// schedules the slower file search.
        /// </summary>
        private void Search()
        {
            // Incremented first so that any file search already in flight becomes stale.
            version++;
            var t = box.Text.Trim();
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The category buttons appear only for an empty query in the All scope. Once text is
            // typed or a scope is picked, the chip or the text takes their place.
            cats.Visibility = box.Text.Length == 0 && scope == Scope.All ? Visibility.Visible : Visibility.Collapsed;
            if (scope == Scope.Apps) { ShowApps(t); return; }

            grid.Visibility = Visibility.Collapsed; list.Visibility = Visibility.Visible;
            // An empty query drops all file results. Otherwise the earlier file hits are narrowed
            // to titles containing the new text, so results stay visible while typing. For
            // example, after "rep" becomes "repo", only titles containing "repo" remain until the
            // fresh search replaces them.
            if (t.Length == 0) { fileHits.Clear(); folderHits.Clear(); fileQuery = null; }
            else { fileHits = fileHits.Where(h => Contains(h.Title, t)).ToList(); folderHits = folderHits.Where(h => Contains(h.Title, t)).ToList(); }
            Render(t);
            // The Actions scope never searches files. The timer is stopped and started so each
            // keystroke pushes the search back by the full interval.
            if (t.Length > 0 && scope != Scope.Actions)
            {
                fileTimer.Stop();
                fileTimer.Start();
            }
        }

        /// <summary>
        /// Builds the grouped list for the current scope and text. When keep names a row Key that
        /// still exists, that row stays selected without scrolling; otherwise the first row is
        /// selected and the list jumps to the top.
        /// </summary>
        private void Render(string text, string keep = null)
        {
            var groups = new List<(string, List<Hit>)>();
            // With no text, only the Files scope (recent items) and the Actions scope (all actions
            // and settings) show anything. The All scope adds no groups, and the pane is hidden
            // further down.
            if (text.Length == 0)
            {
                if (scope == Scope.Files) groups.Add((L("Zuletzt benutzt", "Recents"), Recents()));
                else if (scope == Scope.Actions)
                {
                    groups.Add((L("Aktionen", "Actions"), Actions("").ToList()));
                    groups.Add((L("Systemeinstellungen", "System Settings"), SettingsHits("").ToList()));
                }
            }
            else if (scope == Scope.Files)
            {
                groups.Add((L("Dokumente", "Documents"), fileHits.Take(24).ToList()));
                groups.Add((L("Ordner", "Folders"), folderHits.Take(10).ToList()));
            }
            else if (scope == Scope.Actions)
            {
                groups.Add((L("Aktionen", "Actions"), Actions(text).ToList()));
                groups.Add((L("Systemeinstellungen", "System Settings"), SettingsHits(text).ToList()));
            }
            else
            {
                // All scope: each source is capped (6 apps, 4 actions, 3 settings, 6 files, 3
                // folders) so the mixed list stays short.
                double? calc = SpotCalc.Eval(text);
                var apps = Intents.Match(text).Take(6).Select(AppHit).ToList();
                var acts = Actions(text).Take(4).ToList();
                var sets = SettingsHits(text).Take(3).ToList();
                var files = fileHits.Take(6).ToList();
                var dirs = folderHits.Take(3).ToList();
                // Top hit by priority: a calculator result first. Next comes the first app, action
                // or setting whose title starts with the text or has a word starting with it. Next
                // comes any first app. Last comes a file whose title starts with the text. The
                // chosen hit is removed from its own group so it is not shown twice.
                Hit best = null;
                if (calc != null) best = CalcHit(calc.Value);
                else if (apps.Count > 0 && Starts(apps[0].Title, text)) { best = apps[0]; apps.RemoveAt(0); }
                else if (acts.Count > 0 && Starts(acts[0].Title, text)) { best = acts[0]; acts.RemoveAt(0); }
                else if (sets.Count > 0 && Starts(sets[0].Title, text)) { best = sets[0]; sets.RemoveAt(0); }
                else if (apps.Count > 0) { best = apps[0]; apps.RemoveAt(0); }
                else if (files.Count > 0 && Starts(files[0].Title, text)) { best = files[0]; files.RemoveAt(0); }
                if (best != null)
                {
                    // Apps, actions and settings are built with a null Sub. The top hit gets a
                    // type label taken from its Key prefix, and any key that is neither "app:" nor
                    // "set:" is labelled as an action.
                    if (best.Sub == null) best.Sub = best.Key.StartsWith("app:") ? L("Programm", "Application") : best.Key.StartsWith("set:") ? L("Systemeinstellungen", "System Settings") : L("Aktion", "Action");
                    best.Big = true;
                    groups.Add((L("Toptreffer", "Top Hit"), new List<Hit> { best }));
                }
                groups.Add((L("Programme", "Applications"), apps));
                groups.Add((L("Systemeinstellungen", "System Settings"), sets));
                groups.Add((L("Aktionen", "Actions"), acts));
                groups.Add((L("Dokumente", "Documents"), files));
                groups.Add((L("Ordner", "Folders"), dirs));
                // The web search entry is added last for every non-empty query in the All scope,
                // so that scope always has at least one row.
                groups.Add((L("Im Web suchen", "Search the Web"), new List<Hit> { WebHit(text) }));
            }

            list.Children.Clear();
            rows.Clear();
            // Empty groups are skipped entirely, so no header appears without rows beneath it.
            foreach (var (title, hits) in groups)
            {
                if (hits.Count == 0) continue;
                var head = MacStyle.Text(title, 11.5, MacStyle.Secondary, FontWeights.SemiBold);
                // The first header gets a smaller top margin than the ones that follow it.
                head.Margin = new Thickness(10, list.Children.Count == 0 ? 6 : 12, 0, 3);
                list.Children.Add(head);
                foreach (var h in hits)
                {
                    var r = Row(h);
                    rows.Add((r, h));
                    list.Children.Add(r);
                }
            }
            // A Files query whose search has not yet returned shows "Searching…" rather than "No
            // Results".
            bool pending = scope == Scope.Files && text.Length > 0 && fileQuery != text;
            empty.Text = pending ? L("Suche …", "Searching…") : L("Keine Ergebnisse", "No Results");
            // The empty label appears only if there are no rows and the view was asked for
            // something: either there is text, or a scope other than All is active.
            empty.Visibility = rows.Count == 0 && (text.Length > 0 || scope != Scope.All) ? Visibility.Visible : Visibility.Collapsed;
            ShowResults(text.Length > 0 || scope != Scope.All);
            // Looks up by Key because the Hit objects are rebuilt on each render. A row that has
            // disappeared yields -1, and the selection falls back to the first row.
            int keepAt = keep == null ? -1 : rows.FindIndex(r => r.H.Key == keep);
            Select(keepAt >= 0 ? keepAt : 0, keepAt < 0);
            if (keepAt < 0) scroller.ScrollToTop();
        }

        /// <summary>
        /// Shows or hides the result pane. The fade and slide animations run only on the change
        /// from hidden to visible, not on every re-render.
        /// </summary>
        private void ShowResults(bool on)
        {
            bool was = results.Visibility == Visibility.Visible;
            results.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on && !was)
            {
                results.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
                resultsSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-8, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = MacStyle.OutQuint });
            }
        }

        /// <summary>
        /// Builds one list row: the icon docked left, the subtitle docked right, and the title
        /// filling the remaining space as the DockPanel's last child.
        /// </summary>
        private Border Row(Hit h)
        {
            double iconSize = h.Big ? 34 : 24;
            var dp = new DockPanel { Height = h.Big ? 46 : 32 };
            FrameworkElement icon;
            // Icon priority: an explicit image, then the Glyph factory, then an empty placeholder
            // that keeps the title aligned.
            if (h.Icon != null) icon = Ui.Img(h.Icon, iconSize);
            else if (h.Glyph != null) icon = h.Glyph(iconSize);
            else icon = new Border();
            icon.Width = iconSize; icon.Height = iconSize; icon.Margin = new Thickness(0, 0, 10, 0); icon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(icon, Dock.Left);
            dp.Children.Add(icon);
            // Picture files start with their file-type icon. Thumb later swaps in a shell
            // thumbnail, but only when the icon element is an Image.
            if (h.Path != null && IsPicture(h.Path) && icon is Image im) Thumb(h.Path, im);

            var sub = MacStyle.Text(h.Sub ?? "", 12, MacStyle.Secondary);
            sub.Margin = new Thickness(14, 0, 0, 0);
            sub.MaxWidth = 320;
            DockPanel.SetDock(sub, Dock.Right);
            dp.Children.Add(sub);

            // Each row is drawn in the unselected style. Select recolors the title and subtitle
            // through the Tag array.
            var title = MacStyle.Text(h.Title, h.Big ? 15 : 13.5, MacStyle.Label, h.Big ? FontWeights.SemiBold : (FontWeight?)null);
            dp.Children.Add(title);
                var b = new Border
                {
                    Child = dp,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 0, 10, 0),
                    Background = Brushes.Transparent,
                    Tag = new TextBlock[] { title, sub }
                };
                // Row is called just before Render adds the row to rows, so rows.Count here is
                // this row's index and matches what Run expects.
                int index = rows.Count;
                b.MouseLeftButtonUp += (_, e) => { e.Handled = true; Run(index, Keyboard.Modifiers.HasFlag(ModifierKeys.Control)); };
                return b;
        }

        /// <summary>
        /// Highlights one row, clamping i into range. For example, Down from row 3 of 10 in the
        /// grid gives 3 + 7 = 10, which is clamped to 9. With no rows, sel becomes -1.
        /// </summary>
        private void Select(int i, bool scroll = true)
        {
            if (rows.Count == 0) { sel = -1; return; }
            sel = Math.Max(0, Math.Min(rows.Count - 1, i));
            // Grid tiles get a soft gray highlight. List rows get a blue fill with white text,
            // restored to normal colors when deselected.
            bool grid = scope == Scope.Apps;
            for (int k = 0; k < rows.Count; k++)
            {
                bool s = k == sel;
                var b = rows[k].B;
                if (grid)
                {
                    // Kachel-Modus: sanftes graues Schild, kein Vollflächen-Blau
                    b.Background = s ? Ui.B(0, 0x1A) : Brushes.Transparent;
                    continue;
                }
                b.Background = s ? Ui.B(MacStyle.Blue) : Brushes.Transparent;
                if (b.Tag is TextBlock[] tb)
                {
                    tb[0].Foreground = Ui.B(s ? Colors.White : MacStyle.Label);
                    tb[1].Foreground = Ui.B(s ? Ui.C(0xFFFFFF, 215) : MacStyle.Secondary);
                }
            }
            // Scrolls the selected row into view, unless the caller asked to keep the current
            // scroll position.
            if (scroll) rows[sel].B.BringIntoView();
        }

        /// <summary>
        /// Activates a row. Ctrl selects Reveal when the hit has one; otherwise it runs Run. An
        /// out-of-range index, including -1, does nothing.
        /// </summary>
        private void Run(int i, bool reveal = false)
        {
            if (i < 0 || i >= rows.Count) return;
            var h = rows[i].H;
            var action = reveal && h.Reveal != null ? h.Reveal : h.Run;
            // Closes before invoking, so actions that open their own windows, such as the
            // confirmation dialogs, do not compete with this topmost popup. Exceptions from the
            // action are ignored.
            Close();
            try { action?.Invoke(); } catch { }
        }

        /// <summary>
        /// Keyboard handling on the window's preview pass, so arrows, Enter and Escape are handled
        /// before the text box sees them. Left and Right move only in the apps grid; in the list
        /// they still move the caret.
        /// </summary>
        private void OnKey(object s, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool grid = scope == Scope.Apps;
            switch (e.Key)
            {
                // Escape steps back one level at a time: first it clears the text, then it resets
                // the scope, then it closes.
                case Key.Escape:
                    if (box.Text.Length > 0) box.Text = "";
                    else if (scope != Scope.All) SetScope(Scope.All);
                    else FadeClose();
                    e.Handled = true; break;
                // In the grid, Up and Down move a whole row of gridCols tiles. Select clamps the
                // result into range.
                case Key.Down: Select(sel + (grid ? gridCols : 1)); e.Handled = true; break;
                case Key.Up: Select(sel - (grid ? gridCols : 1)); e.Handled = true; break;
                case Key.Right when grid: Select(sel + 1); e.Handled = true; break;
                case Key.Left when grid: Select(sel - 1); e.Handled = true; break;
                case Key.Return: Run(sel, ctrl); e.Handled = true; break;
                // Backspace in an empty box removes the scope chip, like deleting a token.
                case Key.Back when box.Text.Length == 0 && scope != Scope.All: SetScope(Scope.All); e.Handled = true; break;
                // Ctrl+1, Ctrl+2 and Ctrl+3 jump straight to the Apps, Files and Actions scopes.
                case Key.D1 when ctrl: SetScope(Scope.Apps); e.Handled = true; break;
                case Key.D2 when ctrl: SetScope(Scope.Files); e.Handled = true; break;
                case Key.D3 when ctrl: SetScope(Scope.Actions); e.Handled = true; break;
            }
        }

        /// <summary>
        /// Fades the content to transparent over 120 ms, then closes the window. The closing flag
        /// makes repeated calls, for example Escape followed by deactivation, start only one fade.
        /// </summary>
        private void FadeClose()
        {
            if (closing) return;
            closing = true;
            var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
            a.Completed += (_, _) => { try { Close(); } catch { } };
            ((UIElement)Content).BeginAnimation(OpacityProperty, a);
        }

        /// <summary>
        /// Apps scope: fills the tile grid with every catalog app sorted by name when the filter is
        /// empty, or with Intents.Match results otherwise. It replaces the contents of rows, so
        /// indices refer to tiles.
        /// </summary>
        private void ShowApps(string f)
        {
            list.Visibility = Visibility.Collapsed;
            grid.Visibility = Visibility.Visible;
            grid.Children.Clear();
            rows.Clear();
            var apps = (f.Length == 0 ? AppCatalog.Apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase) : Intents.Match(f)).ToList();
            gridCols = 7;
            foreach (var a in apps)
            {
                var stack = new StackPanel { Width = 89 };
                var icon = Ui.Img(MacStyle.Tile(a.Icon), 58);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(icon);
                var label = MacStyle.Text(a.Name, 11.5, MacStyle.Label);
                label.TextWrapping = TextWrapping.Wrap;
                label.TextAlignment = TextAlignment.Center;
                label.MaxHeight = 30;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(label);
                var cell = new Border
                {
                    Child = stack, Width = 96, Height = 104, Padding = new Thickness(4, 6, 4, 4),
                    CornerRadius = new CornerRadius(12), Background = Brushes.Transparent
                };
                var h = AppHit(a);
                int index = rows.Count;
                // Hover shading skips the selected tile so that it does not overwrite the
                // selection highlight.
                cell.MouseEnter += (_, _) => { if (index != sel) cell.Background = Ui.B(0, 0x0C); };
                cell.MouseLeave += (_, _) => { if (index != sel) cell.Background = Brushes.Transparent; };
                cell.MouseLeftButtonUp += (_, e) => { e.Handled = true; Run(index); };
                rows.Add((cell, h));
                grid.Children.Add(cell);
            }
            empty.Text = L("Keine Ergebnisse", "No Results");
                    empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    ShowResults(true);
                    // Select clamps -1 to 0 and would highlight the first tile. With an empty
                    // filter, the next line clears that highlight and sets sel back to -1, so no
                    // tile starts selected.
                    Select(f.Length > 0 ? 0 : -1, scroll: false);
                    if (f.Length == 0) { sel = -1; foreach (var (b, _) in rows) b.Background = Brushes.Transparent; }
                    scroller.ScrollToTop();
                }
        /// <summary>
        /// Null-safe substring test using the current culture and ignoring case.
        /// </summary>
        private static bool Contains(string s, string f) => s != null && s.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// True when the text starts with f or has a word starting with f. For example, "screen"
        /// matches "Lock Screen" through " screen".
        /// </summary>
        private static bool Starts(string s, string f) =>
            s != null && (s.StartsWith(f, StringComparison.CurrentCultureIgnoreCase) || s.IndexOf(" " + f, StringComparison.CurrentCultureIgnoreCase) >= 0);

        /// <summary>
        /// Wraps a catalog app as a Hit. Reveal opens the executable's folder, using ExePath or,
        /// failing that, a Launch value that exists as a file. Otherwise Reveal is null and Ctrl
        /// falls back to Run.
        /// </summary>
        private static Hit AppHit(AppEntry a)
        {
            var path = a.ExePath ?? (a.Launch != null && File.Exists(a.Launch) ? a.Launch : null);
            return new Hit
            {
                Title = a.Name, Sub = null, Icon = MacStyle.Tile(a.Icon), Key = "app:" + a.Name, Run = a.Start,
                Reveal = path != null ? (() => MacFiles.Open(Path.GetDirectoryName(path))) : (Action)null
            };
        }

        /// <summary>
        /// Shows a calculator result. Running the hit copies the formatted value, without the "= "
        /// prefix, to the clipboard and ignores clipboard errors.
        /// </summary>
        private static Hit CalcHit(double v)
        {
            string shown = SpotCalc.Format(v);
            return new Hit
            {
                Title = "= " + shown, Sub = L("Rechner", "Calculator"), Key = "calc",
                Glyph = sz => Badge("equal", MacStyle.Orange, sz),
                Run = () => { try { Clipboard.SetText(shown); } catch { } }
            };
        }

        /// <summary>
        /// The final entry that passes the raw query text to the web search.
        /// </summary>
        private static Hit WebHit(string text) => new Hit
        {
            Title = L("„" + text + "“ im Web suchen", "Search the web for “" + text + "”"), Sub = "Web", Key = "web",
            Glyph = sz => Badge("globe", MacStyle.Blue, sz), Run = () => ShellActions.WebSearch(text)
        };

        /// <summary>
        /// Draws a rounded square badge with a white symbol. The symbol is 0.58 of the size and the
        /// corner radius is 0.25 of it; for example, size 34 gives radius 8.5.
        /// </summary>
        private static FrameworkElement Badge(string sym, Color c, double size)
        {
            var g = new Grid { Width = size, Height = size };
            // Each channel is lightened by 40 and capped at 255 (for example, 230 becomes 255).
            // The gradient runs at 90 degrees from this lighter color to the base color.
            var lit = Color.FromRgb((byte)Math.Min(255, c.R + 40), (byte)Math.Min(255, c.G + 40), (byte)Math.Min(255, c.B + 40));
            g.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(size * 0.25),
                Background = new LinearGradientBrush(lit, c, 90)
            });
            g.Children.Add(MacStyle.Sym(sym, size * 0.58, Colors.White));
            return g;
        }

        /// <summary>
        /// Shows a two-button alert. Cancel does nothing, and the second button runs the given
        /// action. Restart, Shut Down and Log Out use it.
        /// </summary>
        private static void Confirm(string title, string action, Action run) =>
            MacAlert.Ask(title, null, MacStyle.Own("finder"), new[] { (L("Abbrechen", "Cancel"), (Action)null, false), (action, run, true) });

        /// <summary>
        /// Holds a fixed table of actions: title, symbol, badge color, action and space-separated
        /// keywords. The table is filtered lazily by the query.
        /// </summary>
        private static IEnumerable<Hit> Actions(string q)
        {
            var all = new[]
            {
                (L("Neues Finder-Fenster", "New Finder Window"), "folder", MacStyle.Blue, (Action)(() => MacFiles.OpenNew()), "finder fenster dateien explorer ordner files"),
                (L("Bildschirm sperren", "Lock Screen"), "lock", MacStyle.Indigo, (Action)ShellActions.Lock, "sperren lock"),
                (L("Ruhezustand", "Sleep"), "moon", MacStyle.Indigo, (Action)ShellActions.Sleep, "schlaf sleep energie"),
                (L("Neustart …", "Restart…"), "power", MacStyle.Orange, (Action)(() => Confirm(L("Möchtest du deinen Computer jetzt neu starten?", "Are you sure you want to restart your computer now?"), L("Neustart", "Restart"), ShellActions.RestartNow)), "neu starten restart reboot"),
                (L("Ausschalten …", "Shut Down…"), "power", MacStyle.Red, (Action)(() => Confirm(L("Möchtest du deinen Computer jetzt ausschalten?", "Are you sure you want to shut down your computer now?"), L("Ausschalten", "Shut Down"), ShellActions.ShutdownNow)), "herunterfahren shutdown"),
                (L("Abmelden …", "Log Out…"), "person", MacStyle.Teal, (Action)(() => Confirm(L("Möchtest du dich wirklich abmelden?", "Are you sure you want to quit all apps and log out now?"), L("Abmelden", "Log Out"), () => ShellActions.Run("shutdown.exe", "/l"))), "logout sign out"),
                (L("Bildschirmfoto", "Screenshot"), "camera", MacStyle.Gray, (Action)ShellActions.Screenshot, "screenshot foto aufnahme"),
                (L("Schreibtisch anzeigen", "Show Desktop"), "desktop", MacStyle.Teal, (Action)ShellActions.ShowDesktop, "desktop"),
                (L("Aktivitätsanzeige", "Activity Monitor"), "gauge", MacStyle.Green, (Action)ShellActions.TaskManager, "task manager prozesse activity cpu speicher"),
                (L("Kontrollzentrum", "Control Center"), "controlcenter", MacStyle.Blue, (Action)(() => MacPanels.Toggle(Mac, "cc", default(Rect))), "control center wlan ton helligkeit"),
                (L("Mitteilungszentrale", "Notification Center"), "bell", MacStyle.Red, (Action)(() => MacPanels.Toggle(Mac, "nc", default(Rect))), "mitteilungen notification kalender"),
                (L("Papierkorb entleeren …", "Empty Trash…"), "trash", MacStyle.Gray, (Action)MacFiles.EmptyTrash, "papierkorb trash leeren"),
                (L("Papierkorb öffnen", "Open Trash"), "trash", MacStyle.Gray, (Action)MacFiles.OpenTrash, "papierkorb trash"),
                (L("Ton aus/ein", "Mute/Unmute"), "speaker", MacStyle.Pink, (Action)(() => ShellActions.Volume(0)), "stumm mute lautstärke"),
                (L("Über diesen PC", "About This PC"), "info.circle", MacStyle.Gray, (Action)MacApps.About, "info computer system version"),
                (L("Sofort beenden …", "Force Quit…"), "xmark.circle", MacStyle.Red, (Action)MacApps.ForceQuit, "beenden force quit hängt"),
                ("WinMorph", "app", MacStyle.Mint, (Action)ShellActions.WinMorphApp, "look design wiederherstellen restore winmorph")
            };
            q = (q ?? "").Trim();
            // An entry matches if the query is empty, the title Starts with it, any keyword starts
            // with it, or, for queries of three or more characters, the title contains it
            // anywhere. For example, "cpu" reaches Activity Monitor only through its keywords.
            // Title matches are sorted first, and OrderBy is stable, so table order holds within
            // each group.
            return all.Where(a => q.Length == 0 || Starts(a.Item1, q) || a.Item5.Split(' ').Any(w => w.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)) || (q.Length >= 3 && Contains(a.Item1, q)))
                      .OrderBy(a => q.Length > 0 && Starts(a.Item1, q) ? 0 : 1)
                      .Select(a => new Hit { Title = a.Item1, Sub = null, Key = "act:" + a.Item1, Glyph = sz => Badge(a.Item2, a.Item3, sz), Run = a.Item4 });
        }

        /// <summary>
        /// Holds a fixed table of system settings pages as title, ms-settings URI and keywords.
        /// Running a hit opens the URI, and the Key embeds the URI so entries stay distinct.
        /// </summary>
        private static IEnumerable<Hit> SettingsHits(string q)
        {
            var all = new[]
            {
                (L("WLAN", "Wi‑Fi"), "ms-settings:network-wifi", "wifi wlan netzwerk internet"),
                ("Bluetooth", "ms-settings:bluetooth", "bluetooth geräte kopfhörer"),
                (L("Netzwerk", "Network"), "ms-settings:network-status", "netzwerk ethernet vpn internet"),
                (L("Displays", "Displays"), "ms-settings:display", "bildschirm monitor auflösung helligkeit display anzeige"),
                (L("Ton", "Sound"), "ms-settings:sound", "ton audio lautsprecher mikrofon sound"),
                (L("Hintergrundbild", "Wallpaper"), "ms-settings:personalization-background", "hintergrund wallpaper bild"),
                (L("Mitteilungen", "Notifications"), "ms-settings:notifications", "mitteilungen benachrichtigungen notifications"),
                (L("Fokus", "Focus"), "ms-settings:quiethours", "fokus nicht stören focus"),
                (L("Batterie", "Battery"), "ms-settings:batterysaver", "batterie akku energie battery power"),
                (L("Energie & Ruhezustand", "Energy"), "ms-settings:powersleep", "energie ruhezustand sleep power"),
                (L("Datum & Uhrzeit", "Date & Time"), "ms-settings:dateandtime", "datum uhrzeit zeit date time"),
                (L("Sprache & Region", "Language & Region"), "ms-settings:regionlanguage", "sprache region language"),
                (L("Tastatur", "Keyboard"), "ms-settings:keyboard", "tastatur keyboard eingabe"),
                (L("Maus", "Mouse"), "ms-settings:mousetouchpad", "maus trackpad touchpad mouse"),
                (L("Drucker & Scanner", "Printers & Scanners"), "ms-settings:printers", "drucker scanner printer"),
                (L("Programme", "Apps"), "ms-settings:appsfeatures", "programme apps deinstallieren uninstall"),
                (L("Speicher", "Storage"), "ms-settings:storagesense", "speicher festplatte storage"),
                (L("Softwareupdate", "Software Update"), "ms-settings:windowsupdate", "update aktualisierung software"),
                (L("Datenschutz & Sicherheit", "Privacy & Security"), "ms-settings:privacy", "datenschutz sicherheit privacy security"),
                (L("Benutzer:innen & Gruppen", "Users & Groups"), "ms-settings:otherusers", "benutzer konto users account"),
                (L("Anmeldeoptionen", "Login Options"), "ms-settings:signinoptions", "passwort anmelden hello pin login"),
                (L("Bedienungshilfen", "Accessibility"), "ms-settings:easeofaccess", "bedienungshilfen accessibility")
            };
            q = (q ?? "").Trim();
            var settingsIcon = MacStyle.Own("settings");
            // Uses the same matching as Actions, minus the substring rule, so settings match only
            // on word starts.
            return all.Where(a => q.Length == 0 || Starts(a.Item1, q) || a.Item3.Split(' ').Any(w => w.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)))
                      .OrderBy(a => q.Length > 0 && Starts(a.Item1, q) ? 0 : 1)
                      .Select(a => new Hit { Title = a.Item1, Sub = null, Key = "set:" + a.Item2, Icon = settingsIcon, Run = () => ShellActions.Run(a.Item2) });
        }

        /// <summary>
        /// Lists the 14 most recently written shortcuts from the user's Recent folder, newest
        /// first. Any failure leaves the list empty or holding what was read before the error.
        /// </summary>
        private static List<Hit> Recents()
        {
            var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
            var list = new List<Hit>();
            try
            {
                foreach (var f in new DirectoryInfo(recent).GetFiles("*.lnk").OrderByDescending(x => x.LastWriteTime).Take(14))
                {
                    string link = f.FullName;
                    list.Add(new Hit { Title = Path.GetFileNameWithoutExtension(f.Name), Sub = When(f.LastWriteTime), Key = "rec:" + link, Icon = W32.FileIcon(link, true), Run = () => ShellActions.Run(link) });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Formats a timestamp as "Today, &lt;time&gt;" or "Yesterday, &lt;time&gt;" by calendar
        /// date, or as a short date for anything older.
        /// </summary>
        private static string When(DateTime t)
        {
            if (t.Date == DateTime.Today) return L("Heute, ", "Today, ") + t.ToString("t", Ci);
            if (t.Date == DateTime.Today.AddDays(-1)) return L("Gestern, ", "Yesterday, ") + t.ToString("t", Ci);
            return t.ToString("d", Ci);
        }

        /// <summary>
        /// Turns a found path into a Hit whose subtitle is its location relative to the user
        /// profile. At most the last two folders are shown, with known folder names localized.
        /// </summary>
        private static Hit FileHit(string path, bool dir)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var parent = Path.GetDirectoryName(path) ?? "";
            var rel = parent.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? parent.Substring(home.Length).Trim('\\') : parent;
            var parts = rel.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(LocalName).ToList();
            rel = parts.Count == 0 ? L("Benutzerordner", "Home") : string.Join(" › ", parts.Skip(Math.Max(0, parts.Count - 2)));
            return new Hit
            {
                Title = Path.GetFileName(path), Sub = rel, Path = path, Key = "file:" + path,
                Icon = dir ? MacStyle.FolderIcon : W32.FileIcon(path, true),
                Glyph = sz => MacStyle.Sym("doc", sz, MacStyle.Secondary),
                Run = () => { if (dir) MacFiles.Open(path); else ShellActions.Run(path); },
                Reveal = () => MacFiles.Open(dir ? path : parent)
            };
        }

        /// <summary>
        /// Matches case-insensitively on a few standard profile folder names; any other segment is
        /// returned unchanged.
        /// </summary>
        private static string LocalName(string part) => part.ToLowerInvariant() switch
        {
            "documents" => L("Dokumente", "Documents"),
            "desktop" => L("Schreibtisch", "Desktop"),
            "pictures" => L("Bilder", "Pictures"),
            "music" => L("Musik", "Music"),
            "videos" => L("Filme", "Movies"),
            _ => part
        };

        private static bool IsPicture(string p) =>
            Path.GetExtension(p).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".heic";

        /// <summary>
        /// Loads the thumbnail at Background priority so the list appears first. It does nothing if
        /// the window is closing by then and keeps the original icon if no thumbnail comes back.
        /// </summary>
        private void Thumb(string path, Image img)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (closing) return;
                var ts = W32.ShellItemIcon(path, 64); if (ts != null) img.Source = ts;
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs the file search off the UI thread, then posts the result back to the dispatcher. It
        /// reads the box at call time, so it searches the latest text rather than the text that
        /// started the timer.
        /// </summary>
        private void FindFilesAsync()
        {
            string q = box.Text.Trim();
            if (q.Length == 0 || closing) return;
            int ver = version;
            // The Files scope lists up to 24 documents and 10 folders, so it asks for 40 hits. The
            // mixed view shows only 6 and 3, so it asks for 14.
            int max = scope == Scope.Files ? 40 : 14;
            Task.Run(() => FindFiles(q, max)).ContinueWith(t =>
            {
                // A failed search changes nothing: the narrowed cached hits stay on screen.
                if (t.IsFaulted) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Results are dropped if the window is closing, if a later keystroke or scope
                    // change bumped version, or if the apps grid is showing, since they would not
                    // belong to the current view.
                    if (closing || ver != version || scope == Scope.Apps) return;
                    fileQuery = q;
                    fileHits = t.Result.Where(x => !x.IsDir).Select(x => FileHit(x.Path, false)).ToList();
                    folderHits = t.Result.Where(x => x.IsDir).Select(x => FileHit(x.Path, true)).ToList();
                    // Remembers the selected row's Key so a re-render with the new results does
                    // not move the highlight the user is on.
                    var keep = sel >= 0 && sel < rows.Count ? rows[sel].H.Key : null;
                    Render(q, keep);
                }), Array.Empty<object>());
            });
        }

        /// <summary>
        /// Tries the search index first. Any exception, for example if the index provider cannot be
        /// opened, falls back to the folder scan. Names starting with the query are then moved to
        /// the front by a stable sort.
        /// </summary>
        private static List<(string Path, bool IsDir)> FindFiles(string q, int max)
        {
            List<(string Path, bool IsDir)> hits;
            try { hits = IndexSearch(q, max); } catch { hits = ScanSearch(q, max); }
            return hits.OrderBy(x => Path.GetFileName(x.Path).StartsWith(q, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1).ToList();
        }

        /// <summary>
        /// Queries the Windows Search index through OLE DB. The search is limited to the visible
        /// top-level folders of the user profile, newest modified first.
        /// </summary>
        private static List<(string Path, bool IsDir)> IndexSearch(string q, int max)
        {
            // Removes the quote, percent, underscore and square bracket characters, which would
            // end the quoted SQL literal or act as LIKE wildcards. A query made only of these
            // yields no hits.
            string term = new string(q.Where(ch => ch != '\'' && ch != '%' && ch != '_' && ch != '[' && ch != ']').ToArray());
            var hits = new List<(string, bool)>();
            if (term.Length == 0) return hits;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Each qualifying folder becomes a SCOPE clause with a file URL using forward slashes
            // and doubled single quotes. AppData, dot folders, and hidden, system or reparse-point
            // folders are left out.
            var scopes = new DirectoryInfo(home).GetDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0 && !d.Name.StartsWith(".") && !d.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase))
                .Select(d => "SCOPE='file:" + d.FullName.Replace('\\', '/').Replace("'", "''") + "'").ToList();
            if (scopes.Count == 0) return hits;
            // Asks for twice the wanted count because the loop below discards some rows. For
            // example, max 14 gives TOP 28.
            string sql = "SELECT TOP " + (max * 2) + " System.ItemUrl, System.ItemType FROM SystemIndex WHERE (" + string.Join(" OR ", scopes) +
                         ") AND System.ItemNameDisplay LIKE '%" + term + "%' ORDER BY System.DateModified DESC";
            using (var cn = new OleDbConnection("Provider=Search.CollatorDSO;Extended Properties='Application=Windows';"))
            {
                cn.Open();
                using (var cmd = new OleDbCommand(sql, cn))
                using (var r = cmd.ExecuteReader())
                {
                    // Stops as soon as max usable rows are collected, even if the reader holds
                    // more.
                    while (r.Read() && hits.Count < max)
                    {
                        var url = r[0] as string; // "file:C:/..." — fremde Protokolle des Index entfallen
                        if (string.IsNullOrEmpty(url) || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) continue;
                        var path = url.Substring(5).Replace('/', '\\');
                        // Skips anything under AppData, any path segment starting with a dot, and
                        // node_modules, matching the filters of the folder walk.
                        if (string.IsNullOrEmpty(path) || path.IndexOf("\\AppData\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            path.IndexOf("\\.", StringComparison.Ordinal) >= 0 || path.IndexOf("\\node_modules\\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // Treats a row as a folder when the index reports the item type
                        // "Directory" or the path exists as a directory on disk.
                        bool isDir = string.Equals(r[1] as string, "Directory", StringComparison.OrdinalIgnoreCase) || Directory.Exists(path);
                        hits.Add((path, isDir));
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// Guards the shared scan cache, since searches run on thread-pool threads and can overlap.
        /// </summary>
        private static readonly object scanLock = new object();
        private static List<(string Path, bool IsDir)> scanned;

        /// <summary>
        /// Fallback search over a path list cached for the process. The list is built on the first
        /// call from Desktop, Documents, Pictures, Music, Videos and Downloads, then reused. It
        /// returns up to max entries whose names contain the query, in walk order.
        /// </summary>
        private static List<(string Path, bool IsDir)> ScanSearch(string q, int max)
        {
            lock (scanLock)
            {
                // The cache is built only once while holding the lock. Later calls, and calls that
                // waited on the lock, filter the same list without walking the disk again.
                if (scanned == null)
                {
                    scanned = new List<(string, bool)>();
                    var roots = new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos }
                        .Select(Environment.GetFolderPath).ToList();
                    roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
                    foreach (var r in roots.Where(Directory.Exists)) Walk(r, 0);
                }
                return scanned.Where(x => Path.GetFileName(x.Path).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                              .Take(max).ToList();
            }
        }

        /// <summary>
        /// Recursively adds every visible entry under dir to the cache. It stops entering new
        /// directories once the cache exceeds 20,000 entries; the check runs per directory, so one
        /// large folder can push the count past that.
        /// </summary>
        private static void Walk(string dir, int depth)
        {
            if (scanned.Count > 20000) return;
            try
            {
                foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    // Skips hidden and system entries and names starting with a dot.
                    if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 || e.Name.StartsWith(".")) continue;
                    bool isDir = (e.Attributes & FileAttributes.Directory) != 0;
                    scanned.Add((e.FullName, isDir));
                    // Goes at most four levels below a root, and never into reparse points or
                    // node_modules. An unreadable directory ends only its own branch because the
                    // exception is caught.
                    if (isDir && depth < 4 && (e.Attributes & FileAttributes.ReparsePoint) == 0 && e.Name != "node_modules") Walk(e.FullName, depth + 1);
                }
            }
            catch { }
        }
    }
}
