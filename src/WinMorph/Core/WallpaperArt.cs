using System;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinMorph.Shell;

namespace WinMorph.Core
{
    // the still wallpaper of each look, drawn with WPF into a bitmap
    public static class WallpaperArt
    {
        // bump when a drawing changes, so cached files are drawn again
        private const int Version = 1;

        // light ribbons of the aero wallpaper: left edge, two bezier controls, right edge,
        // thickness (all shares of H), colour, alpha
        private static readonly (double y0, double c1, double c2, double y1, double t, uint rgb, byte a)[] Ribbons =
        {
            (0.30, 0.10, 0.55, 0.20, 0.05, 0xFFFFFF, 30),
            (0.78, 0.55, 0.95, 0.62, 0.10, 0xFFFFFF, 50),
            (0.86, 0.70, 0.98, 0.70, 0.07, 0x37B4F2, 90),
            (0.95, 0.80, 1.02, 0.80, 0.09, 0x7ED957, 70),
        };

        /// <summary>The look's wallpaper at w x h, frozen. detail: false is a fast draft.
        /// Never throws: on failure a plain picture in the accent colour.</summary>
        public static BitmapSource Render(Preset p, int w, int h, bool detail = true)
        {
            // Clamp to at least one pixel, because RenderTargetBitmap and BitmapSource.Create
            // reject sizes of zero or below.
            w = Math.Max(1, w); h = Math.Max(1, h);
            // Any failure ends in the plain fallback below, including one rethrown from the STA
            // helper thread.
            try { return Sta(() => Draw(p, w, h, detail)); }
            catch { return Plain(p?.Accent ?? Colors.Black, w, h); }
        }

        /// <summary>PNG of the wallpaper at the primary monitor's size, cached in the data folder.
        /// The path changes only when the picture does (size, look, hacker colour for Matrix).</summary>
        public static string RenderForScreen(Preset p)
        {
            // The cache name uses the whole monitor rectangle rather than the work area, so the
            // picture also covers the area under the taskbar.
            var m = W32.PrimaryMonitor(out _).rcMonitor;
            int bw = m.Right - m.Left, bh = m.Bottom - m.Top;
            // For example, a 1920 x 1080 monitor gives "<id>-1920x1080", and the file ends in
            // "-v1.png".
            string name = p.Id + "-" + bw + "x" + bh;
            if (p.Wall == WallKind.Matrix)
            {
                var c = ShellThemes.HackerColor;
                // For example, a hacker colour of (0, 255, 65) appends "-00FF41", so changing the
                // colour produces a new file instead of reusing a stale one.
                name += "-" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            }
            string dir = Path.Combine(Backup.DataDir, "walls");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name + "-v" + Version + ".png");
            // An existing file is reused without checking it. That is only correct because every
            // input to the picture is part of the name, and Version covers changes to the drawing
            // itself.
            if (File.Exists(file)) return file;
            // write beside it and move, so nobody reads a half-written file
            string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            RenderToFile(p, tmp, bw, bh);
            // Overwrite is on, so if another caller finished the same name first, its file is
            // replaced and no exception is thrown.
            File.Move(tmp, file, true);
            return file;
        }

        /// <summary>The wallpaper at w x h as a PNG file.</summary>
        public static void RenderToFile(Preset p, string file, int w, int h)
        {
            Sta(() =>
            {
                var enc = new PngBitmapEncoder();
                // The drawing, encoding and saving all happen on the STA thread. The returned
                // string exists only to satisfy Func<T>.
                enc.Frames.Add(BitmapFrame.Create(Draw(p, Math.Max(1, w), Math.Max(1, h), true)));
                using (var fs = File.Create(file)) enc.Save(fs);
                return file;
            });
        }

        // WPF drawing needs an STA thread: off one, run on a temporary one
        internal static T Sta<T>(Func<T> f)
        {
            // When the caller is already on an STA thread, such as the UI thread, run the delegate
            // inline.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return f();
            T r = default!;
            Exception? err = null;
            var t = new Thread(() =>
            {
                try { r = f(); }
                catch (Exception e) { err = e; }
                finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
            });
            t.SetApartmentState(ApartmentState.STA);
            // Marking the thread as background means a draw that hangs cannot keep the process
            // alive at exit.
            t.IsBackground = true;
            t.Start();
            t.Join();
            // The exception is rethrown on the caller's thread with its original stack trace.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
            return r;
        }

        private static BitmapSource Draw(Preset p, int w, int h, bool detail)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                switch (p.Wall)
                {
                    case WallKind.Zen: PondArt.Draw(dc, w, h); break;
                    case WallKind.Mac: MacArt.Draw(dc, w, h); break;
                    case WallKind.Matrix: Matrix(dc, w, h, detail); break;
                    default: Aero(dc, w, h, detail); break;
                }
            }
            // the flag goes above the drawing as a child visual
            if (p.Wall == WallKind.Aero) v.Children.Add(Flag(w, h, detail));
            // At 96 DPI one device-independent unit is one pixel, so a drawing of w x h units
            // fills the bitmap exactly.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            bmp.Freeze();
            return bmp;
        }

        private static BitmapSource Plain(Color c, int w, int h)
        {
            var px = new int[w * h];
            // Bgr32 ignores the top byte, so each int is 0x00RRGGBB. For example, an accent of
            // (0x12, 0x34, 0x56) becomes 0x00123456.
            Array.Fill(px, (c.R << 16) | (c.G << 8) | c.B);
            // The stride is w * 4 bytes, one 32-bit pixel per column.
            var b = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
            b.Freeze();
            return b;
        }

        // Windows 7: deep blue light, ribbons of light, a glow behind the flag
        private static void Aero(DrawingContext dc, double W, double H, bool detail)
        {
            var full = new Rect(0, 0, W, H);
            var bg = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.42), GradientOrigin = new Point(0.5, 0.42), RadiusX = 0.75, RadiusY = 0.9
            };
            bg.GradientStops.Add(new GradientStop(Ui.C(0x37B4F2), 0.0));
            bg.GradientStops.Add(new GradientStop(Ui.C(0x0A62C9), 0.35));
            bg.GradientStops.Add(new GradientStop(Ui.C(0x06357A), 0.75));
            bg.GradientStops.Add(new GradientStop(Ui.C(0x031A42), 1.0));
            bg.Freeze();
            dc.DrawRectangle(bg, null, full);

            if (detail)
                foreach (var r in Ribbons)
                {
                    var g = new StreamGeometry();
                    using (var c = g.Open())
                    {
                        // Each ribbon is a closed, filled figure: a curve along the top from left
                        // to right, a drop by the thickness, then a curve back along the bottom.
                        c.BeginFigure(new Point(0, r.y0 * H), true, true);
                        c.BezierTo(new Point(0.35 * W, r.c1 * H), new Point(0.65 * W, r.c2 * H), new Point(W, r.y1 * H), false, true);
                        c.LineTo(new Point(W, (r.y1 + r.t) * H), false, true);
                        // The bottom edge tapers, with the full thickness on the right and 0.8 t
                        // on the left. For the first ribbon at H = 1000, the left side runs from
                        // 300 to 340 and the right side from 200 to 250.
                        c.BezierTo(new Point(0.65 * W, (r.c2 + r.t) * H), new Point(0.35 * W, (r.c1 + r.t * 0.6) * H),
                            new Point(0, (r.y0 + r.t * 0.8) * H), false, true);
                    }
                    g.Freeze();
                    var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                    // The fill fades across the width: 30% of the alpha on the left, full alpha in
                    // the middle, transparent on the right. For example, an alpha of 50 starts at
                    // 15.
                    fill.GradientStops.Add(new GradientStop(Ui.C(r.rgb, (byte)(r.a * 0.3)), 0.0));
                    fill.GradientStops.Add(new GradientStop(Ui.C(r.rgb, r.a), 0.5));
                    fill.GradientStops.Add(new GradientStop(Ui.C(r.rgb, 0), 1.0));
                    fill.Freeze();
                    dc.DrawGeometry(fill, null, g);
                }

            // light burst behind the flag
            var burst = new RadialGradientBrush();
            burst.GradientStops.Add(new GradientStop(Ui.C(0xFFFFFF, 0xA0), 0.0));
            burst.GradientStops.Add(new GradientStop(Ui.C(0x37B4F2, 0x40), 0.4));
            burst.GradientStops.Add(new GradientStop(Ui.C(0x37B4F2, 0), 1.0));
            burst.Freeze();
            // The ellipse is centred at 0.45 H, the same height at which Flag centres the logo.
            dc.DrawEllipse(burst, null, new Point(W * 0.5, H * 0.45), H * 0.55, H * 0.45);
        }

        // the four-colour flag of Ui.ClassicLogo, centred, glowing in detail
        private static Visual Flag(double W, double H, bool detail)
        {
            // The flag's side is 24% of the height, which is 259.2 px at H = 1080.
            double s = H * 0.24;
            var logo = Ui.ClassicLogo(s);
            if (detail) logo.Effect = new DropShadowEffect { Color = Colors.White, ShadowDepth = 0, BlurRadius = s * 0.3, Opacity = 0.55 };
            // The logo is never placed in a window, so without Measure and Arrange it would render
            // with no size.
            logo.Measure(new Size(s, s));
            logo.Arrange(new Rect(0, 0, s, s));
            // the skew lifts the right side by tan 6° of the size: move down by half of it
            var box = new ContainerVisual { Transform = new TranslateTransform((W - s) / 2, H * 0.45 - s / 2 + s * 0.05) };
            box.Children.Add(logo);
            return box;
        }

        // terminal: dark green-black with faint code rain in the hacker colour
        private static void Matrix(DrawingContext dc, double W, double H, bool detail)
        {
            var full = new Rect(0, 0, W, H);
            var bg = new LinearGradientBrush(Ui.C(0x050806), Ui.C(0x142019), 45);
            bg.Freeze();
            dc.DrawRectangle(bg, null, full);

            var tint = ShellThemes.HackerColor;
            // The head colour is halfway between the tint and white on each channel. For example,
            // a tint of (0, 255, 65) gives (127, 255, 160).
            var head = new SolidColorBrush(Color.FromArgb(0xC0, (byte)((tint.R + 255) / 2), (byte)((tint.G + 255) / 2), (byte)((tint.B + 255) / 2)));
            head.Freeze();
            var face = new Typeface(new FontFamily("Consolas, MS Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // The cell is H / 46, but at least 8 px; at H = 1080 it is about 23.5 px.
            double cell = Math.Max(8, H / 46.0);
            // The +1 lets a partial column or row at the edge still get rain.
            int cols = (int)(W / cell) + 1, rows = (int)(H / cell) + 1;
            var rnd = new Random(7);   // fixed seed: the same picture every time
            for (int i = 0; i < cols; i++)
            {
                // A draft draws one trail in about a third of the columns, while detail draws 0 to
                // 2. The two modes consume random numbers differently, so they produce different
                // pictures.
                int trails = detail ? rnd.Next(0, 3) : (rnd.Next(3) == 0 ? 1 : 0);
                for (int k = 0; k < trails; k++)
                {
                    // The end row can lie up to len / 2 rows past the bottom, so some trails run
                    // off the screen.
                    int len = rnd.Next(5, 24), end = rnd.Next(0, rows + len / 2);
                    var sb = new StringBuilder();
                    // len - 1 glyphs are stacked one per line, and in detail the head glyph at row
                    // "end" completes the trail.
                    for (int j = 0; j < len - 1; j++)
                        sb.Append(j > 0 ? "\n" : "").Append(Live.MatrixScene.Glyphs[rnd.Next(Live.MatrixScene.Glyphs.Length)]);
                    byte a = (byte)rnd.Next(40, 110);
                    // This is a vertical gradient from transparent at the top to alpha a at the
                    // bottom, so each trail fades upward.
                    var fg = new LinearGradientBrush(Color.FromArgb(0, tint.R, tint.G, tint.B), Color.FromArgb(a, tint.R, tint.G, tint.B), 90);
                    fg.Freeze();
                    double x = i * cell + cell * 0.1;
                    // The text starts at row end - len + 1, so its last glyph sits directly above
                    // the head at row "end".
                    dc.DrawText(Text(sb.ToString(), face, cell, fg), new Point(x, (end - len + 1) * cell));
                    // The head is drawn only in detail. It uses one more random number, which
                    // shifts every later trail.
                    if (detail)
                        dc.DrawText(Text(Live.MatrixScene.Glyphs[rnd.Next(Live.MatrixScene.Glyphs.Length)].ToString(), face, cell, head), new Point(x, end * cell));
                }
            }

            if (detail)
            {
                // darker corners
                var vig = new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0xA0, 0, 0, 0));
                vig.Freeze();
                dc.DrawRectangle(vig, null, full);
            }
        }

        /// <summary>
        /// The font size is 0.8 of a cell, and LineHeight is exactly one cell, so the text rows
        /// line up with the head positions.
        /// </summary>
        private static FormattedText Text(string s, Typeface face, double cell, Brush b)
            => new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, cell * 0.8, b, 1.0) { LineHeight = cell };
    }
}
