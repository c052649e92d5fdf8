/*
 * Shows one file browser window: a sidebar of places and drives, a breadcrumb or typed address,
 * and a filterable, sortable listing of one folder, or of all ready drives when the folder is
 * empty. Go checks a target, records history in back and fwd, and sets dir. Load then reads the
 * folder into all, and Show filters and orders all into the list. After that, breadcrumbs, sidebar
 * highlight, watcher and history buttons are refreshed. A FileSystemWatcher feeds a 400 ms timer
 * that calls Load again. Paste and delete run on a worker and reload on the UI thread when they
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WinMorph.Shell;

/// <summary>
/// A file explorer window: places and drives on the left, a sortable and filterable listing on the right, driven by
/// the keyboard (sort, search, up, copy, paste, rename) and the mouse alike.
/// </summary>
internal sealed class ZenFiles : ZenWindow
{
    /// <summary>
    /// The one open instance: Open reuses it through Single, and the Closed handler resets it to
    /// null so the next Open builds a fresh window.
    /// </summary>
    static ZenFiles? current;
    /// <summary>
    /// Current folder. Null before the first Go, and the empty string for the drive overview; every
    /// command that changes files returns early when it is null or empty.
    /// </summary>
    string? dir;
    /// <summary>
    /// History stacks: the last element of each list is the next target for Back or Forward.
    /// </summary>
    readonly List<string> back = new(), fwd = new();
    /// <summary>
    /// Unfiltered entries of the current folder as read by Load; Show derives the visible rows from
    /// it without touching the disk again.
    /// </summary>
    List<Entry> all = new();
    /// <summary>
    /// Active sort column ("name", "time" or "size") and direction; column header clicks change
    /// them and call Show.
    /// </summary>
    string sortKey = "name"; bool sortDesc;
    readonly ListBox list;
    readonly StackPanel crumbs, places;
    readonly TextBox filter, address;
    readonly Grid addressHost;
    readonly TextBlock status;
    FileSystemWatcher? watcher;
    /// <summary>
    /// Debounce timer for watcher events, so a burst of changes triggers a single reload.
    /// </summary>
    readonly DispatcherTimer reload;
    Border? backBtn, fwdBtn;
    /// <summary>
    /// Each sidebar row with the path it opens, so MarkPlaces can highlight the row matching dir.
    /// </summary>
    readonly List<(Border row, string path)> placeRows = new();

    /// <summary>
    /// Opening with no folder keeps the instance's current folder. Only a window that has never
    /// navigated falls back to the user profile.
    /// </summary>
    public static void Open(string? folder = null)
    {
        // Single is passed the static field by reference together with a factory for a new window;
        // its result is the window that gets navigated.
        var f = Single(ref current, () => new ZenFiles());
        f.Go(folder ?? f.dir ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    ZenFiles() : base(L("Dateien", "Files"), "\uE8B7", ZenStyle.Pond, 1040, 680)
    {
        // This window stands for explorer.exe.
        WindowTracker.StandsFor(this, "explorer.exe");
        MinWidth = 620; MinHeight = 400;
        var root = new DockPanel { Margin = new Thickness(14, 12, 14, 10) };

        // --- Navigation bar: back/forward and up on the left, address and search on the right ----------------
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0) };
        // Back and forward stones are kept in fields so Load can dim them when their history list
        // is empty.
        backBtn = ZenStyle.Stone("\uE72B", Back, L("Zurück (Alt+←)", "Back (Alt+←)"), 34);
        fwdBtn = ZenStyle.Stone("\uE72A", Forward, L("Vorwärts (Alt+→)", "Forward (Alt+→)"), 34);
        var up = ZenStyle.Stone("\uE74A", Up, L("Eine Ebene höher (Rücktaste)", "Up one level (Backspace)"), 34);
        backBtn.Margin = new Thickness(0, 0, 6, 0); fwdBtn.Margin = new Thickness(0, 0, 6, 0);
        nav.Children.Add(backBtn); nav.Children.Add(fwdBtn); nav.Children.Add(up);
        DockPanel.SetDock(nav, Dock.Left);
        bar.Children.Add(nav);

        // Search sits at the far right.
        var (searchField, search) = Field(L("In diesem Ordner suchen", "Search this folder"), 240, "\uE721");
        searchField.Margin = new Thickness(10, 0, 0, 0);
        filter = search;
        DockPanel.SetDock(searchField, Dock.Right);
        bar.Children.Add(searchField);

        // The address shows the folder as clickable segments ("Dieser PC › C: › Users"); clicking any of them
        // jumps there. Ctrl+L (or a click in the empty area) turns it into a text box to type a path into.
        crumbs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Hidden path editor sharing a Grid cell with the breadcrumbs; BeginEdit and EndEdit swap
        // which one is visible.
        address = new TextBox
        {
            Visibility = Visibility.Collapsed,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            FontFamily = ZenStyle.Family, FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            CaretBrush = Ui.B(ZenStyle.Pond),
        };
        // A transparent rather than null background makes the empty part of the bar hit-testable,
        // so a click there reaches the handler that starts editing.
        addressHost = new Grid { Cursor = Cursors.IBeam, Background = Brushes.Transparent };
        addressHost.Children.Add(crumbs); addressHost.Children.Add(address);
        var adb = new Border
        {
            Child = addressHost, CornerRadius = new CornerRadius(17),
            Background = Ui.B(0xFFFFFF, 150), Padding = new Thickness(8, 0, 12, 0), Height = 34, ClipToBounds = true,
        };
        // Clicks on the bare bar start editing; clicks on a particular segment navigate (handled on the segment).
        addressHost.MouseLeftButtonUp += (s, e) => { if (e.OriginalSource == addressHost || e.OriginalSource == crumbs) BeginEdit(); };
        // Return navigates and Escape only closes the editor. Both mark the key handled so the
        // window-level shortcuts don't also see it.
        address.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Return)
            {
                // Surrounding quotes, as in a pasted quoted path, are stripped and environment
                // variables expanded, so "%TEMP%" opens the temp folder.
                var path = Environment.ExpandEnvironmentVariables(address.Text.Trim().Trim('"'));
                EndEdit(); Go(path); e.Handled = true;
            }
            else if (e.Key == Key.Escape) { EndEdit(); e.Handled = true; }
        };
        // Losing focus closes the editor without navigating, which discards whatever was typed.
        address.LostKeyboardFocus += (s, e) => EndEdit();
        bar.Children.Add(adb);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        // Status line at the bottom: item count and selection.
        status = Txt("", 12, ZenStyle.Ink2);
        status.Margin = new Thickness(6, 8, 0, 0);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        // --- Places: the folders people actually keep things in, left of the listing ---------------------
        places = new StackPanel { Width = 196, Margin = new Thickness(0, 0, 12, 0) };
        var side = new ScrollViewer { Content = places, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);
        // Sidebar rows are built once here; drives plugged in later don't appear until BuildPlaces
        // runs again.
        BuildPlaces();

        // --- Column heads + list ------------------------------------------------------------------------
        var body = new DockPanel();
        var heads = new Grid { Margin = new Thickness(10, 0, 10, 4) };
        // Header and every row share one column layout through Columns, so header text lines up
        // with the cells below.
        Columns(heads);
        void Head(string text, string key, int col, HorizontalAlignment al = HorizontalAlignment.Left)
        {
            var h = Txt(text, 12, ZenStyle.Ink2, FontWeights.SemiBold);
            h.Cursor = Cursors.Hand; h.HorizontalAlignment = al;
            h.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking the active column flips direction. A new column starts ascending for
                // name but descending for time and size, so newest and largest come first.
                if (sortKey == key) sortDesc = !sortDesc; else { sortKey = key; sortDesc = key != "name"; }
                Show();
            };
            Grid.SetColumn(h, col); heads.Children.Add(h);
        }
        Head("Name", "name", 1); Head(L("Geändert", "Modified"), "time", 2); Head(L("Größe", "Size"), "size", 3, HorizontalAlignment.Right);
        DockPanel.SetDock(heads, Dock.Top);
        body.Children.Add(heads);

        // ZenList comes from the base class; rows are drawn by RowTemplate from Entry properties.
        list = ZenWindow.ZenList();
        list.ItemTemplate = RowTemplate();
        // Type-to-select in the list matches against the Name property of each Entry.
        list.SetValue(TextSearch.TextPathProperty, "Name");
        // Double-click opens only when something is selected, so double-clicking empty space does
        // nothing.
        list.MouseDoubleClick += (s, e) => { if (e.OriginalSource is System.Windows.DependencyObject && list.SelectedItem != null) OpenSel(); };
        // Preview handling lets OnKey see Return, Backspace and Delete before the ListBox acts on
        // them.
        list.PreviewKeyDown += OnKey;
        list.MouseRightButtonUp += (s, e) => Menu();
        list.SelectionChanged += (s, e) => Status();
        body.Children.Add(list);

        // The whole listing sits on one frosted sheet; rows inside are the transparent ZenList items.
        var sheet = new Border
        {
            Child = body, CornerRadius = new CornerRadius(18),
            Background = Ui.B(0xFFFFFF, 110), Padding = new Thickness(6, 10, 6, 6), 
        };
        root.Children.Add(sheet);

        // Every keystroke in the search box re-filters the already loaded entries in all; the disk
        // is not read again.
        filter.TextChanged += (s, e) => Show();
        PreviewKeyDown += (s, e) =>
        {
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey,
            // so the SystemKey test is what catches Alt+Left; Alt+Right is tested the same way
            // below.
            if (e.Key == Key.Left && (Keyboard.Modifiers & ModifierKeys.Alt) != 0 || e.SystemKey == Key.Left) { Back(); e.Handled = true; return; }
            if (e.SystemKey == Key.Right) { Forward(); e.Handled = true; return; }
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { filter.Focus(); e.Handled = true; return; }
            if (e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { BeginEdit(); e.Handled = true; }
        };
        // The extra mouse buttons: the thumb pair walks back and forward, like any browser, anywhere over the window.
        MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.XButton1) { Back(); return; } if (e.ChangedButton == MouseButton.XButton2) Forward(); };

        Body(root);

        // Each watcher event restarts this timer. The reload happens only after 400 ms with no
        // further change, then the timer stops itself, and the selection is kept by path.
        reload = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        reload.Tick += (_, _) => { reload.Stop(); Load(keep: true); };
        // Disposing the watcher stops its events, and clearing current lets Open create a new
        // window after this one is closed.
        Closed += (_, _) => { watcher?.Dispose(); reload.Stop(); current = null; };
    }

    /// <summary>
    /// Column widths: 30 for the icon, a star column for the name taking the rest, 150 for the date
    /// and 90 for the size.
    /// </summary>
    static void Columns(Grid g)
    {
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });               // icon
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // name
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });              // modified
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });               // size
    }

    /// <summary>
    /// Builds the row visuals from factories, with bindings to Entry's Icon, Name, Time and Size
    /// properties on a RowGrid so rows share the header's columns.
    /// </summary>
    static DataTemplate RowTemplate()
    {
        var tpl = new DataTemplate(typeof(Entry));
        var grid = new FrameworkElementFactory(typeof(RowGrid));

        var icon = new FrameworkElementFactory(typeof(Image));
        icon.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(Entry.Icon)));
        icon.SetValue(FrameworkElement.WidthProperty, 20.0); icon.SetValue(FrameworkElement.HeightProperty, 20.0);
        icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        grid.AppendChild(icon);

        grid.AppendChild(Cell(nameof(Entry.Name), 1, ZenStyle.Ink));
        grid.AppendChild(Cell(nameof(Entry.Time), 2, ZenStyle.Ink2));
        grid.AppendChild(Cell(nameof(Entry.Size), 3, ZenStyle.Ink2, HorizontalAlignment.Right));
        tpl.VisualTree = grid;
        return tpl;
    }

    /// <summary>Row grid with the same columns as the header.</summary>
    sealed class RowGrid : Grid
    {
        /// <summary>
        /// Grid subclass whose constructor applies Columns; a FrameworkElementFactory creates
        /// elements only by type, so the columns have to come from the constructor.
        /// </summary>
        public RowGrid() { Columns(this); }
    }

    /// <summary>
    /// One bound text cell, trimmed with an ellipsis so a long name never pushes the date and size
    /// columns.
    /// </summary>
    internal static FrameworkElementFactory Cell(string path, int col, Color c, HorizontalAlignment al = HorizontalAlignment.Left)
    {
        var t = new FrameworkElementFactory(typeof(TextBlock));
        t.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
        t.SetValue(Grid.ColumnProperty, col);
        t.SetValue(TextBlock.ForegroundProperty, Ui.B(c));
        t.SetValue(TextBlock.FontFamilyProperty, ZenStyle.Family);
        t.SetValue(TextBlock.FontSizeProperty, 13.5);
        t.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        t.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        t.SetValue(FrameworkElement.HorizontalAlignmentProperty, al);
        return t;
    }

    // --- Places ------------------------------------------------------------------------------------

    void BuildPlaces()
    {
        void Group(string title)
        {
            var g = Txt(title, 12, ZenStyle.Ink2, FontWeights.SemiBold);
            // The first heading gets a small top margin and later ones 14, which separates the
            // Places group from the Drives group.
            g.Margin = new Thickness(10, places.Children.Count == 0 ? 2 : 14, 0, 4);
            places.Children.Add(g);
        }

        places.Children.Clear();
        placeRows.Clear();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Group(L("Orte", "Places"));
        Place("\uE80F", ShellActions.UserName, home, ZenStyle.Pond);
        Place("\uE8FC", "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ZenStyle.Pond);
        Place("\uE896", "Downloads", Path.Combine(home, "Downloads"), ZenStyle.Koi);
        Place("\uE8A5", L("Dokumente", "Documents"), Environment.GetFolderPath(Environment.SpecialFolder.Personal), ZenStyle.Pond);
        Place("\uEB9F", L("Bilder", "Pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), ZenStyle.Blossom);
        Place("\uEC4F", L("Musik", "Music"), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), ZenStyle.Moss);
        Place("\uE714", L("Videos", "Videos"), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), ZenStyle.Moss);

        Group(L("Laufwerke", "Drives"));
        // Only ready fixed, removable and network drives are listed here, while the drive overview
        // in Load shows every ready drive.
        foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady && (x.DriveType == DriveType.Fixed || x.DriveType == DriveType.Removable || x.DriveType == DriveType.Network)))
        {
            // Free-space bar under the label; a nearly full disk shows in the warning colour.
            FrameworkElement? extra = null;
            try
            {
                // Fraction of the disk in use. Math.Max keeps a zero-size report from dividing by
                // zero. Example: 100 GB total with 5 GB free gives 0.95, a bar 121.6 wide in the
                // warning colour because it exceeds 0.9.
                var used = 1 - (double)d.TotalFreeSpace / Math.Max(1, d.TotalSize);
                var fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, 128 * used), Background = Ui.B(used > 0.9 ? ZenStyle.Momiji : ZenStyle.Pond) };
                extra = new StackPanel
                {
                    Margin = new Thickness(0, 3, 0, 0),
                    Children =
                    {
                        new Border { Width = 128, Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.B(Ui.C(0x8A9A9C, 70)), Child = fill, HorizontalAlignment = HorizontalAlignment.Left },
                        Txt(Gb(d.TotalFreeSpace) + L(" frei", " free"), 11, ZenStyle.Ink2),
                    },
                };
            }
            catch { }
            Place(d.DriveType == DriveType.Removable ? "\uE88E" : "\uEDA2", DriveName(d), d.RootDirectory.FullName, ZenStyle.Ink2, extra);
        }
    }

    /// <summary>
    /// Volume label plus the letter without its trailing backslash, such as "Data (D:)". A blank or
    /// unreadable label falls back to a generic name chosen by drive type.
    /// </summary>
    static string DriveName(DriveInfo d)
    {
        string label = "";
        try { label = d.VolumeLabel; } catch { }
        if (string.IsNullOrWhiteSpace(label)) label = d.DriveType == DriveType.Removable ? L("Wechseldatenträger", "Removable drive") : L("Lokaler Datenträger", "Local disk");
        return label + " (" + d.Name.TrimEnd('\\') + ")";
    }

    /// <summary>
    /// Below 2^40 bytes the value is whole gigabytes (536870912000 gives "500 GB"); from there it
    /// is terabytes with one decimal (1.5 × 2^40 gives "1.5 TB").
    /// </summary>
    static string Gb(long b) => b < (1L << 40) ? (b / 1073741824.0).ToString("0") + " GB" : (b / 1099511627776.0).ToString("0.0") + " TB";

    /// <summary>
    /// Trailing backslashes are trimmed and case ignored, so "C:\" and "c:" both match the sidebar
    /// row for C:\.
    /// </summary>
    void MarkPlaces()
    {
        foreach (var (row, p) in placeRows)
            row.Background = string.Equals(p.TrimEnd('\\'), (dir ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? Ui.B(Ui.A(ZenStyle.Pond, 48)) : Brushes.Transparent;
    }

    // --- Navigation --------------------------------------------------------------------------------

    /// <summary>Show the folder <paramref name="target"/>. <paramref name="target"/> empty means "This PC".</summary>
    public void Go(string? target, bool remember = true)
    {
        // Null is ignored, while an empty string is valid and means the drive overview.
        if (target == null) return;
        // The Directory.Exists check ensures that only a path which is a file and not a folder is
        // launched instead of browsed.
        if (target.Length > 0 && File.Exists(target) && !Directory.Exists(target))
        {
            // A file was handed over: open it with its own program instead of refusing.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e) { status.Text = e.Message; }
            return;
        }
        if (target.Length > 0 && !Directory.Exists(target)) { status.Text = L("Nicht gefunden: ", "Not found: ") + target; return; }
        // Only a real change of folder is recorded: the old folder goes onto back and forward
        // history is dropped, as in a browser. The very first Go records nothing because dir is
        // still null.
        if (remember && dir != null && dir != target) { back.Add(dir); fwd.Clear(); }
        // Clearing the filter also fires TextChanged, which calls Show on the old entries before
        // Load replaces them.
        dir = target; filter.Text = "";
        Load();
    }

    void Back()
    {
        if (back.Count == 0) return;
        // Back and Forward move the current folder onto the opposite stack and pop the target,
        // then call Go with remember false so the move is not recorded a second time.
        fwd.Add(dir!);
        var p = back[back.Count - 1]; back.RemoveAt(back.Count - 1);
        Go(p, remember: false);
    }

    void Forward()
    {
        if (fwd.Count == 0) return;
        back.Add(dir!);
        var p = fwd[fwd.Count - 1]; fwd.RemoveAt(fwd.Count - 1);
        Go(p, remember: false);
    }

    /// <summary>
    /// For "C:\Users" the parent is "C:\", which is opened. For a root like "C:\" the length test
    /// fails and the empty string is opened, which is the drive overview.
    /// </summary>
    void Up() { if (string.IsNullOrEmpty(dir)) return; Go(Directory.GetParent(dir.TrimEnd('\\') + (dir.EndsWith(":\\") ? "" : ""))?.FullName is { } p && dir.Length > 3 ? p : ""); }

    void Watch()
    {
        // The previous watcher is disposed first so events from the folder just left stop
        // arriving.
        watcher?.Dispose(); watcher = null;
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            watcher = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // Watcher events arrive on a worker thread, so they are marshalled to the dispatcher
            // before the timer, which belongs to the UI thread, is restarted.
            void Raise(object _, FileSystemEventArgs e) => Dispatcher.BeginInvoke(new Action(() => { reload.Stop(); reload.Start(); }));
            watcher.Created += Raise; watcher.Deleted += Raise; watcher.Changed += Raise;
            // Renamed uses a different handler type, so a lambda adapts it to Raise.
            watcher.Renamed += (s, e) => Raise(s, e);
            watcher.EnableRaisingEvents = true;
        }
        catch { } // e.g. a folder we may look at but not watch; the listing still works
    }

    void Load(string? select = null, bool keep = false)
    {
        // Selected paths are captured before ItemsSource is replaced, because replacing it clears
        // the selection.
        var keepNames = keep ? new HashSet<string>(list.SelectedItems.Cast<Entry>().Select(x => x.Path)) : null;
        all = new List<Entry>();
        // Dates use the "g" format (short date and short time) in the culture matching the
        // interface language.
        var cult = De ? new System.Globalization.CultureInfo("de-DE") : new System.Globalization.CultureInfo("en-US");
        if (string.IsNullOrEmpty(dir))
        {
            foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady))
            {
                var free = "";
                try { free = Gb(d.TotalFreeSpace) + L(" frei", " free"); } catch { }
                // Drive entries keep the default TimeV and SizeV of -1, so sorting by time or size
                // leaves them in their default-value order.
                all.Add(new Entry { Path = d.RootDirectory.FullName, Dir = true, Name = DriveName(d), Icon = Icon(d.RootDirectory.FullName, true), Size = free });
            }
        }
        else
        {
            try
            {
                var di = new DirectoryInfo(dir);
                foreach (var f in di.EnumerateFileSystemInfos())
                {
                    // Entries marked hidden or system are skipped.
                    if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    var isDir = (f.Attributes & FileAttributes.Directory) != 0;
                    // Folders get a size of -1 and an empty size text; the cast to FileInfo is
                    // valid because the entry is not a directory.
                    var len = isDir ? -1 : ((FileInfo)f).Length;
                    all.Add(new Entry { Path = f.FullName, Dir = isDir, Name = f.Name, TimeV = f.LastWriteTime, Time = f.LastWriteTime.ToString("g", cult), SizeV = len, Size = isDir ? "" : Size(len), Icon = Icon(f.FullName, isDir) });
                }
            }
            catch (Exception e) { status.Text = e.Message; }
        }
        Show(keepNames);
        // Rename and NewFolder pass the resulting name here so the new or renamed entry ends up
        // selected and scrolled into view.
        if (select != null)
        {
            var one = all.FirstOrDefault(x => x.Name.Equals(select, StringComparison.OrdinalIgnoreCase));
            if (one != null) { list.SelectedItem = one; list.ScrollIntoView(one); }
        }
        Crumbs();
        MarkPlaces();
        Watch();
        // History buttons stay clickable but are dimmed to 45% opacity when their stack is empty.
        backBtn!.Opacity = back.Count > 0 ? 1 : .45;
        fwdBtn!.Opacity = fwd.Count > 0 ? 1 : .45;
        // The title is the folder's own name. For a root such as "C:\" that name is empty, so the
        // full path is shown instead.
        Title = !string.IsNullOrEmpty(dir) ? (Path.GetFileName(dir.TrimEnd('\\')) is { Length: > 0 } n ? n : dir) : L("Dieser PC", "This PC");
    }

    /// <summary>
    /// Binary units with thresholds 1024, 2^20 and 2^30. Example: 3,000,000 bytes is 2.86 MiB and
    /// shows as "2.9 MB".
    /// </summary>
    static string Size(long b)
    {
        if (b < 1024) return b + " B"; if (b < 1 << 20) return (b / 1024.0).ToString("0") + " KB";
        if (b < 1 << 30) return (b / 1048576.0).ToString("0.0") + " MB"; return (b / 1073741824.0).ToString("0.0") + " GB";
    }

    // One glyph for every folder, at every size: the listing draws its own folder once and shares it between rows.
    static ImageSource? folder;
    /// <summary>
    /// The folder is drawn in 32-unit coordinates into a 64-pixel bitmap at 192 DPI, which is 32
    /// device-independent units at twice the pixel density. It is drawn once and cached.
    /// </summary>
    static ImageSource Folder()
    {
        if (folder != null) return folder;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(new LinearGradientBrush(Ui.C(0x0B6A67, 255), Ui.C(0x0B4F5C, 255), 90), null, new Rect(2, 6, 28, 22), 4, 4);
            dc.DrawRoundedRectangle(Ui.B(0x0B5A60, 255), null, new Rect(2, 4, 12, 6), 2.5, 2.5);
            dc.DrawRoundedRectangle(new LinearGradientBrush(Ui.C(0x3FB0A4, 255), ZenStyle.Pond, 90), null, new Rect(2, 10, 28, 18), 4, 4);
            dc.DrawRectangle(Ui.B(0xFFFFFF, 60), null, new Rect(5, 11.5, 22, 1.2));
        }
        var bmp = new RenderTargetBitmap(64, 64, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Freezing makes the cached bitmap shareable by every row and usable across threads.
        bmp.Freeze();
        folder = bmp;
        return bmp;
    }

    // Executables, shortcuts and icon files each carry their own icon, so those ask the shell; everything else
    // wears its type's generic icon by extension, drawn once and shared between rows.
    static readonly Dictionary<string, ImageSource> icons = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> OwnIcon = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".lnk", ".ico", ".url", ".msc", ".scr" };
    static ImageSource Icon(string path, bool isDir)
    {
        // Folders other than drive roots share the drawn glyph. Roots such as "C:\" (length 3) ask
        // for their own icon, cached per path under a "drive:" key.
        if (isDir && path.Length > 3) return Folder();
        var key = isDir ? "drive:" + path : System.IO.Path.GetExtension(path);
        // Extensions in OwnIcon are looked up for every file and not cached, because each file can
        // carry a different icon.
        if (!isDir && OwnIcon.Contains(key)) return W32.FileIcon(path, false);
        // All other files are cached by extension, so the first ".txt" fetches its icon and every
        // later ".txt" reuses it.
        return icons.TryGetValue(key, out var ic) ? ic : icons[key] = W32.FileIcon(path, false);
    }

    void Show(HashSet<string>? keep = null)
    {
        IEnumerable<Entry> rows = all;
        var q = filter.Text.Trim();
        // The filter is a case-insensitive substring match on the name only.
        if (q.Length > 0) rows = rows.Where(x => x.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0);
        // The sort key is boxed as object, so one comparer path handles DateTime, long and string
        // through their IComparable implementations.
        Func<Entry, object> key = sortKey == "time" ? x => x.TimeV : sortKey == "size" ? x => x.SizeV : x => x.Name;
        // Folders come first: ordering by Dir descending puts true before false, and the chosen
        // key then orders within each group.
        var ordered = rows.OrderByDescending(x => x.Dir);
        // Names sort like Explorer, not like a dictionary: version folders and numbered volumes ("Vol. 1",
        // "Vol. 10", "Vol. 2") must not land between v1 and v2.
        rows = sortDesc
            ? ordered.ThenByDescending(key)
            : ordered.ThenBy(key, sortKey == "name" ? (IComparer<object>)new NameOrder() : System.Collections.Generic.Comparer<object>.Default);
        // The rows are materialised into a List so Status can count the visible rows from
        // ItemsSource.
        var listed = rows.ToList();
        list.ItemsSource = listed;
        // Rows whose paths were selected before the reload are selected again; paths that
        // disappeared are simply dropped.
        if (keep != null) foreach (var x in listed.Where(y => keep.Contains(y.Path))) list.SelectedItems.Add(x);
        Status();
    }

    sealed class NameOrder : IComparer<object>
    {
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int StrCmpLogicalW(string a, string b);
        /// <summary>
        /// StrCmpLogicalW compares runs of digits by numeric value, so "Vol. 2" comes before "Vol.
        /// 10". Non-string keys compare as empty strings.
        /// </summary>
        public int Compare(object? a, object? b) => StrCmpLogicalW(a as string ?? "", b as string ?? "");
    }

    void Status()
    {
        // The count is taken from the filtered, bound list, so it reports visible rows rather than
        // everything in the folder.
        int n = (list.ItemsSource as System.Collections.Generic.List<Entry>)?.Count ?? 0;
        int sel = list.SelectedItems.Count;
        status.Text = n + (n == 1 ? L(" Element", " item") : L(" Elemente", " items"))
            + (sel > 0 ? "   ·   " + sel + L(" ausgewählt", " selected") : "");
    }

    void Crumbs()
    {
        crumbs.Children.Clear();
        // Build the trail: "Dieser PC" endpoint, then each ancestor down to the current folder.
        var segs = new List<(string text, string path)> { (L("Dieser PC", "This PC"), "") };
        if (!string.IsNullOrEmpty(dir))
        {
            // For "C:\Users\Public" the trail becomes This PC, C:, Users, Public, with paths "",
            // "C:\", "C:\Users" and "C:\Users\Public".
            var root = Path.GetPathRoot(dir)!; // "C:\"
            segs.Add((root.TrimEnd('\\'), root));
            var acc = root;
            foreach (var part in dir.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            { acc = Path.Combine(acc, part); segs.Add((part, acc)); }
        }
        for (int i = 0; i < segs.Count; i++)
        {
            var (text, path) = segs[i];
            bool last = i == segs.Count - 1;
            var t = Txt(text, 13, last ? ZenStyle.Ink : ZenStyle.Ink2, last ? FontWeights.SemiBold : FontWeights.Normal);
            var seg = new Border { Child = t, CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 4, 8, 5), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            ZenStyle.Press(seg, Ui.C(0xFFFFFF, 0), Ui.C(0xFFFFFF, 190));
            // Marking the click handled stops it from bubbling to addressHost, so clicking a
            // segment navigates without also opening the text editor.
            seg.MouseLeftButtonUp += (_, e) => { e.Handled = true; Go(path); };
            crumbs.Children.Add(seg);
            // A chevron separates segments but never follows the last one.
            if (!last) crumbs.Children.Add(Txt("›", 13, ZenStyle.Ink2));
        }
    }

    void BeginEdit()
    {
        // The editor is pre-filled with the current path, empty on the drive overview, and fully
        // selected so typing replaces it.
        address.Text = dir ?? "";
        crumbs.Visibility = Visibility.Collapsed; address.Visibility = Visibility.Visible;
        address.Focus(); address.SelectAll();
    }

    void EndEdit() { address.Visibility = Visibility.Collapsed; crumbs.Visibility = Visibility.Visible; }

    // --- Selection, keyboard, menu -----------------------------------------------------------------

    List<Entry> Sel => list.SelectedItems.Cast<Entry>().ToList();

    /// <summary>
    /// Keys not listed fall to default and return without setting Handled, so arrows and
    /// type-to-select still reach the list. Shift+Delete requests permanent deletion.
    /// </summary>
    void OnKey(object s, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0, shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            case Key.Return: OpenSel(); break;
            case Key.Back: Up(); break;
            case Key.Delete: Delete(shift); break;
            case Key.F2: Rename(); break;
            case Key.F5: Load(keep: true); break;
            case Key.C when ctrl: ToClipboard(cut: false); break;
            case Key.X when ctrl: ToClipboard(cut: true); break;
            case Key.V when ctrl: Paste(); break;
            case Key.N when ctrl && shift: NewFolder(); break;
            default: return;
        }
        e.Handled = true;
    }

    void Menu()
    {
        var sel = Sel;
        // False on the drive overview, where only Open and Properties are offered because cut,
        // copy, rename, delete and paste need a containing folder.
        bool inside = !string.IsNullOrEmpty(dir);
        var items = new List<(string, Action?)>();
        if (sel.Count > 0)
        {
            items.Add((L("Öffnen", "Open"), OpenSel));
            if (inside)
            {
                items.Add(("-", null));
                items.Add((L("Ausschneiden", "Cut"), () => ToClipboard(cut: true)));
                items.Add((L("Kopieren", "Copy"), () => ToClipboard(cut: false)));
                items.Add((L("Umbenennen", "Rename"), Rename));
                items.Add((L("Löschen", "Delete"), () => Delete(false)));
            }
            items.Add(("-", null));
            items.Add((L("Eigenschaften", "Properties"), Properties));
        }
        else if (inside)
        {
            items.Add((L("Einfügen", "Paste"), Paste));
            items.Add((L("Neuer Ordner", "New folder"), NewFolder));
            // Starts wt.exe with -d and the quoted current folder as the starting directory.
            items.Add((L("Terminal hier öffnen", "Open terminal here"), () => ShellActions.Run("wt.exe", $"-d \"{dir}\"")));
            items.Add(("-", null));
            items.Add((L("Eigenschaften", "Properties"), Properties));
        }
        if (items.Count > 0) MiniMenu.Show(ZenWindow.Theme, items);
    }

    void OpenSel()
    {
        var sel = Sel;
        if (sel.Count == 0) return;
        // A single selected folder is opened in this window. In a multi-selection, folders are
        // skipped and only files are launched; a failure goes to the status line, where the last
        // one remains.
        if (sel.Count == 1 && sel[0].Dir) { Go(sel[0].Path); return; }
        foreach (var x in sel.Where(x => !x.Dir))
        {
            try { Process.Start(new ProcessStartInfo(x.Path) { UseShellExecute = true, WorkingDirectory = dir }); }
            catch (Exception e) { status.Text = x.Name + ": " + e.Message; }
        }
    }

    void ToClipboard(bool cut)
    {
        var sel = Sel;
        if (sel.Count == 0 || string.IsNullOrEmpty(dir)) return;
        var files = new System.Collections.Specialized.StringCollection();
        foreach (var x in sel) files.Add(x.Path);
        var data = new DataObject();
        data.SetFileDropList(files);
        // The shell's "Preferred DropEffect" value: 2 marks a move (cut) and 5 a copy with link
        // allowed. Paste reads this value back.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
        // Passing true keeps the data on the clipboard after this process exits.
        try { Clipboard.SetDataObject(data, true); status.Text = sel.Count + (cut ? L(" ausgeschnitten", " cut") : L(" kopiert", " copied")); }
        catch { }
    }

    /// <summary>Paste with the shell itself, so a move into the same drive is instant and a copy shows its progress.</summary>
    void Paste()
    {
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            if (!Clipboard.ContainsFileDropList()) return;
            var from = Clipboard.GetFileDropList().Cast<string>().ToArray();
            var mode = Clipboard.GetData("Preferred DropEffect") as MemoryStream;
            // Only the move bit (2) is tested, so a missing or short value falls back to copy.
            bool move = mode is { Length: >= 4 } && (new BinaryReader(mode).ReadInt32() & 2) != 0;
            var to = dir!;
            // On a worker, so a long copy does not block the window.
            System.Threading.Tasks.Task.Run(() => HackerFiles.FileOp(move ? HackerFiles.FO_MOVE : HackerFiles.FO_COPY, from, to, HackerFiles.FOF_RENAMEONCOLLISION | HackerFiles.FOF_ALLOWUNDO)).ContinueWith(_ =>
            {
                // After a move the clipboard is emptied, since its paths no longer exist at the
                // source.
                if (move) Clipboard.Clear();
                Load();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch { }
    }

    void Delete(bool permanent)
    {
        var sel = Sel;
        if (sel.Count == 0 || string.IsNullOrEmpty(dir)) return;
        var paths = sel.Select(x => x.Path).ToArray();
        // Plain Delete passes the undo and no-confirmation flags; Shift+Delete passes no flags.
        // The listing reloads on the UI thread afterwards.
        System.Threading.Tasks.Task.Run(() => HackerFiles.FileOp(HackerFiles.FO_DELETE, paths, null, permanent ? (ushort)0 : (ushort)(HackerFiles.FOF_ALLOWUNDO | HackerFiles.FOF_NOCONFIRMATION)))
            .ContinueWith(_ => Load(), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Rejects blank names and any character in Path.GetInvalidFileNameChars.
    /// </summary>
    static bool ValidName(string n) => !string.IsNullOrWhiteSpace(n) && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    void Rename()
    {
        var sel = Sel;
        if (sel.Count != 1 || string.IsNullOrEmpty(dir)) return;
        var e = sel[0];
        Ask(L("Umbenennen", "Rename"), e.Name, name =>
        {
            list.Focus();
            // A null result means the prompt was cancelled. An unchanged name is also ignored, so
            // no move is attempted.
            if (name == null || name == e.Name) return;
            if (!ValidName(name)) { status.Text = L("Ein Name darf keines dieser Zeichen enthalten: \\ / : * ? \" < > |", "A name can't contain any of these characters: \\ / : * ? \" < > |"); return; }
            // The move targets the same folder under the new name; Load(name) then selects the
            // renamed entry.
            try { var to = Path.Combine(dir!, name); if (e.Dir) Directory.Move(e.Path, to); else File.Move(e.Path, to); Load(name); }
            catch (Exception ex) { status.Text = ex.Message; }
        });
    }

    void NewFolder()
    {
        if (string.IsNullOrEmpty(dir)) return;
        var def = L("Neuer Ordner", "New folder");
        var name = def; int n = 2;
        while (Directory.Exists(Path.Combine(dir!, name)) || File.Exists(Path.Combine(dir!, name))) name = def + " (" + n++ + ")";
        Ask(def, name, chosen =>
        {
            list.Focus();
            if (chosen == null) return;
            if (!ValidName(chosen)) { status.Text = L("Ungültiger Name", "Invalid name"); return; }
            try { Directory.CreateDirectory(Path.Combine(dir!, chosen)); Load(chosen); }
            catch (Exception ex) { status.Text = ex.Message; }
        });
    }

    void Properties()
    {
        var sel = Sel;
        // One selected item shows its own properties. Otherwise the current folder's properties
        // are shown, or, on the drive overview, those of a fixed shell namespace path.
        HackerFiles.ShowProperties(sel.Count == 1 ? sel[0].Path : (string.IsNullOrEmpty(dir) ? "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}" : dir!));
    }

    /// <summary>A sidebar entry: icon and name, with optional extra content under the name.</summary>
    void Place(string glyph, string name, string path, Color tint, FrameworkElement? extra = null)
    {
        var inner = new DockPanel();
        var ico = Ui.Glyph(glyph, 15, tint); ico.Width = 24; ico.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(ico, Dock.Left);
        inner.Children.Add(ico);
        var text = new StackPanel();
        text.Children.Add(Txt(name, 13.5, ZenStyle.Ink));
        if (extra != null) text.Children.Add(extra);
        inner.Children.Add(text);
        var row = new Border
        {
            Child = inner, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 1, 0, 1), Cursor = Cursors.Hand, Background = Brushes.Transparent,
        };
        // Hover colouring skips the row whose path equals dir, so it doesn't overwrite the
        // highlight set by MarkPlaces.
        row.MouseEnter += (s, e) => { if (dir != path) row.Background = Ui.B(0xFFFFFF, 110); };
        row.MouseLeave += (s, e) => { if (dir != path) row.Background = Brushes.Transparent; };
        // Any click on the row navigates to its path; drive rows go to the drive root.
        row.MouseLeftButtonUp += (s, e) => Go(path);
        places.Children.Add(row);
        placeRows.Add((row, path));
    }

    // --- Model -------------------------------------------------------------------------------------

    public sealed class Entry
    {
        /// <summary>
        /// Path, Dir, TimeV and SizeV are fields used only from code, for sorting, opening and
        /// reselecting. Everything shown in a row is a property, because WPF bindings resolve
        /// properties and not fields.
        /// </summary>
        public string Path;
        public bool Dir;
        public DateTime TimeV;
        public ImageSource? Icon { get; set; }
        public string Name { get; set; }
        public string Time { get; set; }
        public string Size { get; set; }
        /// <summary>
        /// -1 marks an entry with no size, either a folder or a drive, so size ordering places it
        /// below any file of zero or more bytes.
        /// </summary>
        public long SizeV = -1;
    }
}
