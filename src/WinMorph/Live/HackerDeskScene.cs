using System;
using System.Windows.Media;

namespace WinMorph.Live
{
    // Hacker: the calm desktop behind the host's system HUD. A dark gradient in the accent,
    // faint scanlines and one slow sweep; few frames, to spare the battery.
    internal sealed class HackerDeskScene : Scene
    {
        uint[] bg = null!;

        public override int Fps => 4;

        protected override void Init()
        {
            Array.Copy(Gradient(Mix(Accent, Colors.Black, 0.90), Mix(Accent, Colors.Black, 0.985)), Px, Px.Length);
            for (int y = 0; y < H; y += 3)
                for (int x = 0; x < W; x++) Blend(x, y, 0, 0, 0, 90);
            bg = (uint[])Px.Clone();
        }

        public override void Step(double dt)
        {
            Array.Copy(bg, Px, Px.Length);
            // one pass down every 24 s, with a short rest off-screen
            double y = T * H / 24 % (H * 1.25) - H * 0.125;
            for (int i = 0; i < 14; i++)
                Line(0, y - i, W, y - i, Accent.R, Accent.G, Accent.B, (int)(46 * Math.Pow(1 - i / 14.0, 2)), true);
        }
    }
}
