/*
 * Turns a string into a cached alpha mask using WPF text rendering, then blends that mask into a
 * raw 32-bit pixel buffer in a chosen colour. Get builds or returns the mask under a lock, and
 * Draw needs no WPF objects, only the mask's width, height and coverage bytes. MacScene does no
 * text work and repaints its buffer through MacArt.Fill on each step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinMorph.Live
{
    // Rasterise a string once (cached) into an alpha mask; scenes blit that mask. This keeps
    // the scene path CPU-only - no fonts allocated per frame.
    // The cache is bounded and each Mask is immutable, so scene threads can read it freely.
    internal static class SceneText
    {
        public sealed class Mask { public int W, H; public byte[] A; }
        static readonly Dictionary<string, Mask> cache = new Dictionary<string, Mask>();

        public static Mask Get(string text, string font, double px, FontWeight weight)
        {
            // Font, size, weight and text together form the key, so a repeated request returns the
            // same Mask instance.
            string key = font + "|" + px + "|" + weight + "|" + text;
            lock (cache)
            {
                Mask m;
                if (cache.TryGetValue(key, out m)) return m;
                // The whole cache is dropped once it holds over 400 entries, which keeps it at 401
                // entries or fewer.
                if (cache.Count > 400) cache.Clear();
                var tf = new Typeface(new FontFamily(font), FontStyles.Normal, weight, FontStretches.Normal);
                var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight, tf, px, Brushes.White);
                int W = Math.Max(1, (int)Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 2);
                int H = Math.Max(1, (int)Math.Ceiling(ft.Height) + 2);
                var dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // White text on black makes each colour channel equal to the glyph coverage.
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, W, H));
                    dc.DrawText(ft, new Point(1, 1));
                }
                var bmp = new RenderTargetBitmap(W, H, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(dv);
                int[] px4 = new int[W * H];
                bmp.CopyPixels(px4, W * 4, 0);
                byte[] a = new byte[W * H];
                // In Pbgra32 read as little-endian ints, bits 8-15 hold green.
                for (int i = 0; i < px4.Length; i++) a[i] = (byte)((px4[i] >> 8) & 0xFF); // G channel == coverage
                var mask = new Mask { W = W, H = H, A = a };
                cache[key] = mask;
                return mask;
            }
        }

        public static void Draw(uint[] px, int W, int H, Mask m, int x, int y, Color c, double alpha = 1.0)
        {
            for (int j = 0; j < m.H; j++)
            {
                int yy = y + j; if (yy < 0 || yy >= H) continue;
                for (int i = 0; i < m.W; i++)
                {
                    int xx = x + i;
                    // Coverage runs from 0 to 255 and is scaled by alpha, so a mask byte of 200 at
                    // alpha 0.5 gives 100.
                    int cov = (int)(m.A[j * m.W + i] * alpha);
                    if (cov <= 0 || xx < 0 || xx >= W) continue;
                    int idx = yy * W + xx;
                    uint b = px[idx];
                    int r = (int)((b >> 16) & 255), g = (int)((b >> 8) & 255), bl = (int)(b & 255);
                    // Each channel moves toward c by cov/256, so r=0, c.R=255 and cov=128 give
                    // 127; the top byte of the result is zero.
                    px[idx] = (uint)(((r + ((c.R - r) * cov >> 8)) << 16) | ((g + ((c.G - g) * cov >> 8)) << 8) | (bl + ((c.B - bl) * cov >> 8)));
                }
            }
        }
    }

    // ---------- classic Mac wallpaper ----------

    internal sealed class MacScene : Scene
    {
        public override int Fps { get { return 6; } }
        public override double Resolution { get { return 0.30; } }
        protected override void Init() { }
        /// <summary>
        /// The whole buffer is refilled on each step from the scene time T.
        /// </summary>
        public override void Step(double dt) { WinMorph.Core.MacArt.Fill(Px, W, H, T, false); }
    }
}
