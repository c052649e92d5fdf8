/*
 * Builds a Run-style dialog that takes a typed or picked command, passes it to
 * HackerPanel.RunCommand and keeps successful commands in a shared history file. Open passes the
 * static current slot and a factory to Single. The constructor lays out the window and fills the
 * combo box from History, newest entry first. OK calls Go, which runs the command and either shows
 * an error and keeps the dialog open, or rewrites the history and closes. Browse only puts a
 * quoted file path into the box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WinMorph;

namespace WinMorph.Shell
{
    /// <summary>The classic Run dialog.</summary>
    sealed class SevenRun : SevenWindow
    {
        /// <summary>
        /// Slot handed by reference to Single whenever Open is called.
        /// </summary>
        static SevenRun current;
        readonly ComboBox box;

        public static void Open() => Single(ref current, () => new SevenRun());

        SevenRun() : base(L("Ausführen", "Run"), 410, 210)
        {
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Topmost = true;
            // Manual placement is needed because the Loaded handler sets Left and Top itself.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Falls back to the cmd.exe system icon when the shell item icon comes back null.
            Icon = W32.ShellItemIcon("shell:::{2559a1f3-21d7-11d4-bdaf-00c04f60b9f0}", 32) ?? SysIcon("cmd.exe", false);
            DockPanel outer = new DockPanel();

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(Btn("OK", () => Go(false), 75, true));
            Button cancel = Btn(L("Abbrechen", "Cancel"), Close, 75, false);
            // IsCancel lets the Escape key trigger Close.
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            buttons.Children.Add(Btn(L("Durchsuchen...", "Browse..."), Browse, 75, false));
            Border btnArea = new Border { Child = buttons, Padding = new Thickness(10), BorderBrush = Ui.B(0xDFDFDF), BorderThickness = new Thickness(0, 1, 0, 0) };
            DockPanel.SetDock(btnArea, Dock.Bottom);
            outer.Children.Add(btnArea);

            Grid g = new Grid { Margin = new Thickness(12, 16, 14, 14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            System.Windows.Controls.Image img = Ui.Img(W32.ShellItemIcon("shell:::{2559a1f3-21d7-11d4-bdaf-00c04f60b9f0}", 32) ?? SysIcon("cmd.exe", true), 32);
            img.VerticalAlignment = VerticalAlignment.Top;
            img.Margin = new Thickness(0, 0, 14, 0);
            g.Children.Add(img);
            TextBlock msg = new TextBlock
            {
                Text = L("Geben Sie den Namen eines Programms, Ordners, Dokuments oder einer Internetressource an.",
                        "Type the name of a program, folder, document, or Internet resource, and Windows will open it for you."),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(msg, 1);
            g.Children.Add(msg);

            DockPanel row = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
            TextBlock lbl = new TextBlock { Text = L("Öffnen:", "Open:"), VerticalAlignment = VerticalAlignment.Center, Width = 46 };
            DockPanel.SetDock(lbl, Dock.Left);
            row.Children.Add(lbl);
            box = new ComboBox { IsEditable = true, Height = 23 };
            foreach (string h in History()) box.Items.Add(h);
            // History is newest-first, so this preselects the most recent command.
            if (box.Items.Count > 0) box.Text = (string)box.Items[0];
            row.Children.Add(box);
            Grid.SetRow(row, 1);
            Grid.SetColumnSpan(row, 2);
            g.Children.Add(row);

            outer.Children.Add(g);
            Content = outer;
            Loaded += (s, e) =>
            {
                double dpi;
                // Done in Loaded because ActualHeight is only known after layout. This places the
                // window in the bottom-left corner of the work area of the monitor under the
                // cursor, 12 units in from each edge. Work-area pixels are divided by dpi: with
                // Bottom 2160, dpi 2 and height 200, Top is 1080 - 200 - 12 = 868.
                W32.MONITORINFO mi = W32.Monitor(W32.MonitorAtCursor(), out dpi);
                Left = mi.rcWork.Left / dpi + 12;
                Top = mi.rcWork.Bottom / dpi - ActualHeight - 12;
                box.Focus();
                // Selecting all the text means typing replaces the preselected history entry
                // instead of appending to it.
                if (box.Template.FindName("PART_EditableTextBox", box) is TextBox tb) tb.SelectAll();
            };
            // Topmost is dropped after focus is lost, but only once loaded and while no owned
            // windows are open.
            Deactivated += (s, e) => { if (IsLoaded && OwnedWindows.Count == 0) Topmost = false; };
        }

        static List<string> History()
        {
            // Blank lines are dropped and the list is reversed so the last-written entry comes
            // first. Case-insensitive Distinct keeps the newest spelling, and the result is capped
            // at 26. For example, the lines a, B, b become b, a. Any read error yields an empty
            // list.
            try { if (File.Exists(HackerPanel.RunHistoryFile)) return File.ReadAllLines(HackerPanel.RunHistoryFile).Where(x => x.Trim().Length > 0).Reverse().Distinct(StringComparer.OrdinalIgnoreCase).Take(26).ToList(); }
            catch { }
            return new List<string>();
        }

        void Go(bool admin)
        {
            string cmd = (box.Text ?? "").Trim();
            // Null or whitespace-only input does nothing and leaves the dialog open.
            if (cmd.Length == 0) return;
            // Ctrl+Shift elevates.
            admin |= Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // A non-null result is treated as failure. The message shows the command, not the
            // returned text.
            string err = HackerPanel.RunCommand(cmd, admin);
            if (err != null)
            {
                MessageBox.Show(this,
                    L("\"" + cmd + "\" wurde nicht gefunden. Vergewissern Sie sich, dass der Name richtig eingegeben wurde, und wiederholen Sie den Vorgang.",
                      "Windows cannot find '" + cmd + "'. Make sure you typed the name correctly, and then try again."),
                    cmd, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Move the command to the end of the history file, keeping the last 30 entries.
            try
            {
                List<string> h = File.Exists(HackerPanel.RunHistoryFile) ? File.ReadAllLines(HackerPanel.RunHistoryFile).ToList() : new List<string>();
                h.RemoveAll(x => string.Equals(x, cmd, StringComparison.OrdinalIgnoreCase));
                h.Add(cmd);
                // The file keeps up to 30 raw lines, while the box shows at most 26. For example,
                // 30 lines plus the new one gives 31, so Skip(1) drops the oldest.
                File.WriteAllLines(HackerPanel.RunHistoryFile, h.Skip(Math.Max(0, h.Count - 30)));
            }
            catch { }
            // Write errors are swallowed, so the dialog still closes after a successful run.
            Close();
        }

        void Browse()
        {
            OpenFileDialog d = new OpenFileDialog
            {
                Title = L("Durchsuchen", "Browse"),
                Filter = L("Programme", "Programs") + "|*.exe;*.pif;*.com;*.bat;*.cmd|" + L("Alle Dateien", "All files") + "|*.*"
            };
            // The path is quoted so that paths containing spaces stay one token. The box is only
            // changed when the dialog returns true.
            if (d.ShowDialog(this) == true) box.Text = "\"" + d.FileName + "\"";
        }
    }
}
