using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace WinMorph.Live
{
    /// <summary>
    /// A set of glyphs rendered once (SceneText masks) into equal CW×CH cells, so scenes
    /// can stamp characters into their pixel buffer without touching fonts per frame.
    /// </summary>
    public sealed class GlyphAtlas
    {
        static readonly Dictionary<string, GlyphAtlas> cache = new Dictionary<string, GlyphAtlas>();

        public readonly int CW, CH;
        readonly string glyphs;
        readonly SceneText.Mask[] masks;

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

        // each glyph is a SceneText mask; the cell is the largest of them
        GlyphAtlas(string glyphs, string font, int px, bool bold)
        {
            this.glyphs = glyphs;
            masks = new SceneText.Mask[glyphs.Length];
            int w = 1, h = 1;
            for (int i = 0; i < glyphs.Length; i++)
            {
                masks[i] = SceneText.Get(glyphs[i].ToString(), font, Math.Max(1, px), bold ? FontWeights.Bold : FontWeights.Normal);
                w = Math.Max(w, masks[i].W);
                h = Math.Max(h, masks[i].H);
            }
            CW = w;
            CH = h;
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
            if (opaque)
            {
                int x0 = Math.Max(0, x), n = Math.Min(s.W, x + CW) - x0;
                for (int j = Math.Max(0, y); n > 0 && j < Math.Min(s.H, y + CH); j++) Array.Clear(s.Px, j * s.W + x0, n);
            }
            if (index < 0 || index >= masks.Length) return;
            var m = masks[index];
            SceneText.Draw(s.Px, s.W, s.H, m, x + (CW - m.W) / 2, y, c, Math.Max(0, Math.Min(1, alpha)));
        }
    }
}
