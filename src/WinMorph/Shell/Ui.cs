/*
 * Factory helpers that build WPF visuals in code: brushes and colours from packed RGB values,
 * vertical gradients, themed text, icon-font glyphs, clickable borders with hover, tile logos, a
 * dot grid and shell icons. Every brush created here is frozen before it is returned, so it can be
 * shared and reused, including across threads. Icon lookups go through W32 and only pass on its
 * results.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WinMorph.Shell
{
    internal static class Ui
    {
        /// <summary>
        /// A comma-separated family list, so WPF falls back to the second font when the first is
        /// not installed.
        /// </summary>
        public const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

        public static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// The shifts pick each byte of the packed value, and the byte cast drops the higher bits:
        /// 0x3A78C4 gives R 0x3A, G 0x78 and B 0xC4.
        /// </summary>
        public static SolidColorBrush B(uint rgb, byte a = 0xFF) => B(Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        /// <summary>Color from a packed 0xRRGGBB value plus alpha.</summary>
        public static Color C(uint rgb, byte a = 0xFF) => Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        /// <summary>
        /// Keeps R, G and B and replaces only alpha, as TrayGlyph does for its dimmed colours.
        /// </summary>
        public static Color A(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);
        /// <summary>
        /// StartPoint (0,0) to EndPoint (0,1) in relative units runs every gradient top to bottom.
        /// Each tuple's at value is the stop offset, 0 at the top and 1 at the bottom.
        /// </summary>
        public static LinearGradientBrush V(params (double at, Color c)[] stops)
        {
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            foreach (var s in stops) g.GradientStops.Add(new GradientStop(s.c, s.at));
            g.Freeze(); return g;
        }

        /// <summary>
        /// Each null argument falls back to the theme's font, size or bar foreground. Text that
        /// does not fit is cut with an ellipsis.
        /// </summary>
        public static TextBlock T(string text, ShellTheme t, double? size = null, Color? color = null,
                                  FontWeight? weight = null, string font = null)
        {
            var tb = new TextBlock { Text = text };
            tb.FontFamily = new FontFamily(font ?? t.Font);
            tb.FontSize = size ?? t.FontSize;
            tb.Foreground = B(color ?? t.BarFg);
            tb.FontWeight = weight ?? FontWeights.Normal;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            return tb;
        }

        /// <summary>
        /// The code string is rendered in IconFont and centred both ways in its slot.
        /// </summary>
        public static TextBlock Glyph(string code, double size, Color color) => new TextBlock
        {
            Text = code, FontFamily = new FontFamily(IconFont), FontSize = size,
            Foreground = B(color), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        public static Image Img(ImageSource src, double size)
        {
            var i = new Image { Source = src, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            // Asks for high-quality scaling for when the source's pixel size differs from size.
            RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);
            return i;
        }

        public static Border Click(UIElement child, Action onClick, Color hover,
                                   Brush normal = null, CornerRadius? radius = null,
                                   Thickness? padding = null, Action rightClick = null)
        {
            var b = new Border { Child = child, Background = normal ?? Brushes.Transparent,
                                 CornerRadius = radius ?? new CornerRadius(0), Padding = padding ?? new Thickness(0),
                                 Cursor = Cursors.Hand };
            var hoverBrush = B(hover);
            // Tag stores the background seen on MouseEnter so that MouseLeave can restore it. The
            // border's Tag is therefore taken over by this hover logic.
            b.MouseEnter += (s, e) => { b.Tag = b.Background; b.Background = hoverBrush; };
            b.MouseLeave += (s, e) => { if (b.Tag is Brush n) b.Background = n; };
            // Marking the click handled stops it bubbling to parent elements. The right-click
            // handler is attached only when one is given.
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick?.Invoke(); };
            if (rightClick != null) b.MouseRightButtonUp += (s, e) => { e.Handled = true; rightClick(); };
            return b;
        }

        /// <summary>Four-tile logo in a 2x2 grid, optionally skewed: tile = 46% of size, gap = 8%.</summary>
        public static FrameworkElement Logo4(double size, Color a, Color b, Color c, Color d, double skew = 0)
        {
            var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            // 0.46 + 0.08 + 0.46 fills the size exactly. For example, size 20 gives tiles of 9.2,
            // with the second column and row starting at 10.8.
            double q = size * 0.46, gap = size * 0.08;
            void Add(Color col, double x, double y) => g.Children.Add(new Border
            {
                Width = q, Height = q, Background = B(col),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(x, y, 0, 0), CornerRadius = new CornerRadius(size * 0.04)
            });
            Add(a, 0, 0); Add(b, q + gap, 0); Add(c, 0, q + gap); Add(d, q + gap, q + gap);
            // SkewTransform(0, skew) slants the grid along the y axis by skew degrees, about its
            // top-left corner.
            if (skew != 0) g.RenderTransform = new SkewTransform(0, skew);
            return g;
        }

        /// <summary>Grid glyph: nine dots on a 3x3 grid.</summary>
        public static FrameworkElement Dots(double size, System.Windows.Media.Color color)
        {
            // Each of the nine cells is size/3 square, and each dot of 0.2 × size sits centred in
            // its cell.
            var g = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 3, Columns = 3, Width = size, Height = size,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            };
            for (int i = 0; i < 9; i++)
                g.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = size * 0.2, Height = size * 0.2, Fill = B(color)
                });
            return g;
        }

        /// <summary>Shell icon of a special folder.</summary>
        public static ImageSource FolderIcon(Environment.SpecialFolder f)
            => W32.FileIcon(Environment.GetFolderPath(f), true);

        /// <summary>This PC icon via its shell parsing name ("::{20D04FE0-…}").</summary>
        public static ImageSource ThisPcIcon() => W32.ShellItemIcon("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", 32);

        /// <summary>Icon of a Windows\System32 utility (cmd.exe/control.exe/taskmgr.exe/…).</summary>
        public static ImageSource SysIcon(string exe)
            => W32.FileIcon(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe), true);

        /// <summary>Classic Windows logo: four fixed-colour tiles, skewed.</summary>
        public static FrameworkElement ClassicLogo(double size)
            => Logo4(size, C(0xF35325), C(0x81BC06), C(0x05A6F0), C(0xFFBA08), -6);
    }
}
