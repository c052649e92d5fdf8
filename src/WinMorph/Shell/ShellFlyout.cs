/*
 * Shows one borderless, topmost popup at a time for a shell tray area, built for a kind ("net",
 * "vol", "bat", "zen", anything else for the clock) and a theme. Toggle is the entry point: it
 * closes the same kind or blocks it from reopening, and it replaces any other open flyout, tracked
 * in static fields. The constructor runs the matching builder, which fills body and footer through
 * the widget helpers here, and then wraps them in Chrome; Place and Reveal position and animate
 * the result once it is loaded. Done is the close path used by Escape, loss of activation, footer
 * links and Toggle, and Closed stops every timer started through Every.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    internal sealed partial class Flyout : Window
    {
        /// <summary>
        /// De and L pick the German or English text for every label, and Ci creates the matching
        /// culture on each read.
        /// </summary>
        static bool De => Loc.De;
        static string L(string de, string en) => De ? de : en;
        static CultureInfo Ci => De ? new CultureInfo("de-DE") : new CultureInfo("en-US");

        /// <summary>
        /// open is the flyout on screen and openKind its kind; closedAt records when Done last
        /// cleared open, and openKind is left as it was.
        /// </summary>
        static Flyout open;
        static string openKind;
        static DateTime closedAt;

        public static Flyout Toggle(ShellTheme t, string kind, Rect anchor)
        {
            // Asking again for the kind already open closes it, so a second click on the same tray
            // area toggles it off.
            if (open != null && openKind == kind) { open.Done(); return null; }
            // A click on the anchor first deactivates the open flyout, which closes it through
            // Done and stamps closedAt. This 300 ms window keeps that same click from reopening it
            // at once.
            if (openKind == kind && (DateTime.Now - closedAt).TotalMilliseconds < 300) return null;
            // A different kind replaces the open one.
            open?.Done();
            var f = new Flyout(t, anchor, kind);
            open = f; openKind = kind;
            // Making the window active means a later click elsewhere raises Deactivated and closes
            // it.
            f.Show(); f.Activate(); W32.SetForegroundWindow(new WindowInteropHelper(f).Handle);
            return f;
        }

        public static void CloseOpen() => open?.Done();
        public static bool IsOpen(string kind) => open != null && openKind == kind;

        readonly ShellTheme t;
        readonly Rect anchor;
        readonly bool zen;
        readonly StackPanel body = new StackPanel();
        readonly StackPanel footer = new StackPanel();
        readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        FrameworkElement surface;
        bool done;

        Flyout(ShellTheme theme, Rect anchorDip, string kind, bool activate = true)
        {
            t = theme; anchor = anchorDip; zen = t.Id == "zen";
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            // With AllowsTransparency and a transparent background, the rounded chrome and its
            // surrounding padding let the desktop show through.
            ShowInTaskbar = false; Topmost = true; AllowsTransparency = true;
            Background = Brushes.Transparent; SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true; ShowActivated = activate;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            FontFamily = zen ? ZenStyle.Family : new FontFamily("Segoe UI");
            FontSize = zen ? 13.5 : 12;
            if (!zen)
            {
                Resources.MergedDictionaries.Add(SevenWindow.Aero);
                // An empty implicit TextBlock style in the window's own dictionary takes
                // precedence over the merged dictionaries and over styles further up, so only
                // Txt's own settings apply.
                Resources[typeof(TextBlock)] = new Style(typeof(TextBlock));
            }
            else
            {
                Resources[typeof(TextBlock)] = new Style(typeof(TextBlock));
                Resources.MergedDictionaries.Add(ZenStyle.ScrollBars);
            }

            // Losing activation closes the flyout, and so does Escape.
            Deactivated += (s, e) => Done();
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Done(); };
            // Stops the timers from Every so that polling ends with the window.
            Closed += (s, e) => { foreach (var d in timers) d.Stop(); };
            RenderGuard.Watch(this);
            SourceInitialized += (s, e) =>
            {
                var h = new WindowInteropHelper(this).Handle;
                // Runs once the native handle exists and adds WS_EX_TOOLWINDOW, which keeps the
                // window out of the Alt+Tab list.
                W32.SetWindowLong(h, W32.GWL_EXSTYLE, W32.GetWindowLong(h, W32.GWL_EXSTYLE) | W32.WS_EX_TOOLWINDOW);
            };

            // Any unknown kind falls back to the clock panel.
            switch (kind)
            {
                case "net": BuildNet(); break;
                case "vol": BuildVolume(); break;
                case "bat": BuildBattery(); break;
                case "zen": BuildZen(); break;
                default: BuildClock(); break;
            }
            // Must come after the builder, since Chrome only includes the footer when the builder
            // added links to it.
            surface = (FrameworkElement)Chrome();
            Content = surface;
            // Placement needs ActualWidth and ActualHeight, so it waits for Loaded. Because of
            // SizeToContent, content added later, such as the brightness row or a rebuilt network
            // list, resizes the window, and SizeChanged places it again.
            Loaded += (s, e) => { Place(); Reveal(); };
            SizeChanged += (s, e) => Place();
        }

        void Done()
        {
            // Close can deactivate the window and call back into Done, so the flag makes any
            // repeat a no-op.
            if (done) return;
            done = true;
            // Only the flyout still registered as open clears the static slot, so a replaced
            // flyout closing late cannot wipe out its successor.
            if (open == this) { open = null; closedAt = DateTime.Now; }
            try { Close(); } catch { }
        }

        /// <summary>
        /// Runs a once immediately, then every given number of seconds on the dispatcher thread.
        /// Exceptions are swallowed on each run, so one failed read does not stop the timer, and
        /// the timer is kept so Closed can stop it.
        /// </summary>
        void Every(double seconds, Action a)
        {
            try { a(); } catch { }
            var d = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            d.Tick += (s, e) => { try { a(); } catch { } };
            d.Start();
            timers.Add(d);
        }

        // ---- chrome --------------------------------------------------------

        UIElement Chrome()
        {
            // Zen: body and footer stack inside a 360-wide pane, and the transparent outer padding
            // (30 at the bottom) is the part Place lets hang below the work area.
            if (zen)
            {
                var stack = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
                stack.Children.Add(body);
                if (footer.Children.Count > 0)
                {
                    footer.Margin = new Thickness(0, 14, 0, 0);
                    stack.Children.Add(footer);
                }
                var pane = ZenStyle.Pane(stack, 24, 170, true);
                pane.Width = 360;
                return new Border { Child = pane, Padding = new Thickness(26, 18, 26, 30), Background = Brushes.Transparent };
            }

            var dock = new DockPanel { LastChildFill = true };

            // Classic: the footer is docked at the bottom on a grey gradient strip, and the body
            // fills the rest.
            if (footer.Children.Count > 0)
            {
                var foot = new Border
                {
                    Child = footer, Padding = new Thickness(12, 8, 12, 9),
                    Background = Ui.V((0, Ui.C(0xF4F7FB)), (1, Ui.C(0xE1E9F4))),
                    BorderBrush = Ui.B(SevenLine), BorderThickness = new Thickness(0, 1, 0, 0), CornerRadius = new CornerRadius(0, 0, 3, 3),
                };
                DockPanel.SetDock(foot, Dock.Bottom);
                dock.Children.Add(foot);
            }

            body.Margin = new Thickness(14, 12, 14, 12);
            dock.Children.Add(body);

            var card = new Border { Child = dock, Background = Ui.B(0xFFFFFF), CornerRadius = new CornerRadius(3), BorderBrush = Ui.B(0x000000, 70), BorderThickness = new Thickness(1) };
            // A 5-wide blue gradient frame with a drop shadow around the white card.
            var shadow = new Border
            {
                Child = card, Padding = new Thickness(5), CornerRadius = new CornerRadius(7),
                Background = Ui.V((0, Ui.C(0x9DB9DC, 235)), (0.5, Ui.C(0x6F94C2, 235)), (1, Ui.C(0x5A80AF, 240))),
                BorderBrush = Ui.B(0x0F2747, 170), BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.45 },
            };
            var wrap = new Grid();
            wrap.Children.Add(shadow);
            // A gloss band over the top 22 of the frame; it ignores hit testing, so clicks reach
            // the controls beneath it.
            wrap.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(7, 7, 0, 0), Height = 22, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(1), IsHitTestVisible = false,
                Background = Ui.V((0, Ui.C(0xFFFFFF, 90)), (1, Ui.C(0xFFFFFF, 0))),
            });
            // The outer transparent padding of 10 leaves room for the drop shadow and is what
            // Place lets overhang.
            return new Border { Child = wrap, Padding = new Thickness(10), Background = Brushes.Transparent };
        }

        void Place()
        {
            // Work-area bounds of the monitor under the cursor, divided by the dpi value
            // W32.Monitor returns, into the same units as anchor.
            var mon = W32.Monitor(W32.MonitorAtCursor(), out var dpi);
            var L = mon.rcWork.Left / dpi; var T = mon.rcWork.Top / dpi;
            var R = mon.rcWork.Right / dpi; var B = mon.rcWork.Bottom / dpi;

            // With an anchor the flyout is centred over it, and without one it sits flush right;
            // for example, an anchor from 900 to 940 and a width of 360 give x = 740.
            double x = anchor.Width > 0
                ? anchor.Left + anchor.Width / 2 - ActualWidth / 2
                : R - ActualWidth;
            // The classic look lines its right edge up 10 past the anchor's right edge instead, so
            // an anchor right of 940 and a width of 300 give x = 650.
            if (!zen && anchor.Width > 0) x = anchor.Right - ActualWidth + 10;
            // Bottom-aligned, then pushed down 22 in zen or 2 in the classic look, into the
            // transparent padding; a top terminal bar moves it to the top of the work area.
            double y = B - ActualHeight + (zen ? 22 : 2);
            if (t.Layout == BarLayout.TerminalTop) y = T;
            // Kept inside the work area horizontally, with the left edge taking priority when the
            // flyout is wider than the area.
            Left = Math.Max(L, Math.Min(x, R - ActualWidth));
            // The bottom bound allows an overhang of 30 or 10, the transparent bottom padding
            // Chrome adds, so only padding leaves the work area.
            Top = Math.Max(T, Math.Min(y, B - ActualHeight + (zen ? 30 : 10)));
        }

        void Reveal()
        {
            if (Content is FrameworkElement e)
            {
                if (zen)
                {
                    double o = 0.5;
                    // The ripple starts at the anchor's centre, expressed as a fraction of the
                    // flyout width and kept within 0.05–0.95. A centre 90 right of Left on a
                    // 360-wide flyout gives 0.25, and with no anchor the ripple starts mid-bottom.
                    if (anchor.Width > 0 && ActualWidth > 0) o = Math.Max(0.05, Math.Min(0.95, (anchor.Left + anchor.Width / 2 - Left) / ActualWidth));
                    ZenStyle.Ripple(e, new Point(o, 1), 460);
                    return;
                }
                // Classic: fades in over 140 ms while sliding up 6 into place over 180 ms with an
                // ease-out.
                e.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
                var tr = new TranslateTransform(0, 6);
                e.RenderTransform = tr;
                tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        // ---- widgets -------------------------------------------------------

        Color Fg => zen ? ZenStyle.Ink : SevenText;
        Color Sub => zen ? ZenStyle.Ink2 : SevenSub;

        /// <summary>
        /// Every label wraps and carries the look's font family and size, since the empty implicit
        /// style leaves all styling to this call.
        /// </summary>
        TextBlock Txt(string s, double size, Color c, FontWeight? w = null) =>
            new TextBlock { Text = s, FontSize = size, Foreground = Ui.B(c), FontWeight = w ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
                FontFamily = zen ? ZenStyle.Family : new FontFamily("Segoe UI") };

        /// <summary>
        /// Headings go straight into body, so the order of calls decides where they appear.
        /// </summary>
        TextBlock Heading(string s)
        {
            var tb = zen ? Txt(s, 19, ZenStyle.Ink, FontWeights.SemiBold) : Txt(s, 12, SevenText);
            tb.Margin = new Thickness(0, 0, 0, zen ? 12 : 8);
            body.Children.Add(tb);
            return tb;
        }

        void Section(string s)
        {
            if (zen)
            {
                var l = Txt(s, 12, ZenStyle.Ink2, FontWeights.SemiBold);
                l.Margin = new Thickness(2, 14, 0, 6);
                body.Children.Add(l);
                return;
            }

            // Classic: the caption sits in an auto column and a one-high rule fills the star
            // column to the row's end.
            var g = new Grid { Margin = new Thickness(0, 10, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(Txt(s, 12, Ui.C(0x1E3287)));
            var line = new Border { Height = 1, Background = Ui.B(SevenLine), Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(line, 1);
            g.Children.Add(line);
            body.Children.Add(g);
        }

        /// <summary>
        /// Links always go to the footer. A click is marked handled, closes the flyout and only
        /// then runs the action.
        /// </summary>
        void Link(string text, Action a)
        {
            var tb = Txt(text, zen ? 12.5 : 12, zen ? ZenStyle.Pond : SevenLink);
            tb.Cursor = Cursors.Hand; tb.Margin = new Thickness(0, 2, 0, 2);
            if (zen) tb.FontWeight = FontWeights.SemiBold;
            tb.MouseEnter += (s, e) => tb.TextDecorations = TextDecorations.Underline;
            tb.MouseLeave += (s, e) => tb.TextDecorations = null;
            tb.MouseLeftButtonUp += (s, e) => { e.Handled = true; Done(); a(); };
            footer.Children.Add(tb);
        }

        /// <summary>
        /// Classic: a stock Button, and primary makes it the default button that answers Enter.
        /// Zen: a pill coloured through ZenStyle.Press, filled when primary.
        /// </summary>
        FrameworkElement Btn(string text, Action a, bool primary = false)
        {
            if (!zen)
            {
                var b = new Button { Content = text, MinWidth = 75, Height = 23, Padding = new Thickness(10, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = primary };
                b.Click += (s, e) => a();
                return b;
            }
            var tb = ZenStyle.Text(text, 13, primary ? Colors.White : ZenStyle.Ink, FontWeights.SemiBold);
            tb.Margin = new Thickness(16, 7, 16, 8);
            var pill = new Border
            {
                Child = tb, CornerRadius = new CornerRadius(17), Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            ZenStyle.Press(pill, primary ? ZenStyle.Pond : Ui.C(0xFFFFFF, 170), primary ? ZenStyle.PondDeep : Ui.C(0xFFFFFF, 235));
            // Handled so the click does not bubble to an enclosing clickable element such as a
            // network row.
            pill.MouseLeftButtonUp += (s, e) => { e.Handled = true; a(); };
            return pill;
        }

        /// <summary>
        /// Classic: a CheckBox that reports its new checked state on each click. Zen: a 44 × 24
        /// pill with an 18-wide knob.
        /// </summary>
        FrameworkElement Switch(bool on, Action<bool> changed)
        {
            if (!zen)
            {
                var cb = new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
                cb.Click += (s, e) => changed(cb.IsChecked == true);
                return cb;
            }
            // Aqua toggle: a sea-glass lozenge, a pearl knob that glides to whichever end is chosen
            var groove = new SolidColorBrush(on ? ZenStyle.Pond : Ui.C(0x8A9A9C, 120));
            // The groove brush above is a new instance so its colour can be animated; the knob
            // starts 3 in from the left.
            var knob = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Ui.B(0xFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(3, 0, 0, 0),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.25 },
            };
            // The knob moves 20, from 3 to 23 from the left, leaving 3 free at each end of the
            // 44-wide pill.
            var move = new TranslateTransform(on ? 20 : 0, 0); knob.RenderTransform = move;
            var pill = new Border
            {
                Width = 44, Height = 24, CornerRadius = new CornerRadius(12),
                Background = groove, Child = knob, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            };
            // The pill keeps its own copy of the state, flipped on each click; it is not resynced
            // from the service afterwards.
            bool state = on;
            pill.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                state = !state;
                // Both animations start before changed runs, so the knob moves even while the
                // callback is still working.
                move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(state ? 20 : 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ZenStyle.Surface });
                groove.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(state ? ZenStyle.Pond : Ui.C(0x8A9A9C, 120), TimeSpan.FromMilliseconds(220)));
                changed(state);
            };
            return pill;
        }

        // a control row with a leading glyph
        void Setting(string glyph, string title, FrameworkElement right, string sub = null)
        {
            // The control on the right is docked first so the title block, added last, takes the
            // rest of the row.
            var g = new DockPanel { Margin = new Thickness(0, zen ? 6 : 4, 0, zen ? 6 : 4) };
            DockPanel.SetDock(right, Dock.Right);
            g.Children.Add(right);
            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (glyph != null)
            {
                var g1 = Ui.Glyph(glyph, zen ? 16 : 14, zen ? ZenStyle.Pond : Ui.C(0x2B579A));
                // A fixed width of 26 keeps every title starting at the same indent, and the texts
                // in BuildZen are indented by the same amount.
                g1.Width = 26; g1.HorizontalAlignment = HorizontalAlignment.Left;
                left.Children.Add(g1);
            }
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Txt(title, zen ? 14 : 12, Fg, zen ? FontWeights.SemiBold : FontWeights.Normal));
            if (sub != null) stack.Children.Add(Txt(sub, zen ? 12 : 11, Sub));
            left.Children.Add(stack);
            g.Children.Add(left);
            body.Children.Add(g);
        }

        // level slider that emits int
        FrameworkElement Level(int value, Action<int> changed, out Action<int> update)
        {
            // Classic: a stock 0–100 slider. quiet keeps the update action from echoing into
            // changed, so only user moves report.
            if (!zen)
            {
                bool quiet = false;
                var sl = new Slider { Minimum = 0, Maximum = 100, Value = value, Width = 210, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, SmallChange = 2, LargeChange = 10 };
                sl.ValueChanged += (s, e) => { if (!quiet) changed((int)Math.Round(sl.Value)); };
                update = v => { quiet = true; sl.Value = v; quiet = false; };
                return sl;
            }
            // Zen: a pearl bead rides a sea-glass groove, with a ripple glow underneath —
            // a custom track, because a stock slider is everything this style is not.
            var fill = new Border { Width = 14, CornerRadius = new CornerRadius(7), HorizontalAlignment = HorizontalAlignment.Left, Background = new LinearGradientBrush(ZenStyle.Pond, Ui.C(0x2FB3A6), 0) };
            // Zen: the knob is a 22-wide bead; the track and fill are 14 high, centred in a
            // 24-high transparent grid that takes the clicks.
            var knob = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Ui.B(0xFFFFFF), BorderBrush = Ui.B(ZenStyle.Pond), BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.25 },
            };
            var groove = new Grid { Height = 24, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            var track = new Border { Height = 14, CornerRadius = new CornerRadius(7), Background = Ui.B(Ui.C(0x8A9A9C, 70)), VerticalAlignment = VerticalAlignment.Center };
            track.Child = fill;
            groove.Children.Add(track);
            groove.Children.Add(knob);

            // cur is the last placed value, 0–100, reused on resize and by the wheel.
            int cur = value;
            void Move(int v, bool animate)
            {
                cur = Math.Max(0, Math.Min(100, v));
                // The bead's left edge travels the groove width minus its own 22. A 222-wide
                // groove gives a travel of 200, so 50 puts the bead at 100 and the fill at 111
                // wide, reaching the bead's centre. The fill never drops below 14, the track
                // height, so it stays round.
                double travel = Math.Max(0, groove.ActualWidth - 22), x = travel * cur / 100d;
                var ms = TimeSpan.FromMilliseconds(animate ? 220 : 0);
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(Math.Max(14, x + 11), ms) { EasingFunction = ZenStyle.Surface });
                knob.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(new Thickness(x, 0, 0, 0), ms) { EasingFunction = ZenStyle.Surface });
            }
            // Before layout ActualWidth is 0 and the bead would sit at 0, so the first size change
            // places it for the real width without animation.
            groove.SizeChanged += (s, e) => Move(cur, false);
            void Place(MouseEventArgs e)
            {
                // The pointer's x minus half the bead, over the travel: on a 222-wide groove, a
                // press at 61 gives (61 − 11) / 200 × 100 = 25. The travel is at least 1, so an
                // unmeasured groove cannot divide by zero.
                double travel = Math.Max(1, groove.ActualWidth - 22);
                int v = (int)Math.Round((e.GetPosition(groove).X - 11) / travel * 100);
                v = Math.Max(0, Math.Min(100, v));
                Move(v, false);
                changed(v);
            }
            // Capturing the mouse keeps a drag tracking outside the groove until the button is
            // released.
            groove.MouseLeftButtonDown += (s, e) => { groove.CaptureMouse(); Place(e); e.Handled = true; };
            groove.MouseMove += (s, e) => { if (groove.IsMouseCaptured) Place(e); };
            groove.MouseLeftButtonUp += (s, e) => { groove.ReleaseMouseCapture(); e.Handled = true; };
            // Each wheel notch steps by 2 with animation, clamps to 0–100 and reports the new
            // value.
            groove.MouseWheel += (s, e) => { int v = Math.Max(0, Math.Min(100, cur + (e.Delta > 0 ? 2 : -2))); Move(v, true); changed(v); };
            // update animates without calling changed, so syncing from outside never writes the
            // value back.
            update = v => Move(v, true);
            return groove;
        }
    }
}
