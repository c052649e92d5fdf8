/*
 * Paints a still koi pond through a WPF DrawingContext, taking every position and size as a share
 * of the target width W and height H so the layout fits any screen. Draw runs the layers in a
 * fixed order: Water fills the background and ripples, Koi paints each StillKoi entry, and
 * Floating lays lily pads, lotus flowers and petals on top, so later layers cover earlier ones.
 * Koi, Water and Floating are public and can also be called on their own. The random layers use
 * fixed seeds, so the same W and H give the same picture on each call.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace WinMorph.Core
{
    // Zen: the pond wallpaper, drawn with coordinates relative to the screen size.
    public static class PondArt
    {
        /// <summary>
        /// Unpacks a 0xRRGGBB value. The shifts and byte casts keep only the low 24 bits, so
        /// 0x2B6CB3 gives R 0x2B, G 0x6C and B 0xB3. Alpha is passed separately and defaults to
        /// 255.
        /// </summary>
        private static Color C(uint rgb, byte a = 255) => Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        /// <summary>
        /// Builds a new brush on every call and freezes it, which makes it read-only so WPF need
        /// not track changes to it.
        /// </summary>
        private static SolidColorBrush S(uint rgb, byte a = 255)
        {
            var b = new SolidColorBrush(C(rgb, a));
            b.Freeze();
            return b;
        }

        // fixed pond elements: center x/y as a share of the screen, radius as a
        // share of the screen height, notch in degrees, flower yes/no
        private static readonly (double x, double y, double r, double notch, bool flower)[] Pads =
        {
            (0.08, 0.20, 0.085, 30, false),
            (0.15, 0.36, 0.055, 160, false),
            (0.04, 0.48, 0.060, 250, false),
            (0.83, 0.16, 0.095, 200, true),
            (0.93, 0.32, 0.060, 80,  false),
            (0.74, 0.08, 0.050, 300, false),
            (0.88, 0.70, 0.110, 120, false),
            (0.97, 0.56, 0.050, 20,  false),
            (0.72, 0.84, 0.060, 260, false),
            (0.20, 0.82, 0.075, 340, true),
            (0.30, 0.94, 0.050, 60,  false),
            (0.10, 0.66, 0.045, 180, false),
        };

        // koi of the still pond as (x, y, angle°, length as a share of H, pattern)
        public static readonly (double x, double y, double angle, double len, int pattern)[] StillKoi =
        {
            (0.30, 0.34, -18, 0.150, 0),
            (0.47, 0.44, 165, 0.120, 1),
            (0.62, 0.55, 210, 0.160, 2),
            (0.56, 0.68, 20, 0.110, 3),
            (0.24, 0.58, 95, 0.130, 0),
        };

        // koi body outline, tapering at both ends: tail end near x = 6, head at x = 100
        private static readonly Geometry Body = Geometry.Parse(
            "M100,0 C100,-10 93,-15 80,-15 C60,-15 40,-10 20,-4.5 L6,-1.8 L6,1.8 L20,4.5 C40,10 60,15 80,15 C93,15 100,10 100,0 Z");

        // fish: position, direction, size, pattern (0 white/red, 1 gold, 2 white/red/black, 3 orange)
        // 'at' is the point 60 units behind the head's tip along the body
        // (angle 0 = pointing right / east)
        public static void Koi(DrawingContext dc, Point at, double angle, double len, int pattern, double tail, bool shadow = true)
        {
            // Body units are scaled so that 120 units equal len. The outline spans x = 6 to 100
            // and the tail fin reaches back to x = -15, so the drawn fish is about 115/120 of len.
            // For a still koi with len 0.150 on a 1080-pixel-high screen, len is 162 and k is
            // 1.35.
            double k = len / 120.0;
            // soft shadow
            if (shadow)
            {
                // The shadow uses the same transform chain as the fish, but its offset of 6% and
                // 10% of len is applied outside the rotation. It therefore falls down and to the
                // right whatever the heading.
                dc.PushTransform(new TranslateTransform(at.X + len * 0.06, at.Y + len * 0.10));
                dc.PushTransform(new RotateTransform(angle));
                dc.PushTransform(new ScaleTransform(k, k));
                dc.PushTransform(new TranslateTransform(-60, 0));
                dc.DrawGeometry(S(0x03303A, 70), null, Body);
                // Four pops undo the four pushes above. If the stack did not balance, later
                // drawing would inherit this transform.
                dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
            }

            // The innermost transform applies first, so body point x = 60 is moved to the origin.
            // The shape is then scaled by k, turned by angle, and placed at 'at'.
            dc.PushTransform(new TranslateTransform(at.X, at.Y));
            dc.PushTransform(new RotateTransform(angle));
            dc.PushTransform(new ScaleTransform(k, k));
            dc.PushTransform(new TranslateTransform(-60, 0));

            // Pattern 1 gets a gold base and pattern 3 an orange one; 0, 2 and any other value get
            // a cream base.
            var baseCol = pattern == 1 ? C(0xF6C343) : pattern == 3 ? C(0xF58A2E) : C(0xFBF7F0);
            // The fins are semi-transparent: pale gold for pattern 1 and white for every other
            // pattern.
            var fin = S(pattern == 1 ? 0xFBE3A0u : 0xFFFFFFu, 150);
            // tail fin behind the body
            dc.PushTransform(new RotateTransform(tail * 22, 7, 0));
            // The tail turns about (7, 0), its joint with the body, by 22 degrees per unit of
            // tail; Draw passes 0.4, which gives an 8.8-degree bend. The tail is drawn before the
            // body so the body hides the joint.
            dc.DrawGeometry(fin, null, Geometry.Parse("M8,0 C0,-6 -8,-15 -15,-13 C-9,-5 -9,5 -15,13 C-8,15 0,6 8,0 Z"));
            dc.Pop();
            // side fins
            dc.DrawGeometry(fin, null, Geometry.Parse("M74,-11 C70,-22 62,-26 56,-24 C60,-19 64,-14 70,-10 Z"));
            // This fin mirrors the one above across the body axis, with y negated.
            dc.DrawGeometry(fin, null, Geometry.Parse("M74,11 C70,22 62,26 56,24 C60,19 64,14 70,10 Z"));

            // body: light dorsum, deeper belly (as if lit from above)
            var grad = new LinearGradientBrush(Color.FromRgb((byte)Math.Min(255, baseCol.R + 10), (byte)Math.Min(255, baseCol.G + 10), (byte)Math.Min(255, baseCol.B + 10)),
                                               Color.FromRgb((byte)(baseCol.R * 0.86), (byte)(baseCol.G * 0.86), (byte)(baseCol.B * 0.86)), 90);
            // The gradient runs at 90 degrees, top to bottom of the unrotated body box. It goes
            // from the base colour raised by 10 per channel (capped at 255) to the base times
            // 0.86, truncated by the byte cast. For gold 0xF6C343 that is (255, 205, 77) down to
            // (211, 167, 57).
            dc.DrawGeometry(grad, null, Body);
            // Clipping to the outline lets the marking ellipses overhang the body edge without
            // showing outside it. The Pop after the sheen removes this clip.
            dc.PushClip(Body);
            var mark = S(0xE8451C, 255);
            // Values other than 0, 1 and 2 take the default branch.
            switch (pattern)
            {
                case 0: // white with red marks
                    dc.DrawEllipse(mark, null, new Point(82, -2), 13, 11);
                    dc.DrawEllipse(mark, null, new Point(52, 3), 15, 9);
                    dc.DrawEllipse(mark, null, new Point(28, -2), 9, 6);
                    break;
                case 2: // black and red marks on white
                    dc.DrawEllipse(S(0x1B1A1C, 255), null, new Point(60, -6), 16, 8);
                    dc.DrawEllipse(S(0x1B1A1C, 255), null, new Point(34, 4), 10, 6);
                    dc.DrawEllipse(mark, null, new Point(84, 3), 12, 9);
                    dc.DrawEllipse(mark, null, new Point(46, 5), 9, 6);
                    break;
                case 1: // gold: warm highlight
                    dc.DrawEllipse(S(0xFFF1B8, 120), null, new Point(70, -5), 22, 5);
                    break;
                default: // orange: light highlight
                    dc.DrawEllipse(S(0xFFD08A, 140), null, new Point(70, -5), 22, 5);
                    break;
            }
            // sheen
            dc.DrawEllipse(S(0xFFFFFF, 50), null, new Point(68, -5), 26, 3);
            dc.Pop();
            // eyes at the head
            dc.DrawEllipse(S(0x1B1A1C, 255), null, new Point(92, -6), 1.6, 1.6);
            dc.DrawEllipse(S(0x1B1A1C, 255), null, new Point(92, 6), 1.6, 1.6);

            dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
        }

        // the whole pond: water, the still koi with shadows, floating elements
        public static void Draw(DrawingContext dc, double W, double H)
        {
            Water(dc, W, H);
            // Each entry's x and y scale by W and H, but its length scales only by H, so fish keep
            // their proportions on wide screens. Every still koi gets the same tail bend of 0.4.
            foreach (var s in StillKoi)
                Koi(dc, new Point(s.x * W, s.y * H), s.angle, s.len * H, s.pattern, 0.4);
            Floating(dc, W, H);
        }

        // water background: deep diagonal gradient, light source top left
        public static void Water(DrawingContext dc, double W, double H)
        {
            var full = new Rect(0, 0, W, H);
            var bg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            bg.GradientStops.Add(new GradientStop(C(0x3FB0A4), 0.0));
            bg.GradientStops.Add(new GradientStop(C(0x16867F), 0.42));
            bg.GradientStops.Add(new GradientStop(C(0x0B5866), 1.0));
            bg.Freeze();
            dc.DrawRectangle(bg, null, full);
            // Center and radii are brush-relative, so the glow sits at 22% of the width and 16% of
            // the height and stretches with the screen. Its alpha fades from 120 to 0.
            var glow = new RadialGradientBrush
            {
                Center = new Point(0.22, 0.16), GradientOrigin = new Point(0.22, 0.16),
                RadiusX = 0.55, RadiusY = 0.75,
            };
            glow.GradientStops.Add(new GradientStop(C(0xF8E7A6, 120), 0));
            glow.GradientStops.Add(new GradientStop(C(0xBDE8D6, 40), 0.5));
            glow.GradientStops.Add(new GradientStop(C(0xBDE8D6, 0), 1));
            glow.Freeze();
            dc.DrawRectangle(glow, null, full);

            // The fixed seed repeats the ripple set on every call. Changing the number or order of
            // rnd calls below shifts every later ripple.
            var rnd = new Random(7);
            // Stroke scale relative to a 1080-pixel-high screen: at H = 2160, s is 2.
            double s = H / 1080.0;
            for (int i = 0; i < 26; i++)
            {
                double y = rnd.NextDouble() * H;
                double x0 = -W * 0.10;
                double span = W * (0.25 + rnd.NextDouble() * 0.5);
                // The amplitude is 0.4% to 1.4% of H.
                double amp = H * (0.004 + rnd.NextDouble() * 0.010);
                // The start lies between -10% and 90% of W, so a ripple can begin off the left
                // edge. A span of 25% to 75% of W can carry it past the right edge.
                x0 += rnd.NextDouble() * W;
                var ripple = new StreamGeometry();
                using (var g = ripple.Open())
                {
                    // The figure is open and unfilled, so it is only stroked.
                    g.BeginFigure(new Point(x0, y + Math.Sin(i) * amp), false, false);
                    for (int k = 1; k <= 90; k++)
                    {
                        double x = x0 + span * k / 90.0;
                        // Two sines of different frequency, both shifted by the ripple index, give
                        // each line an uneven wave. The second sine adds up to 60% of amp.
                        g.LineTo(new Point(x, y + Math.Sin(k * 0.22 + i) * amp + Math.Sin(k * 0.07 + i * 2) * amp * 0.6), true, true);
                    }
                }
                ripple.Freeze();
                // Next(10, 26) gives an alpha of 10 to 25. The width runs from 1 to 2.8 times s,
                // and round caps and joins soften the ends.
                dc.DrawGeometry(null, new Pen(S(0xE8FFF6, (byte)rnd.Next(10, 26)), (1.0 + rnd.NextDouble() * 1.8) * s)
                {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
                }, ripple);
            }
        }

        // floating elements
        public static void Floating(DrawingContext dc, double W, double H)
        {
            double s = H / 1080.0;

            // lily pads with a notch
            foreach (var p in Pads)
            {
                var c = new Point(p.x * W, p.y * H);
                double r = p.r * H;
                // The shadow disc is slightly larger than the pad and offset down and right. It is
                // drawn first so the pad covers most of it.
                dc.DrawEllipse(S(0x05343D, 60), null, new Point(c.X + r * 0.08, c.Y + r * 0.12), r * 1.02, r * 1.02);
                var pad = PadGeometry(c, r, p.notch);
                var grad = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.35, 0.30), Center = new Point(0.45, 0.45),
                    RadiusX = 0.7, RadiusY = 0.7
                };
                grad.GradientStops.Add(new GradientStop(C(0x8FD06B), 0));
                grad.GradientStops.Add(new GradientStop(C(0x4E9A3E), 0.6));
                grad.GradientStops.Add(new GradientStop(C(0x2F6E2E), 1));
                grad.Freeze();
                dc.DrawGeometry(grad, new Pen(S(0x2A5E27, 160), 1.2 * s), pad);
                var vein = new Pen(S(0xC8EFA0, 70), 1.1 * s);
                for (int k = 0; k < 9; k++)
                {
                    // Nine veins at 36-degree steps start 20 degrees past the notch centre and end
                    // at notch + 308, which is notch - 52. None of them runs into the 18-degree
                    // gap.
                    double a = (p.notch + 20 + k * 36) * Math.PI / 180.0;
                    dc.DrawLine(vein, c, new Point(c.X + Math.Cos(a) * r * 0.9, c.Y + Math.Sin(a) * r * 0.9));
                }
                // The flower sits a little right of and above the pad centre, sized at 62% of the
                // pad radius.
                if (p.flower)
                    LotusFlower(dc, new Point(c.X + r * 0.15, c.Y - r * 0.1), r * 0.62);
            }

            // flower petals floating on the water
            var rnd = new Random(11);
            // Seed 11 places the 18 petals the same way on each call. Each petal is 10 to 20 times
            // s long and 0.42 of that wide, and it is turned about its own centre.
            for (int i = 0; i < 18; i++)
            {
                var c = new Point(rnd.NextDouble() * W, rnd.NextDouble() * H);
                double len = (10 + rnd.NextDouble() * 10) * s;
                dc.PushTransform(new RotateTransform(rnd.NextDouble() * 360, c.X, c.Y));
                // The shadow offset lies inside the rotation, so it turns with the petal.
                dc.DrawEllipse(S(0x05343D, 40), null, new Point(c.X + 2 * s, c.Y + 3 * s), len, len * 0.42);
                dc.DrawEllipse(new LinearGradientBrush(C(0xFFD3E6), C(0xF07AAE), 0), null, c, len, len * 0.42);
                dc.Pop();
            }
        }

        // circle with a filled wedge missing (notch centre angle in degrees)
        private static Geometry PadGeometry(Point c, double r, double notchDeg)
        {
            // The gap spans 9 degrees on each side of the notch centre. Angles grow clockwise on
            // screen because y points down. For notch 30, the rim points lie at 39 and 21 degrees.
            double a1 = (notchDeg + 9) * Math.PI / 180, a2 = (notchDeg - 9) * Math.PI / 180;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The figure starts at the centre and runs to the rim at a1. It then arcs
                // clockwise the long way, 342 degrees (hence the large-arc flag), to a2, and
                // closes back to the centre, leaving the wedge empty.
                ctx.BeginFigure(c, true, true);
                ctx.LineTo(new Point(c.X + Math.Cos(a1) * r, c.Y + Math.Sin(a1) * r), true, true);
                ctx.ArcTo(new Point(c.X + Math.Cos(a2) * r, c.Y + Math.Sin(a2) * r), new Size(r, r), 0,
                          true, SweepDirection.Clockwise, true, true);
            }
            g.Freeze();
            return g;
        }

        // lotus flower: layered petals around a yellow heart
        private static void LotusFlower(DrawingContext dc, Point c, double r)
        {
            // Each petal points up from the origin to (0, -len) and bulges by width to either
            // side. The invariant culture keeps decimals as '.', since a comma would be read as a
            // separator in the path syntax.
            Geometry Petal(double len, double width) => Geometry.Parse(string.Format(
                CultureInfo.InvariantCulture, "M0,0 C{0},{1} {2},{3} 0,{4} C{5},{3} {6},{1} 0,0 Z",
                width, -len * 0.30, width * 0.8, -len * 0.8, -len, -width * 0.8, -width));
            var petalCol = new LinearGradientBrush(C(0xFFE1EE), C(0xE2589A), 90d);
            petalCol.Freeze();
            var inner = new LinearGradientBrush(C(0xFFF2F7), C(0xF27FB4), 90d);
            inner.Freeze();
            // The outline width follows r but never drops below 0.6.
            var outline = new Pen(S(0xB83A78, 90), Math.Max(0.6, r * 0.02));
            var outerPetal = Petal(r, r * 0.42);
            var innerPetal = Petal(r * 0.7, r * 0.34);
            // Eight outer petals sit 45 degrees apart, starting at 22 degrees. They are drawn
            // first so the six inner petals and the heart cover their bases.
            for (int i = 0; i < 8; i++)
            {
                dc.PushTransform(new TranslateTransform(c.X, c.Y));
                dc.PushTransform(new RotateTransform(i * 45 + 22));
                dc.DrawGeometry(petalCol, outline, outerPetal);
                dc.Pop(); dc.Pop();
            }
            // inner ring
            for (int i = 0; i < 6; i++)
            {
                dc.PushTransform(new TranslateTransform(c.X, c.Y));
                dc.PushTransform(new RotateTransform(i * 60));
                dc.DrawGeometry(inner, outline, innerPetal);
                dc.Pop(); dc.Pop();
            }
            var heart = new RadialGradientBrush(C(0xFFE58A), C(0xE8A51C));
            heart.Freeze();
            // The heart is drawn last, over all petal bases, with a radius of 0.2 r.
            dc.DrawEllipse(heart, new Pen(S(0xB57C12, 160), r * 0.02), c, r * 0.2, r * 0.2);
        }
    }
}
