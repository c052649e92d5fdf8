using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinMorph.Core;

namespace WinMorph.Live
{
    // Zen: the koi pond of PondArt, alive. The koi swim slow loops through their still-pond spots,
    // beneath the lily pads; not interactive.
    internal sealed class PondScene : Scene
    {
        ImageSource water = null!, pads = null!;
        RenderTargetBitmap rtb = null!;
        readonly DrawingVisual dv = new DrawingVisual();
        double[] cx = null!, cy = null!, rx = null!, ry = null!, spin = null!, phase = null!;

        public override int Fps => 15;
        public override double Resolution => 0.5;

        protected override void Init()
        {
            water = Render(dc => PondArt.Water(dc, W, H));
            pads = Render(dc => PondArt.Floating(dc, W, H));
            rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            int n = PondArt.StillKoi.Length;
            cx = new double[n]; cy = new double[n]; rx = new double[n]; ry = new double[n]; spin = new double[n]; phase = new double[n];
            for (int i = 0; i < n; i++)
            {
                var k = PondArt.StillKoi[i];
                rx[i] = H * (0.09 + 0.025 * i); ry[i] = rx[i] * (0.55 + 0.1 * (i % 3));
                spin[i] = (i % 2 == 0 ? 1 : -1) * (0.06 + 0.015 * i);     // rad/s: one loop in 1–2 minutes
                // start on the still spot, heading the still way
                double th = k.angle * Math.PI / 180;
                phase[i] = spin[i] > 0 ? Math.Atan2(-Math.Cos(th) / rx[i], Math.Sin(th) / ry[i])
                                       : Math.Atan2(Math.Cos(th) / rx[i], -Math.Sin(th) / ry[i]);
                cx[i] = k.x * W - rx[i] * Math.Cos(phase[i]);
                cy[i] = k.y * H - ry[i] * Math.Sin(phase[i]);
            }
        }

        ImageSource Render(Action<DrawingContext> draw)
        {
            var v = new DrawingVisual();
            using (DrawingContext dc = v.RenderOpen()) draw(dc);
            var b = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            b.Render(v);
            b.Freeze();
            return b;
        }

        public override void Step(double dt)
        {
            var full = new Rect(0, 0, W, H);
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawImage(water, full);
                for (int i = 0; i < cx.Length; i++)
                {
                    var k = PondArt.StillKoi[i];
                    double a = phase[i] + spin[i] * T;
                    double vx = -spin[i] * rx[i] * Math.Sin(a), vy = spin[i] * ry[i] * Math.Cos(a);
                    PondArt.Koi(dc, new Point(cx[i] + rx[i] * Math.Cos(a), cy[i] + ry[i] * Math.Sin(a)),
                        Math.Atan2(vy, vx) * 180 / Math.PI, k.len * H, k.pattern, Math.Sin(T * 3 + i));
                }
                dc.DrawImage(pads, full);
            }
            rtb.Render(dv);
            rtb.CopyPixels(Px, W * 4, 0);
        }
    }
}
