using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using WinMorph.Shell;

namespace WinMorph.Live
{
    /// <summary>A host whose animation can be held (covered desktop, battery saver).</summary>
    public interface IPausable { bool Paused { get; set; } }

    /// <summary>Where the mouse reaches the scene: anywhere, only over the bare desktop, or not at all.</summary>
    public enum MouseMode { Anywhere, Desktop, Off }

    /// <summary>
    /// A live wallpaper drawn in software: a W×H buffer of 0x00RRGGBB pixels (row-major, top-down,
    /// = Bgr32) that the host blits. The host sets the size (Setup), advances T, writes the mouse
    /// and calls Step once per frame; the scene draws into Px in place.
    /// </summary>
    public abstract class Scene
    {
        public int W, H;
        public uint[] Px = Array.Empty<uint>();
        public double T;                        // seconds since Setup, advanced by the host
        public double Mx = -1, My = -1;         // mouse in buffer pixels, -1 = not on the wallpaper
        public bool Click;                      // set by the host on a press, cleared by the scene
        public Color Accent = Color.FromRgb(0x00, 0xFF, 0x41);
        protected readonly Random R = new Random();

        public bool MouseIn => Mx >= 0 && My >= 0 && Mx < W && My < H;
        public virtual int Fps => 30;
        public virtual double Resolution => 1.0;   // share of the (max 1920 wide) output size

        public void Setup(int w, int h)
        {
            W = Math.Max(1, w); H = Math.Max(1, h);
            Px = new uint[W * H];
            T = 0; Mx = My = -1; Click = false;
            Init();
        }

        protected abstract void Init();
        public abstract void Step(double dt);
        public virtual void Pause(bool paused) { }

        // ── the scene for an id: catalogue ids, preset Live ids, scene:/video:/image: specs ──

        public static Scene Create(string id)
        {
            id = id ?? "";
            if (id.StartsWith("scene:")) id = LiveView.Arg(id);
            string kind = LiveView.Kind(id);
            if (kind == "video" || kind == "image")
            {
                string src = LiveView.Arg(id);
                if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return new MediaScene(kind, src);
                if (File.Exists(src)) return new MediaScene(kind, Path.GetFullPath(src));   // the player wants a full path
                id = kind == "video" ? "matrix" : "plexus";   // the same fallbacks as LiveView
            }
            switch (id)
            {
                case "matrix-red": return new MatrixScene { Accent = Named("Red") };
                case "matrix-cyan": return new MatrixScene { Accent = Named("Cyan") };
                case "terminal-log": return new TerminalLogScene { Accent = Tint() };
                case "radar": return new RadarScene { Accent = Tint() };
                case "plexus-green": return new PlexusScene { Dark = true, Accent = Tint() };
                case "plexus": return new PlexusScene();
                case "starfield": return new StarfieldScene();
                case "bokeh": return new BokehScene();
                case "mac-desk": return new MacScene();
                case "zen-desk": return new PondScene();
                case "hacker-desk": return new HackerDeskScene { Accent = Tint() };
                default: return new MatrixScene { Accent = Tint() };   // matrix, matrix-hud and anything unknown
            }
        }

        // the user's terminal colour
        static Color Tint() => ShellThemes.HackerColor;

        static Color Named(string en) => Ui.C(ShellThemes.HackerColors.First(x => x.En == en).Rgb);

        // ── drawing helpers; all clip to the buffer ──

        protected static uint Rgb(int r, int g, int b) => (uint)(Cl(r) << 16 | Cl(g) << 8 | Cl(b));

        protected static Color Mix(Color a, Color b, double t) => Core.Applier.Mix(a, b, t);

        protected void Fill(uint rgb) => Array.Fill(Px, rgb);

        // every channel * keep256/256 (256 = unchanged)
        protected void Fade(int keep256)
        {
            uint k = (uint)Math.Max(0, Math.Min(256, keep256));
            if (k == 256) return;
            var px = Px;
            for (int i = 0; i < px.Length; i++)
            {
                uint p = px[i];
                px[i] = ((p & 0xFF00FFu) * k >> 8 & 0xFF00FFu) | ((p & 0x00FF00u) * k >> 8 & 0x00FF00u);
            }
        }

        // one pixel, alpha-over
        protected void Blend(int x, int y, int r, int g, int b, int a) => Plot(x, y, r, g, b, a, false);

        // 1-px anti-aliased line (Wu), clipped first (Liang–Barsky); add = additive, else alpha-over
        protected void Line(double x0, double y0, double x1, double y1, int r, int g, int b, int a, bool add)
        {
            if (a <= 0 || !Clip(ref x0, ref y0, ref x1, ref y1)) return;
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep) { (x0, y0) = (y0, x0); (x1, y1) = (y1, x1); }
            if (x0 > x1) { (x0, x1) = (x1, x0); (y0, y1) = (y1, y0); }
            double dx = x1 - x0, grad = dx < 1e-9 ? 0 : (y1 - y0) / dx;
            int xs = (int)Math.Round(x0), xe = (int)Math.Round(x1);
            double y = y0 + grad * (xs - x0);
            for (int x = xs; x <= xe; x++, y += grad)
            {
                int yi = (int)Math.Floor(y);
                double f = y - yi;
                int a1 = (int)(a * (1 - f)), a2 = (int)(a * f);
                if (steep) { Plot(yi, x, r, g, b, a1, add); Plot(yi + 1, x, r, g, b, a2, add); }
                else { Plot(x, yi, r, g, b, a1, add); Plot(x, yi + 1, r, g, b, a2, add); }
            }
        }

        // 1-px anti-aliased ring: columns cover the top/bottom arcs, rows the left/right ones
        protected void Circle(double cx, double cy, double rad, int r, int g, int b, int a, bool add)
        {
            if (a <= 0 || !(rad > 0) || !double.IsFinite(cx) || !double.IsFinite(cy) || !double.IsFinite(rad)) return;
            if (cx + rad < -1 || cy + rad < -1 || cx - rad > W || cy - rad > H) return;
            double d = rad / Math.Sqrt(2), r2 = rad * rad;
            int c0 = Math.Max(-1, (int)Math.Ceiling(cx - d)), c1 = Math.Min(W, (int)Math.Floor(cx + d));
            for (int x = c0; x <= c1; x++)
            {
                double o = Math.Sqrt(Math.Max(0, r2 - (x - cx) * (x - cx)));
                Span(x, cy - o, false, r, g, b, a, add);
                Span(x, cy + o, false, r, g, b, a, add);
            }
            int r0 = Math.Max(-1, (int)Math.Ceiling(cy - d)), r1 = Math.Min(H, (int)Math.Floor(cy + d));
            for (int y = r0; y <= r1; y++)
            {
                double o = Math.Sqrt(Math.Max(0, r2 - (y - cy) * (y - cy)));
                Span(y, cx - o, true, r, g, b, a, add);
                Span(y, cx + o, true, r, g, b, a, add);
            }
        }

        // additive soft disc: c * intensity * (1 - d²/rad²)²
        protected void Glow(double x, double y, double rad, int r, int g, int b, double intensity)
        {
            if (!(rad > 0) || !(intensity > 0) || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(rad)) return;
            int x0 = Math.Max(0, (int)Math.Ceiling(x - rad)), x1 = Math.Min(W - 1, (int)Math.Floor(x + rad));
            int y0 = Math.Max(0, (int)Math.Ceiling(y - rad)), y1 = Math.Min(H - 1, (int)Math.Floor(y + rad));
            double inv = 1.0 / (rad * rad);
            for (int j = y0; j <= y1; j++)
            {
                double dy2 = (j - y) * (j - y);
                int row = j * W;
                for (int i = x0; i <= x1; i++)
                {
                    double q = 1 - ((i - x) * (i - x) + dy2) * inv;
                    if (q <= 0) continue;
                    double w = q * q * intensity;
                    uint p = Px[row + i];
                    int pr = (int)(p >> 16 & 255) + (int)(r * w), pg = (int)(p >> 8 & 255) + (int)(g * w), pb = (int)(p & 255) + (int)(b * w);
                    Px[row + i] = (uint)(Math.Min(255, pr) << 16 | Math.Min(255, pg) << 8 | Math.Min(255, pb));
                }
            }
        }

        // a new W×H buffer, top colour to bottom colour
        protected uint[] Gradient(Color top, Color bottom)
        {
            var px = new uint[W * H];
            for (int y = 0; y < H; y++)
            {
                var c = Mix(top, bottom, H > 1 ? (double)y / (H - 1) : 0);
                Array.Fill(px, (uint)(c.R << 16 | c.G << 8 | c.B), y * W, W);
            }
            return px;
        }

        static int Cl(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

        // one pixel with coverage a (0…255): additive or alpha-over
        void Plot(int x, int y, int r, int g, int b, int a, bool add)
        {
            if (a <= 0 || (uint)x >= (uint)W || (uint)y >= (uint)H) return;
            if (a > 255) a = 255;
            int i = y * W + x;
            uint p = Px[i];
            int pr = (int)(p >> 16 & 255), pg = (int)(p >> 8 & 255), pb = (int)(p & 255);
            if (add) { pr += r * a / 255; pg += g * a / 255; pb += b * a / 255; }
            else { pr += (r - pr) * a / 255; pg += (g - pg) * a / 255; pb += (b - pb) * a / 255; }
            Px[i] = (uint)(Cl(pr) << 16 | Cl(pg) << 8 | Cl(pb));
        }

        // the two pixels straddling position 'at' along a row (across = true) or a column
        void Span(int fixedAt, double at, bool across, int r, int g, int b, int a, bool add)
        {
            int p = (int)Math.Floor(at);
            double f = at - p;
            int a1 = (int)(a * (1 - f)), a2 = (int)(a * f);
            if (across) { Plot(p, fixedAt, r, g, b, a1, add); Plot(p + 1, fixedAt, r, g, b, a2, add); }
            else { Plot(fixedAt, p, r, g, b, a1, add); Plot(fixedAt, p + 1, r, g, b, a2, add); }
        }

        // Liang–Barsky against the buffer (one pixel of margin for the anti-aliased edge); NaN/∞ draw nothing
        bool Clip(ref double x0, ref double y0, ref double x1, ref double y1)
        {
            if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1)) return false;
            double dx = x1 - x0, dy = y1 - y0, t0 = 0, t1 = 1;
            if (!ClipEdge(-dx, x0 + 1, ref t0, ref t1) || !ClipEdge(dx, W - x0, ref t0, ref t1)
                || !ClipEdge(-dy, y0 + 1, ref t0, ref t1) || !ClipEdge(dy, H - y0, ref t0, ref t1)) return false;
            double nx0 = x0 + t0 * dx, ny0 = y0 + t0 * dy;
            x1 = x0 + t1 * dx; y1 = y0 + t1 * dy;
            x0 = nx0; y0 = ny0;
            return true;
        }

        static bool ClipEdge(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0) return q >= 0;
            double t = q / p;
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
    }
}
