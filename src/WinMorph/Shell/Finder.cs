/*
 * Shows a file browser window over the real file system and the recycle bin, with history, a name
 * filter, sortable icon and list views and the context and menu-bar commands. Navigation runs
 * through Go, which sets dir and calls Load. Load fills the shared list all from disk, from the
 * drive list or from the recycle bin, and Show filters and sorts it into the one list that both
 * ListBoxes share. A FileSystemWatcher feeds a debounce timer that calls Load again with the
 * selection kept. Copy, move and delete run on a worker task, and each continuation reloads on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using WinMorph.Core;
using Brushes = System.Windows.Media.Brushes;

namespace WinMorph.Shell
{
    /// <summary>Der macOS-Finder als WinMorph-Fenster über dem echten Dateisystem: Seitenleiste mit Orten,
    /// Zurück/Vorwärts, Suche, Symbol- und Listenansicht auf derselben Datenquelle, Papierkorb mit
    /// Zurücklegen und Entleeren sowie die Menüleisten-Einträge des Finders. Namen sortieren
    /// natürlich (StrCmpLogicalW).</summary>
    sealed class MacFiles : MacWindow
    {
        /// <summary>
        /// The window that Open and OpenTrash reuse. Open2 sets it whenever it creates a window,
        /// and the Closed handler clears it only if it still points at the closing window.
        /// </summary>
        static MacFiles current;
        /// <summary>Name-Sortierung wie der Windows-Explorer: "Bild2" vor "Bild10", nicht "Bild10" vor
        /// "Bild2" wie beim reinen String-Vergleich.</summary>
        sealed class NameOrder : IComparer<object>
        {
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            static extern int StrCmpLogicalW(string a, string b);
            /// <summary>
            /// Anything that is not a string, null included, compares as the empty string, so
            /// entries with a missing name sort first and the call never fails.
            /// </summary>
            public int Compare(object a, object b) => StrCmpLogicalW(a as string ?? "", b as string ?? "");
        }

        /// <summary>
        /// Called only by KindOf, and only the type name it writes into SHFILEINFO is read.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string path, uint attr, ref SHFILEINFO info, uint size, uint flags);

        /// <summary>
        /// Sequential Unicode layout with fixed inline buffers of 260 and 80 characters, so the
        /// marshaller copies the native fixed-size struct field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint attr;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string display;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string type;
        }

        /// <summary>Pseudo-Pfad für den Papierkorb.</summary>
        public const string Trash = "::trash";

        /// <summary>
        /// Open reuses the remembered window and OpenNew always creates one. Both navigate to
        /// folder, or keep the window's current folder when folder is null.
        /// </summary>
        public static void Open(string folder = null) => Open2(folder, false);
        public static void OpenNew(string folder = null) => Open2(folder, true);
        public static void OpenTrash() => Open(Trash);

        /// <summary>
        /// Used as stacks: the last element is the most recent entry. Go pushes onto back, and Back
        /// and Forward move entries between the two.
        /// </summary>
        readonly List<string> back = new List<string>(), fwd = new List<string>();

        /// <summary>Wiederverwendet das gemerkte Finder-Fenster, bei fresh oder ohne offenes Fenster ein neues.
        /// Ohne Ordnerangabe bleibt der zuletzt in diesem Fenster angesehene Ordner.</summary>
        static bool Open2(string folder, bool fresh)
        {
            // With fresh, f starts null, so the next line always builds a new window and makes it
            // the remembered one.
            MacFiles f = fresh ? null : current;
            // IsLoaded is false for a window that is closed or was never shown, so such a stale
            // reference is replaced and not reactivated.
            if (f == null || !f.IsLoaded) { f = new MacFiles(); current = f; Present(f); }
            else
            {
                // A minimized window is restored before it is activated, because activation alone
                // leaves it minimized.
                if (f.WindowState == WindowState.Minimized) f.WindowState = WindowState.Normal;
                f.Activate(); W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(f).Handle);
            }
            // Folder priority is the argument, then the folder this window already shows, then the
            // user profile. A new window has dir null, so it starts in the profile.
            f.Go(folder ?? f.dir ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            return true;
        }

        /// <summary>
        /// Erasing runs only from the second button's action after confirmation. It then reloads
        /// the remembered window, whatever folder that window currently shows.
        /// </summary>
        public static void EmptyTrash() => MacAlert.Ask(L("Möchtest du die Objekte im Papierkorb wirklich endgültig löschen?",
                                                  "Are you sure you want to permanently erase the items in the Trash?"),
            L("Dieser Vorgang kann nicht widerrufen werden.", "You can't undo this action."), MacStyle.Own("trash-full"),
            new (string, Action, bool)[] { (L("Abbrechen", "Cancel"), null, false), (L("Papierkorb entleeren", "Empty Trash"),
            () => { MacApps.SHEmptyRecycleBin(IntPtr.Zero, null, 3); current?.Reload(); }, true) }, false, null);

        /// <summary>
        /// Builds the whole layout once: a rounded sidebar in a 214-pixel column, and a right part
        /// with toolbar, status footer and both views stacked in one grid. The fields assigned here
        /// are readonly, so they are not replaced later.
        /// </summary>
        MacFiles() : base("Finder", "Finder", "finder", 980, 600)
        {
            WindowTracker.StandsFor(this, "explorer.exe");
            MinWidth = 640; MinHeight = 380;

            // -- Seitenleiste ------------------------------------------------------------------
            var split = new Grid();
            // A fixed sidebar width. The second column has no width set, so it takes the remaining
            // star space.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(214) });
            split.ColumnDefinitions.Add(new ColumnDefinition());
            var side = new DockPanel();
            var dots = MacStyle.TrafficLights(this, 13);
            dots.Margin = new Thickness(14, 16, 0, 10); dots.HorizontalAlignment = HorizontalAlignment.Left;
            DockPanel.SetDock(dots, Dock.Top);
            side.Children.Add(dots);
            places = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
            side.Children.Add(new ScrollViewer { Content = places, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
            var sbg = new Border { Child = side, Margin = new Thickness(8, 8, 0, 8), CornerRadius = new CornerRadius(16),
                Background = Ui.B(0xEDEDEF), BorderBrush = Ui.B(0, 16), BorderThickness = new Thickness(0.6) };
            split.Children.Add(sbg);
            // Must run after places exists, because BuildPlaces fills that StackPanel.
            BuildPlaces();

            var right = new DockPanel();
            Grid.SetColumn(right, 1);
            // Symbolleiste: Zurück/Vorwärts links, Suche rechts, Symbol/Liste daneben
            var bar = new DockPanel { Height = 52, Margin = new Thickness(12, 0, 12, 0) };
            // The toolbar buttons are fields because Load dims them, and SetMode colours the view
            // buttons, after every navigation or mode change.
            backBtn = ToolButton("chevron.left", Back, L("Zurück", "Back"));
            fwdBtn = ToolButton("chevron.right", Forward, L("Vorwärts", "Forward"));
            var chrome = Capsule(backBtn, fwdBtn);
            DockPanel.SetDock(chrome, Dock.Left);
            bar.Children.Add(chrome);
            var (box, tb) = MacStyle.Field(L("Suchen", "Search"), 170, "magnifyingglass");
            filter = tb; box.Background = Ui.B(0xFFFFFF, 235); box.BorderBrush = Ui.B(0, 22);
            // The toolbar sits in the WindowChrome caption area. Without this flag, clicks on the
            // search field would act as caption clicks and not reach the text box.
            WindowChrome.SetIsHitTestVisibleInChrome(box, true);
            DockPanel.SetDock(box, Dock.Right);
            bar.Children.Add(box);
            // Symbol / Liste: wie der Mac-Finder, zwei eng zusammenhängende Schaltflächen rechts neben der Suche
            iconBtn = ToolButton("grid", () => SetMode(false), L("Symbole", "Icons"));
            listBtn = ToolButton("list", () => SetMode(true), L("Liste", "List"));
            var view = Capsule(iconBtn, listBtn);
            view.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(view, Dock.Right);
            bar.Children.Add(view);
            // The Empty button stays collapsed here. Load shows it only while dir is the Trash
            // pseudo path.
            emptyBtn = MacStyle.Button(L("Entleeren", "Empty"), EmptyTrash, false);
            emptyBtn.VerticalAlignment = VerticalAlignment.Center; emptyBtn.Margin = new Thickness(0, 0, 10, 0);
            emptyBtn.Visibility = Visibility.Collapsed;
            WindowChrome.SetIsHitTestVisibleInChrome(emptyBtn, true);
            DockPanel.SetDock(emptyBtn, Dock.Right);
            bar.Children.Add(emptyBtn);
            title = MacStyle.Text("", 15, MacStyle.Label, FontWeights.Bold);
            title.Margin = new Thickness(14, 0, 0, 0);
            bar.Children.Add(title);
            DockPanel.SetDock(bar, Dock.Top);
            right.Children.Add(bar);
            // Statuszeile unten: Anzahl der Objekte und freier Speicher auf dem Datenträger
            status = MacStyle.Text("", 11.5, MacStyle.Secondary);
            status.HorizontalAlignment = HorizontalAlignment.Center;
            var foot = new Border { Child = status, Height = 26, BorderBrush = Ui.B(MacStyle.Line), BorderThickness = new Thickness(0, 0.6, 0, 0) };
            DockPanel.SetDock(foot, Dock.Bottom);
            right.Children.Add(foot);

            // Extended selection allows Ctrl and Shift multi-select, which Sel, ToClipboard and
            // Delete then take as a batch.
            icons = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), SelectionMode = SelectionMode.Extended,
                Padding = new Thickness(10, 6, 10, 6) };
            ScrollViewer.SetHorizontalScrollBarVisibility(icons, ScrollBarVisibility.Disabled);
            // A WrapPanel flows the fixed-width icon tiles into rows. With horizontal scrolling
            // disabled above, it wraps at the window width.
            icons.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            icons.ItemTemplate = IconTemplate();
            // Container ohne eigene Auswahlfarbe und ohne Fokusrahmen, die Auswahl zeigt die Vorlage selbst
            icons.ItemContainerStyle = new Style(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem))
                    { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }),
                    new Setter(FocusVisualStyleProperty, null as Style)
                }
            };
            rows = List(true, 5); rows.ItemTemplate = RowTemplate();
            // Spaltenköpfe wie im Mac-Finder: Name, Änderungsdatum, Größe, Art
            heads = new Grid { Margin = new Thickness(18, 0, 18, 0), Height = 26 };
            // heads gets the same four column widths as every RowGrid, so header text lines up
            // with the row cells.
            Columns(heads);
            ColumnHead("Name", "name", 0, HorizontalAlignment.Left);
            ColumnHead(L("Änderungsdatum", "Date Modified"), "time", 1); ColumnHead(L("Größe", "Size"), "size", 2, HorizontalAlignment.Right); ColumnHead(L("Art", "Kind"), "kind", 3);
            var listWrap = new DockPanel { Margin = new Thickness(0) };
            var headRow = new Border { Child = heads, BorderBrush = Ui.B(MacStyle.Line), BorderThickness = new Thickness(0, 0, 0, 0.6) };
            DockPanel.SetDock(headRow, Dock.Top);
            listWrap.Children.Add(headRow);
            rows.Margin = new Thickness(10, 2, 10, 4);
            listWrap.Children.Add(rows);
            // Both views sit in the same grid cell. SetMode collapses one of them, so only one is
            // ever visible.
            listHost = new Grid(); listHost.Children.Add(icons); listHost.Children.Add(listWrap);
            right.Children.Add(listHost);
            split.Children.Add(right);
            // Both lists get identical handlers. Each handler goes through Sel or Active, which
            // follow listMode, so it acts on whichever view is visible.
            foreach (var l in new[] { icons, rows })
            {
                TextSearch.SetTextPath(l, "Name");
                // Double-click on empty space leaves SelectedItem null and does nothing.
                l.MouseDoubleClick += (s, e) => { if (l.SelectedItem != null && Sel.Count > 0) OpenSel(); };
                l.PreviewKeyDown += OnKey;
                l.MouseRightButtonUp += (s, e) => Menu();
                l.SelectionChanged += (s, e) => Status();
                // ContainerFromElement returns null when the click did not land inside an item
                // container, so a click on blank space clears the selection, as in the Finder.
                l.PreviewMouseLeftButtonDown += (s, e) => { if (ItemsControl.ContainerFromElement(l, e.OriginalSource as DependencyObject) == null) l.UnselectAll(); };
            }
            // Filtering only re-runs Show on the already loaded list, and the disk is not read
            // again.
            filter.TextChanged += (s, e) => Show();
            // With Alt held, WPF reports the arrow key in SystemKey and not in Key, so Alt+Left
            // and Alt+Right work here alongside Ctrl+[ and Ctrl+]. Each match sets Handled so the
            // focused list does not move its own selection.
            PreviewKeyDown += (s, e) =>
            {
                // macOS: Cmd+[ zurück, Cmd+] vor
                if (e.SystemKey == Key.Left || (e.Key == Key.OemOpenBrackets && (Keyboard.Modifiers & ModifierKeys.Control) != 0)) { Back(); e.Handled = true; return; }
                if (e.SystemKey == Key.Right || (e.Key == Key.OemCloseBrackets && (Keyboard.Modifiers & ModifierKeys.Control) != 0)) { Forward(); e.Handled = true; return; }
                if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { filter.Focus(); e.Handled = true; return; }
                // Alt+Up goes to the parent folder, the same as Backspace in OnKey.
                if (e.SystemKey == Key.Up) { Up(); e.Handled = true; return; }
                // Versteckte tauchen im macOS hinter ⇧Cmd+. auf
                if (e.Key == Key.OemPeriod && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
                { showDot = !showDot; Load(null, true); e.Handled = true; }
            };
            // The mouse's side buttons XButton1 and XButton2 map to Back and Forward.
            MouseUp += (s, e) => { if (e.ChangedButton == MouseButton.XButton1) Back(); else if (e.ChangedButton == MouseButton.XButton2) Forward(); };
            Content = split;
            // Starts in icon view. SetMode also sets the initial highlight of the view buttons.
            SetMode(false);

            // Dateisystem-Ereignisse verzögert zusammenfassen, ein Kopiervorgang endet in einem einzigen Neuladen
            reload = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // The tick stops the timer first, so one burst of watcher events leads to exactly one
            // Load, which keeps the selection.
            reload.Tick += (s, e) => { reload.Stop(); Load(null, true); };
            // Disposing the watcher and stopping the timer stops reloads of a closed window.
            Closed += (s, e) => { watcher?.Dispose(); reload.Stop(); if (current == this) current = null; };
        }

        /// <summary>
        /// Null before the first Go. An empty string is the computer view that lists drives, Trash
        /// is the recycle bin, and any other value is a real folder path.
        /// </summary>
        string dir;
        readonly ListBox icons, rows;
        readonly StackPanel places;
        readonly TextBox filter;
        readonly TextBlock status, title;
        readonly Border emptyBtn;
        /// <summary>
        /// showDot affects only names that start with a dot. Entries with the Hidden or System
        /// attribute stay hidden either way.
        /// </summary>
        bool listMode, showDot;

        /// <summary>
        /// The watcher covers only the current folder and is replaced on every Load.
        /// </summary>
        FileSystemWatcher watcher; readonly DispatcherTimer reload;
        Border backBtn, fwdBtn, iconBtn, listBtn;

        // Dateitypen mit eigenem Bild werden je Datei geholt, alle anderen Symbole einmal je Endung gecacht
        static readonly HashSet<string> OwnIcon = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".lnk", ".ico", ".url", ".msc", ".scr" };
        /// <summary>
        /// Static, so every Finder window shares it. Keys are extensions without case, or "drive:"
        /// plus the root path for volumes.
        /// </summary>
        static readonly Dictionary<string, ImageSource> iconCache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        // -- Ansicht: Symbole oder Liste auf derselben Datenquelle ---------------------------------
        void ColumnHead(string text, string key, int col, HorizontalAlignment al = HorizontalAlignment.Left)
        {
            var h = MacStyle.Text(text, 11.5, MacStyle.Secondary, FontWeights.SemiBold);
            h.HorizontalAlignment = al;
            h.Cursor = Cursors.Arrow;
            // Klick auf dieselbe Spalte kehrt um, eine neue Spalte sortiert nach Name aufsteigend, sonst absteigend
            h.MouseLeftButtonUp += (s, e) => { if (sortKey == key) sortDesc = !sortDesc; else { sortKey = key; sortDesc = key != "name"; } Show(); };
            // heads is created in the constructor before the ColumnHead calls, so the header text
            // can be added straight to it.
            Grid.SetColumn(h, col); heads.Children.Add(h);
        }
        /// <summary>
        /// The rows ListBox lives inside listWrap together with the header row, so the parent's
        /// Visibility is switched and headers and rows hide together.
        /// </summary>
        void SetMode(bool list)
        {
            listMode = list;
            icons.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
            ((FrameworkElement)rows.Parent).Visibility = list ? Visibility.Visible : Visibility.Collapsed;
            // The grey background marks the view button for the active mode.
            iconBtn.Background = list ? Brushes.Transparent : Ui.B(0, 20);
            listBtn.Background = list ? Ui.B(0, 20) : Brushes.Transparent;
            // Auswahl und Datenquelle mit in die neue Ansicht nehmen
            var was = Sel;
            var active = Active;
            active.ItemsSource = (list ? icons : rows).ItemsSource;
            foreach (var e in was) active.SelectedItems.Add(e);
        }
        /// <summary>
        /// The visible ListBox. Selection, scrolling and status always read from this one.
        /// </summary>
        ListBox Active => listMode ? rows : icons;
        /// <summary>
        /// The widths are a star column for the name, then 180, 80 and 150 pixels for date, size
        /// and kind. Headers and rows both build their columns from here.
        /// </summary>
        static void Columns(Grid g)
        {
            foreach (var w in new GridLength[] { new GridLength(1, GridUnitType.Star), new GridLength(180), new GridLength(80),
                new GridLength(150) })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        }
        /// <summary>
        /// The template binds only to Entry's properties Icon, Name, Time, Size and Kind.
        /// </summary>
        static DataTemplate RowTemplate()
        {
            // Zeile mit denselben festen Spaltenbreiten wie die Spaltenköpfe
            var row = new DataTemplate(typeof(Entry));
            // A FrameworkElementFactory cannot set ColumnDefinitions, which is not a dependency
            // property, so the subclass creates the columns in its own constructor.
            var g = new FrameworkElementFactory(typeof(RowGrid));
            g.SetValue(HeightProperty, 22d);
            var cell = new FrameworkElementFactory(typeof(StackPanel));
            cell.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var ic = new FrameworkElementFactory(typeof(Image));
            ic.SetBinding(Image.SourceProperty, new Binding("Icon"));
            ic.SetValue(WidthProperty, 17d); ic.SetValue(HeightProperty, 17d);
            ic.SetValue(MarginProperty, new Thickness(0, 0, 7, 0));
            ic.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            cell.AppendChild(ic);
            // The name cell is fully opaque. The other columns below use 0.62, which dims them
            // like secondary text.
            cell.AppendChild(Text("Name", 0, 1));
            g.AppendChild(cell);
            // Time holds a formatted date for files, free space for volumes and the original
            // location in the recycle bin.
            g.AppendChild(Text("Time", 1, 0.62));
            var sz = Text("Size", 2, 0.62);
            sz.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            sz.SetValue(MarginProperty, new Thickness(0, 0, 14, 0));
            g.AppendChild(sz);
            g.AppendChild(Text("Kind", 3, 0.62));
            row.VisualTree = g;
            return row;
        }

        /// <summary>Zeilen-Grid mit denselben Spalten wie die Spaltenköpfe.</summary>
        private sealed class RowGrid : Grid
        {
            /// <summary>
            /// Each row instance builds the same column set as the header grid.
            /// </summary>
            public RowGrid() { Columns(this); }
        }

        /// <summary>
        /// One bound, trimmed TextBlock placed in the given grid column. A long value ends in an
        /// ellipsis and does not wrap into the next column.
        /// </summary>
        static FrameworkElementFactory Text(string path, int col, double opacity)
        {
            var f = new FrameworkElementFactory(typeof(TextBlock));
            f.SetBinding(TextBlock.TextProperty, new Binding(path));
            f.SetValue(Grid.ColumnProperty, col);
            f.SetValue(TextBlock.FontFamilyProperty, MacStyle.Font);
            f.SetValue(TextBlock.FontSizeProperty, 13d);
            f.SetValue(OpacityProperty, opacity);
            f.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            f.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            return f;
        }

        /// <summary>
        /// The tiles are 100 pixels wide with a 60-pixel image on a 74 by 70 plate. The name wraps
        /// to at most 32 pixels in height and is then trimmed.
        /// </summary>
        static DataTemplate IconTemplate()
        {
            var dt = new DataTemplate(typeof(Entry));
            var root = new FrameworkElementFactory(typeof(StackPanel));
            root.SetValue(WidthProperty, 100d);
            root.SetValue(MarginProperty, new Thickness(2, 4, 2, 6));
            // Hinterlegung hinter dem Symbol, sichtbar nur bei Auswahl
            var plate = new FrameworkElementFactory(typeof(Border), "plate");
            plate.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            plate.SetValue(WidthProperty, 74d); plate.SetValue(HeightProperty, 70d);
            plate.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var img = new FrameworkElementFactory(typeof(Image));
            img.SetBinding(Image.SourceProperty, new Binding("Icon"));
            img.SetValue(WidthProperty, 60d); img.SetValue(HeightProperty, 60d);
            img.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            plate.AppendChild(img);
            root.AppendChild(plate);

            var label = new FrameworkElementFactory(typeof(Border), "label");
            label.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            label.SetValue(Border.PaddingProperty, new Thickness(4, 1, 4, 1));
            label.SetValue(MarginProperty, new Thickness(0, 3, 0, 0));
            label.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            var name = new FrameworkElementFactory(typeof(TextBlock), "name");
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            name.SetValue(TextBlock.FontFamilyProperty, MacStyle.Font);
            name.SetValue(TextBlock.FontSizeProperty, 12d);
            name.SetValue(TextBlock.ForegroundProperty, Ui.B(MacStyle.Label));
            name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            name.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetValue(MaxHeightProperty, 32d);
            label.AppendChild(name);
            root.AppendChild(label);
            dt.VisualTree = root;

            // Ausgewählt: graue Hinterlegung hinter dem Symbol, blaues Namensfeld mit weißer Schrift
            var trig = new System.Windows.DataTrigger { Binding = new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) }, Value = true };
            // The item container template is a bare ContentPresenter, so this trigger, which finds
            // the ancestor ListBoxItem's IsSelected, is the only visible selection cue in icon
            // view.
            trig.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(0, 26), "plate"));
            trig.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(MacStyle.Blue), "label"));
            trig.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White, "name"));
            dt.Triggers.Add(trig);
            return dt;
        }

        // -- Seitenleiste: Favoriten und Orte ------------------------------------------------
        readonly List<(Border Button, string Target)> placeRows = new List<(Border Button, string Target)>();
        /// <summary>
        /// Rebuilds the sidebar from scratch, so it can be called again without duplicating rows.
        /// </summary>
        void BuildPlaces()
        {
            // placeRows is cleared together with the visual rows, so MarkPlaces never highlights a
            // border that is no longer shown.
            places.Children.Clear(); placeRows.Clear();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The first group header gets a top margin of 2 and each later header gets 14, judged
            // by whether places is still empty.
            void Group(string title)
            {
                var h = MacStyle.Text(title, 11, MacStyle.Secondary, FontWeights.SemiBold);
                h.Margin = new Thickness(10, places.Children.Count == 0 ? 2 : 14, 0, 4);
                places.Children.Add(h);
            }
            void Place(string sym, string name, string path)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = MacStyle.Sym(sym, 16, MacStyle.Blue, -1, 1);
                icon.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(icon);
                row.Children.Add(MacStyle.Text(name, 13, MacStyle.Label));
                var b = new Border { Child = row, Height = 28, CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 0, 9, 0),
                    Background = Brushes.Transparent, Cursor = Cursors.Arrow };
                // Clicking a place calls Go, which records history exactly like any other
                // navigation.
                b.MouseLeftButtonUp += (s, e) => Go(path);
                places.Children.Add(b);
                // Each row is remembered with its target path so MarkPlaces can highlight the
                // place that matches dir.
                placeRows.Add((b, path));
            }
            Group(L("Favoriten", "Favorites"));
            Place("desktop", L("Schreibtisch", "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Place("doc", L("Dokumente", "Documents"), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            Place("arrow.down.circle", "Downloads", System.IO.Path.Combine(home, "Downloads"));
            // Only the first word of the user name is shown; a name with no space is shown whole.
            Place("house", ShellActions.UserName.Split(' ')[0], home);
            Place("photo", L("Bilder", "Pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            Place("music", L("Musik", "Music"), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            Place("film", L("Filme", "Movies"), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            Group(L("Orte", "Locations"));
            // The empty path is the computer view, which Load turns into a list of drives.
            Place("desktop", Environment.MachineName, "");
            // Only ready drives that are fixed, removable or network drives are listed. Optical
            // and unready drives are skipped.
            foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady && (x.DriveType == DriveType.Fixed || x.DriveType == DriveType.Removable || x.DriveType == DriveType.Network)))
                Place(d.DriveType == DriveType.Removable ? "eject" : "drive", DriveName(d), d.RootDirectory.FullName);
            Place("trash", L("Papierkorb", "Trash"), Trash);
        }

        /// <summary>Laufwerk mit Bezeichnung: Name plus Laufwerksbuchstabe in Klammern.</summary>
        static string DriveName(DriveInfo d)
        {
            // Reading VolumeLabel can throw, for example on a drive that is not accessible. Any
            // error leaves the label empty, and the fallback below applies.
            string label = ""; try { label = d.VolumeLabel; } catch { }
            if (string.IsNullOrWhiteSpace(label))
                label = d.DriveType == DriveType.Removable ? L("Wechseldatenträger", "Removable") : L("Lokaler Datenträger", "Local Disk");
            // The drive name "D:\" becomes "D:", so a drive with the label Data is shown as "Data
            // (D:)".
            return label + " (" + d.Name.TrimEnd('\\') + ")";
        }

        /// <summary>
        /// Paths match without case and without trailing backslashes. Both "C:\" and "C:" trim to
        /// "C:", so the root matches its drive row. Empty dir matches the computer row, and Trash
        /// matches the Trash row.
        /// </summary>
        void MarkPlaces()
        {
            foreach (var (b, path) in placeRows)
                b.Background = string.Equals(path.TrimEnd('\\'), (dir ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    ? Ui.B(0, 22) : Brushes.Transparent;
        }

        // -- Navigation und Inhalt -------------------------------------------------------------
        public void Go(string target, bool remember = true)
        {
            // A null target is ignored, and the empty string is accepted as the computer view.
            if (target is null) return;
            // Ziel ist eine Datei: mit dem zugehörigen Programm öffnen
            if (target != Trash && target.Length > 0 && File.Exists(target) && !Directory.Exists(target))
            { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); } catch (Exception ex) { status.Text = ex.Message; } return; }
            // A path that is neither a file nor a folder reports itself in the status bar. dir,
            // the history and the view stay unchanged.
            if (target != Trash && target.Length > 0 && !Directory.Exists(target)) { status.Text = L("Nicht gefunden: ", "Not found: ") + target; return; }
            // The previous folder is pushed only when it differs from the target. Any new branch
            // of navigation drops the forward history, as in a browser.
            if (remember && dir != null && dir != target) { back.Add(dir); fwd.Clear(); }
            dir = target;
            // Clearing the filter raises TextChanged and so runs Show on the old list. Load then
            // replaces that list at once.
            filter.Text = "";
            Load();
        }
        /// <summary>
        /// The current folder moves to the forward stack before the jump. remember is false, so Go
        /// does not push it a second time or clear the forward stack.
        /// </summary>
        void Back()
        {
            if (back.Count == 0) return;
            fwd.Add(dir);
            string t = back[back.Count - 1];
            back.RemoveAt(back.Count - 1);
            Go(t, false);
        }
        /// <summary>
        /// The mirror of Back, with the current folder pushed onto back.
        /// </summary>
        void Forward()
        {
            if (fwd.Count == 0) return;
            back.Add(dir);
            string t = fwd[fwd.Count - 1];
            fwd.RemoveAt(fwd.Count - 1);
            Go(t, false);
        }
        /// <summary>
        /// Paths of three characters or less, such as "C:\", go to the computer view with the empty
        /// string. For example "C:\Data" goes to "C:\", and a path without a parent also goes to
        /// "".
        /// </summary>
        void Up()
        {
            if (string.IsNullOrEmpty(dir) || dir == Trash) return;
            string p = dir.Length > 3 ? Directory.GetParent(dir.TrimEnd('\\'))?.FullName ?? "" : "";
            Go(p);
        }
        /// <summary>
        /// Keeps the current selection. Used by the View menu and after emptying the trash.
        /// </summary>
        void Reload() => Load(null, true);
        /// <summary>
        /// Watches only real folders. The computer view and the trash get no watcher, and a folder
        /// that cannot be watched quietly goes without one.
        /// </summary>
        void Watch()
        {
            // The old watcher is disposed first, so events from the previous folder stop arriving.
            watcher?.Dispose(); watcher = null;
            if (string.IsNullOrEmpty(dir) || dir == Trash) return;
            try
            {
                watcher = new FileSystemWatcher(dir) { IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
                // Watcher events come in on a worker thread, so the timer is restarted through the
                // Dispatcher. Each restart moves the reload another 400 ms out, so many quick
                // changes give one reload.
                FileSystemEventHandler h = (s, e) =>
                    Dispatcher.BeginInvoke(new Action(() => { reload.Stop(); reload.Start(); }));
                watcher.Created += h; watcher.Deleted += h; watcher.Changed += h;
                // Renamed has a different delegate type, so it is wrapped to reach the same
                // handler.
                watcher.Renamed += (s, e) => h(s, e);
                watcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        /// <summary>
        /// Today and yesterday show only the time behind a prefix. Other days use the full date
        /// pattern in the Ci culture.
        /// </summary>
        static string When(DateTime t)
        {
            if (t.Date == DateTime.Today) return L("Heute, ", "Today at ") + t.ToString("HH:mm");
            if (t.Date == DateTime.Today.AddDays(-1)) return L("Gestern, ", "Yesterday at ") + t.ToString("HH:mm");
            return t.ToString(De ? "dd.MM.yyyy, HH:mm" : "MMM d, yyyy 'at' h:mm tt", Ci);
        }
        /// <summary>Kultur für Datums- und Größenangaben passend zur Oberflächensprache.</summary>
        static readonly System.Globalization.CultureInfo Ci =
            new System.Globalization.CultureInfo(Loc.De ? "de-DE" : "en-US");


        /// <summary>
        /// select names an entry to select and scroll to after loading. keep keeps the current
        /// selection by path across the reload.
        /// </summary>
        void Load(string select = null, bool keep = false)
        {
            // Beim Nachladen (Watcher, F5) bleibt die Auswahl stehen
            var was = keep ? new HashSet<string>(Sel.Select(x => x.Path)) : null;
            // A fresh list is built on each call. The paths in was were captured above from the
            // old selection before this replacement.
            all = new List<Entry>();
            // The Empty button is visible only in the trash view.
            emptyBtn.Visibility = dir == Trash ? Visibility.Visible : Visibility.Collapsed;
            if (dir == Trash) LoadTrash();
            else if (string.IsNullOrEmpty(dir))
                foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady))
                {
                    // For volumes the Time column shows free space. A drive that fails to report
                    // it simply leaves the cell blank.
                    string free = ""; try { free = Gb(d.TotalFreeSpace) + L(" frei", " free"); } catch { }
                    all.Add(new Entry { Path = d.RootDirectory.FullName, Dir = true, Name = DriveName(d),
                        Icon = Icon(d.RootDirectory.FullName, true, true), Size = "", Time = free, Kind = L("Volume", "Volume") });
                }
            else
            {
                try
                {
                    foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        // Hidden and System entries are always skipped, whatever showDot says.
                        if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        // With showDot off, a name such as ".git" is skipped.
                        if (!showDot && e.Name.StartsWith(".")) continue;
                        bool d = (e.Attributes & FileAttributes.Directory) != 0;
                        // Folders get -1, which Size shows as "--" and which sorts below any real
                        // file size.
                        long len = d ? -1 : ((FileInfo)e).Length;
                        all.Add(new Entry { Path = e.FullName, Dir = d, Name = e.Name, TimeV = e.LastWriteTime, Time = When(e.LastWriteTime),
                            SizeV = len, Size = d ? "--" : Size(len),
                            Icon = Icon(e.FullName, d), Kind = d ? L("Ordner", "Folder") : KindOf(e.FullName) });
                    }
                }
                catch (Exception ex) { status.Text = ex.Message; }
            }
            // Show puts back the entries whose paths are in was. For a normal navigation was is
            // null and nothing is selected.
            Show(was);
            if (select != null)
            {
                // Matching by name without case finds the renamed item or the new folder after
                // Rename and NewFolder.
                var e = all.FirstOrDefault(x => x.Name.Equals(select, StringComparison.OrdinalIgnoreCase));
                if (e != null) { Active.SelectedItem = e; Active.ScrollIntoView(e); }
            }
            // Runs after the list is built, so the sidebar highlight and the watcher both follow
            // the new dir.
            MarkPlaces(); Watch();
            // The back and forward buttons are dimmed when their stack is empty. They still run,
            // but do nothing then.
            backBtn.Opacity = back.Count > 0 ? 1 : 0.4;
            fwdBtn.Opacity = fwd.Count > 0 ? 1 : 0.4;
            // The folder name becomes the toolbar title and the window title. A drive root such as
            // "C:\" has no file name, so the full path is shown; for "C:\Data\" the title is
            // "Data".
            title.Text = Title = dir == Trash ? L("Papierkorb", "Trash")
                : string.IsNullOrEmpty(dir) ? Environment.MachineName
                : Path.GetFileName(dir.TrimEnd('\\')) is
                    { Length: > 0 } n ? n : dir;
        }

        // -- Papierkorb über Shell.Application: Einträge und ursprünglicher Ort ---------------
        static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);
        /// <summary>
        /// Get and Call reach the Shell.Application COM objects late-bound through reflection, so
        /// no interop assembly is needed. Failures surface as exceptions that LoadTrash and PutBack
        /// catch.
        /// </summary>
        static object Call(object o, string name, params object[] args) =>
            o.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, o, args);

        /// <summary>
        /// Adds to all, which Load has just emptied. Any COM failure stops the loop and shows the
        /// message, keeping the items read so far.
        /// </summary>
        void LoadTrash()
        {
            try
            {
                var shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                // The folder number 10 is passed to NameSpace as it stands. Its Items list gives
                // the entries listed here.
                var ns = Call(shell, "NameSpace", 10);
                var items = Call(ns, "Items");
                int count = (int)Get(items, "Count");
                for (int i = 0; i < count; i++)
                {
                    var it = Call(items, "Item", i);
                    if (it == null) continue;
                    string name = Get(it, "Name") as string;
                    string path = Get(it, "Path") as string;
                    bool d = (bool)Get(it, "IsFolder");
                    // Detail column 1 is shown as the item's time text and gives the folder name
                    // for the "From:" kind.
                    string from = Call(ns, "GetDetailsOf", it, 1) as string;
                    // A size that is missing or not numeric stays -1 and is shown as "--".
                    long sz = -1; try { sz = Convert.ToInt64(Get(it, "Size")); } catch { }
                    all.Add(new Entry { Path = path, Dir = d, Name = name, Time = from, SizeV = sz, Size = d ? "--" : Size(sz),
                        Icon = Icon(path ?? name, d), Kind = L("Ursprung: ", "From: ") + Path.GetFileName((from ?? "").TrimEnd('\\')), Shell = it });
                }
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// Decimal units in steps of 1000. 999 gives "999 Byte", 12345 gives "12 KB", 1500000 gives
        /// "1.5 MB" (in de-DE "1,5 MB"), and 2345000000 gives "2.35 GB".
        /// </summary>
        static string Size(long b)
        {
            if (b < 0) return "--"; // Ordner und unbekannte Größen
            if (b < 1000) return b + " Byte";
            if (b < 1000_000) return (b / 1e3).ToString("0", Ci) + " KB";
            if (b < 1000_000_000) return (b / 1e6).ToString("0.#", Ci) + " MB";
            return (b / 1e9).ToString("0.##", Ci) + " GB";
        }
        /// <summary>
        /// Values under 100 GB keep one decimal, for example 45300000000 gives "45.3 GB". Larger
        /// values are rounded to whole numbers, so 250000000000 gives "250 GB".
        /// </summary>
        static string Gb(long b) => (b / 1e9).ToString(b < 1e11 ? "0.#" : "0", Ci) + " GB";

        /// <summary>Art der Datei als Typname des Systems ("JPEG-Bild", "Word-Dokument"), gecacht je Endung,
        /// damit ein Ordner voller Bilder nicht je Datei danach fragt.</summary>
        static readonly Dictionary<string, string> kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The type name is looked up once per extension and then served from kinds, shared by all
        /// windows.
        /// </summary>
        static string KindOf(string path)
        {
            string ext = Path.GetExtension(path);
            // A file without an extension uses the empty string as its key, so all such files
            // share one kind.
            if (kinds.TryGetValue(ext, out string k)) return k;
            var info = new SHFILEINFO();
            try { SHGetFileInfo(path, 0x80, ref info, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), 0x0010 | 0x400); } catch { }
            // When the call fails or returns no type name, the kind is built from the extension:
            // ".pdf" becomes "PDF" plus the L suffix. The result is cached either way.
            return kinds[ext] = string.IsNullOrEmpty(info.type) ? ext.TrimStart('.').ToUpperInvariant() + L("-Datei", " file") : info.type;
        }

        /// <summary>Nur Dateitypen mit eigenem Bild werden je Datei geholt. Alles andere ist dasselbe Bild
        /// für jede Datei mit derselben Endung.</summary>
        static ImageSource Icon(string path, bool isDir, bool drive = false)
        {
            // Plain folders always get the shared folder image, and no per-folder call is made.
            if (isDir && !drive) return MacStyle.FolderIcon;
            // A volume is cached under its root path, and a file under its extension.
            string key = drive ? "drive:" + path : Path.GetExtension(path);
            // Types in OwnIcon are fetched for every file and never cached, since two ".exe" files
            // can have different images.
            if (!drive && OwnIcon.Contains(key)) return W32.ShellItemIcon(path, 64) ?? W32.FileIcon(path, true);
            if (iconCache.TryGetValue(key, out ImageSource c)) return c;
            // The first file with a given extension decides the image for every later file with
            // that extension.
            return iconCache[key] = W32.ShellItemIcon(path, 64) ?? W32.FileIcon(path, true);
        }

        /// <summary>
        /// keep holds the paths to select again after the list is rebuilt.
        /// </summary>
        void Show(HashSet<string> keep = null)
        {
            IEnumerable<Entry> xs = all;
            // The filter is a case-insensitive substring of the name, so "foto" matches
            // "Urlaub-Foto.jpg".
            string f = filter.Text.Trim();
            if (f.Length > 0) xs = xs.Where(e => e.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0);
            // Nach Name: Ordner und Dateien gemischt, natürlich sortiert; sonst Ordner zuerst, darin der gewählte Spaltenwert
            Func<Entry, object> k = sortKey == "time" ? e => e.TimeV : sortKey == "size" ? e => e.SizeV : sortKey == "kind" ? e => e.Kind : new Func<Entry, object>(e => e.Name);
            // Sorting by name uses a constant key only to get an ordered sequence for ThenBy, so
            // folders and files mix. Any other key puts folders first, because true sorts above
            // false when descending.
            var ordered = sortKey == "name"
                ? xs.OrderBy(e => 0)
                : xs.OrderByDescending(e => e.Dir);
            ordered = sortDesc ? ordered.ThenByDescending(k)
                : ordered.ThenBy(k, sortKey == "name" ? new NameOrder() : (IComparer<object>)Comparer<object>.Default);
            var list = ordered.ToList();
            // Both views get the same new list, so switching modes later needs no re-sort. Setting
            // ItemsSource drops the old selection, which is why keep is applied afterwards.
            icons.ItemsSource = list; rows.ItemsSource = list;
            // Entries are matched by path, since Load has created new Entry objects.
            if (keep != null) foreach (var e in list.Where(x => keep.Contains(x.Path))) Active.SelectedItems.Add(e);
            Status();
        }

        /// <summary>Untere Leiste: "12 Objekte" / "1 von 12 Objekte ausgewählt", dazu der freie Speicher.</summary>
        void Status()
        {
            // Counts the filtered list, so with a filter the total is the number of matches and
            // not of all entries.
            int n = (Active.ItemsSource as List<Entry>)?.Count ?? 0;
            int sel = Active.SelectedItems.Count;
            string free = "";
            // The free space of the folder's drive is shown only for real folders. A drive that
            // cannot be queried just leaves it off.
            try { if (!string.IsNullOrEmpty(dir) && dir != Trash) free = ", " + Gb(new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace) + L(" verfügbar", " available"); } catch { }
            status.Text = (sel > 0 ? sel + L(" von ", " of ") : "") + n + (n == 1 ? L(" Objekt", " item") : L(" Objekte", " items")) + (sel > 0 ? L(" ausgewählt", " selected") : "") + free;
        }

        /// <summary>
        /// A copied list, so callers can keep it while the selection changes.
        /// </summary>
        List<Entry> Sel => (listMode ? rows : icons).SelectedItems.Cast<Entry>().ToList();

        /// <summary>
        /// List-level shortcuts. Keys not listed here fall through without Handled, so arrow keys
        /// and type-ahead keep working in the ListBox.
        /// </summary>
        void OnKey(object s, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                case Key.Return: OpenSel(); break;
                case Key.Back: Up(); break;
                case Key.Delete: Delete(shift); break;
                case Key.F2: Rename(); break;
                case Key.F5: Load(null, true); break;
                case Key.C when ctrl: ToClipboard(false); break;
                case Key.X when ctrl: ToClipboard(true); break;
                case Key.V when ctrl: Paste(); break;
                case Key.N when ctrl && shift: NewFolder(); break;
                // Unmatched keys return before the line below, leaving the event unhandled.
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>Das Finder-Fenster zu einem Fensterhandle, sonst null.</summary>
        public static MacFiles Of(IntPtr hwnd) =>
            Application.Current?.Windows.OfType<MacFiles>().FirstOrDefault(f => new System.Windows.Interop.WindowInteropHelper(f).Handle == hwnd);

        /// <summary>Setzt die Dateien aus der Zwischenablage in target ein (nach Ausschneiden verschieben,
        /// sonst kopieren) und ruft danach done auf.</summary>
        public static void PasteInto(string target, Action done = null)
        {
            try
            {
                // Nothing happens without a target folder or file names on the clipboard, and done
                // is not called in that case.
                if (string.IsNullOrEmpty(target) || !Clipboard.ContainsFileDropList()) return;
                string[] files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                // Bit 2 of the first four bytes of "Preferred DropEffect" means move. ToClipboard
                // writes 2 for cut and 5 for copy, so cut moves and copy copies.
                bool move = Clipboard.GetData("Preferred DropEffect") is MemoryStream ms && ms.Length >= 4
                            && (new BinaryReader(ms).ReadInt32() & 2) != 0;
                // The file operation runs on a worker task. The continuation uses the caller's
                // synchronization context, so this must be called on the UI thread, and done then
                // runs there too.
                System.Threading.Tasks.Task.Run(() => HackerFiles.FileOp(move ? HackerFiles.FO_MOVE : HackerFiles.FO_COPY, files, target, HackerFiles.FOF_RENAMEONCOLLISION | HackerFiles.FOF_ALLOWUNDO))
                    .ContinueWith(_ => { if (move) { try { Clipboard.Clear(); } catch { } } done?.Invoke(); },
                        System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch { }
        }

        /// <summary>Legt in parent einen freien "Neuer Ordner" an und gibt seinen vollen Pfad zurück, bei Fehler null.</summary>
        public static string NewFolderIn(string parent)
        {
            // Returns null on any failure, including a null or invalid parent.
            try
            {
                string name = L("Neuer Ordner", "untitled folder");
                string full = Path.Combine(parent, name);
                // Probes "Neuer Ordner", then "Neuer Ordner 2", "Neuer Ordner 3" and so on, until
                // the name is used by neither a folder nor a file.
                for (int i = 2; Directory.Exists(full) || File.Exists(full); i++) full = Path.Combine(parent, name + " " + i);
                Directory.CreateDirectory(full);
                return full;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the items for the menu-bar menu named key: "file", "edit", "view" or "go". Any
        /// other key gives an empty list. Enabled states are taken once here, when the menu is
        /// built.
        /// </summary>
        public List<MacMenu.Item> BarMenu(string key)
        {
            var sel = Sel;
            // fs is true only for a real folder, not for the computer view or the trash. Most file
            // commands are enabled only with it.
            bool fs = !string.IsNullOrEmpty(dir) && dir != Trash;
            bool some = sel.Count > 0;
            var its = new List<MacMenu.Item>();
            // The visible list is captured now, so Select All acts on the view that was active
            // when the menu opened.
            var list = listMode ? rows : icons;
            switch (key)
            {
                case "file":
                    its.Add(new MacMenu.Item { Text = L("Neues Finder-Fenster", "New Finder Window"), Shortcut = "⌃N", Run = () => OpenNew(fs ? dir : null) });
                    its.Add(new MacMenu.Item { Text = L("Neuer Ordner", "New Folder"), Shortcut = "⇧⌃N", Enabled = fs, Run = NewFolder });
                    its.Add(new MacMenu.Item { Text = L("Öffnen", "Open"), Enabled = some && dir != Trash, Run = OpenSel });
                    its.Add(new MacMenu.Item { Text = L("Fenster schließen", "Close Window"), Shortcut = "⌃W", Run = Close });
                    its.Add(MacMenu.Item.Sep);
                    its.Add(new MacMenu.Item { Text = L("Informationen", "Get Info"), Enabled = fs, Run = Properties });
                    its.Add(new MacMenu.Item { Text = L("Umbenennen", "Rename"), Shortcut = "F2", Enabled = fs && sel.Count == 1, Run = Rename });
                    its.Add(MacMenu.Item.Sep);
                    // In the trash the File menu offers Put Back and Empty Trash in place of Move
                    // to Trash.
                    if (dir == Trash)
                    {
                        its.Add(new MacMenu.Item { Text = L("Zurücklegen", "Put Back"), Enabled = some, Run = PutBack });
                        its.Add(new MacMenu.Item { Text = L("Papierkorb entleeren …", "Empty Trash…"), Enabled = all.Count > 0, Run = EmptyTrash });
                    }
                    else its.Add(new MacMenu.Item { Text = L("In den Papierkorb legen", "Move to Trash"), Shortcut = "Entf", Enabled = fs && some, Run = () => Delete(false) });
                    break;
                case "edit":
                    its.Add(new MacMenu.Item { Text = L("Ausschneiden", "Cut"), Shortcut = "⌃X", Enabled = fs && some, Run = () => ToClipboard(true) });
                    its.Add(new MacMenu.Item { Text = L("Kopieren", "Copy"), Shortcut = "⌃C", Enabled = fs && some, Run = () => ToClipboard(false) });
                    its.Add(new MacMenu.Item { Text = L("Einsetzen", "Paste"), Shortcut = "⌃V", Enabled = fs && Clipboard.ContainsFileDropList(), Run = Paste });
                    its.Add(new MacMenu.Item { Text = L("Alles auswählen", "Select All"), Shortcut = "⌃A", Enabled = all.Count > 0, Run = () => { list.SelectAll(); list.Focus(); } });
                    its.Add(MacMenu.Item.Sep);
                    its.Add(new MacMenu.Item { Text = L("Suchen", "Find"), Shortcut = "⌃F", Run = () => { filter.Focus(); filter.SelectAll(); } });
                    break;
                case "view":
                    its.Add(new MacMenu.Item { Text = L("Als Symbole", "as Icons"), Checked = !listMode, Run = () => SetMode(false) });
                    its.Add(new MacMenu.Item { Text = L("Als Liste", "as List"), Checked = listMode, Run = () => SetMode(true) });
                    its.Add(MacMenu.Item.Sep);
                    // A different sort key starts ascending only for names and descending for
                    // date, size and kind, the same rule as a click on a column head.
                    foreach (var (txt, k) in new[] { (L("Nach Name sortieren", "Sort by Name"), "name"), (L("Nach Änderungsdatum sortieren", "Sort by Date Modified"), "time"), (L("Nach Größe sortieren", "Sort by Size"), "size"), (L("Nach Art sortieren", "Sort by Kind"), "kind") })
                        { string kk = k; its.Add(new MacMenu.Item { Text = txt, Checked = sortKey == kk, Run = () => { sortKey = kk; sortDesc = kk != "name"; Show(); } }); }
                    its.Add(MacMenu.Item.Sep);
                    its.Add(new MacMenu.Item { Text = showDot ? L("Ausgeblendete Objekte ausblenden", "Hide Hidden Files") : L("Ausgeblendete Objekte einblenden", "Show Hidden Files"), Shortcut = "⇧⌃.", Run = () => { showDot = !showDot; Load(null, true); } });
                    its.Add(new MacMenu.Item { Text = L("Neu laden", "Reload"), Shortcut = "F5", Run = Reload });
                    break;
                case "go":
                    its.Add(new MacMenu.Item { Text = L("Zurück", "Back"), Shortcut = "⌃[", Enabled = back.Count > 0, Run = Back });
                    its.Add(new MacMenu.Item { Text = L("Vorwärts", "Forward"), Shortcut = "⌃]", Enabled = fwd.Count > 0, Run = Forward });
                    its.Add(new MacMenu.Item { Text = L("Übergeordneter Ordner", "Enclosing Folder"), Enabled = fs, Run = Up });
                    its.Add(MacMenu.Item.Sep);
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    foreach (var (t, p) in new[] { (L("Dokumente", "Documents"), Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
                        (L("Schreibtisch", "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                        ("Downloads", Path.Combine(home, "Downloads")), (L("Benutzerordner", "Home"), home),
                        (L("Computer", "Computer"), ""), (L("Papierkorb", "Trash"), Trash) })
                    { string target = p; its.Add(new MacMenu.Item { Text = t, Checked = dir == target, Run = () => Go(target) }); }
                    its.Add(MacMenu.Item.Sep);
                    its.Add(new MacMenu.Item { Text = L("Gehe zum Ordner …", "Go to Folder…"), Run = AskFolder });
                    break;
            }
            return its;
        }

        /// <summary>
        /// Asks for a path, prefilled with the current real folder or left empty. Cancel has no
        /// action.
        /// </summary>
        void AskFolder()
        {
            // a is declared before Ask so the button action can read the input field later; by the
            // time the button is clicked, Ask has returned and a is set.
            MacAlert a = null;
            a = MacAlert.Ask(L("Gehe zum Ordner:", "Go to the folder:"), null, MacStyle.FolderIcon,
                new (string, Action, bool)[] { (L("Abbrechen", "Cancel"), null, false),
                (L("Öffnen", "Go"), () =>
                {
                    // Environment variables are expanded and surrounding quotes removed, so a
                    // pasted "%USERPROFILE%\Music" opens that folder.
                    string p = Environment.ExpandEnvironmentVariables((a?.Input?.Text ?? "").Trim().Trim('"'));
                    // A leading "~" is replaced by the user profile path, so "~\Downloads" becomes
                    // the profile's Downloads folder.
                    if (p.StartsWith("~")) p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p.Substring(1);
                    // For a file path, its containing folder is opened. A path that does not exist
                    // does nothing.
                    if (Directory.Exists(p)) { Go(p); Activate(); }
                    else if (File.Exists(p)) { Go(Path.GetDirectoryName(p)); Activate(); }
                }, true) }, false, fsDir());
        }

        /// <summary>
        /// The current folder only when it is a real folder, otherwise the empty string.
        /// </summary>
        string fsDir() => string.IsNullOrEmpty(dir) || dir == Trash ? "" : dir;

        /// <summary>
        /// The right-click menu has three forms: trash, a selection, or empty space in a real
        /// folder. With a selection outside real folders, such as drives, only Open appears. In the
        /// computer view with nothing selected the list stays empty and no menu opens.
        /// </summary>
        void Menu()
        {
            var sel = Sel;
            bool fs = !string.IsNullOrEmpty(dir) && dir != Trash;
            var its = new List<MacMenu.Item>();
            // In the trash, Put Back appears only with a selection, and Empty Trash always appears
            // but is disabled when the bin is empty.
            if (dir == Trash)
            {
                if (sel.Count > 0) its.Add(new MacMenu.Item { Text = L("Zurücklegen", "Put Back"), Run = PutBack });
                its.Add(new MacMenu.Item { Text = L("Papierkorb entleeren", "Empty Trash"), Enabled = all.Count > 0, Run = EmptyTrash });
            }
            else if (sel.Count > 0)
            {
                its.Add(new MacMenu.Item { Text = L("Öffnen", "Open"), Run = OpenSel });
                if (fs)
                {
                    its.Add(new MacMenu.Item { Text = L("In den Papierkorb legen", "Move to Trash"), Run = () => Delete(false) });
                    its.Add(MacMenu.Item.Sep);
                    its.Add(new MacMenu.Item { Text = L("Informationen", "Get Info"), Run = Properties });
                    its.Add(new MacMenu.Item { Text = L("Umbenennen", "Rename"), Run = Rename });
                    its.Add(MacMenu.Item.Sep);
                    its.Add(new MacMenu.Item { Text = L("Kopieren", "Copy"), Run = () => ToClipboard(false) });
                    its.Add(new MacMenu.Item { Text = L("Ausschneiden", "Cut"), Run = () => ToClipboard(true) });
                }
            }
            else if (fs)
            {
                its.Add(new MacMenu.Item { Text = L("Neuer Ordner", "New Folder"), Run = NewFolder });
                its.Add(MacMenu.Item.Sep);
                its.Add(new MacMenu.Item { Text = L("Informationen", "Get Info"), Run = Properties });
                its.Add(MacMenu.Item.Sep);
                its.Add(new MacMenu.Item { Text = L("Objekt einsetzen", "Paste Item"), Enabled = Clipboard.ContainsFileDropList(), Run = Paste });
                its.Add(MacMenu.Item.Sep);
                // A folder path ending in a backslash gets a second one so the closing quote is
                // not escaped, and semicolons are prefixed with a backslash for wt.exe's argument
                // parsing.
                its.Add(new MacMenu.Item { Text = L("Neues Terminal beim Ordner", "New Terminal at Folder"), Run = () => ShellActions.Run("wt.exe", "-d \"" + (dir.EndsWith("\\") ? dir + "\\" : dir).Replace(";", "\\;") + "\"") });
            }
            // An empty item list opens no menu.
            if (its.Count > 0) MacMenu.AtCursor(its);
        }

        /// <summary>
        /// Does nothing in the trash, because those entries are only put back or erased.
        /// </summary>
        void OpenSel()
        {
            var sel = Sel;
            if (sel.Count == 0 || dir == Trash) return;
            // Only a single selected folder is navigated into. In a mixed selection, folders are
            // skipped and only files are opened.
            if (sel.Count == 1 && sel[0].Dir) { Go(sel[0].Path); return; }
            // Each file opens through the shell with the current folder as working directory. A
            // failure shows in the status bar and does not stop the rest.
            foreach (var e in sel.Where(x => !x.Dir))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Path) { UseShellExecute = true, WorkingDirectory = dir }); }
                catch (Exception ex) { status.Text = e.Name + ": " + ex.Message; }
            }
        }

        /// <summary>Legt die gewählten Objekte aus dem Papierkorb an ihren Ursprungsort zurück.</summary>
        void PutBack()
        {
            // Only entries that carry a shell item are handled, that is, those loaded from the
            // trash.
            foreach (var e in Sel.Where(x => x.Shell != null))
            {
                try
                {
                    // Verb "Wiederherstellen" des Objekts suchen; fehlt es, bleibt "undelete"
                    bool done = false;
                    var verbs = Call(e.Shell, "Verbs");
                    int n = (int)Get(verbs, "Count");
                    for (int i = 0; i < n && !done; i++)
                    {
                        var v = Call(verbs, "Item", i);
                        // "&" marks the accelerator letter in verb names and is removed before
                        // matching, so "&Restore" matches "restore".
                        string nm = (Get(v, "Name") as string ?? "").Replace("&", "");
                        if (nm.IndexOf("wiederherstellen", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("restore", StringComparison.OrdinalIgnoreCase) >= 0)
                        { Call(v, "DoIt"); done = true; }
                    }
                    // Runs only when no verb matched. An error here or in the lookup shows in the
                    // status bar and moves on to the next entry.
                    if (!done) Call(e.Shell, "InvokeVerb", "undelete");
                }
                catch (Exception ex) { status.Text = ex.Message; }
            }
            // The reload is left to the timer and not done at once. The interval stays at 600 ms
            // afterwards, also for later watcher reloads.
            reload.Stop(); reload.Interval = TimeSpan.FromMilliseconds(600); reload.Start();
        }

        // -- Zwischenablage und Dateioperationen ---------------------------------------------
        void ToClipboard(bool cut)
        {
            var sel = Sel;
            if (sel.Count == 0 || string.IsNullOrEmpty(dir) || dir == Trash) return;
            var files = new System.Collections.Specialized.StringCollection();
            foreach (var e in sel) files.Add(e.Path);
            var dataObj = new DataObject();
            dataObj.SetFileDropList(files);
            // The drop effect is stored as a four-byte stream, the format that Paste and PasteInto
            // read back.
            dataObj.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
            // The second argument asks for the data to stay on the clipboard after the application
            // exits.
            try { Clipboard.SetDataObject(dataObj, true); } catch { }
        }

        /// <summary>
        /// Reads the clipboard the same way as PasteInto, but targets this window's folder and
        /// reloads it afterwards.
        /// </summary>
        void Paste()
        {
            if (string.IsNullOrEmpty(dir) || dir == Trash) return;
            try
            {
                if (!Clipboard.ContainsFileDropList()) return;
                string[] files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                bool move = Clipboard.GetData("Preferred DropEffect") is MemoryStream ms && ms.Length >= 4
                            && (new BinaryReader(ms).ReadInt32() & 2) != 0;
                // dir is copied before the worker task starts, so later navigation cannot change
                // the paste target.
                string target = dir;
                // Existing names are renamed, not overwritten, and the operation can be undone.
                // After a move the clipboard is cleared, then the folder reloads on the UI thread.
                System.Threading.Tasks.Task.Run(() => HackerFiles.FileOp(move ? HackerFiles.FO_MOVE : HackerFiles.FO_COPY, files, target, HackerFiles.FOF_RENAMEONCOLLISION | HackerFiles.FOF_ALLOWUNDO))
                    .ContinueWith(_ => { if (move) Clipboard.Clear(); Load(); },
                        System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch { }
        }

        /// <summary>
        /// permanent comes from Shift+Delete. Without it, the flags allow undo and skip the
        /// confirmation prompt.
        /// </summary>
        void Delete(bool permanent)
        {
            var sel = Sel;
            if (sel.Count == 0 || string.IsNullOrEmpty(dir) || dir == Trash) return;
            // The paths are taken from the selection before the task starts, and the view reloads
            // on the UI thread once the operation returns.
            System.Threading.Tasks.Task.Run(() => HackerFiles.FileOp(HackerFiles.FO_DELETE, sel.Select(x => x.Path).ToArray(), null, permanent ? (ushort)0 : (ushort)(HackerFiles.FOF_ALLOWUNDO | HackerFiles.FOF_NOCONFIRMATION)))
                .ContinueWith(_ => Load(),
                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Kein Zeichen darf im Namen stehen, das ein Dateiname nicht zulässt.</summary>
        static bool ValidName(string n) => !string.IsNullOrWhiteSpace(n) && n.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;

        /// <summary>
        /// Works on exactly one selected entry in a real folder. The dialog starts with the current
        /// name.
        /// </summary>
        void Rename()
        {
            var sel = Sel;
            if (sel.Count != 1 || string.IsNullOrEmpty(dir) || dir == Trash) return;
            // a is declared before Ask so the Rename action can read its input field once the
            // dialog returns.
            var e = sel[0]; MacAlert a = null;
            a = MacAlert.Ask(L("Umbenennen", "Rename"), null, e.Icon,
                    new (string, Action, bool)[] { (L("Abbrechen", "Cancel"), null, false), (L("Umbenennen", "Rename"), () =>
                    {
                        string n = a.Input.Text.Trim();
                        // Leaving the name unchanged closes the dialog without touching the file.
                        if (n == e.Name) return;
                        if (!ValidName(n)) { status.Text = L("Ein Name darf keines dieser Zeichen enthalten: \\ / : * ? \" < > |", "A name can't contain any of these characters: \\ / : * ? \" < > |"); return; } // Wie der Mac-Finder: statt Systemmeldung eine klare Erklärung
                        // The new name stays in the same folder. Load(n) then selects the renamed
                        // entry; when the target exists, the exception text goes to the status
                        // bar.
                        try { string p = Path.Combine(dir, n); if (e.Dir) Directory.Move(e.Path, p); else File.Move(e.Path, p); Load(n); }
                        catch (Exception ex) { status.Text = ex.Message; }
                    }, true) }, false, e.Name);
        }

        /// <summary>
        /// Uses the same free-name search as NewFolderIn, then loads with the new name so the new
        /// folder ends up selected and scrolled into view.
        /// </summary>
        void NewFolder()
        {
            if (string.IsNullOrEmpty(dir) || dir == Trash) return;
            string name = L("Neuer Ordner", "untitled folder"), n = name;
            for (int i = 2; Directory.Exists(Path.Combine(dir, n)) || File.Exists(Path.Combine(dir, n)); i++) n = name + " " + i;
            try { Directory.CreateDirectory(Path.Combine(dir, n)); Load(n); } catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// One selected item shows its own properties. Otherwise the current folder, or the fixed
        /// shell path in the computer view, is passed on.
        /// </summary>
        void Properties()
        {
            var sel = Sel;
            HackerFiles.ShowProperties(sel.Count == 1 ? sel[0].Path
                : string.IsNullOrEmpty(dir) ? "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}" : dir);
        }

        /// <summary>Ein Eintrag der Ansicht, aus dem Dateisystem bzw. dem Papierkorb.</summary>
        public sealed class Entry
        {
            /// <summary>
            /// Path, Dir, TimeV, Shell and SizeV are fields and are not bound. The displayed values
            /// are properties because WPF bindings and TextSearch's Name path only read properties.
            /// </summary>
            public string Path;
            public bool Dir;
            public DateTime TimeV;
            /// <summary>
            /// The shell item from the recycle bin, kept for PutBack. It is null for file system
            /// and drive entries.
            /// </summary>
            public object Shell;
            /// <summary>
            /// Icon, Name, Time, Size and Kind are set once when the entry is built and never
            /// change.
            /// </summary>
            public ImageSource Icon { get; set; }
            public string Name { get; set; }
            public string Time { get; set; }
            public string Size { get; set; }
            public string Kind { get; set; }
            /// <summary>
            /// -1 marks folders and unknown sizes, both for display and for sorting.
            /// </summary>
            public long SizeV = -1;
        }

        /// <summary>
        /// listHost holds both views and heads the list column headers. Both are created in the
        /// constructor.
        /// </summary>
        readonly Grid listHost, heads;
        /// <summary>
        /// The unfiltered entries of the current location. Show derives the visible list from it,
        /// and the menus read its count.
        /// </summary>
        List<Entry> all = new List<Entry>();
        /// <summary>
        /// Starts sorted by name ascending. ColumnHead and the View menu change both fields and
        /// then call Show.
        /// </summary>
        string sortKey = "name"; bool sortDesc;
    }
}
