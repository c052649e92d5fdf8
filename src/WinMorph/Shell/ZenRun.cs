/*
 * Shows a single borderless, topmost input window where the user types a program, path or address
 * and presses Enter to run it. Only one instance exists at a time: Open checks a static field and
 * the Closed handler clears it. The constructor builds the input row, a hidden error line and up
 * to five pills read from the run history file. Execution goes through HackerPanel.RunCommand. A
 * non-null result is shown as an error and keeps the window open; otherwise the trimmed text is
 * appended to the history, capped at 30 lines, and the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// ZenStack-Ausführen: eine Quarz-Zelle schwebt mittig — Programm, Ordner, Dokument
    /// oder Internetadresse, Enter führt aus. Esc oder ein Klick daneben beendet.
    /// </summary>
    internal sealed class ZenRun : Window
    {
        /// <summary>
        /// The one open window, or null; assigned in Open and reset in the Closed handler.
        /// </summary>
        private static ZenRun current;

        private static bool De { get { return Loc.De; } }
        private static string L(string de, string en) { return De ? de : en; }

        public static void Open()
        {
            // A repeated Open only refocuses the existing window instead of creating a second one.
            if (current != null) { current.Activate(); return; }
            current = new ZenRun();
            current.Show();
            current.Activate();
            // The native handle exists only after Show, so the foreground request comes last.
            W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(current).Handle);
        }

        private ZenRun()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // WPF allows transparency only with WindowStyle.None, which is set above.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = ZenStyle.Family;

            var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 14), Width = 460 };

            var row = new DockPanel();
            var glass = Ui.Glyph("\uE756", 16, ZenStyle.Pond);
            glass.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(glass, Dock.Left);
            row.Children.Add(glass);

            var box = new TextBox
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                FontFamily = ZenStyle.Family, FontSize = 18,
                Foreground = Ui.B(ZenStyle.Ink), CaretBrush = Ui.B(ZenStyle.Pond)
            };
            var hint = ZenStyle.Text(L("Programm, Ordner, Dokument oder Adresse", "Program, folder, document or address"),
                18, ZenStyle.Ink2);
            hint.IsHitTestVisible = false;
            hint.Margin = new Thickness(3, 0, 0, 0);
            // The hint shares the grid cell under the box and ignores hit tests, so it works as a
            // placeholder that clicks pass through, visible only while the box is empty.
            box.TextChanged += (s, e) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var field = new Grid();
            field.Children.Add(hint);
            field.Children.Add(box);
            row.Children.Add(field);

            panel.Children.Add(new Border
            {
                Child = row, CornerRadius = new CornerRadius(20), Background = Ui.B(0xFFFFFF, 180),
                Padding = new Thickness(14, 8, 14, 9)
            });

            var error = ZenStyle.Text("", 12.5, ZenStyle.Momiji);
            error.TextWrapping = TextWrapping.Wrap;
            error.Margin = new Thickness(6, 8, 0, 0);
            error.Visibility = Visibility.Collapsed;
            panel.Children.Add(error);

            var recent = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            var entries = RecentEntries();
            foreach (var item in entries)
            {
                var pill = new Border
                {
                    Child = ZenStyle.Text(item, 13.5, ZenStyle.Ink), CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 6, 14, 7), Cursor = Cursors.Hand
                };
                ZenStyle.Press(pill, Ui.C(0xFFFFFF, 0), Ui.C(0xFFFFFF, 150));
                pill.MouseLeftButtonUp += (s, e) => Execute(item, false);
                recent.Children.Add(pill);
            }
            if (entries.Count > 0) panel.Children.Add(recent);

            box.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                // Elevation needs both Ctrl and Shift; the mask requires both bits, so either key
                // alone gives false, while Alt is ignored.
                Execute(box.Text, (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) ==
                                  (ModifierKeys.Control | ModifierKeys.Shift));
            };

            Content = new Border
            {
                Child = ZenStyle.Pane(panel, 24, 185, true),
                Padding = new Thickness(26, 18, 26, 30)
            };

            // Any loss of activation, such as a click outside, closes the window; exceptions from
            // Close are swallowed.
            Deactivated += (s, e) => { try { Close(); } catch { } };
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            Closed += (s, e) => { current = null; };

            RenderGuard.Watch(this);
            Loaded += delegate
            {
                double dpi;
                // Uses the work area of the monitor under the cursor; ActualWidth is only known
                // after layout, hence Loaded. For a work area at top 0 and height 1000, Top
                // becomes 280.
                var work = W32.WorkArea(W32.Monitor(W32.MonitorAtCursor(), out dpi), dpi);
                Left = work.Left + (work.Width - ActualWidth) / 2;
                Top = work.Top + work.Height * 0.28;
                ZenStyle.Ripple(Content as FrameworkElement, new Point(0.5, 0.5), 360);
                box.Focus();
            };
            // Ends the constructor; the local functions below capture box-independent locals like
            // error.
            return;

            // ----- execution -----
            void Execute(string text, bool admin)
            {
                // Blank or whitespace input is ignored and the window stays open.
                if (string.IsNullOrWhiteSpace(text)) return;
                string failure = HackerPanel.RunCommand(text, admin);
                // On failure nothing is written to history, so only commands that ran are
                // remembered.
                if (failure != null)
                {
                    error.Text = failure;
                    error.Visibility = Visibility.Visible;
                    return;
                }
                try
                {
                    var lines = File.Exists(HackerPanel.RunHistoryFile)
                        ? File.ReadAllLines(HackerPanel.RunHistoryFile).ToList() : new List<string>();
                    lines.Add(text.Trim());
                    // Keeps the newest 30 lines: with 32 lines, Skip(2) drops the two oldest.
                    // Write errors are ignored and the window still closes.
                    File.WriteAllLines(HackerPanel.RunHistoryFile, lines.Skip(Math.Max(0, lines.Count - 30)));
                }
                catch { }
                Close();
            }

            List<string> RecentEntries()
            {
                try
                {
                    // Reversing before the case-insensitive Distinct keeps the newest spelling
                    // first: history a, B, b yields b, a. Read errors give an empty list, so no
                    // pills are shown.
                    if (File.Exists(HackerPanel.RunHistoryFile))
                        return File.ReadAllLines(HackerPanel.RunHistoryFile)
                                   .Where(x => x.Trim().Length > 0).Reverse().Distinct(StringComparer.OrdinalIgnoreCase)
                                   .Take(5).ToList();
                }
                catch { }
                return new List<string>();
            }
        }
    }
}
