/*
 * Builds a borderless, topmost popup menu of system tools, power commands and WinMorph actions,
 * coloured from a ShellTheme with special cases for the "Seven" menu kind and the "zen" theme. The
 * constructor builds every row through two local helpers and wraps the list in a themed border.
 * Once layout has measured the menu, it is placed next to the anchor rect or the work-area edge of
 * the monitor under the cursor. Any click, Escape or loss of focus closes the window through one
 * guarded path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WinMorph.Core;
using static WinMorph.Core.Loc;

namespace WinMorph.Shell
{
    /// <summary>Right-click menu with system tools, power and WinMorph actions, styled per preset.</summary>
    public sealed class QuickMenu : Window
    {
        private readonly ShellTheme t;
        /// <summary>
        /// Set by the first Done call, so Close runs at most once even when a click, Escape and the
        /// deactivation that closing causes all arrive.
        /// </summary>
        private bool done;

        private static bool De => Loc.De;

        /// <summary>
        /// Returns the German text when Loc.De is set, otherwise the English one.
        /// </summary>
        private static string L(string de, string en) => De ? de : en;

        public QuickMenu(ShellTheme theme, Rect anchor, Edge edge)
        {
            t = theme;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = new FontFamily(t.Font);
            Deactivated += (s, e) => Done();
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Done(); };

            // Color.FromRgb drops MenuBg's alpha, so the base is always opaque before it goes to
            // Applier.Mix with black and 0.05.
            Color bg = Applier.Mix(Color.FromRgb(t.MenuBg.R, t.MenuBg.G, t.MenuBg.B), Colors.Black, 0.05);
            Color fg = t.Menu == MenuKind.Seven ? Ui.C(0x1E1E1E, 255) : t.MenuFg;
            Color hover = Ui.A(t.Accent, 0x5A);
            // The Seven kind replaces both background and hover with fixed colours; zen overrides
            // foreground, hover and font below but never uses bg, because its pane draws its own
            // background.
            if (t.Menu == MenuKind.Seven)
            {
                bg = Ui.C(0xF5F6F7, 255);
                hover = Ui.C(0xDCEBFC, 255);
            }
            bool zen = t.Id == "zen";
            if (zen)
            {
                fg = ZenStyle.Ink;
                hover = Ui.C(0xFFFFFF, 150);
                FontFamily = ZenStyle.Family;
            }

            StackPanel sp = new StackPanel { Margin = new Thickness(zen ? 8 : 4) };
            // Adds one clickable row; the click closes the menu before running the action, so the
            // topmost menu is already gone when the launched tool or dialog appears.
            void item(string text, Action a)
            {
                TextBlock tb = new TextBlock
                {
                    Text = text, FontSize = zen ? 13.5 : 12.5,
                    Foreground = Ui.B(fg),
                    Margin = new Thickness(zen ? 12 : 10, 0, 30, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Border b = Ui.Click(tb, () => { Done(); a(); }, hover,
                    null, new CornerRadius(zen ? 12 : 4), new Thickness(0, zen ? 7 : 6, 0, zen ? 7 : 6), null);
                b.MouseEnter += (s, e) => tb.Foreground = Ui.B(fg);
                b.MouseLeave += (s, e) => tb.Foreground = Ui.B(fg);
                sp.Children.Add(b);
            }
            // Adds a 1-pixel divider in the text colour at low alpha.
            void sep() => sp.Children.Add(new Border
            {
                Height = 1, Background = Ui.B(Ui.A(fg, zen ? (byte) 30 : (byte) 50)),
                Margin = new Thickness(6, 4, 6, 4)
            });

            item(L("Installierte Apps", "Installed apps"), () => ShellActions.Run("ms-settings:appsfeatures"));
            item(L("Energieoptionen", "Power options"), () => ShellActions.Run("ms-settings:powersleep"));
            item(L("Ereignisanzeige", "Event Viewer"), () => ShellActions.Run("eventvwr.msc"));
            item(L("System", "System"), () => ShellActions.Run("ms-settings:about"));
            item(L("Geräte-Manager", "Device Manager"), () => ShellActions.Run("devmgmt.msc"));
            item(L("Netzwerkverbindungen", "Network connections"), () => ShellActions.Run("ms-settings:network"));
            item(L("Datenträgerverwaltung", "Disk Management"), () => ShellActions.Run("diskmgmt.msc"));
            item(L("Computerverwaltung", "Computer Management"), () => ShellActions.Run("compmgmt.msc"));
            sep();
            item("Terminal", () => ShellActions.Run("wt.exe"));
            item(L("Terminal (Administrator)", "Terminal (Admin)"), () =>
            {
                try
                {
                    // UseShellExecute must be true for the "runas" verb to take effect, and the
                    // verb is what asks for elevation.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wt.exe")
                        { UseShellExecute = true, Verb = "runas" });
                }
                catch { /* uac declined */ }
            });
            item(L("Task-Manager", "Task Manager"), ShellActions.TaskManager);
            item(L("Einstellungen", "Settings"), ShellActions.Settings);
            item(L("Explorer", "File Explorer"), () => ShellActions.Files());
            item(L("Ausführen", "Run"), ShellActions.RunDialog);
            item("ChatGPT", () => ShellActions.AskAi());
            sep();
            item(L("Sperren", "Lock"), ShellActions.Lock);
            item(L("Energie sparen", "Sleep"), ShellActions.Sleep);
            item(L("Abmelden", "Sign out"), ShellActions.SignOut);
            item(L("Neu starten", "Restart"), ShellActions.Restart);
            item(L("Herunterfahren", "Shut down"), ShellActions.Shutdown);
            item("Desktop", ShellActions.ShowDesktop);
            sep();
            item(L("WinMorph (Looks wechseln)", "WinMorph (change look)"), ShellActions.WinMorphApp);
            item(L("Original-Windows wiederherstellen", "Restore original Windows"), ShellActions.Restore);

            UIElement root;
            if (zen)
            {
                root = new Border
                {
                    Child = ZenStyle.Pane(sp, 20, 175, true),
                    Padding = new Thickness(18, 12, 18, 24)
                };
            }
            else
            {
                // The 10-unit margin leaves transparent room inside the window for the drop
                // shadow. The radius is MenuRadius + 4 capped at 10, so 4 gives 8 and 8 gives 10.
                root = new Border
                {
                    Child = sp, Background = Ui.B(bg),
                    CornerRadius = new CornerRadius(Math.Min(10, t.MenuRadius + 4)),
                    BorderBrush = Ui.B(Ui.C(0x808080, 70)), BorderThickness = new Thickness(1),
                    Margin = new Thickness(10),
                    Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = .4 }
                };
            }
            Content = root;

            // Placement waits for Loaded because SizeToContent gives ActualWidth and ActualHeight
            // only after layout.
            Loaded += (s, e) =>
            {
                // anchor: the taskbar item's rect (bar coordinates) when opened from a
                // surface, otherwise the work-area edge of the monitor under the cursor
                W32.MONITORINFO mi = W32.Monitor(W32.MonitorAtCursor(), out double scale);
                // Monitor bounds are in device pixels and are divided by the scale to get WPF
                // units; a right edge of 2880 at scale 1.5 becomes 1920.
                double sl = mi.rcWork.Left / scale, st = mi.rcWork.Top / scale;
                double sr = mi.rcWork.Right / scale, sb = mi.rcWork.Bottom / scale;
                // A zero-width anchor means no taskbar item was given, so the menu starts at the
                // work area's left edge.
                double x = anchor.Width > 0 ? anchor.Left : sl;
                // For a top edge the menu opens below the anchor or the work-area top; for any
                // other edge its bottom sits on the anchor's top or the work-area bottom.
                double ty = edge == Edge.Top
                    ? (anchor.Height > 0 ? anchor.Bottom : st)
                    : (anchor.Height > 0 ? anchor.Top - ActualHeight : sb - ActualHeight);
                // Clamps into the work area, with the Max applied last, so a menu wider than the
                // area is pinned to the left. Example: anchor x 1850, width 220, right edge 1920
                // gives Min(1850, 1700) = 1700.
                Left = Math.Max(sl, Math.Min(x, sr - ActualWidth));
                Top = Math.Max(st, Math.Min(ty, sb - ActualHeight));
                Activate();
            };
        }

        /// <summary>
        /// Close can also raise Deactivated, which calls back in here; the flag turns that second
        /// call into a no-op, and the try swallows any exception from Close.
        /// </summary>
        private void Done()
        {
            if (done) return;
            done = true;
            try { Close(); } catch { }
        }
    }
}
