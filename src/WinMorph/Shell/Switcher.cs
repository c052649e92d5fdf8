/*
 * An Alt+Tab-style overlay that lists the given windows and lets the user move a selection and
 * pick one, in one of four layouts chosen by the theme's Switch kind. The constructor runs exactly
 * one builder. That builder creates the visual tree and usually assigns onSelect, the callback
 * every selection change goes through with the new index and an animate flag. Move, hover and
 * click all change index and then call onSelect; a click also raises Picked, after which the
 * caller reads Selected. Live DWM thumbnails are created only after Loaded and are disposed on
 * Closed, and the Shoji room runs its own per-frame cross-fade state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Interop;
using System.Linq;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// Alt+Tab-Fenster des Themes: aero = cascade-flip / shoji = washi room / table = amber ledger.
    /// </summary>
    public sealed class Switcher : Window
    {
        /// <summary>
        /// Theme that decides the layout kind, the font and the colours used by every builder.
        /// </summary>
        private readonly ShellTheme t;
        /// <summary>
        /// Clickable tile or row elements in window order, filled by the Aero, Shoji and Table
        /// builders.
        /// </summary>
        private readonly List<FrameworkElement> cells = new();
        /// <summary>
        /// LiveThumbs built from thumbTargets by the one-shot timer after Loaded; only those
        /// reporting Ok are kept, and all are disposed on Closed.
        /// </summary>
        private readonly List<LiveThumb> thumbs = new();
        /// <summary>
        /// The caller's list, held by reference; index is clamped into it, and every layout indexes
        /// it directly.
        /// </summary>
        private readonly List<WinInfo> wins;
        /// <summary>
        /// Pairs of window and element over which that window's live thumbnail is projected; in
        /// this class only BuildAero adds to it.
        /// </summary>
        private readonly List<(WinInfo w, FrameworkElement target)> thumbTargets = new();
        /// <summary>
        /// Mac icon images in the same order as wins, so MarkSelected can use index directly.
        /// </summary>
        private readonly List<Image> macImgs = new();
        /// <summary>
        /// Assigned by the builder; stays null when the Aero, Shoji or Table builder returns early
        /// for an empty list, which is why every call uses ?.Invoke.
        /// </summary>
        private Action<int, bool> onSelect;
        private int index;
        /// <summary>
        /// Set during the build and read later in SourceInitialized, which is why the builder has
        /// to run inside the constructor.
        /// </summary>
        private bool glass;
        /// <summary>
        /// The single preview thumbnail used by the Table layout; replaced on each selection and
        /// disposed on close.
        /// </summary>
        private LiveThumb selThumb;

        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);
        /// <summary>
        /// Margins of -1 on every side tell DWM to extend the frame over the whole client area.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MARGINS { public int Left, Right, Top, Bottom; }

        /// <summary>
        /// Default easing for Animate when no ease is passed.
        /// </summary>
        private static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };

        private static readonly IEasingFunction Soft = new QuinticEase { EasingMode = EasingMode.EaseOut };

        public event Action Picked;
        /// <summary>
        /// Null for an empty list, because index is 0 even then and wins[0] would throw.
        /// </summary>
        public WinInfo Selected => wins.Count > 0 ? wins[index] : null;
        private static bool De => WinMorph.Core.Loc.De;
        /// <summary>
        /// Picks the German or the English text according to the global Loc.De flag.
        /// </summary>
        private static string L(string de, string en) => De ? de : en;

        /// <summary>
        /// Building, window styling and placement are split across three moments: the constructor
        /// (visual tree), SourceInitialized (native styles on the fresh handle) and Loaded
        /// (placement and thumbnails, once real sizes exist).
        /// </summary>
        public Switcher(ShellTheme theme, List<WinInfo> windows, int start)
        {
            t = theme;
            wins = windows;
            // Clamps start into range. For example, start 5 with 3 windows gives 2, and start -1
            // gives 0; with an empty list Min gives -1 or less and Max lifts it to 0.
            index = Math.Max(0, Math.Min(start, wins.Count - 1));
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // Together with WS_EX_NOACTIVATE below, showing or clicking the overlay does not take
            // activation away from the current window.
            ShowActivated = false;
            UseLayoutRounding = true;
            FontFamily = new FontFamily(t.Font);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            // The builder also sets window properties such as size, SizeToContent, background and
            // glass, so it has to run before the handle is created.
            Content = t.Switch switch
            {
                SwitchKind.Shoji => BuildShoji(),
                SwitchKind.Table => BuildTable(),
                SwitchKind.Mac => BuildMac(),
                _ => BuildAero()
            };
            RenderGuard.Watch(this);

            SourceInitialized += (_, _) =>
            {
                // The handle exists from SourceInitialized on, before the window is first shown.
                IntPtr h = new WindowInteropHelper(this).Handle;
                int x = W32.GetWindowLong(h, W32.GWL_EXSTYLE);
                // WS_EX_TOOLWINDOW keeps the overlay itself out of the taskbar and the system
                // Alt+Tab list; the existing extended bits are kept by OR-ing.
                SetWindowLong(h, W32.GWL_EXSTYLE, x | W32.WS_EX_TOOLWINDOW | W32.WS_EX_NOACTIVATE);
                // Nur Aero bekommt runde DWM-Ecken.
                int corners = t.Switch == SwitchKind.Table || t.Switch == SwitchKind.Shoji || t.Switch == SwitchKind.Mac
                    ? W32.DWMWCP_DONOTROUND : W32.DWMWCP_ROUND;
                // For the Mac layout, the DWM border is switched off so only the drawn glass pane
                // shows.
                if (t.Switch == SwitchKind.Mac)
                {
                    int none = -2;   // DWMWA_COLOR_NONE: kein Fensterrahmen
                    W32.DwmSetWindowAttribute(h, W32.DWMWA_BORDER_COLOR, ref none, 4);
                }
                W32.DwmSetWindowAttribute(h, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
                // Only BuildAero sets glass. It extends the frame over the client area, clears
                // WPF's composition background so DWM can show through, then requests blur through
                // W32.SetBlur.
                if (glass)
                {
                    MARGINS m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                    DwmExtendFrameIntoClientArea(h, ref m);
                    HwndSource.FromHwnd(h).CompositionTarget.BackgroundColor = Colors.Transparent;
                    W32.SetBlur(h, t.Switch == SwitchKind.Shoji ? 4 : 3,   // 4 = Acrylic, 3 = Blur-Behind
                        t.Switch == SwitchKind.Shoji ? 0x66E4ECF2u : 0u);
                }
                // The Table layout gets a thin DWM border in the given COLORREF instead of rounded
                // corners.
                if (t.Switch == SwitchKind.Table)
                {
                    int c = (0x70 << 16) | (0x4A << 8) | 0x1E;   // COLORREF 0x00BBGGRR: #1E4A70
                    W32.DwmSetWindowAttribute(h, W32.DWMWA_BORDER_COLOR, ref c, 4);
                }
            };
            // Place needs ActualWidth and ActualHeight, which are only known after layout, so
            // centering happens here rather than in the constructor.
            Loaded += (_, _) =>
            {
                Place();
                // One-shot timer that creates the live thumbnails after a short delay: 40 ms for
                // Table, 70 ms otherwise.
                var tm = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(t.Switch == SwitchKind.Table ? 40 : 70) };
                tm.Tick += (_, _) =>
                {
                    // Stopping on the first tick makes the timer fire once.
                    tm.Stop();
                    foreach (var (w, tgt) in thumbTargets)
                    {
                        var th = new LiveThumb(this, w.Hwnd, tgt);
                        // A thumbnail that fails (Ok false) is dropped, so the icon drawn beneath
                        // its target stays visible.
                        if (th.Ok) thumbs.Add(th);
                    }
                    // Re-applies the selection now that thumbnails exist; the call right after
                    // tm.Start shows the initial selection without waiting for the timer.
                    onSelect?.Invoke(index, false);
                };
                tm.Start();
                onSelect?.Invoke(index, false);
            };
            // Die LiveThumbs zeigen auf echte Fenster. Schließt das Overlay ohne Pick (Esc,
            // zweiter alt-Druck), blieben ihre DWM-Thumbnails stehen: als echte Geister, auf dem
            // Desktop und über dem nächsten Overlay.
            Closed += (_, _) =>
            {
                // Disposing here removes the DWM thumbnails that point at other windows' handles;
                // the Shoji pic is disposed in its own Closed handler.
                foreach (var th in thumbs) th.Dispose();
                thumbs.Clear();
                selThumb?.Dispose();
            };
        }

        // ====================== mac: icon squircles + app name ==================
        private UIElement BuildMac()
        {
            // A transparent, content-sized window, so its bounds are just the glass pane plus the
            // 30 px outer padding.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            SizeToContent = SizeToContent.WidthAndHeight;
            // MacStyle.Prepare handles placement and background for this layout.
            MacStyle.Prepare(this);    // platzieren + flicker-freier Hintergrund

            // Scale the squircles to how many windows there really are, so the panel always
            // fits the screen instead of running off the edges with a dozen icons.
            var m = W32.Monitor(W32.MonitorAtCursor(), out var dpi);
            // Usable width in device-independent units: 92 % of the work area minus 60. For a 1920
            // px work area at dpi 1.0 that is 1920 * 0.92 - 60 = 1706.4.
            double avail = (m.rcWork.Right - m.rcWork.Left) / dpi * 0.92 - 60;
            // Divides the width among the windows, subtracts 22 for the cell inset and clamps to
            // 40..108. With 1706.4 and 20 windows, floor(85.32) - 22 = 63, so icon is 63 and cell
            // 85; with 10 windows it hits the 108 cap. Max(1, …) avoids dividing by zero for an
            // empty list.
            double icon = Math.Max(40, Math.Min(108, Math.Floor(avail / Math.Max(1, wins.Count)) - 22));
            double cell = icon + 22;

            var grid = new Grid { Margin = new Thickness(11, 11, 11, 6) };
            // Row 0 holds the squircle plates; row 1 is a 28-unit strip for the app name.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cell) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            var plates = new List<Border>();
            macImgs.Clear();

            for (int i = 0; i < wins.Count; i++)
            {
                var w = wins[i];
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cell) });
                var plate = new Border
                {
                    Width = cell, Height = cell,
                    CornerRadius = new CornerRadius(Math.Round(cell * 0.19)),   // squircle = rounded rect
                    Background = Brushes.Transparent
                };
                // The catalog entry only matters for the fallback icon below.
                var entry = AppCatalog.Apps.FirstOrDefault(a => a.Matches(w));

                // Each app gets its own icon; only the real Explorer window looks like Finder (macOS style)
                var img = new Image
                {
                    Source = MacApps.IconOf(w.Hwnd) ?? (w.ExePath != null && System.IO.Path.GetFileName(w.ExePath).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)
                        ? MacStyle.Own("finder") : MacStyle.Tile(entry?.Icon ?? w.Icon)),
                    Width = icon, Height = icon
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);    // gefilterte Verkleinerung, kein Nearest
                plate.Child = img;
                Grid.SetColumn(plate, i);
                grid.Children.Add(plate);
                plates.Add(plate);
                macImgs.Add(img);
                // Clickable sets a hand cursor, so the Arrow assignment has to follow it to take
                // effect.
                Clickable(plate, i);
                plate.Cursor = Cursors.Arrow;
            }
            // Ein App-Name unter der ausgewählten Kachel.
            var name = MacStyle.Text("", 13, MacStyle.Label);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.TextAlignment = TextAlignment.Center;
            name.VerticalAlignment = VerticalAlignment.Top;
            name.Margin = new Thickness(0, 2, 0, 0);
            // A Canvas lets the name be placed by an absolute x through Canvas.SetLeft instead of
            // by column.
            var strip = new Canvas { ClipToBounds = false };    // Name darf über den Rand hinaus
            strip.Children.Add(name);
            Grid.SetRow(strip, 1);
            // Max(1, …) keeps the span valid when there are no windows and hence no columns.
            Grid.SetColumnSpan(strip, Math.Max(1, wins.Count));
            grid.Children.Add(strip);

            // The Mac onSelect is assigned even for an empty list, so it guards on Count itself.
            // It tints only the selected plate, then measures the name with unbounded space so
            // DesiredSize is known before the next layout pass.
            onSelect = (i, anim) =>
            {
                if (wins.Count == 0) return;
                for (int p = 0; p < plates.Count; p++)
                    plates[p].Background = p == i ? Ui.B(0x000000, 30) : Brushes.Transparent;
                name.Text = MacApps.AppName(wins[i]);
                name.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double area = cell * wins.Count;
                // MaxWidth begrenzt auf die Streifenbreite: ein festes Width hätte einen langen
                // PWA-Namen einfach abgeschnitten.
                double w = Math.Min(name.DesiredSize.Width, area);
                name.MaxWidth = area;
                // Centres the name under cell i, clamped to the strip. With cell 130, five windows
                // (area 650) and a 200-wide name, i = 0 gives 65 - 100 = -35, clamped to 0, and i
                // = 4 gives 485, clamped to 450.
                Canvas.SetLeft(name, Math.Max(0, Math.Min(area - w, i * cell + cell / 2 - w / 2)));
            };

            // The pane radius is the plate radius plus the grid's 11-unit margin, so the plates'
            // corners stay concentric with the pane's.
            var pane = MacStyle.Glass(grid, Math.Round(cell * 0.19) + 11,
                Ui.C(0xECECEF, 196));
            var outer = new Border { Child = pane, Padding = new Thickness(30) };
            // A short pop-in of the pane when the window loads.
            Loaded += (_, _) => MacStyle.Pop(pane, new Point(0.5, 0.5), 0.97, 140);
            return outer;
        }

        /// <summary>Echte Markierung: das ausgewählte Icon dimmt, die anderen bleiben.</summary>
        public void MarkSelected()
        {
            // macImgs is empty outside the Mac layout, so the guard also makes this call a no-op
            // there.
            if (index < 0 || index >= macImgs.Count) return;
            // Fades the selected icon to 0.38 over 160 ms and leaves the other icons unchanged.
            macImgs[index].BeginAnimation(OpacityProperty, new DoubleAnimation(0.38, TimeSpan.FromMilliseconds(160)));
        }

        private void Place()
        {
            // Dividing device pixels by dpi converts them to WPF units. For example, a 1920 px
            // work area at dpi 1.25 is 1536 units wide, so an 800-wide window gets Left = 368.
            var m = W32.Monitor(W32.MonitorAtCursor(), out double dpi);
            if (t.Switch == SwitchKind.Shoji) return;   // Screen-Room belegt den Monitor immer ganz
            double wpt = (m.rcWork.Right - m.rcWork.Left) / dpi, hpt = (m.rcWork.Bottom - m.rcWork.Top) / dpi;
            Left = m.rcWork.Left / dpi + (wpt - ActualWidth) / 2;
            // exakt mittig im Arbeitsbereich
            Top = m.rcWork.Top / dpi + (hpt - ActualHeight) / 2;
        }

        /// <summary>
        /// Steps the selection by d and wraps around the list.
        /// </summary>
        public void Move(int d)
        {
            if (wins.Count == 0) return;
            // Adding Count before the modulo keeps a backward step non-negative: with 5 windows,
            // index 0 and d = -1 gives (0 - 1 + 5) % 5 = 4.
            index = (index + d + wins.Count) % wins.Count;
            // Before Loaded the move only updates index; the Loaded handler then applies it
            // without animation.
            if (IsLoaded) onSelect?.Invoke(index, true);
        }

        private void Clickable(FrameworkElement el, int i)
        {
            el.Cursor = Cursors.Hand;
            // A click selects the element and raises Picked at once; the Picked handler is
            // expected to read Selected.
            el.MouseLeftButtonUp += (_, _) => { index = i; Picked?.Invoke(); };
            // Hover selects only when the index actually changes, so resting on a tile does not
            // restart its animations.
            el.MouseEnter += (_, _) => { if (index != i) { index = i; onSelect?.Invoke(i, true); } };
        }

        private void ShowSelectedThumb(FrameworkElement target)
        {
            // The previous preview is always disposed first, so at most one selThumb exists at a
            // time.
            selThumb?.Dispose();
            selThumb = null;
            if (!IsLoaded || wins.Count == 0) return;   // ShowSelectedThumb kommt auch aus dem Konstruktor-onSelect (buildtime)
            // The thumbnail is projected over target, the element that marks where the preview
            // belongs.
            var th = new LiveThumb(this, wins[index].Hwnd, target);
            if (th.Ok) selThumb = th;
        }

        // ====================== animation helpers ======================
        private static void Animate(Animatable target, DependencyProperty p, double to, double ms,
            IEasingFunction ease = null, double? from = null, double delay = 0)
        {
            // Uses ease-out cubic by default, with delay turned into the start time. Without from,
            // the animation starts at the current animated value, so a move that interrupts an
            // earlier one continues smoothly.
            var an = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease ?? Out, BeginTime = TimeSpan.FromMilliseconds(delay) };
            if (from is double f) an.From = f;
            target.BeginAnimation(p, an);
        }
        /// <summary>
        /// Same as above for UIElement targets such as panels and TextBlocks.
        /// </summary>
        private static void Animate(UIElement target, DependencyProperty p, double to, double ms,
            IEasingFunction ease = null, double? from = null, double delay = 0)
        {
            var an = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease ?? Out, BeginTime = TimeSpan.FromMilliseconds(delay) };
            if (from is double f) an.From = f;
            target.BeginAnimation(p, an);
        }

        /// <summary>
        /// Placeholder text used by the Aero layout when the list is empty.
        /// </summary>
        private static UIElement Empty(Color fg, string font) => new TextBlock
        {
            Text = L("Keine offenen Fenster", "No open windows"),
            Foreground = Ui.B(fg), FontSize = 15, FontFamily = new FontFamily(font),
            Margin = new Thickness(48, 28, 48, 28)
        };

        // ====================== aero: cascade-flip (strip runs past the screen edges) ==============
        private UIElement BuildAero()
        {
            // Read later in SourceInitialized to switch on the DWM frame extension and blur.
            glass = true;
            Background = Brushes.Transparent;
            SizeToContent = SizeToContent.WidthAndHeight;
            // At most 7 columns and at least 1. Each cell is 196 x 138, and rows is the rounded-up
            // quotient. For example, 10 windows give 7 columns, 2 rows and a 1372 x 276 strip.
            int cols = Math.Max(1, Math.Min(wins.Count, 7));   // strip reaches past the screen edges

            var panel = new Grid();
            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                    GradientStops = { new GradientStop(Ui.C(0x8CC4EC,120), 0), new GradientStop(Ui.C(0x3A79B4,120), 0.45), new GradientStop(Ui.C(0x1E4F84,150), 1) }
                }
            });
            // diagonal sunbeams behind the content
            var beams = new Canvas { ClipToBounds = true, IsHitTestVisible = false };
            // Five rotated light beams, 210 units apart, each 9 units wider and 4 alpha steps
            // brighter than the previous.
            for (int b = 0; b < 5; b++)
                beams.Children.Add(new Rectangle
                {
                    Width = 46 + b * 9, Height = 900, Fill = new LinearGradientBrush(Ui.C(0xFFFFFF, 0), Ui.C(0xFFFFFF, (byte)(22 + b * 4)), 0),
                    RenderTransform = new RotateTransform(28), Margin = new Thickness(80 + b * 210, -260, 0, 0)
                });
            panel.Children.Add(beams);
            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = Ui.B(0xFFFFFF, 110), BorderThickness = new Thickness(1),
                IsHitTestVisible = false
            });
            panel.Children.Add(new Border    // glass sheen over the top half
            {
                CornerRadius = new CornerRadius(8),
                Background = Ui.V((0.0, Ui.C(0xFFFFFF, 60)), (0.18, Ui.C(0xFFFFFF, 12)), (0.19, Ui.C(0xFFFFFF, 0)), (1.0, Ui.C(0xFFFFFF, 0))),
                IsHitTestVisible = false
            });

            // Returns before onSelect is assigned, so selection calls do nothing in this case.
            if (wins.Count == 0)
            {
                panel.Children.Add(Empty(Ui.C(0xFFFFFF, 255), t.Font));
                return panel;
            }

            var content = new StackPanel { Margin = new Thickness(18, 12, 18, 18) };
            var titleIcon = new Image { Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0) };
            var title = new TextBlock
            {
                Foreground = Ui.B(0xFFFFFF, 255), FontSize = 14.5,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = cols * 196 - 40,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.75 }
            };
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 10) };
            titleLine.Children.Add(titleIcon);
            titleLine.Children.Add(title);
            content.Children.Add(titleLine);

            int rows = (wins.Count + cols - 1) / cols;
            var strip = new Grid { Width = cols * 196, Height = rows * 138 };
            // A single highlight that is moved by a TranslateTransform rather than restyling each
            // cell. It is added first so it sits behind the cells.
            var highl = new Border
            {
                Width = 196, Height = 138, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                CornerRadius = new CornerRadius(5), BorderBrush = Ui.B(0xFFFFFF, 210), BorderThickness = new Thickness(1),
                Background = Ui.V((0.0, Ui.C(0xFFFFFF, 95)), (0.5, Ui.C(0xFFFFFF, 45)), (1.0, Ui.C(0xBFE3FF, 70))),
                Effect = new DropShadowEffect { Color = Ui.C(0xBFE6FF), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 }
            };
            var hlMove = new TranslateTransform();
            highl.RenderTransform = hlMove;
            strip.Children.Add(highl);

            for (int i = 0; i < wins.Count; i++)
            {
                var w = wins[i];
                var cell = new Grid
                {
                    Width = 196, Height = 138, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness((i % cols) * 196, (i / cols) * 138, 0, 0), Background = Brushes.Transparent
                };
                var box = new Grid { Margin = new Thickness(10, 10, 10, 14) };
                box.Children.Add(new Border { Background = Ui.B(0x0A2440, 70), CornerRadius = new CornerRadius(3) });
                box.Children.Add(Ui.Img(w.Icon, 48));
                cell.Children.Add(box);
                var sub = Ui.Img(w.Icon, 22);
                sub.HorizontalAlignment = HorizontalAlignment.Right;
                sub.VerticalAlignment = VerticalAlignment.Bottom;
                sub.Margin = new Thickness(0, 0, 2, 0);
                cell.Children.Add(sub);
                // The inner box becomes the thumbnail target, so a working live thumbnail covers
                // the 48 px icon drawn inside it.
                thumbTargets.Add((w, box));
                Clickable(cell, i);
                cells.Add(cell);
                strip.Children.Add(cell);
            }
            content.Children.Add(strip);
            panel.Children.Add(content);

            onSelect = (i, anim) =>
            {
                // Die Markierung gleitet zur neuen Zelle; beim ersten Aufruf springt sie direkt hin.
                double tx = (i % cols) * 196.0, ty = (i / cols) * 138.0;
                if (anim)
                {
                    Animate(hlMove, TranslateTransform.XProperty, tx, 150);
                    Animate(hlMove, TranslateTransform.YProperty, ty, 150);
                }
                else
                {
                    // Removing the running animations first is required; otherwise their animated
                    // values would override the plain X and Y assignments.
                    hlMove.BeginAnimation(TranslateTransform.XProperty, null);
                    hlMove.BeginAnimation(TranslateTransform.YProperty, null);
                    hlMove.X = tx;
                    hlMove.Y = ty;
                }
                // The title line above the strip follows the selection.
                title.Text = wins[i].Title;
                titleIcon.Source = wins[i].Icon;
            };
            // The panel starts invisible and fades in over 120 ms once loaded.
            panel.Opacity = 0;
            Loaded += (_, _) => Animate(panel, OpacityProperty, 1, 120);
            return panel;
        }

        // ====================== Shoji room mode ======================
        private UIElement BuildShoji()
        {
            // The room covers the entire monitor rectangle rather than the work area, which is why
            // Place returns early for this layout.
            var m = W32.Monitor(W32.MonitorAtCursor(), out double dpi);
            Left = m.rcMonitor.Left / dpi;
            Top = m.rcMonitor.Top / dpi;
            double sw = (m.rcMonitor.Right - m.rcMonitor.Left) / dpi;
            double sh = (m.rcMonitor.Bottom - m.rcMonitor.Top) / dpi;
            Width = sw;
            Height = sh;
            // Die Textur füllt den ganzen Monitor.
            Background = new ImageBrush(ZenStyle.FrostImage) { Stretch = Stretch.Fill };
            var sage = ZenStyle.Ink;
            var gold = ZenStyle.Ink2;

            // root is the absolute-coordinate canvas that every Shoji element is placed on and
            // that Show projects thumbnails onto.
            root = new Canvas { Width = sw, Height = sh, ClipToBounds = true };
            // A mist-coloured veil over the frosted texture.
            root.Children.Add(new Rectangle { Width = sw, Height = sh, Fill = Ui.B(Ui.A(ZenStyle.Mist, 105)) });

            // Ringe hinter dem Fokus.
            rings = new Grid { Width = sw, Height = sh, IsHitTestVisible = false };
            root.Children.Add(rings);

            // With no windows only a note is shown and onSelect stays null.
            if (wins.Count == 0)
            {
                var empty = ZenStyle.Text(L("Keine offenen Fenster", "No open windows"), 22, sage, FontWeights.SemiBold);
                root.Children.Add(Place(empty, sw / 2 - 140, sh * 0.45));
                return root;
            }

            // Fokusbild oben mittig.
            double rmax = Math.Round(Math.Min(sw * 0.58, 1120));
            double rmax2 = Math.Round(Math.Min(sh * 0.56, rmax * 0.6));
            double fx = Math.Round((sw - rmax) / 2), fy = Math.Round(sh * 0.10);

            // The frame is 28 units larger than the image rectangle and is placed 14 units up and
            // left, leaving a 14-unit mat around the picture.
            var frame = new Border
            {
                Width = rmax + 28, Height = rmax2 + 28, CornerRadius = new CornerRadius(26),
                Background = Ui.B(0xFFFFFF, 120),
                BorderBrush = new LinearGradientBrush(Ui.C(0xFFFFFF, 235), Ui.C(0xFFFFFF, 110), 90),
                BorderThickness = new Thickness(1.2),
                Effect = new DropShadowEffect { Color = ZenStyle.PondDeep, BlurRadius = 50, ShadowDepth = 14, Direction = 270, Opacity = 0.25 }
            };
            root.Children.Add(Place(frame, fx - 14, fy - 14));

            // Fallback für Apps ohne DWM-Thumbnail: das App-Icon in der Mitte des Rahmens.
            roomIcon = new Image { Width = 128, Height = 128, Opacity = 0.9 };
            root.Children.Add(Place(roomIcon, fx + (rmax - 128) / 2, fy + (rmax2 - 128) / 2));

            // Der Rahmen gleitet von unten ein und blendet auf.
            var rt = new TranslateTransform { Y = 16 };
            frame.RenderTransform = rt;
            frame.Opacity = 0;
            // The frame rises 16 units over 520 ms while fading in over 320 ms.
            Animate(rt, TranslateTransform.YProperty, 0, 520, ZenStyle.Surface);
            Animate(frame, OpacityProperty, 1, 320, ZenStyle.Surface);

            title = new TextBlock
            {
                Foreground = Ui.B(sage), FontFamily = ZenStyle.Family, FontSize = 26, FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Width = rmax
            };
            app = new TextBlock { Foreground = Ui.B(gold), FontFamily = ZenStyle.Family, FontSize = 14, TextAlignment = TextAlignment.Center, Width = rmax };
            titleMove = new TranslateTransform();
            title.RenderTransform = titleMove;
            // Title and app name sit 36 and 74 units below the image rectangle.
            root.Children.Add(Place(title, fx, fy + rmax2 + 14 + 22));
            root.Children.Add(Place(app, fx, fy + rmax2 + 14 + 60));

            // Reihe runder Kacheln unter dem Bild; der Fokus hebt sich ab.
            max = Math.Min(wins.Count, 14);
            double rowW = max * 66 + (max - 1) * 18;
            rx = (sw - rowW) / 2; ry = fy + rmax2 + 14 + 112;

            lifts = new List<TranslateTransform>();
            halos = new List<Ellipse>();
            for (int i = 0; i < max; i++)
            {
                var w = wins[i];
                var cell = new Grid { Width = 66, Height = 66, Background = Brushes.Transparent };
                var halo = new Ellipse { Stroke = Ui.B(ZenStyle.Koi), StrokeThickness = 3, Opacity = 0, Margin = new Thickness(-5) };
                cell.Children.Add(halo);
                cell.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(33),
                    Background = Ui.B(0xFFFFFF, 185),
                    BorderBrush = Ui.B(0xFFFFFF, 240), BorderThickness = new Thickness(1),
                    Effect = new DropShadowEffect { Color = ZenStyle.PondDeep, BlurRadius = 14, ShadowDepth = 4, Direction = 270, Opacity = 0.2 }
                });
                // Without an icon the tile shows one letter from Initial. Child 2 is that icon or
                // letter, after the halo and the plate, and it is centred.
                cell.Children.Add(w.Icon != null
                    ? (UIElement)Ui.Img(w.Icon, 34)
                    : ZenStyle.Text(Initial(w), 22, ZenStyle.Pond, FontWeights.SemiBold));
                ((FrameworkElement)cell.Children[2]).HorizontalAlignment = HorizontalAlignment.Center;
                // Tiles start 22 units low and transparent, then rise and fade in.
                var lift = new TranslateTransform { Y = 22 };
                cell.RenderTransform = lift;
                cell.Opacity = 0;
                Clickable(cell, i);
                lifts.Add(lift);
                halos.Add(halo);
                cells.Add(cell);
                root.Children.Add(Place(cell, rx + i * 84, ry));
                // Gestaffelt von links einblenden.
                double delay = 60 + i * Math.Max(16, 40 - i * 3);
                Animate(lift, TranslateTransform.YProperty, 0, 520, ZenStyle.Surface, null, delay);
                Animate(cell, OpacityProperty, 1, 280, ZenStyle.Surface, null, delay);
            }
            // Shows how many windows have no tile, to the right of the row.
            if (wins.Count > max)
                root.Children.Add(Place(ZenStyle.Text("+" + (wins.Count - max), 15, gold, FontWeights.SemiBold), rx + rowW + 20, ry + 33 - 10));

            // Resets the cross-fade state; shown = -1 tells the first onSelect call to show its
            // image immediately.
            pic = null;      // LiveThumb über das Bild-Rechteck projizieren
            shown = -1;
            last = -1;
            alpha = 0;       // Füllstand der aktuellen Einblendung
            goal = 1;        // 1 = das Bild soll dasein, 0 = es soll verschwinden
            running = false;

            // Image rectangle in canvas units; LiveThumb.Place projects into it.
            frameRect = new Rect(fx, fy, rmax, rmax2);
            Closed += (_, _) =>
            {
                // Unhooks the per-frame handler so it does not keep running after the window is
                // closed.
                CompositionTarget.Rendering -= Tick;
                pic?.Dispose();
            };

            // Two independent parts. First, the raised tile and halo follow i, skipped for indices
            // at or beyond max, which have no tile. Second, the image cross-fade is driven by goal
            // and alpha in Tick.
            onSelect = (i, anim) =>
            {
                if (i != last)
                {
                    if (last >= 0 && last < max)
                    {
                        Animate(lifts[last], TranslateTransform.YProperty, 0, 320, ZenStyle.Surface);
                        Animate(halos[last], OpacityProperty, 0, 200);
                    }
                    if (i < max)
                    {
                        Animate(lifts[i], TranslateTransform.YProperty, -10, 360, ZenStyle.Surface);
                        Animate(halos[i], OpacityProperty, 1, 160);
                        var (cx, cy) = (rx + i * 84 + 33.0, ry + 33.0 - 10);
                        ZenStyle.Rings(rings, new Point(cx, cy), Ui.A(ZenStyle.Koi, 200), 2, 120);
                    }
                    last = i;
                }
                if (i != shown)
                {
                    if (shown < 0)
                    {
                        // Beim Öffnen sofort das erste Bild setzen und einblenden
                        Show(i);
                        alpha = 0;
                        goal = 1;
                    }
                    else
                    {
                        // A later change only fades out. Tick shows the current index once alpha
                        // reaches 0, so quick moves during the fade-out land on the final
                        // selection.
                        goal = 0;            // erst ausblenden, dann die neue Seite
                    }
                    StartTick();
                }
                else if (alpha < 1)
                {
                    // Gleiches Bild, aber noch nicht voll eingeblendet: wieder aufs Ziel laufen.
                    goal = 1;
                    StartTick();
                }
            };
            return root;
        }

        // Zustand des Shoji-Raums.
        private int shown, last, max;
        private LiveThumb pic;
        private double rx, ry;
        private Canvas root;
        private Image roomIcon;
        private Rect frameRect;
        private TextBlock title, app;
        private TranslateTransform titleMove;
        private Grid rings;
        private List<TranslateTransform> lifts;
        private List<Ellipse> halos;

        /// <summary>
        /// alpha is fade progress from 0 to 1; goal is the value Tick steers it toward.
        /// </summary>
        private double goal, alpha;
        /// <summary>
        /// True while Tick is attached to CompositionTarget.Rendering, so it is never attached
        /// twice.
        /// </summary>
        private bool running;

        /// <summary>
        /// Replaces the framed image. The old thumbnail is disposed first, the new one is created
        /// on root, and the title text is re-animated up from 8 units lower.
        /// </summary>
        private void Show(int i)
        {
            shown = i;
            pic?.Dispose();
            pic = null;
            roomIcon.Source = wins[i].Icon;
            var th = new LiveThumb(this, wins[i].Hwnd, root);
            if (th.Ok)
            {
                pic = th;
                // Unsichtbar platzieren; der Tick blendet ein.
                pic.Place(frameRect, 1, 0);
            }
            // The icon fallback is hidden whenever a thumbnail exists, even while that thumbnail
            // is still at zero opacity.
            roomIcon.Visibility = pic != null ? Visibility.Hidden : Visibility.Visible;
            title.Text = wins[i].Title;
            app.Text = wins[i].AppName;
            Animate(title, OpacityProperty, 1, 380, ZenStyle.Surface, from: 0);
            Animate(titleMove, TranslateTransform.YProperty, 0, 460, ZenStyle.Surface, from: 8);
        }

        /// <summary>Jede Stufe des Wechsels auf den Frame-Takt gelegt.</summary>
        private void Tick(object sender, EventArgs e)
        {
            // The step is fixed per frame, assuming 60 frames per second. Fading out moves 1 /
            // 0.09 / 60 ≈ 0.185 per frame, about 6 frames; fading in moves 5 / 60 ≈ 0.083, 12
            // frames.
            double spd = goal < alpha ? 1.0 / 0.09 : 5.0;   // 90 / 200 ms
            alpha += Math.Sign(goal - alpha) * spd / 60;
            // Only at full fade-out is the new window swapped in; then the fade turns around.
            if (goal == 0 && alpha <= 0)
            {
                // Ganz ausgeblendet: jetzt die neue Seite ansetzen und wieder einblenden.
                alpha = 0;
                if (shown != index) Show(index);
                goal = 1;
            }
            alpha = Math.Max(0, Math.Min(1, alpha));
            // Kubisches Ease-Out.
            double k = 1 - Math.Pow(1 - alpha, 3);
            pic?.Place(frameRect, 1, (byte)Math.Round(255 * k));
            roomIcon.Opacity = 0.9 * k;
            // Detaches itself once fully faded in, so no per-frame work runs while idle.
            if (goal == 1 && alpha >= 1)
            {
                CompositionTarget.Rendering -= Tick;
                running = false;
            }
        }

        private void StartTick()
        {
            if (!running)
            {
                running = true;
                CompositionTarget.Rendering += Tick;
            }
        }

        /// <summary>
        /// Returns the first letter or digit of the app name (or the title if that is null),
        /// upper-cased. For example, "  7-Zip" gives "7"; a string with neither gives "·".
        /// </summary>
        private static string Initial(WinInfo w)
        {
            string s = w.AppName ?? w.Title ?? "?";
            for (int i = 0; i < s.Length; i++)
                if (char.IsLetterOrDigit(s[i])) return char.ToUpperInvariant(s[i]).ToString();
            return "·";
        }
        /// <summary>
        /// Sets the canvas position and returns the same element, so it can be used inline inside
        /// Children.Add.
        /// </summary>
        private static UIElement Place(UIElement el, double x, double y)
        {
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);
            return el;
        }

        // ====================== Table mode ======================
        private UIElement BuildTable()
        {
            // An opaque black window with no glass; SourceInitialized adds the coloured DWM
            // border.
            Background = Ui.B(0x000000);
            SizeToContent = SizeToContent.WidthAndHeight;
            var mono = new FontFamily("Consolas");
            var fg = t.MenuFg;
            var dim = t.BarFgDim;
            var acc = t.Accent;

            // Local helper for monospaced text; every piece of text in this layout uses it.
            TextBlock Mono(string s, Color c, double size = 13.5, FontWeight? wgt = null) => new TextBlock
            {
                Text = s, Foreground = Ui.B(c), FontFamily = mono, FontSize = size,
                FontWeight = wgt ?? FontWeights.Normal
            };

            var outer = new Grid { Margin = new Thickness(0) };
            // The 9-unit top and bottom margins let the header and footer, drawn later over a
            // black background, cover part of the frame's top and bottom lines.
            var frame = new Border
            {
                BorderBrush = Ui.B(Ui.A(acc,170)), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 9, 0, 9), Padding = new Thickness(14, 16, 14, 14)
            };
            outer.Children.Add(frame);

            var head = new StackPanel { Orientation = Orientation.Horizontal, Background = Ui.B(0x000000), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            head.Children.Add(Mono(" alt+tab ", Ui.C(0x000000), 13, FontWeights.Bold));
            ((TextBlock)head.Children[0]).Background = Ui.B(acc);
            // The window count and the clock time are taken once at build time and are not updated
            // afterwards.
            head.Children.Add(Mono("  " + wins.Count + L(" fenster ", " windows ") + "· " + DateTime.Now.ToString("HH:mm:ss") + " ", dim, 13));
            outer.Children.Add(head);
            var foot = Mono(L(" tab/⇧tab · ←→↑↓ · esc abbrechen · alt loslassen = wechseln ", " tab/⇧tab · ←→↑↓ · esc cancel · release alt = switch "), dim, 12);
            foot.Background = Ui.B(0x000000);
            foot.HorizontalAlignment = HorizontalAlignment.Right;
            foot.VerticalAlignment = VerticalAlignment.Bottom;
            foot.Margin = new Thickness(0, 0, 14, 0);
            outer.Children.Add(foot);

            // With an empty list only the message is shown and onSelect stays null.
            if (wins.Count == 0)
            {
                frame.Child = Mono(L("$ keine offenen fenster", "$ no open windows"), fg, 14);
                return outer;
            }

            var cols = new Grid();
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(640) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            frame.Child = cols;

            var listPanel = new StackPanel();
            listPanel.Children.Add(Mono(L("   #  PID     PROZESS          RAM     TITEL", "   #  PID     PROCESS          MEM     TITLE"), dim, 13));
            listPanel.Children.Add(new Border { Height = 1, Background = Ui.B(Ui.A(acc,70)), Margin = new Thickness(0, 4, 0, 4) });

            var rows = new List<(Border bg, TextBlock name, TextBlock cur)>();
            // At most 18 rows. A selected index at 18 or beyond highlights no row, but onSelect
            // still updates the preview for it.
            int count = Math.Min(wins.Count, 18);
            for (int i = 0; i < count; i++)
            {
                var w = wins[i];
                // Looks up the owning process id of each window, which drives both the PID column
                // and the memory lookup.
                W32.GetWindowThreadProcessId(w.Hwnd, out uint pid);
                string proc = (w.ExePath != null ? System.IO.Path.GetFileNameWithoutExtension(w.ExePath) : "?").ToLowerInvariant();
                // Truncated to 15 characters so the 16-wide process column stays aligned.
                if (proc.Length > 15) proc = proc.Substring(0, 15);
                string ram = "    ?";
                // The process may have exited or deny access; any exception leaves the memory
                // column as "?".
                try
                {
                    using var pr = Process.GetProcessById((int)pid);
                    ram = Bytes(pr.WorkingSet64);
                }
                catch { }

                // Fixed-width columns: number right-aligned to 2, PID padded to 7, process to 16,
                // memory right-aligned to 6, then the title. For example: " 3  4120    notepad
                // 12M  Untitled".
                var name = Mono(" " + (i + 1).ToString().PadLeft(2) + "  " + pid.ToString().PadRight(7) + " " + proc.PadRight(16) + " " + ram.PadLeft(6) + "  " + w.Title, fg, 14);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                // The block cursor is black on the accent background of the selected row; the
                // blink timer toggles it.
                var cur = Mono("▌", Ui.C(0x000000), 14);
                var row = new DockPanel();
                DockPanel.SetDock(cur, Dock.Left);
                row.Children.Add(cur);
                row.Children.Add(name);
                var bg = new Border { Child = row, Padding = new Thickness(0, 2, 6, 2), Background = Brushes.Transparent };
                Clickable(bg, i);
                rows.Add((bg, name, cur));
                cells.Add(bg);
                listPanel.Children.Add(bg);
                // Zeilen erscheinen gestaffelt
                bg.Opacity = 0;
                // A zero-length jump to 1 that starts i * 11 ms late, so rows pop in one after
                // another; row 18 appears at 187 ms.
                bg.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.Zero)
                { BeginTime = TimeSpan.FromMilliseconds(i * 11) });
            }
            if (wins.Count > count) listPanel.Children.Add(Mono("   … +" + (wins.Count - count), dim, 13));
            cols.Children.Add(listPanel);

            var side = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
            Grid.SetColumn(side, 1);
            var label = Mono("", dim, 12.5);
            side.Children.Add(label);
            // A 440 x 276 preview box. target, inset 6 units, receives selThumb, and noPic shows
            // through when there is none.
            var pframe = new Grid { Width = 440, Height = 276, Margin = new Thickness(0, 6, 0, 0) };
            pframe.Children.Add(new Border { BorderBrush = Ui.B(Ui.A(acc,120)), BorderThickness = new Thickness(1), Background = Ui.B(Ui.A(acc,10)) });
            var noPic = Mono(L("[ keine vorschau ]", "[ no preview ]"), dim, 13);
            noPic.HorizontalAlignment = HorizontalAlignment.Center;
            noPic.VerticalAlignment = VerticalAlignment.Center;
            pframe.Children.Add(noPic);
            var target = new Border { Margin = new Thickness(6) };
            pframe.Children.Add(target);
            side.Children.Add(pframe);
            var meta = Mono("", dim, 12.5);
            meta.Margin = new Thickness(0, 6, 0, 0);
            side.Children.Add(meta);
            cols.Children.Add(side);

            var blink = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
            int sel = -1; bool on = true;
            // Every 530 ms the cursor of the selected row alternates between black and the accent
            // colour.
            blink.Tick += (_, _) => { on = !on; if (sel >= 0 && sel < rows.Count) rows[sel].cur.Foreground = Ui.B(on ? Ui.C(0x000000) : acc); };
            Loaded += (s2, e) => blink.Start();
            Closed += (s2, e) => blink.Stop();

            // Restyles every row on each call rather than only the old and new ones, so hover,
            // keys and the initial call all end in the same state.
            onSelect = (i, anim) =>
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    bool s = r == i;
                    rows[r].bg.Background = s ? Ui.B(acc) : Brushes.Transparent;
                    rows[r].name.Foreground = Ui.B(s ? Ui.C(0x000000) : fg);
                    rows[r].name.FontWeight = s ? FontWeights.Bold : FontWeights.Normal;
                    rows[r].cur.Foreground = Ui.B(s ? Ui.C(0x000000) : Ui.C(0x000000,0));
                }
                sel = i;
                var w = wins[i];
                label.Text = "preview :: " + (w.ExePath != null ? System.IO.Path.GetFileName(w.ExePath).ToLowerInvariant() : "?");
                // The handle is printed as at least 8 hex digits, with a note when the window is
                // minimised.
                meta.Text = "hwnd 0x" + ((long)w.Hwnd).ToString("X8") + (w.Minimized ? L("  · minimiert", "  · minimised") : "");
                // Before Loaded this returns without a preview, so noPic shows until the Loaded
                // handler calls onSelect again.
                ShowSelectedThumb(target);
                noPic.Visibility = selThumb == null ? Visibility.Visible : Visibility.Collapsed;
            };
            return outer;
        }

        /// <summary>
        /// Below 1 GiB, shifting by 20 gives whole MiB, rounded down: 734003200 bytes becomes
        /// "700M". At or above, it gives GiB with one decimal in the current culture: 1610612736
        /// becomes "1.5G", or "1,5G" under a German culture.
        /// </summary>
        private static string Bytes(long b) => b < 1024L << 20
            ? (b >> 20) + "M"
            : (b / (double)(1L << 30)).ToString("0.0") + "G";
    }
}
