using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinMorph.Live
{
    /// <summary>
    /// A video (looped, muted) or a still image (slow Ken-Burns zoom, slight mouse parallax) as a scene.
    /// WPF renders into a bitmap that is copied into Px; nothing here blocks the UI thread, the buffer
    /// stays black until the first frame is there.
    /// </summary>
    public sealed class MediaScene : Scene, IDisposable
    {
        readonly bool video;
        readonly string source;
        MediaPlayer? player;
        BitmapImage? image;
        RenderTargetBitmap? rtb;
        readonly DrawingVisual dv = new DrawingVisual();
        bool paused;
        double panX, panY;

        public MediaScene(string kind, string source)
        {
            video = kind == "video";
            this.source = source;
        }

        public override int Fps => video ? 30 : 20;
        public override double Resolution => 0.67;

        protected override void Init()
        {
            rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.Linear);
            if (video)
            {
                player = new MediaPlayer { IsMuted = true, Volume = 0 };
                player.MediaEnded += (_, e) => { player.Position = TimeSpan.Zero; player.Play(); };
                player.Open(new Uri(source, UriKind.Absolute));
                if (!paused) player.Play();
            }
            else
            {
                // a local file decodes here (as LiveView does); a web image downloads in the background
                image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = (int)(W * 1.2);
                image.UriSource = new Uri(source, UriKind.Absolute);
                image.EndInit();
            }
        }

        public override void Step(double dt)
        {
            if (rtb == null) return;
            if (video)
            {
                if (player == null || player.NaturalVideoWidth == 0 || player.NaturalVideoHeight == 0) return;
                using (var dc = dv.RenderOpen())
                    dc.DrawVideo(player, Cover(player.NaturalVideoWidth, player.NaturalVideoHeight));
            }
            else
            {
                if (image == null || image.IsDownloading || image.PixelWidth == 0) return;
                // zoom 1.08 → 1.16 and back over 80 s, drifting 3 % against the mouse
                double k = 1.12 - 0.04 * Math.Cos(T * Math.PI / 40);
                double tx = MouseIn ? -(Mx / W - 0.5) * W * 0.03 : 0, ty = MouseIn ? -(My / H - 0.5) * H * 0.03 : 0;
                double f = 1 - Math.Pow(0.92, dt * 30);
                panX += (tx - panX) * f; panY += (ty - panY) * f;
                using (var dc = dv.RenderOpen())
                {
                    dc.PushTransform(new TranslateTransform(panX, panY));
                    dc.PushTransform(new ScaleTransform(k, k, W / 2.0, H / 2.0));
                    dc.DrawImage(image, Cover(image.PixelWidth, image.PixelHeight));
                    dc.Pop(); dc.Pop();
                }
            }
            rtb.Clear();
            rtb.Render(dv);
            rtb.CopyPixels(Px, W * 4, 0);
        }

        // uniform-to-fill rect for a w×h picture, centred
        Rect Cover(double w, double h)
        {
            double s = Math.Max(W / w, H / h);
            return new Rect((W - w * s) / 2, (H - h * s) / 2, w * s, h * s);
        }

        public override void Pause(bool paused)
        {
            this.paused = paused;
            if (player == null) return;
            if (paused) player.Pause(); else player.Play();
        }

        public void Dispose()
        {
            if (player == null) return;
            player.Stop();
            player.Close();
            player = null;
        }
    }
}
