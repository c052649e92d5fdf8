using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinMorph.Live
{
    /// <summary>
    /// A set of glyphs rendered once with WPF into equal CW×CH cells (coverage masks), so scenes
    /// can stamp characters into their pixel buffer without touching fonts per frame.
    /// </summary>
    public sealed class GlyphAtlas
    {
        static readonly Dictionary<string, GlyphAtlas> cache = new Dictionary<string, GlyphAtlas>();

        public readonly int CW, CH;
        readonly string glyphs;
        readonly byte[][] cov;          // per glyph: CW*CH coverage 0…255

        /// <summary>The atlas for these glyphs in font (a WPF fallback list) at px pixels, cached.</summary>
        public static GlyphAtlas Get(string glyphs, string font, int px, bool bold)
        {
            string key = font + "|" + px + "|" + bold + "|" + glyphs;
            lock (cache)
            {
                if (cache.TryGetValue(key, out var a)) return a;
                if (cache.Count > 24) cache.Clear();
                a = new GlyphAtlas(glyphs, font, px, bold);
                cache[key] = a;
                return a;
            }
        }

        GlyphAtlas(string glyphs, string font, int px, bool bold)
        {
            this.glyphs = glyphs;
            var tf = new Typeface(new FontFamily(font), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            var texts = new FormattedText[glyphs.Length];
            double w = 1, h = 1;
            for (int i = 0; i < glyphs.Length; i++)
            {
                texts[i] = new FormattedText(glyphs[i].ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    tf, Math.Max(1, px), Brushes.White, 1.0);
                w = Math.Max(w, texts[i].WidthIncludingTrailingWhitespace);
                h = Math.Max(h, texts[i].Height);
            }
            CW = (int)Math.Ceiling(w);
            CH = (int)Math.Ceiling(h);

            // one strip, white on black, each glyph centred in its cell; G channel = coverage
            int n = Math.Max(1, glyphs.Length);
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, CW * n, CH));
                for (int i = 0; i < texts.Length; i++)
                    dc.DrawText(texts[i], new Point(i * CW + (CW - texts[i].WidthIncludingTrailingWhitespace) / 2, 0));
            }
            var bmp = new RenderTargetBitmap(CW * n, CH, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var strip = new int[CW * n * CH];
            bmp.CopyPixels(strip, CW * n * 4, 0);
            cov = new byte[glyphs.Length][];
            for (int i = 0; i < glyphs.Length; i++)
            {
                var m = new byte[CW * CH];
                for (int y = 0; y < CH; y++)
                    for (int x = 0; x < CW; x++)
                        m[y * CW + x] = (byte)(strip[y * CW * n + i * CW + x] >> 8 & 0xFF);
                cov[i] = m;
            }
        }

        /// <summary>Index of c in the glyphs, -1 if it has none.</summary>
        public int IndexOf(char c) => glyphs.IndexOf(c);

        /// <summary>
        /// Draw glyph index with its cell's top-left at (x, y) into the scene's buffer. opaque: the whole cell
        /// becomes the glyph in c on black; otherwise the glyph is blended over. An unknown index draws nothing
        /// (opaque still clears the cell).
        /// </summary>
        public void Draw(Scene s, int index, int x, int y, Color c, double alpha, bool opaque)
        {
            byte[]? m = index >= 0 && index < cov.Length ? cov[index] : null;
            if (m == null && !opaque) return;
            int k = (int)(Math.Max(0, Math.Min(1, alpha)) * 256);
            uint[] px = s.Px;
            int W = s.W, H = s.H;
            for (int j = 0; j < CH; j++)
            {
                int yy = y + j;
                if (yy < 0 || yy >= H) continue;
                int row = yy * W;
                for (int i = 0; i < CW; i++)
                {
                    int xx = x + i;
                    if (xx < 0 || xx >= W) continue;
                    int a = m == null ? 0 : m[j * CW + i] * k >> 8;
                    if (opaque)
                        px[row + xx] = (uint)((c.R * a / 255) << 16 | (c.G * a / 255) << 8 | (c.B * a / 255));
                    else if (a > 0)
                    {
                        uint b = px[row + xx];
                        int r = (int)(b >> 16 & 255), g = (int)(b >> 8 & 255), bl = (int)(b & 255);
                        px[row + xx] = (uint)((r + (c.R - r) * a / 255) << 16 | (g + (c.G - g) * a / 255) << 8 | (bl + (c.B - bl) * a / 255));
                    }
                }
            }
        }
    }
}
