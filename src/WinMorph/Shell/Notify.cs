/*
 * Shows theme-styled notification banners as small topmost windows and keeps a newest-first
 * history of at most 30 entries. Use sets the theme that switches the feature on, and Stop
 * switches it off, closes open banners and writes back the per-app banner registry values recorded
 * under the program's own key. Show records an item, then Banner picks a builder by theme, caps
 * how many banners are open, places them with Arrange, brings them in with Enter and removes them
 * with Leave after a timer or a click. The shown list and the theme field are shared by all these
 * steps, and each banner's Closed handler reruns Arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinMorph.Core;


namespace WinMorph.Shell
{
    /// <summary>Notification banners, drawn inside this process in the style of
    /// the active theme, plus a short history of what was shown.</summary>
    /// 
    internal static class Notify
    {
        /// <summary>
        /// One history entry; When is the local time at which Show was called.
        /// </summary>
        public sealed class Item
        {
            public DateTime When;
            public string App, Title, Body, Aumid;
        }

        /// <summary>
        /// Open banners, oldest first, so index 0 is the one closed when the cap is reached.
        /// </summary>
        static readonly List<Window> shown = new();

        /// <summary>
        /// Null means inactive: Show then records nothing and Banner draws nothing.
        /// </summary>
        static ShellTheme theme;

        const int MaxShown = 3;

        static bool De => Loc.De;

        static string L(string de, string en) => De ? de : en;

        /// <summary>
        /// Stop runs first so banners drawn for the old theme are closed and the stored banner
        /// settings are restored before the new theme takes effect.
        /// </summary>
        public static void Use(ShellTheme t)
        {
            Stop();
            theme = t;
        }

        /// <summary>Banners off; notifications still go into the history.</summary>
        /// 
        public static bool Quiet;

        public static void Stop()
        {
            theme = null;
            // Iterates a copy because each Close fires the Closed handler from Banner, which
            // removes the window from shown during the loop.
            foreach (var w in shown.ToList())
                try { w.Close(); } catch { }
            shown.Clear();
            RestoreBanners();
        }

        const string SettingsRoot =
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";
        const string BannersOff = "BannersOff";

        /// <summary>
        /// Returns the saved "app|value" records, or an empty list when the value is missing or is
        /// not a string array.
        /// </summary>
        static List<string> Recorded() => (Reg.Get(@"HKCU\Software\WinMorph", BannersOff) as string[])?.ToList()
                                          ?? new List<string>();

        /// <summary>Give every recorded app back the banner setting it had: "-"
        /// means the value was absent and is removed again.</summary>
        /// 
        public static void RestoreBanners()
        {
            try
            {
                foreach (var rec in Recorded())
                {
                    // Splits at the last '|'. "Some.App|1" gives app "Some.App" and was "1"; a
                    // record with no '|' or with an empty app part is skipped.
                    int cut = rec.LastIndexOf('|');
                    if (cut <= 0) continue;
                    string app = rec.Substring(0, cut), was = rec.Substring(cut + 1);
                    using var k = Reg.Open(SettingsRoot + @"\" + app, write: true);
                    if (k == null) continue;
                    // Passing false means a missing value is not treated as an error.
                    if (was == "-") k.DeleteValue("ShowBanner", false);
                    else if (int.TryParse(was, out int v)) k.SetValue("ShowBanner", v, Microsoft.Win32.RegistryValueKind.DWord);
                }
                // The record list is deleted once all entries are processed, so a second call
                // finds nothing left to restore.
                using var own = Reg.Open(@"HKCU\Software\WinMorph", write: true);
                own?.DeleteValue(BannersOff, false);
            }
            catch { }
        }

        static readonly List<Item> history = new();
        public static IReadOnlyList<Item> History => history;
        /// <summary>
        /// Raised after every change to the history, including a Dismiss of an item that was not in
        /// the list.
        /// </summary>
        public static event Action Changed;

        /// <summary>Remove one notification from the history.</summary>
        public static void Dismiss(Item i)
        {
            history.Remove(i);
            Changed?.Invoke();
        }
        public static void ClearHistory() { history.Clear(); Changed?.Invoke(); }

        static void Add(Item i)
        {
            // Newest first; entries past 30 are dropped from the old end.
            history.Insert(0, i);
            while (history.Count > 30) history.RemoveAt(history.Count - 1);
            Changed?.Invoke();
        }

        public static void Show(string app, string title, string body = null, double seconds = 6)
        {
            if (theme == null) return;   // inactive, or stopped
            var item = new Item { When = DateTime.Now, App = app, Title = title, Body = body };
            // The item goes into the history before Banner runs, so Quiet or an active lock
            // suppresses only the window, not the entry.
            Add(item);
            Banner(item, seconds);
        }

        static void Banner(Item i, double seconds = 6)
        {
            var t = theme;
            // Reads theme once into t so the checks and the builder choice use the same value.
            if (t == null || Quiet || CustomLock.Active) return;
            Window w;
            if (t.Start == StartKind.Terminal) w = TerminalBanner(t, i);
            else if (t.Id == "zen") w = ZenCard(i);
            else if (t.Id == "macos") w = MacPanels.Banner(i);
            else w = SevenBalloon(i);
            var close = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            // While the pointer is over the banner the tick returns without stopping, so the close
            // is retried every interval until the pointer leaves.
            close.Tick += (_, _) => { if (w.IsMouseOver) return; close.Stop(); Leave(w); };
            w.MouseLeftButtonUp += (_, _) => { close.Stop(); Leave(w); };
            w.Closed += (_, _) => { close.Stop(); shown.Remove(w); Arrange(); };
            w.SourceInitialized += (_, _) =>
            {
                var hw = new WindowInteropHelper(w).Handle;
                // The tool-window style keeps the banner out of the taskbar and Alt+Tab, and
                // no-activate keeps it from taking focus when clicked.
                W32.SetWindowLong(hw, W32.GWL_EXSTYLE, W32.GetWindowLong(hw, W32.GWL_EXSTYLE) | W32.WS_EX_TOOLWINDOW | W32.WS_EX_NOACTIVATE);
            };
            RenderGuard.Watch(w);
            // The win7 style keeps a single balloon; the others allow up to three at once.
            int maxShown = t.Id == "win7" ? 1 : MaxShown;
            while (shown.Count >= maxShown) shown[0].Close();
            shown.Add(w);
            // The window is shown before Arrange so UpdateLayout can give it a real ActualWidth
            // and ActualHeight.
            w.Show();
            Arrange();
            Enter(w);
            close.Start();
        }

        /// <summary>
        /// Transparent windows need AllowsTransparency for their rounded or padded shapes; the
        /// opaque terminal banner uses a black background instead.
        /// </summary>
        static Window Base(bool transparent) => new()
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Topmost = true, ShowActivated = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            AllowsTransparency = transparent,
            Background = transparent ? Brushes.Transparent : Brushes.Black,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        static Window TerminalBanner(ShellTheme t, Item i)
        {
            var accent = t.Accent;
            var dim = t.BarFgDim;
            var mono = new FontFamily("Consolas");
            var stack = new StackPanel { MaxWidth = 380 };
            stack.Children.Add(new TextBlock
            {
                Text = "[" + (i.App ?? "").ToLowerInvariant() + "]  " + i.When.ToString("HH:mm"),
                Foreground = Ui.B(dim), FontFamily = mono, FontSize = 11.5
            });
            if (!string.IsNullOrEmpty(i.Title))
                stack.Children.Add(new TextBlock
                {
                    Text = i.Title, Foreground = Ui.B(accent), FontFamily = mono,
                    FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            if (!string.IsNullOrEmpty(i.Body))
                stack.Children.Add(new TextBlock
                {
                    Text = Cut(i.Body), Foreground = Ui.B(Applier.Mix(accent, Colors.White, 0.35)), FontFamily = mono, FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
                });
            var w = Base(false);
            w.Content = new Border
            {
                BorderBrush = Ui.B(0x2A2A2A), BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 11, 16, 13), Child = stack, MinWidth = 300
            };
            w.SourceInitialized += (_, _) =>
            {
                int corner = W32.DWMWCP_DONOTROUND;   // Win11, ignored elsewhere
                // The last argument is the byte size of the int passed by reference.
                W32.DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4);
            };
            return w;
        }

        /// <summary>
        /// Caps text at 300 characters: a 450-character body becomes its first 299 characters plus
        /// "…".
        /// </summary>
        static string Cut(string s) => s.Length <= 300 ? s : s.Substring(0, 299) + "…";

        // ---- ZenOS: a floating card above the bottom edge ---

        static Window ZenCard(Item i)
        {
            var stack = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
            var head = new DockPanel();
            var time = ZenStyle.Text(i.When.ToString("HH:mm"), 11.5, ZenStyle.Ink2);
            DockPanel.SetDock(time, Dock.Right);
            // Dock order matters: the time is added first on the right, the dot on the left, and
            // the app name added last fills the space between them.
            head.Children.Add(time);
            var mood = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Fill = Ui.B(ZenStyle.Koi) };
            DockPanel.SetDock(mood, Dock.Left);
            head.Children.Add(mood);
            head.Children.Add(ZenStyle.Text(i.App ?? "", 12, ZenStyle.Pond, FontWeights.SemiBold));
            stack.Children.Add(head);
            if (!string.IsNullOrEmpty(i.Title))
            {
                var t = ZenStyle.Text(i.Title, 14.5, ZenStyle.Ink, FontWeights.SemiBold);
                t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(t);
            }
            if (!string.IsNullOrEmpty(i.Body))
            {
                var b = ZenStyle.Text(Cut(i.Body), 13, ZenStyle.Ink2);
                b.TextWrapping = TextWrapping.Wrap; b.Margin = new Thickness(0, 2, 0, 0);
                stack.Children.Add(b);
            }
            var card = ZenStyle.Pane(stack, 20, 175, true);
            card.Width = 340;
            var w = Base(true);
            // The outer padding leaves room around the card, which Arrange relies on when it
            // overlaps zen banners by 20 units.
            w.Content = new Border { Child = card, Padding = new Thickness(24, 14, 24, 30) };
            return w;
        }

        // ---- balloon with a tail (W7 and fallback) ---

        static Window SevenBalloon(Item i)
        {
            var stack = new StackPanel { MaxWidth = 320 };
            var head = new DockPanel();
            var x = new TextBlock
            {
                Text = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 9, Foreground = Ui.B(0x6D6D6D), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12, 2, 0, 0)
            };
            DockPanel.SetDock(x, Dock.Right);
            head.Children.Add(x);
            var app = new Grid { Width = 16, Height = 16, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Top };
            app.Children.Add(new Ellipse { Fill = new RadialGradientBrush(Ui.C(0x7FB2F0), Ui.C(0x1F5FB8)) { GradientOrigin = new Point(0.4, 0.3) } });
            app.Children.Add(new TextBlock
            {
                Text = "i", Foreground = Ui.B(0xFFFFFF), FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Georgia"), FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(app, Dock.Left);
            head.Children.Add(app);
            // With no title the app name becomes the bold heading.
            string head2 = string.IsNullOrEmpty(i.Title) ? i.App : i.Title;
            head.Children.Add(new TextBlock
            {
                Text = head2,
                FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12, Foreground = Ui.B(0x1E1E1E), TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(head);
            // Without a title the body is the detail; with a title but no body the app name is.
            // Title "Saved", Body null, App "Editor" gives heading "Saved" and detail "Editor".
            string detail = string.IsNullOrEmpty(i.Title) ? i.Body : string.IsNullOrEmpty(i.Body) ? i.App : i.Body;
            if (!string.IsNullOrEmpty(detail))
                stack.Children.Add(new TextBlock
                {
                    Text = Cut(detail),
                    FontFamily = new FontFamily("Segoe UI"), FontSize = 12, Foreground = Ui.B(0x1E1E1E), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(23, 4, 0, 0)
                });
            var box = new Grid();
            var body = new Border
            {
                Child = stack, Padding = new Thickness(11, 9, 10, 12), CornerRadius = new CornerRadius(6),
                Background = Ui.V((0, Colors.White), (1, Ui.C(0xE4E5F0))),
                BorderBrush = Ui.B(0x767676), BorderThickness = new Thickness(1)
            };
            box.Children.Add(body);
            var tail = new Path
            {
                Data = Geometry.Parse("M0,0 L18,0 L20,16 Z"),
                Fill = Ui.B(0xE4E5F0), Stroke = Ui.B(0x767676), StrokeThickness = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 46, -15)
            };
            // A thin strip in the body's bottom color paints over the body border where the tail
            // joins, so the tail looks attached.
            var cover = new Border
            {
                Height = 2, Width = 17, Background = Ui.B(0xE4E5F0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 47, 0)
            };
            box.Children.Add(tail);
            box.Children.Add(cover);
            box.Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.35 };
            var w = Base(true);
            // Bottom padding leaves room for the tail below the body.
            w.Content = new Border { Child = box, Padding = new Thickness(10, 10, 10, 26) };
            return w;
        }

        static void Enter(Window w)
        {
            // Content that is not a FrameworkElement is shown without any entry animation.
            if (w.Content is not FrameworkElement el) return;
            if (theme?.Id == "zen")
            {
                ZenStyle.Ripple(el, new Point(0.9, 1.0), 420);
                return;
            }
            if (theme?.Id == "macos") { MacPanels.Enter(w); return; }
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(theme?.Id == "win7" ? 250 : 160))));
        }

        static void Leave(Window w)
        {
            // A hidden window or one without element content is closed at once, since a fade would
            // not be seen.
            if (w.Content is not FrameworkElement el || !w.IsVisible) { try { w.Close(); } catch { } return; }
            // The fade starts from the current opacity, and Close is wrapped because the window
            // may already be closed when the fade ends.
            var off = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(180))); off.Completed += (_, _) => { try { w.Close(); } catch { } };
            el.BeginAnimation(UIElement.OpacityProperty, off);
        }

        static void Arrange()
        {
            var mi = W32.PrimaryMonitor(out double s);
            // The work area is in device pixels; dividing by the scale gives WPF units, so at
            // scale 1.5 a right edge of 2880 becomes 1920.
            double right = mi.rcWork.Right / s;
            double top = mi.rcWork.Top / s;
            double bottom = mi.rcWork.Bottom / s;
            bool mac = theme?.Id == "macos";
            var straddle = theme?.Start == StartKind.Terminal || mac;
            // Terminal banners start 8 below the work-area top and mac banners 1 above it; all
            // other themes start at the bottom.
            double edge = straddle ? top + (mac ? -1 : 8) : bottom;   // stacks down from the top, or up from the bottom
            // Walks from the newest banner back, so the newest sits nearest the edge and older
            // ones move away from it.
            for (int k = shown.Count - 1; k >= 0; k--)
            {
                var w = shown[k];
                w.UpdateLayout();
                // Mac banners go 6 past the right edge, terminal ones stay 10 inside it, and the
                // rest sit flush.
                w.Left = right - w.ActualWidth - (mac ? -6 : straddle ? 10 : 0);
                // Mac banners step down by height minus 20, overlapping their neighbours, while
                // terminal ones leave an 8-unit gap.
                if (straddle) { w.Top = edge; edge += w.ActualHeight + (mac ? -20 : 8); }
                else { w.Top = edge - w.ActualHeight + (theme?.Id == "zen" ? 16 : 6); edge = w.Top + (theme?.Id == "zen" ? 20 : 6); }
            }
        }
    }
}
