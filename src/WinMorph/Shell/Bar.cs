using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// Vorschau beim Überfahren einer Leisten-Schaltfläche: je Fenster Titel, Schließen-Knopf
    /// und eine DWM-Live-Miniatur. Öffnet verzögert, schließt kurz nach dem Verlassen.
    /// </summary>
    public sealed class HoverPreview : Window
    {
        private static HoverPreview current;
        private static DispatcherTimer openTimer, closeTimer;
        private static FrameworkElement pendingAnchor;
        private readonly List<LiveThumb> thumbs = new List<LiveThumb>();
        private readonly List<(IntPtr hwnd, FrameworkElement target)> targets = new List<(IntPtr, FrameworkElement)>();
        private bool over;

        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);

        public static void Hover(ShellTheme t, FrameworkElement anchor, Func<List<WinInfo>> wins, Action<WinInfo> activate)
        {
            closeTimer?.Stop();
            pendingAnchor = anchor;
            openTimer?.Stop();
            openTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(current != null ? 60 : 420) };
            openTimer.Tick += (s, e) =>
            {
                openTimer.Stop();
                if (pendingAnchor != anchor || !anchor.IsMouseOver) return;
                var list = wins();
                if (list.Count == 0) return;
                current?.Close();
                current = new HoverPreview(t, anchor, list, activate);
                current.Show();
            };
            openTimer.Start();
        }
        public static void Leave()
        {
            openTimer?.Stop();
            pendingAnchor = null;
            ScheduleClose();
        }
        public static void CloseNow()
        {
            openTimer?.Stop();
            closeTimer?.Stop();
            current?.Close();
            current = null;
        }
        private static void ScheduleClose()
        {
            closeTimer?.Stop();
            closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            closeTimer.Tick += (s, e) =>
            {
                closeTimer.Stop();
                if (current != null && !current.over && pendingAnchor == null) { current.Close(); current = null; }
            };
            closeTimer.Start();
        }

        private HoverPreview(ShellTheme t, FrameworkElement anchor, List<WinInfo> wins, Action<WinInfo> activate)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;

            bool term = t.Btn == BtnStyle.Text, zen = t.Id == "zen";
            var bg = System.Windows.Media.Color.FromRgb(t.MenuBg.R, t.MenuBg.G, t.MenuBg.B);
            if (t.Menu == MenuKind.Seven) bg = Ui.C(0x1E3350);
            var ink = bg.R + bg.G + bg.B > 380 ? Ui.C(0x1E1E1E) : Ui.C(0xF2F2F2); // Schrift im echten Kontrast zum Menü
            if (zen) ink = ZenStyle.Ink;
            Background = Ui.B(bg);
            FontFamily = new FontFamily(t.Font);

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(6) };
            foreach (var w in wins.Take(5))
            {
                var withclose = new DockPanel { Margin = new Thickness(2, 0, 2, 6) };
                var close = Ui.Click(term ? new TextBlock { Text = "[x]", Foreground = Ui.B(ink), FontFamily = new FontFamily("Consolas") }
                                          : Ui.Glyph("\uE711", 10, ink),
                    () => { W32.Close(w.Hwnd); CloseNow(); },
                    term ? Ui.A(t.Accent, 80) : zen ? Ui.A(ZenStyle.Momiji, 200) : Ui.C(0xE81123),
                    radius: new CornerRadius(term ? 0.0 : zen ? 10 : 3), padding: new Thickness(5, 3, 5, 3));
                DockPanel.SetDock(close, Dock.Right);
                withclose.Children.Add(close);
                var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                if (!term) head.Children.Add(Ui.Img(w.Icon, 16));
                head.Children.Add(new TextBlock { Text = w.Title, Foreground = Ui.B(ink), FontFamily = new FontFamily(t.Font),
                    FontSize = zen ? 12.5 : 12, Margin = new Thickness(6, 0, 0, 0), MaxWidth = 170,
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                withclose.Children.Add(head);

                var thumb = new Grid { Width = 220, Height = 128 };
                if (term) thumb.Children.Add(new TextBlock { Text = Loc.De ? "minimiert" : "minimised",
                    Foreground = Ui.B(Ui.A(ink, 140)), FontFamily = new FontFamily("Consolas"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                else thumb.Children.Add(Ui.Img(w.Icon, 40));

                var card = Ui.Click(new StackPanel { Children = { withclose, thumb } },
                    () => { activate(w); CloseNow(); },
                    zen ? Ui.C(0xFFFFFF, 140) : Ui.A(t.Accent, (byte)(term ? 40 : 70)),
                    radius: new CornerRadius(term ? 0.0 : zen ? 16 : 8), padding: new Thickness(8));
                card.Margin = new Thickness(2);
                row.Children.Add(card);
                targets.Add((w.Hwnd, thumb));
            }
            Content = term ? (UIElement)new Border { Child = row, BorderBrush = Ui.B(Ui.C(0x808080, 70)), BorderThickness = new Thickness(1) }
                           : zen ? ZenStyle.Pane(row, 0, 150) : (UIElement)row;
            if (zen) Background = Ui.B(ZenStyle.Mist);
            if (term) { Background = Ui.B(0x000000); FontFamily = new FontFamily("Consolas"); }

            RenderGuard.Watch(this);
            MouseEnter += (s, e) => { over = true; closeTimer?.Stop(); };
            MouseLeave += (s, e) => { over = false; ScheduleClose(); };
            SourceInitialized += (s, e) =>
            {
                // aus Alt-Tab raus, nicht aktivierend; Ecken je nach Thema rund oder eckig
                var h = new WindowInteropHelper(this).Handle;
                var ex = W32.GetWindowLong(h, W32.GWL_EXSTYLE);
                SetWindowLong(h, W32.GWL_EXSTYLE, ex | W32.WS_EX_TOOLWINDOW | W32.WS_EX_NOACTIVATE);
                int sq = !term && !(t.Frame?.Square ?? false) ? W32.DWMWCP_ROUND : W32.DWMWCP_DONOTROUND;
                W32.DwmSetWindowAttribute(h, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref sq, sizeof(int));
            };
            Loaded += (s, e) =>
            {
                Place(anchor);
                foreach (var (hwnd, target) in targets)
                {
                    var th = new LiveThumb(this, hwnd, target);
                    if (th.Ok) thumbs.Add(th);
                }
            };
            Closed += (s, e) => { foreach (var th in thumbs) th.Dispose(); thumbs.Clear(); };
        }

        private void Place(FrameworkElement anchor)
        {
            var bar = Window.GetWindow(anchor);
            if (bar == null) return;
            // DIPs, nicht Pixel
            double dpi = (PresentationSource.FromVisual(anchor)?.CompositionTarget.TransformToDevice.M11) ?? 1.0;
            var ap = anchor.PointToScreen(new Point(0, 0));
            double ax = ap.X / dpi, ay = ap.Y / dpi, aw = anchor.ActualWidth, ah = anchor.ActualHeight;
            var edge = bar is BarWindow b ? b.Edge : Edge.Bottom;
            double l, r, t, bm;
            var mon = W32.Monitor(W32.MonitorFromPoint(new W32.POINT { X = (int)ap.X, Y = (int)ap.Y }, W32.MONITOR_DEFAULTTONEAREST), out _);
            l = mon.rcMonitor.Left / dpi; r = mon.rcMonitor.Right / dpi; t = mon.rcMonitor.Top / dpi; bm = mon.rcMonitor.Bottom / dpi;
            double x, y;
            if (edge == Edge.Left) { x = ax + aw + 6; y = ay + ah / 2 - ActualHeight / 2; }
            else if (edge == Edge.Top) { x = ax + aw / 2 - ActualWidth / 2; y = ay + ah + 6; }
            else { x = ax + aw / 2 - ActualWidth / 2; y = ay - ActualHeight - 8; }
            Left = Math.Max(l + 4, Math.Min(x, r - ActualWidth - 4));
            Top = Math.Max(t + 4, Math.Min(y, bm - ActualHeight - 4));
        }
    }

    /// <summary>DWM-Live-Miniatur eines Fensters, ausgerichtet auf ein Element
    /// im Host-Fenster.</summary>
    internal sealed class LiveThumb : IDisposable
    {
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private IntPtr thumb;
        private readonly IntPtr source;
        private readonly Window host;
        private readonly FrameworkElement target;
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out W32.RECT r);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out W32.RECT r, int size);

        public LiveThumb(Window host, IntPtr source, FrameworkElement target)
        {
            this.host = host;
            this.target = target;
            this.source = source;
            var h = new WindowInteropHelper(host).Handle;
            if (h != IntPtr.Zero && W32.DwmRegisterThumbnail(h, source, out thumb) == 0)
                Update();
            else
                thumb = IntPtr.Zero;
        }
        public bool Ok => thumb != IntPtr.Zero;
        public void Update()
        {
            if (thumb == IntPtr.Zero || !target.IsLoaded) return;
            var src = PresentationSource.FromVisual(host);
            if (src == null) return;
            double dpi = src.CompositionTarget.TransformToDevice.M11;
            Point p;
            try { p = target.TransformToAncestor(host).Transform(new Point(0, 0)); }
            catch { return; }
            double w = target.ActualWidth, h = target.ActualHeight;

            // Seitenverhältnis der Quelle beibehalten, im Zielbereich zentriert.
            W32.DwmQueryThumbnailSourceSize(thumb, out var sz);
            if (sz.cx > 0 && sz.cy > 0)
            {
                double s = Math.Min(w / sz.cx, h / sz.cy);
                double dw = sz.cx * s, dh = sz.cy * s;
                p.X += (w - dw) / 2; p.Y += (h - dh) / 2;
                w = dw; h = dh;
            }

            var props = new W32.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = W32.DWM_TNP_RECTDESTINATION | W32.DWM_TNP_OPACITY | W32.DWM_TNP_VISIBLE | W32.DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new W32.RECT
                {
                    Left = (int)(p.X * dpi), Top = (int)(p.Y * dpi),
                    Right = (int)((p.X + w) * dpi), Bottom = (int)((p.Y + h) * dpi)
                },
                opacity = 255, fVisible = 1, fSourceClientAreaOnly = 0
            };
            W32.DwmUpdateThumbnailProperties(thumb, ref props);
        }
        /// <summary>Platziert die Miniatur im Rechteck r (DIPs); reveal öffnet sie
        /// von der Mitte aus, opacity blendet sie ein.</summary>
        public void Place(Rect r, double reveal = 1, byte opacity = 255)
        {
            if (thumb == IntPtr.Zero) return;
            var src0 = PresentationSource.FromVisual(host);
            if (src0 == null) return;
            double dpi = src0.CompositionTarget.TransformToDevice.M11;
            // Unsichtbaren Fensterrand (Schatten) aus der Quelle herausschneiden:
            // Abstand zwischen Fensterrechteck und erweiterten Rahmengrenzen, auf die Quellgröße skaliert.
            W32.DwmQueryThumbnailSourceSize(thumb, out var s);
            if (s.cx <= 0 || s.cy <= 0) return;
            double sl = 0, st = 0, sr = s.cx, sb = s.cy;
            if (!IsIconic(source) && GetWindowRect(source, out var wr)
                && DwmGetWindowAttribute(source, DWMWA_EXTENDED_FRAME_BOUNDS, out var fr, Marshal.SizeOf<W32.RECT>()) == 0
                && wr.Right > wr.Left)
            {
                double k = (double)s.cx / (wr.Right - wr.Left);
                sl = Math.Max(0, (fr.Left - wr.Left) * k);
                st = Math.Max(0, (fr.Top - wr.Top) * k);
                sr = Math.Min(s.cx, s.cx - (wr.Right - fr.Right) * k);
                sb = Math.Min(s.cy, s.cy - (wr.Bottom - fr.Bottom) * k);
            }
            double tw = sr - sl, th = sb - st;
            if (tw <= 1 || th <= 1) return;

            // Anpassen innerhalb des Ziels, zentriert
            double f = Math.Min(r.Width / tw, r.Height / th);
            double dw = tw * f, dh = th * f;
            double x = r.X + (r.Width - dw) / 2;
            double y = r.Y + (r.Height - dh) / 2;

            // Enthüllen: von der Mitte nach außen, bei reveal=0 ganz zusammengefaltet
            reveal = Math.Max(0, Math.Min(1, reveal));
            double cLeft = r.X + r.Width / 2 * (1 - reveal);
            double cRight = r.Right - r.Width / 2 * (1 - reveal);
            double left = Math.Max(x, cLeft), right = Math.Min(x + dw, cRight);
            bool vis = right - left > 0.5;

            var p = new W32.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = W32.DWM_TNP_RECTDESTINATION | W32.DWM_TNP_RECTSOURCE | W32.DWM_TNP_OPACITY | W32.DWM_TNP_VISIBLE | W32.DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new W32.RECT
                {
                    Left = (int)Math.Round(left * dpi), Top = (int)Math.Round(y * dpi),
                    Right = (int)Math.Round(right * dpi), Bottom = (int)Math.Round((y + dh) * dpi)
                },
                rcSource = new W32.RECT
                {
                    Left = (int)Math.Round(sl + (left - x) / f), Top = (int)Math.Round(st),
                    Right = (int)Math.Round(sl + (right - x) / f), Bottom = (int)Math.Round(sb)
                },
                opacity = opacity, fVisible = vis && opacity > 0 ? 1 : 0, fSourceClientAreaOnly = 0
            };
            W32.DwmUpdateThumbnailProperties(thumb, ref p);
        }
        public void Dispose()
        {
            if (thumb != IntPtr.Zero) W32.DwmUnregisterThumbnail(thumb);
            thumb = IntPtr.Zero;
        }
    }
}
