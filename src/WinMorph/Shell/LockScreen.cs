using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinMorph.Core;
using WinMorph.Live;
using static WinMorph.Core.Loc;

namespace WinMorph.Shell
{
    /// <summary>The lock screen of each look: Windows 7 logon, the zen pond with rings of water,
    /// the macOS clock and the locked terminal. CustomLock owns the windows and the password check,
    /// this class draws what they show.</summary>
    public static class LockScreen
    {
        const int Version = 1;                       // bump when the windows lock picture changes
        static readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        [ThreadStatic] static bool still;            // offscreen: still pictures, no timers
        static string L(string de, string en) => De ? de : en;

        // ------------------------------------------------------------------ show

        /// <summary>Locks with the look's screen. As a secure screensaver (Windows locks by itself
        /// afterwards) only the picture shows and any input ends it.</summary>
        public static void Show(string? presetId, Action? closed, bool screensaver)
        {
            // Only a lock that Windows itself makes secure gets the picture-only saver. The
            // registry value is compared as the string "1", so if it is missing or unreadable the
            // full custom lock is shown instead.
            if (screensaver && Reg.Get(@"HKCU\Control Panel\Desktop", "ScreenSaverIsSecure") as string == "1")
            {
                Saver(Presets.Find(presetId ?? "") ?? Presets.All[0], closed);
                return;
            }
            if (closed != null)
            {
                // The handler removes itself when it runs, so closed fires at most once even if
                // CustomLock.Closed is raised again later. It is declared before it is assigned
                // because the lambda refers to itself.
                Action once = null!;
                once = () => { CustomLock.Closed -= once; closed(); };
                CustomLock.Closed += once;
            }
            // customlock falls back to the real lock itself and closes then
            CustomLock.Show(presetId);
        }

        /// <summary>
        /// One black, topmost, cursorless window per monitor. A key, a click, or a mouse move of
        /// more than 12 pixels on any of them closes all of them.
        /// </summary>
        static void Saver(Preset p, Action? closed)
        {
            var t = ShellThemes.ForLock(p.Id);
            var wins = new List<Window>();
            Point? first = null;
            void End()
            {
                // Input on several windows, or on a window that is closing, can call End again.
                // Emptying the list before closing makes every later call return here, so closed
                // runs once.
                if (wins.Count == 0) return;
                // The windows are copied because the list is cleared before any Close call.
                var all = wins.ToList();
                wins.Clear();
                foreach (var w in all) w.Close();
                StopTimers();
                closed?.Invoke();
            }
            foreach (var h in W32.Monitors())
            {
                // rcMonitor is in physical pixels and dpi is the scale factor, so the window gets
                // DIPs. For example, 3840 pixels at 1.5 gives a width of 2560.
                var m = W32.Monitor(h, out var dpi);
                var w = new Window
                {
                    WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
                    Left = m.rcMonitor.Left / dpi, Top = m.rcMonitor.Top / dpi,
                    Width = (m.rcMonitor.Right - m.rcMonitor.Left) / dpi, Height = (m.rcMonitor.Bottom - m.rcMonitor.Top) / dpi,
                    Background = Brushes.Black, Cursor = Cursors.None, FontFamily = new FontFamily(t.Font),
                    Content = BuildSecondary(t, p)
                };
                w.PreviewKeyDown += (_, __) => End();
                w.PreviewMouseDown += (_, __) => End();
                // the first move only marks where the mouse rests
                w.PreviewMouseMove += (_, e) =>
                {
                    // Positions are converted to screen coordinates, so the single shared first
                    // point can be compared against moves on any monitor.
                    var at = w.PointToScreen(e.GetPosition(w));
                    if (first == null) first = at;
                    else if ((at - first.Value).Length > 12) End();
                };
                wins.Add(w);
                w.Show();
            }
            // Only one window can take keyboard focus. Activating the first one lets key presses
            // reach End.
            wins.FirstOrDefault()?.Activate();
        }

        /// <summary>
        /// The timer list is shared by every lock screen and preview on this thread, so this stops
        /// all of them, not just the last one built.
        /// </summary>
        public static void StopTimers()
        {
            foreach (var tm in timers) tm.Stop();
            timers.Clear();
        }

        static void Every(double ms, Action tick)
        {
            // Offscreen renders create no timer, so a preview never leaves anything ticking behind
            // it.
            if (still) return;
            // This constructor starts the timer right away. Background priority lets input and
            // rendering run ahead of the ticks.
            timers.Add(new DispatcherTimer(TimeSpan.FromMilliseconds(ms), DispatcherPriority.Background,
                (_, __) => tick(), Dispatcher.CurrentDispatcher));
        }

        // ------------------------------------------------------------------ content

        /// <summary>The main monitor: backdrop, clock and the password entry, wired to auth.</summary>
        public static UIElement BuildLock(ShellTheme t, Preset p, LockAuth auth)
        {
            // These flags are set before the kind's builder runs. AlwaysOpen keeps the entry
            // visible for Seven and Mac; Zen shows it only while typing.
            auth.Terminal = t.Lock == LockKind.Terminal;
            auth.Accent = t.Accent;
            auth.AlwaysOpen = t.Lock == LockKind.Seven || t.Lock == LockKind.Mac;
            var g = Backdrop(t, p, out var layer);
            // The terminal writes its own clock inside its box, so the large clock is left out for
            // that kind.
            if (t.Lock != LockKind.Terminal && Clock(t) is FrameworkElement c) g.Children.Add(c);
            g.Children.Add(t.Lock switch
            {
                LockKind.Seven => SevenLock(t, auth),
                LockKind.Zen => ZenLock(auth, layer),
                LockKind.Mac => MacLock(auth),
                _ => TerminalLock(t, auth),
            });
            if (t.Lock == LockKind.Zen) Drops(layer);
            Every(530, auth.Tick);
            // This runs after the builder has wired auth (Render, Box, Prompt), so the first
            // redraw reaches the new elements.
            auth.Changed();
            return g;
        }

        /// <summary>The other monitors: the same backdrop and clock, no input.</summary>
        public static UIElement BuildSecondary(ShellTheme t, Preset p)
        {
            var g = Backdrop(t, p, out var layer);
            if (Clock(t) is FrameworkElement c) g.Children.Add(c);
            if (t.Lock == LockKind.Zen) Drops(layer);
            return g;
        }

        /// <summary>The lock screen drawn offscreen (previews).</summary>
        public static BitmapSource Render(string presetId, int w, int h, double scale, bool primary)
        {
            var p = Presets.Find(presetId) ?? Presets.All[0];
            var t = ShellThemes.ForLock(p.Id);
            // Previews get a fresh LockAuth that is connected to no real lock.
            return Snap(() => primary ? BuildLock(t, p, new LockAuth()) : BuildSecondary(t, p), w, h, scale);
        }

        /// <summary>The picture behind Windows' own sign-in: the backdrop alone at the size of the
        /// primary screen, cached as a PNG. Null for no preset or on failure.</summary>
        public static string? RenderForWindows(Preset? p)
        {
            if (p == null) return null;
            try
            {
                var t = ShellThemes.ForLock(p.Id);
                var m = W32.PrimaryMonitor(out _).rcMonitor;
                int w = m.Right - m.Left, h = m.Bottom - m.Top;
                var c = t.Accent;
                // The cache key is preset, pixel size, the accent as hex (terminal only) and
                // Version. For example, preset "zen" at 1920x1080 becomes
                // "lock-zen-1920x1080-v1.png". Changing any of these parts produces a new file and
                // leaves the old one unused.
                string file = System.IO.Path.Combine(Backup.DataDir, "lock-" + p.Id + "-" + w + "x" + h
                    + (t.Lock == LockKind.Terminal ? "-" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2") : "")
                    + "-v" + Version + ".png");
                // An existing file is returned as it is. Only a new name forces a fresh render.
                if (File.Exists(file)) return file;
                // Scale 1 makes the PNG's pixels equal the primary monitor's pixels.
                var bmp = Snap(() => Backdrop(t, p, out _), w, h, 1);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(file)) enc.Save(fs);
                return file;
            }
            catch { return null; }
        }

        static BitmapSource Snap(Func<UIElement> build, int w, int h, double scale)
        {
            // While still is set, Backdrop uses still pictures and Every adds no timers. The
            // finally block resets it even when build throws.
            still = true;
            try
            {
                var g = new Grid { Width = w, Height = h, Background = Brushes.Black };
                g.Children.Add(build());
                // The grid is in no window, so it has to be measured and arranged by hand. Without
                // that, the bitmap would capture a zero-size element.
                g.Measure(new Size(w, h));
                g.Arrange(new Rect(0, 0, w, h));
                g.UpdateLayout();
                // The DPI is scaled together with the size, so layout stays at w by h DIPs while
                // the bitmap gets more pixels. For example, 800x450 at scale 2 gives 1600x900
                // pixels at 192 dpi.
                var rt = new RenderTargetBitmap((int)(w * scale), (int)(h * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                rt.Render(g);
                rt.Freeze();
                return rt;
            }
            finally { still = false; }
        }

        // ------------------------------------------------------------------ backdrop and clock

        // the picture of the look; layer takes the zen rings
        static Grid Backdrop(ShellTheme t, Preset p, out Panel layer)
        {
            var g = new Grid { Background = Brushes.Black, ClipToBounds = true };
            TextElement.SetFontFamily(g, new FontFamily(t.Font));
            // By default the rings layer is the backdrop grid itself. Only Zen replaces it with
            // its own overlay.
            layer = g;
            switch (t.Lock)
            {
                case LockKind.Mac:
                    g.Children.Add(Fill(MacStyle.FrostImage));
                    g.Children.Add(new Border { Background = Ui.B(0x000000, 0x2A) });
                    break;
                case LockKind.Terminal:
                    // The live code rain cannot be captured as a still, so offscreen renders use
                    // the wallpaper instead.
                    g.Children.Add(still ? Fill(Wall(p)) : new LiveView("scene:matrix", false, MouseMode.Off));
                    g.Children.Add(new Border { Background = new RadialGradientBrush(Ui.C(0x000000, 0xB0), Ui.C(0x000000, 0x50)) });
                    break;
                case LockKind.Zen:
                    g.Children.Add(Fill(Wall(p)));
                    g.Children.Add(StillRings());
                    // The ring layer is added last, so it draws over the wall and the still rings.
                    // Because it is not hit-testable, it never takes clicks from the lock content
                    // added above it.
                    g.Children.Add(layer = new Grid { IsHitTestVisible = false, ClipToBounds = true });
                    break;
                default:
                    g.Children.Add(Fill(Wall(p)));
                    break;
            }
            return g;
        }

        static Image Fill(ImageSource src)
        {
            var i = new Image { Source = src, Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);
            return i;
        }

        // the look's wallpaper at screen size, rendered once and cached by WallpaperArt
        static ImageSource Wall(Preset p)
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file at EndInit. This lets the image be frozen and leaves
                // the cached file free to be replaced.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(WallpaperArt.RenderForScreen(p));
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return WallpaperArt.Render(p, 1920, 1080); }
        }

        // rings standing on the pond, so still pictures show them too
        static UIElement StillRings()
        {
            // The rings are laid out on a 1600x900 canvas and scaled with the same UniformToFill
            // as the wallpaper, so they keep their place on the pond at any screen size.
            var c = new Canvas { Width = 1600, Height = 900 };
            foreach (var (x, y, r) in new[] { (992.0, 270.0, 30.0), (640.0, 684.0, 24.0), (1280.0, 432.0, 36.0), (288.0, 270.0, 20.0) })
                for (int i = 0; i < 3; i++)
                {
                    // Each spot gets three circles that grow and fade. For r = 30, the diameters
                    // are 60, 114 and 168, the alphas 120, 82 and 44, and the strokes 1.8, 1.4 and
                    // 1.0.
                    double d = r * (1 + i * 0.9) * 2;
                    var e = new Ellipse { Width = d, Height = d, Stroke = Ui.B(0xE8FFF6, (byte)(120 - i * 38)), StrokeThickness = 1.8 - i * 0.4 };
                    Canvas.SetLeft(e, x - d / 2);
                    Canvas.SetTop(e, y - d / 2);
                    c.Children.Add(e);
                }
            return new Viewbox { Child = c, Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        }

        // drops falling on the pond now and then
        static void Drops(Panel layer)
        {
            var r = new Random();
            Every(2300, () =>
            {
                // Before layout the layer has no size, and a drop there would land at the origin.
                // Ticks are skipped until the layer has a width.
                if (layer.ActualWidth < 1) return;
                // Each drop lands at a random point inside the layer with a size from 60 to 159.
                ZenStyle.Rings(layer, new Point(r.NextDouble() * layer.ActualWidth, r.NextDouble() * layer.ActualHeight),
                    Ui.C(0xE8FFF6, 150), 3, 60 + r.Next(100));
            });
        }

        static FrameworkElement? Clock(ShellTheme t)
        {
            TextBlock time, date;
            // The date format follows the language. The terminal overrides it with an ISO-style
            // date.
            string tf, df = De ? "dddd, d. MMMM" : "dddd d MMMM";
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
            switch (t.Lock)
            {
                case LockKind.Mac:
                    tf = "H:mm";
                    date = MacStyle.Text("", 24, Ui.C(0xFFFFFF, 0xE6), FontWeights.SemiBold);
                    time = MacStyle.Text("", 112, Ui.C(0xFFFFFF, 0xDD), FontWeights.SemiBold, true);
                    sp.Children.Add(date);
                    sp.Children.Add(time);
                    sp.VerticalAlignment = VerticalAlignment.Top;
                    sp.Margin = new Thickness(0, 64, 0, 0);
                    sp.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.25 };
                    break;
                case LockKind.Zen:
                    tf = "HH:mm";
                    time = ZenStyle.Text("", 112, ZenStyle.Mist, FontWeights.Light);
                    date = ZenStyle.Text("", 22, ZenStyle.Mist);
                    sp.Children.Add(time);
                    sp.Children.Add(date);
                    sp.VerticalAlignment = VerticalAlignment.Top;
                    sp.Margin = new Thickness(0, 110, 0, 0);
                    sp.Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.55, Color = ZenStyle.PondDeep };
                    break;
                case LockKind.Terminal:
                    tf = "HH:mm:ss";
                    df = "yyyy-MM-dd  dddd";
                    time = new TextBlock { FontSize = 96, Foreground = Ui.B(t.Accent) };
                    date = new TextBlock { FontSize = 18, Foreground = Ui.B(Applier.Mix(t.Accent, Colors.Black, 0.45)) };
                    sp.Children.Add(time);
                    sp.Children.Add(date);
                    sp.VerticalAlignment = VerticalAlignment.Center;
                    sp.Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 0, Opacity = 0.6, Color = t.Accent };
                    break;
                // Seven has no large clock. Callers test the result with a pattern match, so null
                // simply adds nothing.
                default: return null;
            }
            time.HorizontalAlignment = date.HorizontalAlignment = HorizontalAlignment.Center;
            void Set()
            {
                var n = DateTime.Now;
                time.Text = n.ToString(tf, Culture);
                date.Text = n.ToString(df, Culture);
            }
            // The first Set runs at once, so the clock is never blank for the first second and
            // still pictures show the time.
            Set();
            Every(1000, Set);
            return sp;
        }

        // ------------------------------------------------------------------ password entry

        // the parts of a non-terminal password entry that LockAuth's renderer redraws
        sealed class PwLine
        {
            public FrameworkElement Box = null!, Arrow = null!;
            public FrameworkElement? Surface;          // shown only while typing (zen)
            public UIElement Hello = null!;
            public TextBlock Dots = null!, Hint = null!, Note = null!;
            public Rectangle Caret = null!;
            public Color NoteInk, Bad, Good;
            public string HintText = "", Idle = "";
            public bool ArrowAlways = true;
        }

        // dots, caret and hint in one row
        static FrameworkElement Pw(PwLine e, string hint, double size, Color ink, Color faint, FontFamily? font = null)
        {
            e.HintText = hint;
            e.Dots = new TextBlock { FontSize = size, Foreground = Ui.B(ink), VerticalAlignment = VerticalAlignment.Center };
            e.Hint = new TextBlock { FontSize = size, Foreground = Ui.B(faint), VerticalAlignment = VerticalAlignment.Center };
            if (font != null) e.Dots.FontFamily = e.Hint.FontFamily = font;
            e.Caret = new Rectangle { Width = 1.5, Height = size * 1.3, Fill = Ui.B(ink), Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Center };
            return new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { e.Dots, e.Caret, e.Hint } };
        }

        // note line and the two other ways in: windows hello and windows' own sign-in
        static StackPanel Under(PwLine e, LockAuth a, Color c, double size, FontFamily? font = null)
        {
            e.Note = new TextBlock { FontSize = size + 1, Foreground = Ui.B(c), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), TextAlignment = TextAlignment.Center };
            FrameworkElement Link(string s, Action go)
            {
                var tb = new TextBlock { Text = s, FontSize = size, Foreground = Ui.B(Ui.A(c, 0xD0)) };
                if (font != null) tb.FontFamily = font;
                return Ui.Click(tb, go, Ui.A(c, 0x28), radius: new CornerRadius(size), padding: new Thickness(10, 3, 10, 4));
            }
            if (font != null) e.Note.FontFamily = font;
            e.Hello = Link(L("Mit Windows Hello (F1)", "Use Windows Hello (F1)"), () => a.UseHello?.Invoke());
            var links = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            links.Children.Add(e.Hello);
            links.Children.Add(Link(L("Windows-Anmeldung (F2)", "Windows sign-in (F2)"), () => a.UseWindows?.Invoke()));
            return new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Children = { e.Note, links } };
        }

        // hands the entry to LockAuth: it redraws typing, notes, hello and busy, shakes on a
        // wrong password and dims the box on the right one
        static void Wire(LockAuth a, PwLine e, Action? typed = null)
        {
            int last = 0;
            bool open = false;
            a.Render = () =>
            {
                bool now = a.Typing || a.AlwaysOpen;
                if (e.Surface != null)
                {
                    e.Surface.Visibility = now ? Visibility.Visible : Visibility.Hidden;
                    // The ripple plays only on the change from hidden to shown, not on every
                    // redraw while typing.
                    if (now && !open) ZenStyle.Ripple(e.Surface, new Point(0.5, 0.5));
                }
                open = now;
                // Only the length is shown, capped at 24 dots so a long password cannot widen the
                // box.
                e.Dots.Text = new string('•', Math.Min(a.Length, 24));
                e.Hint.Text = a.Length == 0 && !a.Unlocked ? e.HintText : "";
                e.Caret.Visibility = a.Typing && a.Blink && !a.Busy && !a.Unlocked ? Visibility.Visible : Visibility.Hidden;
                e.Note.Text = a.Note ?? (a.Typing ? "" : e.Idle);
                e.Note.Foreground = Ui.B(a.Note != null && a.NoteBad ? e.Bad : a.Unlocked ? e.Good : e.NoteInk);
                e.Arrow.Visibility = e.ArrowAlways || a.Length > 0 ? Visibility.Visible : Visibility.Hidden;
                e.Arrow.Opacity = a.Busy ? 0.4 : 1;
                e.Hello.Visibility = a.HelloReady && !a.Unlocked ? Visibility.Visible : Visibility.Collapsed;
                // The typed callback runs only when the length grows, so deleting or clearing
                // drops no ring.
                if (a.Length > last) typed?.Invoke();
                last = a.Length;
            };
            a.OnDenied = () => MacStyle.Shake(e.Box, 12);
            a.OnGranted = () =>
            {
                // The final state (unlocked note colour, hidden caret) is drawn before the box
                // fades to 35%.
                a.Render();
                e.Box.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.35, TimeSpan.FromMilliseconds(300)));
            };
        }

        // ------------------------------------------------------------------ the four kinds

        // the account picture, square or round; a person glyph when there is none
        static FrameworkElement Avatar(double size, bool round)
        {
            var img = AccountPicture.Get(192);
            // With no account picture, a blue-grey gradient is used and a person glyph is drawn
            // over it.
            Brush fill = img != null ? new ImageBrush(img) { Stretch = Stretch.UniformToFill } : Ui.V((0, Ui.C(0xC9D6E3)), (1, Ui.C(0x8EA3B8)));
            var g = new Grid { Width = size, Height = size };
            g.Children.Add(round ? new Ellipse { Fill = fill } : new Border { Background = fill, CornerRadius = new CornerRadius(3) });
            if (img == null) g.Children.Add(Ui.Glyph("\uE77B", size * 0.48, Colors.White));
            return g;
        }

        // windows 7 logon: picture in its glass frame, name, password box with the arrow, edition at the bottom
        static UIElement SevenLock(ShellTheme t, LockAuth a)
        {
            var e = new PwLine { NoteInk = Colors.White, Bad = Ui.C(0xFFA8A8), Good = Colors.White };
            var shadow = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.6 };
            var tile = new Border
            {
                Child = Avatar(128, false), Padding = new Thickness(11), CornerRadius = new CornerRadius(9),
                Background = Ui.V((0, Ui.C(0xFFFFFF, 0xC0)), (0.5, Ui.C(0xFFFFFF, 0x58)), (1, Ui.C(0xFFFFFF, 0x90))),
                BorderBrush = Ui.B(0xFFFFFF, 0xD0), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.45 },
            };
            var name = new TextBlock { Text = ShellActions.UserName, FontSize = 24, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 12), Effect = shadow };
            e.Box = new Border
            {
                Width = 226, Height = 26, Background = Brushes.White, BorderBrush = Ui.B(0x8294AF), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), Padding = new Thickness(6, 0, 6, 0),
                Child = Pw(e, L("Kennwort", "Password"), 13, Ui.C(0x1E1E1E), Ui.C(0x8C8C8C)),
            };
            var arrow = Ui.Click(Ui.Glyph("\uE72A", 12, Colors.White), () => a.Submit?.Invoke(), Ui.C(0x5AAAF0),
                Ui.V((0, Ui.C(0x6FB2F2)), (0.5, Ui.C(0x2F7AD0)), (1, Ui.C(0x1F5FAF))), new CornerRadius(14));
            arrow.Width = arrow.Height = 28;
            arrow.Margin = new Thickness(6, 0, 0, 0);
            e.Arrow = arrow;
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { e.Box, e.Arrow } };
            // The left margin of 34 equals the arrow's 28 plus its 6 margin. The row is 294 wide
            // and the box centre sits at 34 + 113 = 147, which is exactly half, so the box itself
            // stays centred.
            row.Margin = new Thickness(34, 0, 0, 0);          // the arrow hangs right of the centre line
            var center = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 60),
                Children = { tile, name, row, Under(e, a, Colors.White, 12) },
            };
            var brand = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 44), Effect = shadow, IsHitTestVisible = false,
                Children =
                {
                    Ui.ClassicLogo(34),
                    new TextBlock { Text = "Windows", FontSize = 28, FontWeight = FontWeights.Light, Foreground = Brushes.White, Margin = new Thickness(12, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "7", FontSize = 32, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = AccountPicture.SevenEdition, FontSize = 26, FontWeight = FontWeights.Light, Foreground = Ui.B(0xFFFFFF, 0xD8), VerticalAlignment = VerticalAlignment.Center },
                },
            };
            Wire(a, e);
            return new Grid { Children = { center, brand } };
        }

        // zen: under the clock a frosted stone path surfaces when typing; every key drops a ring
        static UIElement ZenLock(LockAuth a, Panel layer)
        {
            var e = new PwLine { NoteInk = ZenStyle.Mist, Bad = Ui.C(0xFFC2C2), Good = ZenStyle.Mist, Idle = L("Tippen oder klicken zum Entsperren", "Type or click to unlock") };
            var arrow = ZenStyle.Stone("\uE72A", () => a.Submit?.Invoke(), L("Entsperren", "Unlock"), 36, ZenStyle.Pond, Colors.White);
            e.Arrow = arrow;
            var row = new DockPanel { Margin = new Thickness(10, 0, 10, 0), LastChildFill = true };
            var pic = Avatar(36, true);
            DockPanel.SetDock(pic, Dock.Left);
            DockPanel.SetDock(arrow, Dock.Right);
            var pw = Pw(e, L("Passwort", "Password"), 15, ZenStyle.Ink, ZenStyle.Ink2, ZenStyle.Family);
            pw.Margin = new Thickness(12, 0, 8, 0);
            row.Children.Add(pic);
            row.Children.Add(arrow);
            row.Children.Add(pw);
            var pane = ZenStyle.Pane(row, 28, 150);
            pane.Width = 360;
            pane.Height = 56;
            // The pane starts hidden. Render shows it through Surface once typing begins, because
            // Zen is not AlwaysOpen.
            pane.Visibility = Visibility.Hidden;
            e.Box = pane;
            e.Surface = pane;
            var under = Under(e, a, ZenStyle.Mist, 13, ZenStyle.Family);
            under.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6, Color = ZenStyle.PondDeep };
            Wire(a, e, () =>
            {
                // The pane centre is converted into the ring layer's coordinates, so each key's
                // ring spreads out from under the pane.
                var at = pane.TranslatePoint(new Point(pane.ActualWidth / 2, pane.ActualHeight / 2), layer);
                ZenStyle.Rings(layer, at, Ui.C(0xFFFFFF, 170), 1, 140);
            });
            return new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 110),
                Children = { pane, under },
            };
        }

        // macos: round picture, name and the "enter password" capsule at the bottom
        static UIElement MacLock(LockAuth a)
        {
            // With ArrowAlways off, the capsule's arrow appears only once something has been
            // typed.
            var e = new PwLine { NoteInk = Ui.C(0xFFFFFF, 0xCC), Bad = Ui.C(0xFFB0AC), Good = Colors.White, ArrowAlways = false };
            var name = MacStyle.Text(ShellActions.UserName, 15, Colors.White, FontWeights.SemiBold);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 10, 0, 12);
            var arrow = Ui.Click(Ui.Glyph("\uE72A", 10, Colors.White), () => a.Submit?.Invoke(), Ui.C(0xFFFFFF, 0x70), Ui.B(0xFFFFFF, 0x48), new CornerRadius(10));
            arrow.Width = arrow.Height = 20;
            arrow.HorizontalAlignment = HorizontalAlignment.Right;
            arrow.Margin = new Thickness(0, 0, 4, 0);
            e.Arrow = arrow;
            var pw = Pw(e, L("Passwort eingeben", "Enter Password"), 13, Colors.White, Ui.C(0xFFFFFF, 0xB0), MacStyle.Font);
            // The right margin of 26 keeps the dots clear of the 20-wide arrow and its 4 margin,
            // which share the same grid cell.
            pw.Margin = new Thickness(12, 0, 26, 0);
            e.Box = new Border
            {
                Width = 190, Height = 28, CornerRadius = new CornerRadius(14), Background = Ui.B(0xFFFFFF, 0x38),
                BorderBrush = Ui.B(0xFFFFFF, 0x30), BorderThickness = new Thickness(0.8),
                Child = new Grid { Children = { pw, arrow } },
            };
            var pic = Avatar(64, true);
            pic.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 1, Opacity = 0.35 };
            Wire(a, e);
            return new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 70),
                Children = { pic, name, e.Box, Under(e, a, Colors.White, 12, MacStyle.Font) },
            };
        }

        // hacker: a locked terminal session over the code rain; LockAuth writes prompt and info
        // itself and shakes the box
        static UIElement TerminalLock(ShellTheme t, LockAuth a)
        {
            var g = t.Accent;
            var dim = Applier.Mix(g, Colors.Black, 0.45);
            TextBlock Line(string s, Color c, double size = 15) => new TextBlock { Text = s, Foreground = Ui.B(c), FontSize = size, TextWrapping = TextWrapping.Wrap };
            var clock = Line("", dim);
            void Tick() => clock.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss", Culture);
            Tick();
            Every(1000, Tick);
            var head = new DockPanel();
            DockPanel.SetDock(clock, Dock.Right);
            head.Children.Add(clock);
            head.Children.Add(Line(L("winmorph – gesperrt", "winmorph – locked"), dim));
            a.Prompt = Line("", g, 20);
            a.Prompt.Margin = new Thickness(0, 14, 0, 4);
            a.Info = Line("", dim, 14);
            FrameworkElement Hotkey(string s, Action go) => Ui.Click(Line(s, dim, 13), go, Ui.A(g, 0x30), padding: new Thickness(0, 2, 14, 2));
            var keys = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };
            keys.Children.Add(Hotkey(L("[enter] entsperren", "[enter] unlock"), () => a.Submit?.Invoke()));
            keys.Children.Add(Hotkey(L("[f1] windows hello", "[f1] windows hello"), () => a.UseHello?.Invoke()));
            keys.Children.Add(Hotkey(L("[f2] windows-anmeldung", "[f2] windows sign-in"), () => a.UseWindows?.Invoke()));
            // The user name is lower-cased with spaces turned into underscores. For example, "Some
            // User" on PC01 becomes "some_user@pc01".
            var who = ShellActions.UserName.ToLower().Replace(' ', '_') + "@" + Environment.MachineName.ToLower();
            var box = new Border
            {
                Width = 720, Background = Ui.B(0x000000, 0xE6), BorderBrush = Ui.B(g), BorderThickness = new Thickness(1),
                Padding = new Thickness(28, 22, 28, 22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.35, Color = g },
                Child = new StackPanel
                {
                    Children =
                    {
                        head,
                        new Border { Height = 1, Background = Ui.B(dim), Margin = new Thickness(0, 10, 0, 14) },
                        Line("$ whoami", dim), Line(who, g),
                        Line("$ loginctl lock-session", dim),
                        a.Prompt, a.Info, keys,
                    },
                },
            };
            // The terminal uses no PwLine or Wire. LockAuth gets the box, prompt and info directly
            // and draws them itself.
            a.Box = box;
            return box;
        }
    }
}
