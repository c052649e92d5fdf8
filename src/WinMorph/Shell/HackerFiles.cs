/*
 * A keyboard-driven file browser window. Navigation through Go, Back, Forward and Up updates the
 * shared dir field and history lists, then calls Load and Watch. Load lists the folder on a worker
 * task and builds the rows back on the UI thread. Watch keeps that listing current through a
 * debounced FileSystemWatcher. File operations go to the clipboard or to the native
 * SHFileOperation and ShellExecuteEx calls, and each one reloads the list when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>v4 os/files — ein Terminal-File-Manager: Pfadzeile, Filter,
    /// Sortierung, Mehrfachauswahl, Zwischenablage (auch Explorer-kompatibel),
    /// Shell-Dialoge (löschen/umbenennen/eigenschaften), Live-Aktualisierung,
    /// Back/Forward. Ganz per Tastatur.</summary>
    sealed class HackerFiles : HackerWindow
    {
        /// <summary>
        /// Static handle that Open passes to Single; the Closed handler sets it back to null so the
        /// next Open builds a fresh window.
        /// </summary>
        static HackerFiles? current;
        readonly ListBox list;
        readonly TextBox path, filter;
        readonly StackPanel places;
        /// <summary>
        /// Navigation history used as stacks, with the most recent folder at the end of each list;
        /// any new navigation clears fwd.
        /// </summary>
        readonly List<string> back = new(), fwd = new();
        string? dir;
        /// <summary>
        /// Toggled by Ctrl+H; when false, Load skips entries carrying the Hidden or System
        /// attribute.
        /// </summary>
        bool hidden;
        FileSystemWatcher? watch;
        DispatcherTimer? watchDelay;
        /// <summary>
        /// Name to highlight after the next Load, which reads this field once and then clears it.
        /// </summary>
        string? pendingSelect;

        HackerFiles(ShellTheme theme) : base(theme, "files", 980, 640)
        {
            WindowTracker.StandsFor(this, "explorer.exe");
            var col = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var header = new DockPanel { Margin = new Thickness(10, 0, 10, 6) };
            var nav = new StackPanel { Orientation = Orientation.Horizontal };
            nav.Children.Add(Btn("←", Back)); nav.Children.Add(Btn("→", Forward));
            nav.Children.Add(Btn("↑", Up));
            DockPanel.SetDock(nav, Dock.Left);
            header.Children.Add(nav);
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(Text(" filter> ", D, 13));
            filter = Input(); filter.Width = 160;
            filter.TextChanged += (_, _) => Load();
            right.Children.Add(filter);
            DockPanel.SetDock(right, Dock.Right);
            header.Children.Add(right);
            path = Input();
            path.KeyDown += (_, e) =>
            {
                // Any "~" becomes the profile folder and environment variables are expanded, so
                // "~\Downloads" or "%TEMP%" both work; Go rejects whatever still fails to resolve.
                if (e.Key == Key.Return) { Go(Environment.ExpandEnvironmentVariables(path.Text.Trim().Replace("~", Home))); list.Focus(); e.Handled = true; }
            };
            header.Children.Add(path);
            DockPanel.SetDock(header, Dock.Top);
            col.Children.Add(header);

            var ops = new WrapPanel { Margin = new Thickness(10, 0, 10, 6) };
            // Each button only forwards to the same action as its keyboard shortcut in OnKey, so
            // both paths share one behaviour.
            foreach (var (label, act) in new (string, Action)[]
            {
                (L("öffnen", "open"), OpenSel), (L("kopieren", "copy"), () => ToClipboard(false)),
                (L("ausschneiden", "cut"), () => ToClipboard(true)), (L("einfügen", "paste"), Paste),
                (L("umbenennen", "rename"), Rename), (L("löschen", "delete"), () => Delete(false)),
                (L("neuer ordner", "new dir"), NewFolder), (L("eigenschaften", "props"), Props),
                (L("terminal hier", "terminal here"), () => ShellActions.Run("wt.exe", $"-d \"{dir}{(dir != null && dir.EndsWith("\\") ? "\\" : "")}\"")),
            })
                ops.Children.Add(Btn(label, act));
            DockPanel.SetDock(ops, Dock.Top);
            col.Children.Add(ops);
            DockPanel.SetDock(status, Dock.Bottom);
            col.Children.Add(status);

            places = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            var rail = new Border
            {
                Width = 190, BorderBrush = Ui.B(Ui.A(G, 50)), BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new ScrollViewer { Content = places, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            };
            DockPanel.SetDock(rail, Dock.Left);
            col.Children.Add(rail);
            BuildPlaces();
            list = List();
            list.SelectionMode = SelectionMode.Extended;
            list.MouseDoubleClick += (_, _) => OpenSel();
            list.SelectionChanged += (_, _) => ShowStatus();
            col.Children.Add(list);
            Content = col;
            PreviewKeyDown += OnKey;
            // The watcher is disposed here so its events stop calling Load on a closed window.
            Closed += (_, _) => { watch?.Dispose(); current = null; };
            Loaded += (_, _) => list.Focus();
        }

        public static void Open(ShellTheme t, string? folder = null, string? select = null)
        {
            // Single receives the static current field and a factory for a new window.
            var w = Single(ref current, () => new HackerFiles(t));
            // Without an explicit folder, a reused window stays in its current folder; a fresh one
            // starts in the profile folder.
            w.Go(folder ?? w.dir ?? Home, select);
        }

        static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>Linke Leiste: Schnellzugriff — die virtuellen Ordner, die auf
        /// jedem Rechner anders heißen (Desktop liegt in OneDrive, Bilder je nach
        /// Sprache…), dazu alle Laufwerke mit Füllstand und der Papierkorb.</summary>
        void BuildPlaces()
        {
            void Place(string label, string target, string glyph)
            {
                var tb = Text(glyph + " " + label, G, 13);
                var row = Ui.Click(tb, () => Go(target), Ui.A(G, 40), padding: new Thickness(8, 3, 8, 3));
                places.Children.Add(row);
            }
            // Cleared first because F5 calls this method again; without the clear every refresh
            // would append a second set of places.
            places.Children.Clear();
            places.Children.Add(Text(L("orte", "places"), D, 13));
            ((TextBlock)places.Children[0]).Margin = new Thickness(8, 4, 0, 4);
            Place("~ home", Home, "⌂");
            Place(L("desktop", "desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "▪");
            Place(L("dokumente", "documents"), Environment.GetFolderPath(Environment.SpecialFolder.Personal), "▪");
            // Downloads is built from the profile path, since the SpecialFolder enumeration used
            // for the others has no entry for it.
            Place(L("downloads", "downloads"), Path.Combine(Home, "Downloads"), "↓");
            Place(L("bilder", "pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "▪");
            Place(L("musik", "music"), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "♪");
            Place(L("videos", "videos"), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "▶");
            var drives = Text(L("laufwerke", "drives"), D, 13);
            drives.Margin = new Thickness(8, 12, 0, 4);
            places.Children.Add(drives);
            foreach (var drive in DriveInfo.GetDrives())
            {
                string extra = "";
                // Shows the used share: 500 GB total with 125 GB free gives 125*100/500 = 25, so
                // "75%". Math.Max avoids dividing by a zero size, and the try covers drives that
                // throw while being queried.
                try { if (drive.IsReady) extra = $"  {100 - drive.TotalFreeSpace * 100 / Math.Max(1, drive.TotalSize)}%"; }
                catch { }
                Place(drive.Name.TrimEnd('\\') + extra, drive.Name, "◆");
            }
            var bin = Ui.Click(Text("♻ " + L("papierkorb", "recycle bin"), G, 13),
                () => ShellActions.Run("explorer.exe", "shell:RecycleBinFolder"),
                Ui.A(G, 40), padding: new Thickness(8, 3, 8, 3));
            bin.Margin = new Thickness(0, 12, 0, 0);
            places.Children.Add(bin);
        }

        void OnKey(object s, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so this
            // makes Alt+Left and similar combinations detectable.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            // Other text boxes, such as the inline rename box from Ask, keep all their keys.
            if (Keyboard.FocusedElement is TextBox box && box != path && box != filter) return;
            if (path.IsKeyboardFocused || filter.IsKeyboardFocused)
            {
                if (k == Key.Escape)
                {
                    // Escape clears the filter, and TextChanged then reloads the unfiltered list
                    // before focus returns to it.
                    if (filter.IsKeyboardFocused) filter.Text = "";
                    list.Focus(); e.Handled = true;
                }
                else if (k == Key.Down && filter.IsKeyboardFocused)
                { list.Focus(); e.Handled = true; }
                return;
            }
            // Keys count as handled by default; the final branch resets this so unmatched keys
            // still reach the list.
            e.Handled = true;
            if (k == Key.Return) OpenSel();
            else if (k == Key.Back || (alt && k == Key.Up)) Up();
            else if (alt && k == Key.Left) Back();
            else if (alt && k == Key.Right) Forward();
            else if (k == Key.F5) { BuildPlaces(); Load(); }
            else if (k == Key.F2) Rename();
            else if (k == Key.Delete) Delete(shift);
            else if (ctrl && k == Key.C) ToClipboard(false);
            else if (ctrl && k == Key.X) ToClipboard(true);
            else if (ctrl && k == Key.V) Paste();
            else if (ctrl && shift && k == Key.N) NewFolder();
            else if (ctrl && k == Key.L) { path.Focus(); path.SelectAll(); }
            else if (ctrl && k == Key.F) { filter.Focus(); }
            else if (ctrl && k == Key.H) { hidden = !hidden; Load(); status.Text = hidden ? L("versteckte dateien: an", "hidden files: on") : L("versteckte dateien: aus", "hidden files: off"); }
            else if (ctrl && k == Key.A) list.SelectAll();
            else if (k == Key.Escape) Close();
            else e.Handled = false;
        }

        /// <summary>Navigieren; <paramref name="select"/> markiert anschließend
        /// den Namen (für Umbenennen und Paste).</summary>
        public void Go(string target, string? select = null)
        {
            if (string.IsNullOrWhiteSpace(target)) return;
            try { target = Path.GetFullPath(target); }
            catch { status.Text = "! " + target; return; }
            // A file path opens its folder with the file preselected, so Go(@"C:\a\b.txt") shows
            // C:\a with b.txt highlighted.
            if (File.Exists(target)) { select = Path.GetFileName(target); target = Path.GetDirectoryName(target)!; }
            if (!Directory.Exists(target)) { status.Text = "! " + L("ordner nicht gefunden: ", "folder not found: ") + target; return; }
            // History grows only when the folder really changes; re-entering the same folder
            // (compared case-insensitively) leaves both back and fwd untouched.
            if (dir != null && !string.Equals(dir, target, StringComparison.OrdinalIgnoreCase))
            { back.Add(dir); fwd.Clear(); }
            dir = target;
            pendingSelect = select;
            filter.Text = "";
            Load();
            Watch();
        }

        void Back()
        {
            if (back.Count == 0) return;
            // With history A, B and current C, Back moves C onto fwd and makes B current, leaving
            // back as [A]; Forward then reverses this step exactly.
            fwd.Add(dir!); string prev = back[back.Count - 1]; back.RemoveAt(back.Count - 1); dir = prev;
            Load(); Watch();
        }
        void Forward()
        {
            if (fwd.Count == 0) return;
            back.Add(dir!); string next = fwd[fwd.Count - 1]; fwd.RemoveAt(fwd.Count - 1); dir = next;
            Load(); Watch();
        }
        void Up()
        {
            var parent = Directory.GetParent(dir!);
            if (parent == null) return;
            // The trailing backslash is trimmed because GetFileName returns an empty string for a
            // path ending in one; the folder just left becomes pendingSelect so the cursor lands
            // on it.
            string came = Path.GetFileName(dir!.TrimEnd('\\'));
            back.Add(dir!); fwd.Clear(); dir = parent.FullName; pendingSelect = came;
            Load(); Watch();
        }

        /// <summary>Beobachtet den aktuellen Ordner — Downloads, der Screenshot-
        /// Ordner, ein Build der gerade kopiert wird: die Liste bleibt von selbst
        /// aktuell, gebündelt über 400 ms.</summary>
        void Watch()
        {
            // Only one watcher exists at a time; the old folder's watcher is disposed before the
            // new one is created.
            watch?.Dispose();
            watch = null;
            if (dir == null) return;
            try
            {
                watch = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // Watcher events arrive on pool threads, so the work is marshalled to the
                // dispatcher. Each event discards the pending timer and starts a new 400 ms one,
                // so a burst of changes triggers one Load 400 ms after the last event.
                void Changed(object s, FileSystemEventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    watchDelay?.Stop();
                    watchDelay = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background,
                        (_, _) => { watchDelay!.Stop(); Load(); }, Dispatcher);
                }));
                watch.Created += (s, e) => Changed(s, e);
                watch.Deleted += (s, e) => Changed(s, e);
                watch.Changed += (s, e) => Changed(s, e);
                watch.Renamed += (s, e) => Changed(s, e);
                watch.EnableRaisingEvents = true;
            }
            catch { }
        }

        void Load(string? select = null)
        {
            // Folder, filter text and hidden flag are copied on the UI thread because the worker
            // task must not read WPF controls or fields that may change meanwhile.
            string d = dir!;
            string q = filter.Text.Trim();
            bool showHidden = hidden;
            // Priority order is explicit argument, then pendingSelect, then the name now selected,
            // so a plain refresh keeps the cursor on the same entry.
            string? keep = select ?? pendingSelect ?? ((list.SelectedItem as Row)?.Tag as Entry)?.Name;
            pendingSelect = null;
            // With profile C:\Users\x, the folder C:\Users\x\Downloads shows as "~\Downloads".
            path.Text = d.StartsWith(Home, StringComparison.OrdinalIgnoreCase) ? "~" + d.Substring(Home.Length) : d;
            // For a drive root the trimmed name part is empty, so the full path becomes the title
            // instead.
            Title = "files · " + (Path.GetFileName(d.TrimEnd('\\')) is { Length: > 0 } n ? n : d);
            Task.Run(() =>
            {
                var entries = new List<Entry>();
                var di = new DirectoryInfo(d);
                foreach (var info in di.EnumerateFileSystemInfos())
                {
                    // The try covers one entry at a time, so one unreadable item is skipped; a
                    // failure of the enumeration itself faults the task and is shown in the status
                    // line.
                    try
                    {
                        if (!showHidden && (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        if (q.Length > 0 && info.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
                        entries.Add(new Entry
                        {
                            Path = info.FullName, Name = info.Name, Dir = isDir,
                            Size = isDir ? 0 : ((FileInfo)info).Length,
                            Time = info.LastWriteTime,
                        });
                    }
                    catch { /* Eintrag verschwunden oder gesperrt */ }
                }
                // OrderByDescending on the bool puts folders (true) first, then names sort
                // case-insensitively within each group.
                return entries.OrderByDescending(x => x.Dir).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }).ContinueWith(t =>
            {
                // The continuation runs on the UI thread; a result for a folder the user has
                // already left, or for a closed window, is dropped.
                if (!IsLoaded || d != dir) return;            // weitergeblättert
                if (t.IsFaulted) { list.ItemsSource = null; status.Text = "! " + (t.Exception?.InnerException?.Message ?? L("fehler", "error")); return; }
                var dim = Applier.Mix(G, Colors.Black, 0.3);
                var rows = new List<Row>();
                // The ".." row is shown only when a parent exists and no filter is active; its
                // Entry has Up set so Sel and the counts ignore it.
                if (Directory.GetParent(d) != null && q.Length == 0)
                    rows.Add(new Row { Text = "d  " + Fit("..", 48), Fg = Ui.B(D), Tag = new Entry { Up = true, Dir = true, Name = ".." } });
                foreach (var e in t.Result)
                    rows.Add(new Row
                    {
                        Text = (e.Dir ? "d  " : "-  ") + Fit(e.Name + (e.Dir ? "/" : ""), 48) + "  " +
                               (e.Dir ? "" : Size(e.Size)).PadLeft(9) + "   " + e.Time.ToString(De ? "dd.MM.yyyy HH:mm" : "yyyy-MM-dd HH:mm", Loc.Culture),
                        Fg = Ui.B(e.Dir ? G : dim), Tag = e,
                    });
                list.ItemsSource = rows;
                int sel = keep == null ? -1 : rows.FindIndex(r => string.Equals(((Entry)r.Tag!).Name, keep, StringComparison.OrdinalIgnoreCase));
                // Falls back to the first row when the remembered name is gone, and to no
                // selection when the list is empty.
                list.SelectedIndex = sel >= 0 ? sel : rows.Count > 0 ? 0 : -1;
                if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
                ShowStatus();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        sealed class Entry { public string Path = "", Name = ""; public bool Dir; public long Size; public DateTime Time; public bool Up; }
        /// <summary>
        /// Current selection as entries, always without the ".." row, so every action that uses it
        /// works only on real files and folders.
        /// </summary>
        List<Entry> Sel => list.SelectedItems.Cast<Row>().Select(r => (Entry)r.Tag!).Where(x => !x.Up).ToList();

        void ShowStatus()
        {
            if (list.ItemsSource is not List<Row> rows) return;
            var all = rows.Select(r => (Entry)r.Tag!).Where(x => !x.Up).ToList();
            var sel = Sel;
            string free = "";
            try { var di = new DriveInfo(Path.GetPathRoot(dir!)!); free = "  ·  " + Size(di.AvailableFreeSpace) + L(" frei", " free"); } catch { }
            // Counts never include "..". Several selected items show their summed size, with
            // folders counting as 0. A single selected file shows its name and size, and a single
            // selected folder adds nothing.
            status.Text = all.Count(x => x.Dir) + L(" ordner, ", " dirs, ") + all.Count(x => !x.Dir) + L(" dateien", " files") + free +
                (sel.Count > 1 ? "  ·  " + sel.Count + L(" ausgewählt", " selected") + " (" + Size(sel.Sum(x => x.Size)) + ")"
                    : sel.Count == 1 && !sel[0].Dir ? "  ·  " + sel[0].Name + " " + Size(sel[0].Size) : "") +
                "    ⏎ " + L("öffnen", "open") + "  ⌫ " + L("hoch", "up") + "  F2  ⌦  ^C ^X ^V  ^⇧N  ^H";
        }

        void OpenSel()
        {
            if (list.SelectedItem is not Row r) return;
            var e = (Entry)r.Tag!;
            if (e.Up) { Up(); return; }
            if (e.Dir) { Go(e.Path); return; }
            // UseShellExecute lets the shell open the file with its associated program, starting
            // in the current folder.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Path) { UseShellExecute = true, WorkingDirectory = dir }); }
            catch (Exception ex) { status.Text = "! " + ex.Message; }
        }

        // ----------------------------------------------------- aktionen

        /// <summary>Zwischenablage im Explorer-Format (CF_HDROP + DropEffect), also
        /// läuft Copy&Paste auch nach außen.</summary>
        void ToClipboard(bool cut)
        {
            var sel = Sel;
            if (sel.Count == 0) return;
            var files = new System.Collections.Specialized.StringCollection();
            foreach (var e in sel) files.Add(e.Path);
            var data = new DataObject();
            data.SetFileDropList(files);
            // Cut writes 2 and copy writes 5; Paste tests bit 2 (binary 010), which only the value
            // 2 has, so only cut data is treated as a move.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
            // The second argument keeps the data on the clipboard after this process exits.
            try { Clipboard.SetDataObject(data, true); status.Text = (cut ? "cut " : "copied ") + sel.Count + (sel.Count == 1 ? " item" : " items"); }
            catch (Exception ex) { status.Text = "! " + ex.Message; }
        }

        void Paste()
        {
            try
            {
                if (!Clipboard.ContainsFileDropList()) return;
                string[] files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                // The drop effect is read from clipboard data that any program may have written,
                // so a missing or short stream simply means copy.
                bool move = Clipboard.GetData("Preferred DropEffect") is MemoryStream ms && ms.Length >= 4 &&
                            (new BinaryReader(ms).ReadInt32() & 2) != 0;
                // The destination is captured now, so a folder change during the operation does
                // not redirect it.
                string target = dir!;
                // Collisions get renamed copies instead of overwrites. After a move the clipboard
                // is cleared because its paths no longer exist, and the list is reloaded either
                // way.
                Task.Run(() => FileOp(move ? FO_MOVE : FO_COPY, files, target, FOF_RENAMEONCOLLISION | FOF_ALLOWUNDO))
                    .ContinueWith(_ => { if (move) Clipboard.Clear(); Load(); }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex) { status.Text = "! " + ex.Message; }
        }

        void Delete(bool permanent)
        {
            var sel = Sel;
            if (sel.Count == 0) return;
            // The normal delete passes ALLOWUNDO with NOCONFIRMATION, so items go to the recycle
            // bin without a prompt. The permanent path passes no flags at all, which means no undo
            // and the shell's own confirmation dialog.
            Task.Run(() => FileOp(FO_DELETE, sel.Select(x => x.Path).ToArray(), null,
                permanent ? (ushort)0 : (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION)))
                .ContinueWith(_ => Load(), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Inline-Eingabe am Fensterfuß (umbenennen/neuer ordner).</summary>
        void Ask(string question, string value, Action<string> done)
        {
            var host = (DockPanel)Content;
            var row = new DockPanel { Margin = new Thickness(10, 2, 10, 4) };
            var label = Text(question, G, 13);
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            var box = Input();
            box.Text = value;
            row.Children.Add(box);
            DockPanel.SetDock(row, Dock.Bottom);
            // Inserted right after status so that it docks just above the status line and list
            // remains the last, filling child.
            host.Children.Insert(host.Children.IndexOf(status) + 1, row);
            bool finished = false;
            void Finish(bool ok)
            {
                // Finish can run twice, because Return calls it and the focus move to the list
                // then raises LostKeyboardFocus; this flag makes the second call a no-op.
                if (finished) return;
                finished = true;
                host.Children.Remove(row);
                list.Focus();
                // Blank or whitespace-only input cancels silently; the callback always receives
                // trimmed text.
                if (ok && box.Text.Trim() is { Length: > 0 } v) done(v);
            }
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return) { Finish(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
            };
            box.LostKeyboardFocus += (_, _) => Finish(false);
            box.Loaded += (_, _) =>
            {
                box.Focus();
                int dot = value.LastIndexOf('.');
                // For files only the part before the last dot is preselected, so "report.txt"
                // selects "report". A leading dot such as ".env" (dot at 0) and folder names get a
                // full selection.
                if (dot > 0 && !Directory.Exists(Path.Combine(dir!, value))) box.Select(0, dot);
                else box.SelectAll();
            };
        }

        void Rename()
        {
            var sel = Sel;
            // Rename works only on exactly one selected item; with zero or several it does
            // nothing.
            if (sel.Count != 1) return;
            Ask(L("neuer name: ", "new name: "), sel[0].Name, name =>
            {
                // An unchanged name or one with invalid characters is dropped without a message.
                if (name == sel[0].Name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                string target = Path.Combine(dir!, name);
                try
                {
                    if (sel[0].Dir) Directory.Move(sel[0].Path, target);
                    else File.Move(sel[0].Path, target);
                    pendingSelect = name;
                    // Passing the new name makes Load highlight the renamed entry rather than keep
                    // the old selection.
                    Load(name);
                }
                catch (Exception ex) { status.Text = "! " + ex.Message; }
            });
        }

        void NewFolder()
        {
            Ask(L("neuer ordner: ", "new folder: "), L("Neuer Ordner", "New folder"), name =>
            {
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                // CreateDirectory also succeeds when the folder already exists, in which case the
                // existing folder is just selected.
                try { Directory.CreateDirectory(Path.Combine(dir!, name)); Load(name); }
                catch (Exception ex) { status.Text = "! " + ex.Message; }
            });
        }

        void Props()
        {
            var sel = Sel;
            // With zero or several items selected, the current folder's properties are shown
            // instead.
            ShowProperties(sel.Count == 1 ? sel[0].Path : dir!);
        }

        internal static void ShowProperties(string target)
        {
            var info = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO)), lpVerb = "properties", lpFile = target,
                nShow = 1, fMask = 0x0000000C,
            };
            // The return value is not checked; a failure shows nothing.
            ShellExecuteEx(ref info);
        }

        // ----------------------------------------------- shell32-Dateioperationen

        internal const uint FO_MOVE = 0x0001, FO_COPY = 0x0002, FO_DELETE = 0x0003;
        internal const ushort FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_RENAMEONCOLLISION = 0x0008;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom, pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb, lpFile, lpParameters, lpDirectory;
            public int nShow;
            public IntPtr hInstApp, lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon, hProcess;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);

        /// <summary>Copy / Move / Delete per SHFileOperation — Papierkorb-Delete
        /// kommt damit umsonst.</summary>
        internal static void FileOp(uint func, string[] from, string? to, ushort flags)
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = func, pFrom = string.Join("\0", from) + "\0\0",
                pTo = to == null ? null : to + "\0\0", fFlags = flags,
            };
            // The call blocks while the shell works and may show progress or confirmation dialogs,
            // which is why callers run it in Task.Run.
            SHFileOperation(ref op);
        }
    }
}
