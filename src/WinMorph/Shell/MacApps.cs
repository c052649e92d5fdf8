/*
 * Builds two single-instance dialogs in code: a machine summary, and a list of other processes'
 * windows with a kill button. It also keeps a handle-keyed table where the shell's own windows
 * register a name and icon, so menus can label them. Each dialog lives in a static field while
 * open and is cleared by its Closed handler, so a repeated call only activates it. AppName falls
 * through registered windows, fixed exe names, launcher catalog entries and finally the window's
 * app name or title. The shell32 imports query and empty the recycle bin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>"About this PC" and "Force Quit", plus names and icons of the shell's own windows.</summary>
    internal static class MacApps
    {
        /// <summary>
        /// Non-null only while that dialog is open: assigned just before Show and reset in the
        /// Closed handler, which is what lets About and ForceQuit reuse an open window.
        /// </summary>
        private static System.Windows.Window about, forceQuit;
        /// <summary>
        /// Keyed by window handle; Register overwrites any entry for the same handle, and
        /// Unregister on an unknown handle changes nothing. Entries stay until Unregister is
        /// called.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<IntPtr, (string Name, string Icon)> own =
            new System.Collections.Generic.Dictionary<IntPtr, (string, string)>();

        #region Shell & own apps

        private static bool De => Loc.De;
        /// <summary>
        /// Reads Loc.De at call time; the dialogs call it once while building, so an open window
        /// keeps the language it was built in.
        /// </summary>
        private static string L(string de, string en) => De ? de : en;

        public static void Register(IntPtr h, string name, string icon) => own[h] = (name, icon);
        public static void Unregister(IntPtr h) => own.Remove(h);
        /// <summary>
        /// Null means the handle was never registered (or was unregistered); AppName uses that null
        /// to move on to other sources.
        /// </summary>
        public static string NameOf(IntPtr h) => own.TryGetValue(h, out var a) ? a.Name : null;
        /// <summary>
        /// Null for unregistered handles; otherwise the stored icon key is resolved through
        /// MacStyle.Own on every call.
        /// </summary>
        public static System.Windows.Media.ImageSource IconOf(IntPtr h)
            => own.TryGetValue(h, out var a) ? MacStyle.Own(a.Icon) : null;

        /// <summary>The app name shown in the menu: own windows first, then the shell's
        /// fixed names, then the launcher entry, then the window's app name or title.</summary>
        public static string AppName(WinInfo w)
        {
            var own = NameOf(w.Hwnd);
            if (own != null) return own;
            // A null ExePath becomes "", so both name checks below simply fail.
            var file = w.ExePath != null ? Path.GetFileName(w.ExePath) : "";
            if (file.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)) return "Finder";
            if (file.Equals("WindowsTerminal.exe", StringComparison.OrdinalIgnoreCase)) return "Terminal";
            // AppsFolder entry first, then any launcher entry matching the window.
            var app = w.AppId != null
                ? AppCatalog.Apps.FirstOrDefault(a => string.Equals(a.ParsingPath, w.AppId, StringComparison.OrdinalIgnoreCase))
                : null;
            // Used when the window has no AppId or no catalog entry has that exact parsing path.
            app = app ?? AppCatalog.Apps.FirstOrDefault(a => a.Matches(w));
            // Ends as "" when every source is null.
            var s = (app?.Name ?? w.AppName ?? w.Title ?? "").Trim();
            // Caps the label for the menu: a 30-character name keeps its first 28 characters,
            // loses trailing spaces, and gains "…".
            return s.Length > 28 ? s.Substring(0, 28).TrimEnd() + "…" : s;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
        /// <summary>
        /// Sequential layout mirrors the native struct: a 32-bit size followed by two 64-bit
        /// counters; cbSize is filled from Marshal.SizeOf before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHQUERYRBINFO { public int cbSize; public long i64Size, i64NumItems; }
        /// <summary>Recycle bin no longer empty? (drives the "Empty Trash" icon in the Dock).</summary>
        public static bool TrashFull()
        {
            try
            {
                var q = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                // A null root asks about the recycle bins of all drives. Only a zero (S_OK) result
                // with at least one item counts as full; any other result or an exception reports
                // empty.
                return SHQueryRecycleBin(null, ref q) == 0 && q.i64NumItems > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Flags and root are passed straight through to shell32; the caller chooses confirmation
        /// and progress behaviour.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, int flags);
        #endregion

        #region About this PC
        /// <summary>The "About this PC" dialog: machine name, model, processor, memory, disk and
        /// Windows version.</summary>
        public static void About()
        {
            // A second request brings the existing dialog forward instead of opening another.
            if (about != null) { about.Activate(); return; }
            var w = new Window { Title = L("Über diesen PC", "About This PC"), ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.Height, Width = 300, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Ui.B(0xF4F4F6) };
            MacStyle.Prepare(w);
            w.Icon = MacStyle.Own("settings");
            MacWindow.Chrome(w);

            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
            var top = MacStyle.TrafficLights(w, 12);
            top.Margin = new Thickness(14, 14, 0, 0);
            top.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(top);

            // Battery presence decides both the drawing and the fallback model name.
            bool laptop = Hardware.Battery() != null;
            var icon = new System.Windows.Controls.Image { Source = Computer(laptop), Width = 150, Height = 110, Margin = new Thickness(0, 10, 0, 8) };
            panel.Children.Add(icon);
            string machine = Reg(@"HKLM\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName") ?? (laptop ? "Notebook" : "PC");
            var name = MacStyle.Text(Environment.MachineName, 22, MacStyle.Label, FontWeights.Bold, true);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(name);
            var model = MacStyle.Text(machine, 11.5, MacStyle.Secondary);
            model.HorizontalAlignment = HorizontalAlignment.Center; model.Margin = new Thickness(0, 2, 0, 14);
            panel.Children.Add(model);

            // The total is divided by 1024 three times and shown as GB, so it is taken as bytes:
            // 17,179,869,184 rounds to "16 GB".
            SysStats.MemTotals(out var totalRam, out _);
            string windows = Reg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
            // A missing or non-numeric build parses to 0, which leaves the product name untouched.
            int.TryParse(Reg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") ?? "0", out int build);
            // ProductName can still say "Windows 10" on Windows 11 builds. Build 22631 turns
            // "Windows 10 Pro" into "Windows 11 Pro".
            if (build >= 22000) windows = windows.Replace("Windows 10", "Windows 11");
            // If DisplayVersion is missing, only a trailing space is added, and the Trim in the
            // rows below removes it.
            windows += " " + Reg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
            var rows = new (string Label, string Value)[]
            {
                (L("Prozessor", "Processor"), (Reg(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "").Trim()),
                (L("Speicher", "Memory"), Math.Round(totalRam / 1024d / 1024 / 1024).ToString() + " GB"),
                (L("Startvolume", "Startup disk"), StartDisk()),
                ("Windows", windows.Trim()),
            };
            var grid = new Grid { Margin = new Thickness(18, 0, 18, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The value column gets 1.3 times the width of the label column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            int row = 0;
            foreach (var (lb, vl) in rows)
            {
                // Empty values drop their row, and the row counter only advances for rows shown.
                // With no processor string, Memory lands in grid row 0.
                if (string.IsNullOrWhiteSpace(vl)) continue;
                grid.RowDefinitions.Add(new RowDefinition());
                var l = MacStyle.Text(lb, 11.5, MacStyle.Label); l.HorizontalAlignment = HorizontalAlignment.Right; l.Margin = new Thickness(0, 2, 8, 2); l.VerticalAlignment = VerticalAlignment.Top;
                var v = MacStyle.Text(vl, 11.5, MacStyle.Secondary); v.TextWrapping = TextWrapping.Wrap; v.Margin = new Thickness(0, 2, 0, 2);
                Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1); grid.Children.Add(l); grid.Children.Add(v);
                row++;
            }
            panel.Children.Add(grid);

            var more = MacStyle.Button(L("Weitere Infos …", "More Info…"), () => ShellActions.Run("ms-settings:about"));
            more.HorizontalAlignment = HorizontalAlignment.Center; more.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(more);
            w.Content = panel;
            // The frame hook runs on SourceInitialized, after the window's native handle exists.
            w.SourceInitialized += (s, e) => MacWindow.Frame(w);
            w.Closed += (s, e) => about = null;
            // Stored before Show, so a call arriving while the window opens is treated as already
            // open.
            about = w;
            w.Show(); w.Activate();
        }

        private static string StartDisk()
        {
            try
            {
                // Root of the system directory's drive, for example "C:\"; d.Name trimmed of its
                // backslash gives "Local Disk (C:)" when the volume has no label.
                var root = Path.GetPathRoot(Environment.SystemDirectory);
                var d = new DriveInfo(root);
                var label = d.VolumeLabel;
                return (string.IsNullOrWhiteSpace(label) ? L("Lokaler Datenträger", "Local Disk") : label) + " (" + d.Name.TrimEnd('\\') + ")";
            }
            catch { return null; }
        }
        /// <summary>
        /// Any registry failure or missing value becomes null, so callers can supply defaults with
        /// ??.
        /// </summary>
        private static string Reg(string key, string name)
        {
            try { return Core.Reg.Get(key, name)?.ToString(); } catch { return null; }
        }
        /// <summary>
        /// Draws a laptop or a monitor on stand from fixed shapes. The shapes are rendered at 96
        /// DPI into a 300×200 pixel bitmap, which the dialog scales down to 150×110. Freezing makes
        /// the result read-only.
        /// </summary>
        private static System.Windows.Media.ImageSource Computer(bool laptop)
        {
            var dv = new DrawingVisual();
            using (var c = dv.RenderOpen())
            {
                if (laptop)
                {
                    c.DrawRoundedRectangle(Ui.B(0x2C2C2E), null, new Rect(25, 8, 250, 165), 12, 12);
                    c.DrawRoundedRectangle(new LinearGradientBrush(Ui.C(0x6FB3F2), Ui.C(0x0E3A9A), 60), null, new Rect(33, 16, 234, 147), 4, 4);
                    c.DrawGeometry(new LinearGradientBrush(Ui.C(0xE5E5EA), Ui.C(0xA1A1A6), 90), null, Geometry.Parse("M4,176 L296,176 L290,190 Q288,194 282,194 L18,194 Q12,194 10,190 Z"));
                    c.DrawRoundedRectangle(Ui.B(0x8E8E93), null, new Rect(125, 176, 50, 4), 2, 2);
                }
                else
                {
                    c.DrawRoundedRectangle(new LinearGradientBrush(Ui.C(0xE5E5EA), Ui.C(0xB0B0B5), 90), null, new Rect(20, 4, 260, 160), 10, 10);
                    c.DrawRectangle(new LinearGradientBrush(Ui.C(0x6FB3F2), Ui.C(0x0E3A9A), 60), null, new Rect(28, 12, 244, 138));
                    c.DrawGeometry(new LinearGradientBrush(Ui.C(0xD1D1D6), Ui.C(0x9A9AA0), 90), null, Geometry.Parse("M125,164 L175,164 L182,192 L118,192 Z"));
                    c.DrawRoundedRectangle(Ui.B(0xC7C7CC), null, new Rect(100, 190, 100, 6), 3, 3);
                }
            }
            // At 96 DPI one drawing unit is one pixel; the lowest shapes end at y 194 and 196,
            // inside the 200-pixel height.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(300, 200, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv); bmp.Freeze(); return bmp;
        }
        #endregion

        #region Force Quit
        /// <summary>Force Quit Applications — the list of running programs with an
        /// end-it-now button.</summary>
        public static void ForceQuit()
        {
            // Same single-instance rule as About.
            if (forceQuit != null) { forceQuit.Activate(); return; }
            var w = new Window
            {
                Title = L("Programme sofort beenden", "Force Quit Applications"), ResizeMode = ResizeMode.NoResize,
                Width = 380, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Ui.B(0xF4F4F6)
            };
            MacStyle.Prepare(w);
            w.Icon = MacStyle.Own("activity");
            MacWindow.Chrome(w);
            var root = new DockPanel { Margin = new Thickness(0) };
            var top = new DockPanel { Height = 40 };
            var tl = MacStyle.TrafficLights(w, 12); tl.Margin = new Thickness(14, 0, 0, 0); DockPanel.SetDock(tl, Dock.Left); top.Children.Add(tl);
            // The negative left margin pulls the centred title left to offset the space the
            // traffic lights take.
            var title = MacStyle.Text(w.Title, 13, MacStyle.Label, FontWeights.SemiBold); title.HorizontalAlignment = HorizontalAlignment.Center; title.Margin = new Thickness(-60, 0, 0, 0); top.Children.Add(title);
            DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            var hint = MacStyle.Text(L("Wenn ein Programm nicht reagiert, wähle es in der Liste aus und klicke auf „Sofort beenden“.",
                "If an app doesn't respond for a while, select its name and click Force Quit."), 11.5, MacStyle.Label);
            hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(18, 4, 18, 10);
            DockPanel.SetDock(hint, Dock.Top); root.Children.Add(hint);
            var list = MacWindow.List();
            var bottom = new DockPanel { Margin = new Thickness(18, 12, 18, 16) };
            var quit = MacStyle.Button(L("Sofort beenden", "Force Quit"), () =>
            {
                // The Tag written by Fill is a (pid, name) tuple. Any selection without exactly
                // that shape makes the button do nothing.
                if (!(list.SelectedItem is System.Windows.FrameworkElement fe) || !(fe.Tag is System.Runtime.CompilerServices.ITuple tp) || tp.Length != 2
                    || !(tp[0] is int pid) || !(tp[1] is string pname)) return;
                MacAlert.Ask(MacApps.L("Möchtest du „" + pname + "“ sofort beenden?", "Do you want to force “" + pname + "” to quit?"),
                    MacApps.L("Ungesicherte Änderungen gehen verloren.", "You will lose any unsaved changes."),
                    MacStyle.Own("activity"), new (string, Action, bool)[]
                    {
                        (MacApps.L("Abbrechen", "Cancel"), null, false),
                        (MacApps.L("Sofort beenden", "Force Quit"), () =>
                        {
                            // After the kill, Fill rebuilds the list from a fresh window snapshot,
                            // and the selection resets to the first entry.
                            HackerPanel.Kill(pid, pname);
                            Fill();
                        }, true)
                    });
            }, true); DockPanel.SetDock(quit, Dock.Right); bottom.Children.Add(quit);
            // The running programs, without this process's own windows.
            void Fill()
            {
                list.Items.Clear();
                // Without a window provider the list stays empty.
                var wins = ShellActions.Windows?.Invoke() ?? new System.Collections.Generic.List<WinInfo>();
                // Handles that are no longer valid windows are skipped. Grouping by Key yields one
                // row per key, represented by its first window.
                foreach (var g in wins.Where(x => W32.IsWindow(x.Hwnd)).GroupBy(x => x.Key))
                {
                    var wi = g.First();
                    W32.GetWindowThreadProcessId(wi.Hwnd, out uint wp);
                    // Windows belonging to this process are left out, so the shell never lists
                    // itself.
                    if ((int)wp == Process.GetCurrentProcess().Id) continue;
                    var name = wi.AppName ?? wi.Title;
                    // The pid and name go into Tag, where the Force Quit handler reads them back.
                    var it = new StackPanel { Orientation = Orientation.Horizontal, Height = 24, Tag = ((int)wp, name) };
                    var ic = Ui.Img(MacStyle.Tile(wi.Icon), 20); ic.Margin = new Thickness(2, 0, 7, 0); it.Children.Add(ic);
                    it.Children.Add(MacStyle.Text(name, 13, MacStyle.Label));
                    list.Items.Add(it);
                }
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            // As the last child of the bottom DockPanel, this empty Border takes the remaining
            // width, keeping the button on the right.
            bottom.Children.Add(new Border());
            DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            // Added last, the bordered list fills the space left between the top bar, hint and
            // bottom row.
            root.Children.Add(new Border { Child = list, Margin = new Thickness(18, 0, 18, 0), BorderBrush = Ui.B(0x000000, 30),
                BorderThickness = new Thickness(0.8), Background = Ui.B(0xFFFFFF), CornerRadius = new CornerRadius(6), Padding = new Thickness(4) });
            // Filled before showing, so the first program is already selected when the window
            // appears.
            Fill();
            w.Content = root;
            w.SourceInitialized += (s, e) => MacWindow.Frame(w);
            w.Closed += (s, e) => forceQuit = null;
            forceQuit = w;
            w.Show(); w.Activate();
        }
        #endregion
    }
}
