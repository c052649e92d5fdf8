/*
 * Six Scene subclasses render live desktop wallpapers into the shared Px pixel buffer: Init builds
 * state sized from W and H, and Step(dt) advances and redraws each frame. The radar, plexus and
 * bokeh scenes repaint from a cached background copy every frame. The matrix and starfield scenes
 * keep earlier pixels and Fade them to leave trails, while the terminal scene types characters one
 * at a time and scrolls Px itself. Every Step clears Click after its own handling, so a click acts
 * for a single frame, and all randomness comes from R.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using WinMorph.Core;

namespace WinMorph.Live
{
    // ── Live desktop wallpaper scenes ──────────────────────────────────────────

    internal sealed class MatrixScene : Scene
    {
        internal const string Glyphs = "ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝ0123456789Z:.=*+-<>¦|";
        /// <summary>
        /// One rain layer holds its own glyph atlas, a grid that covers the screen, and for each
        /// column a fractional head row and a speed in rows per second; Bright scales brightness
        /// and Pace scales speed.
        /// </summary>
        sealed class Layer
        {
            public GlyphAtlas A;
            public int Cols, Rows;
            public double[] Head, Speed;
            public double Bright, Pace;
        }

        /// <summary>
        /// back is stepped before front in each frame, so front glyphs paint over back glyphs that
        /// share a cell.
        /// </summary>
        Layer front, back;
        Color headColor, trail, backTrail;
        /// <summary>
        /// Seconds gathered since the last Fade, because fading runs only on every other frame.
        /// </summary>
        double fadeDt;
        int frameNo;

        public override int Fps => 40;

        protected override void Init()
        {
            // Glyph size follows screen height with a floor: at H=1080 the front layer uses
            // 1080/44=24 px and the back layer 1080/78=13 px, and below H=616 the front floor of
            // 14 applies.
            front = MakeLayer(Math.Max(14, H / 44), 1.0, 1.0);
            back = MakeLayer(Math.Max(9, H / 78), 0.42, 0.55);
            headColor = Mix(Accent, Colors.White, 0.85);
            trail = Accent;
            backTrail = Mix(Accent, Colors.Black, 0.35);
            Fill(0u);
        }

        Layer MakeLayer(int px, double bright, double pace)
        {
            var l = new Layer { A = GlyphAtlas.Get(Glyphs, "MS Gothic, Consolas", px, true), Bright = bright, Pace = pace };
            // The extra column and row cover the leftover strip when W or H is not a whole
            // multiple of the cell size.
            l.Cols = W / l.A.CW + 1;
            l.Rows = H / l.A.CH + 1;
            l.Head = new double[l.Cols]; l.Speed = new double[l.Cols];
            // Heads start from -Rows up to Rows-1, so some columns begin mid-screen and others
            // enter from above later; speed is 8 to 30 rows per second times the layer pace.
            for (int c = 0; c < l.Cols; c++) { l.Head[c] = R.Next(-l.Rows, l.Rows); l.Speed[c] = Speed() * pace; }
            return l;
        }
        double Speed() => 8 + R.NextDouble() * 22;

        double lastMx = -1, lastMy = -1;
        readonly List<double[]> waves = new List<double[]>();

        public override void Step(double dt)
        {
            fadeDt += dt;
            // The fade strength follows real elapsed time rather than frame count: two 25 ms
            // frames give fadeDt=0.05, so 256*0.14^0.05 ≈ 232 is passed to Fade. Frame 0 is even,
            // so the first frame fades.
            if ((frameNo++ & 1) == 0) { Fade((int)(256 * Math.Pow(0.14, fadeDt))); fadeDt = 0; }
            bool m = MouseIn;
            // Each wave is {x, y, age in seconds}, appended only while the mouse is inside.
            if (m && Click) waves.Add(new double[] { Mx, My, 0 });
            Click = false;

            StepLayer(back, dt, m, false);
            StepLayer(front, dt, m, true);

            if (m)
            {
                if (lastMx >= 0)
                {
                    double dx = Mx - lastMx, dy = My - lastMy;
                    // Draws min(steps,30)+1 white glyphs from the previous mouse position toward
                    // the current one, one per cell height of distance; when steps is 0, only the
                    // current cell is drawn (f=1).
                    int steps = (int)(Math.Sqrt(dx * dx + dy * dy) / front.A.CH);
                    for (int s = 0; s <= Math.Min(steps, 30); s++)
                    {
                        double f = steps == 0 ? 1 : (double)s / steps;
                        int gx = (int)((lastMx + dx * f) / front.A.CW), gy = (int)((lastMy + dy * f) / front.A.CH);
                        front.A.Draw(this, R.Next(Glyphs.Length), gx * front.A.CW, gy * front.A.CH, Colors.White, 1.0, true);
                    }
                }
                // Seven random glyphs per frame fall within 11% of screen height around the
                // cursor. The square root of the uniform draw spreads them evenly over the disc,
                // and the Mix weight runs from 1 at the center to 0 at the rim.
                double cr = H * 0.11;
                for (int i = 0; i < 7; i++)
                {
                    double a = R.NextDouble() * Math.PI * 2, rr = Math.Sqrt(R.NextDouble()) * cr;
                    int gx = (int)((Mx + Math.Cos(a) * rr) / front.A.CW), gy = (int)((My + Math.Sin(a) * rr) / front.A.CH);
                    front.A.Draw(this, R.Next(Glyphs.Length), gx * front.A.CW, gy * front.A.CH,
                        Mix(trail, Colors.White, 1 - rr / cr), 0.9, true);
                }
                lastMx = Mx; lastMy = My;
            }
            else lastMx = -1;

            // click shockwaves — streams scatter away from the point, like rain in the wind
            for (int i = waves.Count - 1; i >= 0; i--)
            {
                // wv[2] is the wave's age. The ring grows by 0.9 screen heights per second and is
                // removed after 1.4 s, when it has reached about 1.26 H.
                var wv = waves[i]; wv[2] += dt;
                double r = wv[2] * H * 0.90;
                if (wv[2] > 1.4) { waves.RemoveAt(i); continue; }
                // The segment count follows the circumference, so glyphs land about 1.5 cells
                // apart, plus 8 so that a small ring still shows: r=300 and CW=20 give
                // 300*2π/20/1.5 ≈ 62, plus 8 makes 70.
                int segs = (int)(r * 2 * Math.PI / front.A.CW / 1.5) + 8;
                double life = 1 - wv[2] / 1.4;
                for (int s = 0; s < segs; s++)
                {
                    double ang = s * Math.PI * 2 / segs;
                    int gx = (int)((wv[0] + Math.Cos(ang) * r) / front.A.CW), gy = (int)((wv[1] + Math.Sin(ang) * r) / front.A.CH);
                    if (gx < 0 || gy < 0 || gx >= front.Cols || gy >= front.Rows) continue;
                    front.A.Draw(this, R.Next(Glyphs.Length), gx * front.A.CW, gy * front.A.CH,
                        Mix(trail, Colors.White, life), 0.5 + life * 0.5, true);
                }
                // wipe streams up through the arc
                int x0 = (int)((wv[0] - r) / front.A.CW), x1 = (int)((wv[0] + r) / front.A.CW);
                // In the columns at the ring's left and right extremes, each has a 50% chance per
                // frame to have its head moved to the click row at 40 rows per second; that speed
                // stays until the column is recycled.
                foreach (int col in new[] { x0, x1 })
                    if (col >= 0 && col < front.Cols && R.Next(2) == 0) { front.Head[col] = wv[1] / front.A.CH; front.Speed[col] = 40; }
            }
        }

        void StepLayer(Layer l, double dt, bool m, bool isFront)
        {
            var a = l.A;
            // -999 keeps every column far outside reach when the mouse is out, so nearMouse is
            // false for all of them.
            int mc = m ? (int)(Mx / a.CW) : -999;
            int reach = isFront ? 5 : 3;
            for (int c = 0; c < l.Cols; c++)
            {
                bool nearMouse = Math.Abs(c - mc) <= reach;
                double oldHead = l.Head[c];
                // Columns within reach of the mouse column fall 2.4 times faster. Every whole row
                // the head crosses in this frame is drawn, so no cell is skipped: a head moving
                // from 3.7 to 6.2 draws rows 4, 5 and 6.
                double nh = l.Head[c] + l.Speed[c] * dt * (nearMouse ? 2.4 : 1.0);
                int from = (int)Math.Floor(oldHead), to = (int)Math.Floor(nh);
                for (int row = from + 1; row <= to; row++)
                {
                    // The cell above each newly reached row is redrawn in trail color, turning the
                    // old head into trail; the bounds checks skip rows outside the grid, since
                    // heads can be negative or past Rows.
                    if (row - 1 >= 0 && row - 1 < l.Rows)
                        a.Draw(this, R.Next(Glyphs.Length), c * a.CW, (row - 1) * a.CH,
                            isFront ? trail : backTrail, 0.95 * l.Bright, true);
                    if (row >= 0 && row < l.Rows)
                    {
                        a.Draw(this, R.Next(Glyphs.Length), c * a.CW, row * a.CH,
                            nearMouse ? Colors.White : headColor, l.Bright, true);
                        if (isFront) Glow(c * a.CW + a.CW / 2.0, row * a.CH + a.CH / 2.0, a.CW * 1.1, trail.R, trail.G, trail.B, nearMouse ? 0.55 : 0.25);
                    }
                }
                l.Head[c] = nh;
                // Once a head passes Rows plus a random extra of up to Rows-1, it restarts between
                // 0 and -Rows/2 with a new speed, so columns restart at staggered times.
                if (l.Head[c] > l.Rows + R.Next(0, l.Rows)) { l.Head[c] = -R.Next(0, l.Rows / 2 + 1); l.Speed[c] = Speed() * l.Pace; }
            }
            // Cols/3 flickers per frame redraw a random glyph 2 to 19 rows behind the head of a
            // random column, at 45% to 85% of layer brightness; the last Draw argument is false
            // here, unlike in the head and trail draws.
            for (int q = 0; q < l.Cols / 3; q++)
            {
                int c = R.Next(l.Cols); int row = (int)l.Head[c] - R.Next(2, 20);
                if (row >= 0 && row < l.Rows)
                    a.Draw(this, R.Next(Glyphs.Length), c * a.CW, row * a.CH,
                        isFront ? trail : backTrail, (0.45 + R.NextDouble() * 0.4) * l.Bright, false);
            }
        }
    }

    internal sealed class TerminalLogScene : Scene
    {
        const string Ascii = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~█░▒▓äöüÄÖÜß·…–";
        static readonly string[] Services = { "network-manager", "cryptd", "sshd", "firewalld", "sentinel", "kernel-audit", "tor-relay", "vault", "deepscan", "packet-sniffer", "neural-ids", "quantum-rng" };
        static readonly string[] Words = { "handshake", "payload", "checksum", "cipher", "socket", "buffer", "kernel", "sector", "token", "proxy", "tunnel", "daemon" };
        static readonly string[] WordsDe = { "Handshake", "Nutzdaten", "Prüfsumme", "Chiffre", "Socket", "Puffer", "Kernel", "Sektor", "Token", "Proxy", "Tunnel", "Dienst" };

        GlyphAtlas atlas;
        int cols, rows, cx, cy, pos;
        string line = "";
        Color lineColor;
        /// <summary>
        /// Lines waiting to be typed, each with its color. Generate refills the queue only when it
        /// is empty, and one event can enqueue several lines.
        /// </summary>
        readonly Queue<(string text, Color col)> pending = new Queue<(string, Color)>();
        double typeAcc, pause, blink;
        string host = Environment.MachineName.ToLowerInvariant();
        string user = Environment.UserName.ToLowerInvariant();

        /// <summary>
        /// Picks the German or English text from Loc.De at the time of each call.
        /// </summary>
        static string L(string de, string en) => Loc.De ? de : en;

        protected override void Init()
        {
            atlas = GlyphAtlas.Get(Ascii, "Consolas", Math.Max(12, H / 62), false);
            // The grid counts whole cells only; the cursor starts at cell (1,1).
            cols = W / atlas.CW; rows = H / atlas.CH;
            Fill(0u);
            cx = 1; cy = 1;
            // The header and a blank line are queued before anything else, so they are typed
            // first.
            Queue(L("WinMorph – sichere Shell ", "WinMorph secure shell ") + Updater.Version + " · " + host, Mix(Accent, Colors.White, 0.6));
            Queue("", Accent);
        }

        void Queue(string s, Color c) => pending.Enqueue((s, c));
        string Word() => Loc.De ? WordsDe[R.Next(WordsDe.Length)] : Words[R.Next(Words.Length)];

        void Generate()
        {
            Color green = Accent, dim = Mix(Accent, Colors.Black, 0.45);
            // There are twelve outcomes. Cases 0 and 1 share the service line, giving it double
            // weight, and 10 and 11 fall to the sha256 default.
            switch (R.Next(12))
            {
                case 0: case 1: Queue("[  OK  ] " + L("Gestartet ", "Started ") + Services[R.Next(Services.Length)] + ".service", green); break;
                case 2:
                    // Hex dump line: an 8-digit address below 2^28, then 16 random bytes with a
                    // wider gap after the eighth.
                    var hx = new System.Text.StringBuilder("0x" + R.Next(1 << 28).ToString("X8") + "  ");
                    for (int i = 0; i < 16; i++) hx.Append(R.Next(256).ToString("x2")).Append(i == 7 ? "  " : " ");
                    Queue(hx.ToString(), dim); break;
                case 3: Queue(user + "@" + host + ":~$ " + new[] { "nmap -sV 10.0.0." + R.Next(255), "ssh root@" + R.Next(255) + "." + R.Next(255) + ".0.1", "cat /var/log/auth.log | grep fail", "./decrypt --key=" + R.Next(99999).ToString("X5") + " vault.bin", "tail -f /dev/neural", "sudo ./inject --stealth" }[R.Next(6)], Mix(Accent, Colors.White, 0.7)); break;
                // The bar is always 30 characters wide: 4 to 29 full blocks padded with the light
                // shade character.
                case 4: Queue(L("entschlüssle ", "decrypting ") + Word() + " block " + R.Next(4096) + "/4096 [" + new string('█', R.Next(4, 30)).PadRight(30, '░') + "]", green); break;
                case 5: Queue(L("[ WARN ] ungewöhnlicher ", "[ WARN ] unusual ") + Word() + L(" auf port ", " on port ") + R.Next(1, 65535), Color.FromRgb(0xFF, 0xB0, 0x00)); break;
                case 6: Queue(L("routenverfolgung ", "trace route ") + R.Next(255) + "." + R.Next(255) + "." + R.Next(255) + "." + R.Next(255) + " … " + R.Next(4, 30) + " hops, " + R.Next(4, 240) + " ms", dim); break;
                case 7:
                    if (R.Next(4) == 0) { Queue("", green); Queue(L(">>> ZUGRIFF ERLAUBT <<<", ">>> ACCESS GRANTED <<<"), Mix(Accent, Colors.White, 0.7)); Queue("", green); }
                    else Queue("auth " + Word() + "… ok", green); break;
                case 8:
                    if (R.Next(5) == 0) Queue(L("[ FEHLER ] zugriffsversuch blockiert von ", "[ FAIL ] intrusion attempt blocked from ") + R.Next(255) + "." + R.Next(255) + ".x.x", Color.FromRgb(0xFF, 0x3B, 0x3B));
                    else Queue("sync " + R.Next(10, 999) + L(" MB … fertig", " MB … done"), dim); break;
                case 9: Queue("scan 10.0." + R.Next(255) + "." + R.Next(255) + "  port " + R.Next(20, 9000) + "/tcp  " + (R.Next(3) == 0 ? L("offen", "open") : L("gefiltert", "filtered")), green); break;
                default:
                    Queue("sha256 " + Hex(64), dim);
                    break;
            }
        }

        string Hex(int n)
        {
            const string hex = "0123456789abcdef";
            var h = new char[n];
            for (int i = 0; i < n; i++) h[i] = hex[R.Next(16)];
            return new string(h);
        }

        void NewLine()
        {
            // The cursor block is erased at its old cell before the move, so it does not stay in
            // the text or get scrolled up with it.
            Cursor(false);
            cx = 1; cy++;
            if (cy >= rows - 1)
            {
                // When the cursor reaches the last row, Px shifts up by one text row (CH*W
                // pixels), the freed strip at the bottom is cleared, and the cursor stays on row
                // rows-2, keeping the bottom row free.
                int rowBytes = atlas.CH * W;
                Array.Copy(Px, rowBytes, Px, 0, Px.Length - rowBytes);
                Array.Clear(Px, Px.Length - rowBytes, rowBytes);
                cy = rows - 2;
            }
        }
        void Cursor(bool on)
        {
            int x = cx * atlas.CW, y = cy * atlas.CH;
            if (on) atlas.Draw(this, atlas.IndexOf('█'), x, y, Accent, 0.9, true);
            else atlas.Draw(this, 0, x, y, Accent, 1, true);
        }

        public override void Step(double dt)
        {
            if (Click && MouseIn)
            {
                Queue("", Accent);
                Queue(L("> signal verfolgt bis [", "> signal traced to [") + (int)Mx + "," + (int)My + L("] … erfasst", "] … locked"), Color.FromRgb(0xFF, 0xB0, 0x00));
            }
            Click = false;
            blink += dt;
            // While paused, nothing is typed and the cursor blinks: (int)(blink*2.5) changes every
            // 0.4 s, so the cursor is on for 0.4 s and off for 0.4 s.
            if (pause > 0) { pause -= dt; Cursor((int)(blink * 2.5) % 2 == 0); return; }

            // The rate is in characters per second: 900 for hex and sha lines, 220 otherwise.
            // typeAcc carries the fraction forward, so 25 ms frames at 220 type 5.5 characters on
            // average.
            typeAcc += dt * (line.StartsWith("0x") || line.StartsWith("sha") ? 900 : 220);
            while (typeAcc >= 1)
            {
                typeAcc -= 1;
                if (pos >= line.Length)
                {
                    // A new line starts only after something was typed, so the first header prints
                    // at the starting cell, and an empty line causes exactly one NewLine through
                    // the branch below.
                    if (line.Length > 0 || pos > 0) NewLine();
                    if (pending.Count == 0) Generate();
                    var (text, col) = pending.Dequeue();
                    // Text is cut to cols-3 characters, so a line typed from column 1 stays clear
                    // of the right edge.
                    line = text.Length > cols - 3 ? text.Substring(0, cols - 3) : text;
                    lineColor = col; pos = 0;
                    // One in six new lines waits 0.2 to 0.9 s before typing; break keeps the rest
                    // of typeAcc for after the pause.
                    if (R.Next(6) == 0) { pause = 0.2 + R.NextDouble() * 0.7; break; }
                    // An empty line moves the cursor down right away and uses up one character's
                    // worth of time.
                    if (line.Length == 0) { pos = 0; NewLine(); continue; }
                }
                char ch = line[pos++];
                atlas.Draw(this, atlas.IndexOf(ch), cx * atlas.CW, cy * atlas.CH, lineColor, 1, true);
                cx++;
            }
            Cursor(true);
        }
    }

    internal sealed class RadarScene : Scene
    {
        /// <summary>
        /// The static scope drawing is made in Init, and each Step starts from a copy of it, so the
        /// sweep and markers leave no trails.
        /// </summary>
        uint[] baseLayer;
        double angle, cxp, cyp, rad;
        readonly List<double[]> blips = new List<double[]>();   // angle, dist01, glow
        /// <summary>
        /// One entry per click marker: {x, y, age in seconds}.
        /// </summary>
        readonly List<double[]> locks = new List<double[]>();

        public override double Resolution => 0.5;

        protected override void Init()
        {
            // A radius of 44% of the shorter side keeps the whole scope on screen.
            cxp = W / 2.0; cyp = H / 2.0; rad = Math.Min(W, H) * 0.44;
            Fill(Rgb(2, 8, 4));
            var dim = Mix(Accent, Colors.Black, 0.72);
            for (int i = 1; i <= 5; i++) Circle(cxp, cyp, rad * i / 5, dim.R, dim.G, dim.B, 0xFF, false);
            Line(cxp - rad, cyp, cxp + rad, cyp, dim.R, dim.G, dim.B, 200, false);
            Line(cxp, cyp - rad, cxp, cyp + rad, dim.R, dim.G, dim.B, 200, false);
            // Tick marks every 5 degrees, with longer ones (starting at 94% of the radius) every
            // 30 degrees.
            for (int a = 0; a < 360; a += 5)
            {
                double rr = rad * (a % 30 == 0 ? 0.94 : 0.97), ang = a * Math.PI / 180;
                Line(cxp + Math.Cos(ang) * rr, cyp + Math.Sin(ang) * rr, cxp + Math.Cos(ang) * rad, cyp + Math.Sin(ang) * rad, dim.R, dim.G, dim.B, 0xFF, false);
            }
            // faint grid wash so the whole desktop has the scope vibe
            for (int x = 0; x < W; x += 24)
                for (int y = 0; y < H; y += 24) Blend(x, y, dim.R, dim.G, dim.B, 160);
            baseLayer = (uint[])Px.Clone();
            for (int i = 0; i < 7; i++) blips.Add(new double[] { R.NextDouble() * Math.PI * 2, 0.15 + R.NextDouble() * 0.8, 0 });
        }

        public override void Step(double dt)
        {
            Array.Copy(baseLayer, Px, Px.Length);
            // The sweep turns at 1.25 rad/s, one turn in about 5.03 s.
            angle = (angle + dt * 1.25) % (Math.PI * 2);
            // The fading trail is 46 lines spaced 0.014 rad apart (about 0.63 rad in all); alpha
            // falls quadratically from 120 to (int)(120*(1/46)^2)=0.
            for (int trail = 0; trail < 46; trail++)
            {
                double a = angle - trail * 0.014;
                int br = (int)(120 * Math.Pow(1 - trail / 46.0, 2));
                Line(cxp, cyp, cxp + Math.Cos(a) * rad, cyp + Math.Sin(a) * rad, Accent.R, Accent.G, Accent.B, br, true);
            }
            if (MouseIn)
            {
                double d = Math.Sqrt((Mx - cxp) * (Mx - cxp) + (My - cyp) * (My - cyp));
                // The amber cursor glow shows, and a click adds a marker, only inside the scope
                // circle.
                if (d < rad)
                {
                    Glow(Mx, My, 7, 255, 180, 0, 1.2);
                    if (Click) locks.Add(new double[] { Mx, My, 0 });
                }
            }
            Click = false;
            foreach (var b in blips)
            {
                // sweep paints a blip once per rotation
                if ((angle - b[0] + Math.PI * 2) % (Math.PI * 2) < 0.05) b[2] = 1;
                // A fully lit blip fades to zero in about 1/0.35 ≈ 2.9 s.
                b[2] = Math.Max(0, b[2] - dt * 0.35);
                if (b[2] > 0.01) Glow(cxp + Math.Cos(b[0]) * b[1] * rad, cyp + Math.Sin(b[0]) * b[1] * rad, 6, Accent.R, Accent.G, Accent.B, b[2] * 1.4);
                // A fully faded blip has a 1-in-600 chance each frame to move to a new random
                // bearing at 15% to 95% of the radius.
                if (b[2] == 0 && R.Next(600) == 0) { b[0] = R.NextDouble() * Math.PI * 2; b[1] = 0.15 + R.NextDouble() * 0.8; }
            }
            for (int i = locks.Count - 1; i >= 0; i--)
            {
                var lk = locks[i]; lk[2] += dt;
                // Markers live 8 s. The crosshair size pulses between 6 and 14, and alpha stays at
                // 255 until 6 s, then falls linearly to 0 at 8 s.
                if (lk[2] > 8) { locks.RemoveAt(i); continue; }
                double pulse = 10 + 4 * Math.Sin(lk[2] * 6);
                int al = (int)(255 * Math.Min(1, (8 - lk[2]) / 2));
                Line(lk[0] - pulse, lk[1], lk[0] - pulse / 2, lk[1], 255, 60, 60, al, false);
                Line(lk[0] + pulse / 2, lk[1], lk[0] + pulse, lk[1], 255, 60, 60, al, false);
                Line(lk[0], lk[1] - pulse, lk[0], lk[1] - pulse / 2, 255, 60, 60, al, false);
                Line(lk[0], lk[1] + pulse / 2, lk[0], lk[1] + pulse, 255, 60, 60, al, false);
                Circle(lk[0], lk[1], pulse * 0.8, 255, 60, 60, al, false);
            }
        }
    }

    internal sealed class StarfieldScene : Scene
    {
        /// <summary>
        /// Stars hold x and y in [-1,1) and a depth z; the screen position is the center plus x/z
        /// times the focal length foc.
        /// </summary>
        double[] sx, sy, sz;
        double warp = 1, cx, cy;

        public override double Resolution => 0.75;

        protected override void Init()
        {
            // One star per 1500 pixels, capped at 1400: W=1920 and H=1080 give 1382.
            int n = Math.Min(1400, W * H / 1500);
            sx = new double[n]; sy = new double[n]; sz = new double[n];
            // Random starting depths spread stars through the volume; later resets put them at the
            // far depth z=1.
            for (int i = 0; i < n; i++) Reset(i, R.NextDouble());
            cx = W / 2.0; cy = H / 2.0;
        }
        void Reset(int i, double z) { sx[i] = R.NextDouble() * 2 - 1; sy[i] = R.NextDouble() * 2 - 1; sz[i] = z; }

        public override void Step(double dt)
        {
            // Fade strength is 256*0.0005^dt, about 211 at dt=0.025.
            Fade((int)(256 * Math.Pow(0.0005, dt))); // long streaks
            // The vanishing point eases toward a target at 60% of the mouse's offset from center,
            // or toward the center when the mouse is out, closing min(1, 1.5·dt) of the gap per
            // frame.
            double tx = MouseIn ? W / 2.0 + (Mx - W / 2.0) * 0.6 : W / 2.0;
            double ty = MouseIn ? H / 2.0 + (My - H / 2.0) * 0.6 : H / 2.0;
            cx += (tx - cx) * Math.Min(1, dt * 1.5); cy += (ty - cy) * Math.Min(1, dt * 1.5);
            // A click sets warp to 7, which decays toward 1 by min(1, 0.8·dt) of the gap per
            // frame, briefly multiplying star speed.
            if (Click && MouseIn) warp = 7;
            Click = false;
            warp += (1 - warp) * Math.Min(1, dt * 0.8);

            double foc = Math.Max(W, H) * 0.5;
            // At warp 1, depth falls 0.18 per second, so a star starting at z=1 reaches the 0.01
            // cutoff in 0.99/0.18 = 5.5 s.
            double speed = 0.18 * warp * dt;
            for (int i = 0; i < sz.Length; i++)
            {
                double z = sz[i], nz = z - speed;
                if (nz <= 0.01) { Reset(i, 1); continue; }
                // Each star draws a streak from its old to its new projected point; a star that
                // reaches z≤0.01 or projects off screen respawns at z=1 and is not drawn in that
                // frame.
                double x1 = cx + sx[i] / z * foc, y1 = cy + sy[i] / z * foc;
                double x2 = cx + sx[i] / nz * foc, y2 = cy + sy[i] / nz * foc;
                sz[i] = nz;
                if (x2 < 0 || x2 >= W || y2 < 0 || y2 >= H) { Reset(i, 1); continue; }
                // Stars brighten as they approach: b=255*min(1,(1-z)*1.3), which is full
                // brightness once z falls below about 0.23.
                int b = (int)(255 * Math.Min(1, (1 - nz) * 1.3));
                Line(x1, y1, x2, y2, 200, 220, 255, b, true);
            }
        }
    }

    internal sealed class PlexusScene : Scene
    {
        /// <summary>
        /// Only Init reads this flag, to pick the background gradient, so a change takes effect the
        /// next time Init runs.
        /// </summary>
        public bool Dark;
        uint[] bg;
        double[] px, py, vx, vy;
        double linkDist;

        public PlexusScene() { Accent = Color.FromRgb(0x38, 0xD9, 0xFF); }

        protected override void Init()
        {
            bg = Dark
                ? Gradient(Color.FromRgb(0, 6, 2), Color.FromRgb(0, 0, 0))
                : Gradient(Color.FromRgb(4, 10, 26), Color.FromRgb(10, 4, 30));
            // Node count follows area at one per 14000 pixels, clamped to 40..220: 1920x1080 gives
            // 148.
            int n = Math.Max(40, Math.Min(220, W * H / 14000));
            px = new double[n]; py = new double[n]; vx = new double[n]; vy = new double[n];
            for (int i = 0; i < n; i++) { px[i] = R.NextDouble() * W; py[i] = R.NextDouble() * H; vx[i] = (R.NextDouble() - .5) * 30; vy[i] = (R.NextDouble() - .5) * 30; }
            linkDist = Math.Min(W, H) * 0.14;
        }

        public override void Step(double dt)
        {
            Array.Copy(bg, Px, Px.Length);
            bool hasM = MouseIn;
            double ld2 = linkDist * linkDist;
            for (int i = 0; i < px.Length; i++)
            {
                if (hasM)
                {
                    double dx = px[i] - Mx, dy = py[i] - My, d2 = dx * dx + dy * dy;
                    // A click gives nodes within √5 ≈ 2.24 link distances a one-off 260 px/s push
                    // away from the cursor; without a click, nodes within one link distance are
                    // pushed away at 60 px/s² times dt. The +1 avoids dividing by zero at the
                    // cursor.
                    if (Click && d2 < ld2 * 5) { double d = Math.Sqrt(d2) + 1; vx[i] += dx / d * 260; vy[i] += dy / d * 260; }
                    else if (d2 < ld2) { double d = Math.Sqrt(d2) + 1; vx[i] += dx / d * 60 * dt; vy[i] += dy / d * 60 * dt; }
                }
                // Speeds above 40 px/s lose min(0.9, 1.5·dt) per frame (3.75% at dt=0.025), so
                // click pushes die down while slower drift is left alone.
                if (Math.Sqrt(vx[i] * vx[i] + vy[i] * vy[i]) > 40) { vx[i] *= 1 - Math.Min(0.9, dt * 1.5); vy[i] *= 1 - Math.Min(0.9, dt * 1.5); }
                px[i] += vx[i] * dt; py[i] += vy[i] * dt;
                // Walls clamp each node back inside the screen and turn its velocity inward.
                if (px[i] < 0) { px[i] = 0; vx[i] = Math.Abs(vx[i]); } else if (px[i] >= W) { px[i] = W - 1; vx[i] = -Math.Abs(vx[i]); }
                if (py[i] < 0) { py[i] = 0; vy[i] = Math.Abs(vy[i]); } else if (py[i] >= H) { py[i] = H - 1; vy[i] = -Math.Abs(vy[i]); }
            }
            Click = false;
            // Every pair is tested, so 148 nodes mean 10878 pairs per frame; line alpha falls
            // linearly in squared distance from 110 down to 0 at linkDist.
            for (int i = 0; i < px.Length; i++)
            {
                for (int j = i + 1; j < px.Length; j++)
                {
                    double dx = px[i] - px[j], dy = py[i] - py[j], d2 = dx * dx + dy * dy;
                    if (d2 < ld2)
                        Line(px[i], py[i], px[j], py[j], Accent.R, Accent.G, Accent.B, (int)(110 * (1 - d2 / ld2)), true);
                }
                if (hasM)
                {
                    double dx = px[i] - Mx, dy = py[i] - My, d2 = dx * dx + dy * dy;
                    // Nodes within √2.2 ≈ 1.48 link distances of the cursor also get a white line
                    // to it.
                    if (d2 < ld2 * 2.2) Line(px[i], py[i], Mx, My, 0xFF, 0xFF, 0xFF, (int)(150 * (1 - d2 / (ld2 * 2.2))), true);
                }
                Glow(px[i], py[i], 3.2, Accent.R, Accent.G, Accent.B, 1.3);
            }
            if (hasM) Glow(Mx, My, 6, 255, 255, 255, 0.9);
        }
    }

    internal sealed class BokehScene : Scene
    {
        uint[] bg;
        double[] x, y, r, s, ph;
        Color[] col;

        public override double Resolution => 0.4;

        protected override void Init()
        {
            bg = Gradient(Color.FromRgb(10, 12, 30), Color.FromRgb(30, 12, 20));
            int n = 70;
            x = new double[n]; y = new double[n]; r = new double[n]; s = new double[n]; ph = new double[n]; col = new Color[n];
            var pal = new[] { Color.FromRgb(0xFF, 0xC8, 0x5A), Color.FromRgb(0x5A, 0xDC, 0xFF), Color.FromRgb(0xFF, 0x8C, 0x5A), Color.FromRgb(0xA0, 0xFF, 0xC8) };
            // Seventy particles with a radius of 2% to 9% of screen height, rising at 4 to 18
            // px/s, each with a random phase so sway and pulsing are out of step.
            for (int i = 0; i < n; i++) { x[i] = R.NextDouble() * W; y[i] = R.NextDouble() * H; r[i] = H * (0.02 + R.NextDouble() * 0.07); s[i] = 4 + R.NextDouble() * 14; ph[i] = R.NextDouble() * 6; col[i] = pal[R.Next(pal.Length)]; }
        }

        public override void Step(double dt)
        {
            Array.Copy(bg, Px, Px.Length);
            for (int i = 0; i < x.Length; i++)
            {
                y[i] -= s[i] * dt;
                // Sideways sway is a sine of time reaching 6 px/s at most.
                x[i] += Math.Sin(T * 0.4 + ph[i]) * 6 * dt;
                if (MouseIn)
                {
                    double dx = x[i] - Mx, dy = y[i] - My, d = Math.Sqrt(dx * dx + dy * dy) + 1;
                    // Particles within 18% of screen height of the cursor are pushed away at 40
                    // px/s.
                    if (d < H * 0.18) { x[i] += dx / d * 40 * dt; y[i] += dy / d * 40 * dt; }
                }
                // Once fully above the top edge, a particle respawns just below the bottom edge at
                // a random x.
                if (y[i] < -r[i]) { y[i] = H + r[i]; x[i] = R.NextDouble() * W; }
                // Glow strength swings between 0.10 and 0.60.
                double a = 0.35 + 0.25 * Math.Sin(T * 0.9 + ph[i] * 3);
                Glow(x[i], y[i], r[i], col[i].R, col[i].G, col[i].B, a);
            }
            // Clicks have no effect in this scene, but Click is still cleared every frame.
            Click = false;
        }
    }
}
