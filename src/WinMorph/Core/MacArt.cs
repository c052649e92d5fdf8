using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinMorph.Core
{
	/// <summary>
	/// Software drawing of the built-in layered-hills wallpaper: diagonal hill
	/// edges, fields layered front to back, a lit ledge at each edge, a soft glow
	/// below it, and a sky gradient with a small highlight. An optional ordered
	/// dither is added per pixel.
	/// </summary>
	public static class MacArt
	{
		public static void Draw(DrawingContext dc, double W, double H)
		{
			// Each side is at least 16 px.
			int w = Math.Max(16, (int)Math.Round(W));
			int h = Math.Max(16, (int)Math.Round(H));
			uint[] px = new uint[w * h];
			Fill(px, w, h, 0, true);
			// On little-endian, a 0xRRGGBB uint lays out the bytes B,G,R,X, which matches Bgr32.
			// The stride is w*4.
			var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
			bmp.Freeze();
			dc.DrawImage(bmp, new Rect(0, 0, W, H));
		}

		/// <summary>Fill px (W*H, row-major, 0xRRGGBB) at time t in seconds.
		/// dither: add a small ordered dither per pixel.</summary>
		public static void Fill(uint[] px, int W, int H, double t, bool dither)
		{
			int NE = Edges.Length;
			var eu = new double[NE];
			// This is roughly one pixel's height in v units, used to size the edge blend.
			double epx = 1.0 / H;
			for (int i = 0; i < W; i++)
			{
				// u and v run 0..1 inclusive. Max guards a width or height of 1.
				double u = i / (double)Math.Max(1, W - 1);
				for (int e = 0; e < NE; e++) eu[e] = Edge(e, u, t);
				for (int j = 0; j < H; j++)
				{
					double v = j / (double)Math.Max(1, H - 1);
					// k is the last edge at or above the pixel, and -1 means sky. This relies on
					// Edges being ordered top to bottom.
					int k = -1; for (int e = 0; e < NE; e++) if (v >= eu[e]) k = e;
					double r, g, b;
					Shade(k, u, v, eu, t, out r, out g, out b);
					if (k >= 0)                                // edge blended with the field above it
					{
						double dpx = (v - eu[k]) / epx;
						// Within 1.2 px below an edge, the colour blends from the field above to
						// smooth the edge. At dpx 0.6, mix is 0.5.
						if (dpx < 1.2)
						{
							double pr, pg, pb; Shade(k - 1, u, v, eu, t, out pr, out pg, out pb);
							double mix = Math.Max(0.0, dpx / 1.2);
							r = pr + (r - pr) * mix; g = pg + (g - pg) * mix; b = pb + (b - pb) * mix;
						}
					}
					if (dither)
					{
						// The masked value is 0..3, so d is one of ±0.275 or ±0.825 levels.
						double d = (((i * 7 + j * 13) & 3) - 1.5) * 0.55;       // ordered dither: kills banding
						r += d; g += d; b += d;
					}
					px[j * W + i] = (uint)(Cl(r) << 16 | Cl(g) << 8 | Cl(b));
				}
			}
		}

		static void Shade(int k, double u, double v, double[] edge, double t,
			out double r, out double g, out double b)
		{
			int NE = Edges.Length;
			if (k < 0)                                         // above the uppermost edge: sky
			{
				// This is a diagonal gradient: warm to mid below kk 0.45, mid to cool above it.
				double kk = Clamp01(0.75 * u + 0.55 * v);
				Color a = kk < 0.45 ? SkyWarm : SkyMid, c = kk < 0.45 ? SkyMid : SkyCool;
				double af = kk < 0.45 ? kk / 0.45 : (kk - 0.45) / 0.55;
				af = af * af * (3 - 2 * af);                   // smoothstep
				r = a.R + (c.R - a.R) * af; g = a.G + (c.G - a.G) * af; b = a.B + (c.B - a.B) * af;
				double dg = Ex((u - 0.18) * (u - 0.18) * 9 + (v - 0.12) * (v - 0.12) * 14);
				r += (SkyGlow.R - r) * dg * 0.55; g += (SkyGlow.G - g) * dg * 0.55; b += (SkyGlow.B - b) * dg * 0.55;
			}
			else
			{
				var sh = Sheets[k]; double depth = v - edge[k];
				// gr*(2-gr) eases out. At depth 0.13, gr goes 0.5 → 0.75, and it is fully "far"
				// from 0.26 onward.
				double gr = Clamp01(depth / 0.26); gr *= (2 - gr);
				r = sh.near.R + (sh.far.R - sh.near.R) * gr;
				g = sh.near.G + (sh.far.G - sh.near.G) * gr;
				b = sh.near.B + (sh.far.B - sh.near.B) * gr;
				// scarp: a lit ledge just below the edge, fading quickly with depth
				double u2 = depth / 0.0022;
				double scarp = (u2 < 4 ? Ex(u2 * u2) * 0.62 : 0) + Ex(depth / 0.018) * 0.2;
				scarp *= 0.55 + 0.45 * Clamp01(u * 1.2);
				r += (255 - r) * scarp; g += (255 - g) * scarp; b += (255 - b) * scarp;
				// light glow band a little below the edge
				double dq2 = (depth - 0.11) / 0.065;
				double glow = 0.16 * Ex(dq2 * dq2) * (0.4 + 0.6 * Clamp01(u * 1.3));
				r += (GlowA.R - r) * glow; g += (GlowA.G - g) * glow; b += (GlowA.B - b) * glow;
			}
			if (k + 1 < NE)                                    // behind farther ground = darker
			{
				// Pixels just above the next edge are darkened, by up to 24% in fields and 10% in
				// sky.
				double q = edge[k + 1] - v;
				if (q > 0) { double m = 1 - (k < 0 ? 0.10 : 0.24) * Ex(q / (k < 0 ? 0.020 : 0.030)); r *= m; g *= m; b *= m; }
			}
			// From v 0.75 down to the bottom, brightness falls linearly by up to 10%.
			double s = 1 - 0.10 * Clamp01((v - 0.75) / 0.25);  // the bottom quarter shaded
			r *= s; g *= s; b *= s;
		}

		static double Edge(int k, double u, double t)
		{
			var a = Edges[k];
			return a.base_ + a.amp * u + a.amp1 * Math.Sin(2 * Math.PI * a.freq * u + a.ph + a.p1 * t)
				+ a.amp1 * 0.22 * Math.Sin(1.7 * 2 * Math.PI * u + a.ph * 1.7 - a.p1 * t * 1.4);
		}
		/// <summary>
		/// At x = 12 the value is already about 1.3e-4, so cutting it to 0 cannot be seen.
		/// </summary>
		static double Ex(double x) { if (x > 12) return 0; double u = 1 + x / 16; u *= u; u *= u; u *= u; u *= u; return 1 / u; }   // 1/(1+x/16)^16, steep knee like exp(-x)
		static double Clamp01(double x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }
		/// <summary>
		/// Rounds half up, clamped to 0..255.
		/// </summary>
		static int Cl(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)(v + 0.5)); }
		static Color Rgb(uint v) { return Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v); }

		/// <summary>
		/// Each edge sits about 0.19 lower and falls towards the right through negative amp. p1 is
		/// the phase drift per second of t.
		/// </summary>
		static readonly (double base_, double amp, double amp1, double freq, double ph, double p1)[] Edges =
		{
			(0.600, -0.800, 0.105, 0.55, 0.50, 0.050),
			(0.790, -0.820, 0.115, 0.58, 1.25, -0.038),
			(0.980, -0.840, 0.120, 0.52, 2.05, 0.032),
			(1.170, -0.820, 0.110, 0.50, 2.80, -0.027),
		};
		/// <summary>
		/// Sheets[k] colours the field under Edges[k], so both arrays need the same length.
		/// </summary>
		static readonly (Color near, Color far)[] Sheets =
		{
			(Rgb(0xC4E6FB), Rgb(0x74B8EF)), (Rgb(0x66AEF4), Rgb(0x2671DB)),
			(Rgb(0x3A82EA), Rgb(0x1247B9)), (Rgb(0x2A63D8), Rgb(0x0E318E)),
		};
		static readonly Color SkyWarm = Rgb(0xF8E6D2), SkyMid = Rgb(0xF5F4F1), SkyCool = Rgb(0xBCD8F2), SkyGlow = Rgb(0xFFF4E6);
		static readonly Color GlowA = Rgb(0x86C8FF);
	}
}
