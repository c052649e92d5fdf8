/*
 * Draws a small tray status icon in code, as vector shapes rather than a font or image. The
 * constructor fixes style, colour and size. Set updates the kind, level and flags and asks for a
 * redraw only when something changed, and OnRender draws the current state each time WPF renders.
 * Each kind has two shape sets chosen by the seven flag: filled shapes with dark outlines and
 * gradients, or round-capped strokes in the tray colour. For the network kinds Level is scaled so
 * that 4 lights every bar, while sound and battery compare it against percentage thresholds.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>Hand-drawn live system-tray glyph (wifi/wired/offline, sound, battery).
    /// The seven style draws filled, bevelled shapes; otherwise the glyph is stroked in
    /// the given tray colour.</summary>
    internal sealed class TrayGlyph : FrameworkElement
    {
        public enum Kind { Wifi, Wired, Offline, Sound, Battery }
        /// <summary>
        /// Public state that OnRender reads. Assigning these fields directly does not redraw, while
        /// Set does.
        /// </summary>
        public Kind What;
        public int Level;
        public bool Muted, Charging;
        /// <summary>
        /// Fixed at construction: seven picks the shape set and ink is the base colour for every
        /// kind.
        /// </summary>
        private readonly bool seven;
        private readonly Color ink;

        public TrayGlyph(Kind kind, bool sevenStyle, Color color, double size = 16)
        {
            What = kind;
            seven = sevenStyle;
            ink = color;
            bool bat = kind == Kind.Battery && !sevenStyle;
            // The horizontal non-seven battery needs extra width: at size 16 it is 24 wide, while
            // every other glyph is 20.
            Width = size * (bat ? 1.5 : 1.25);
            Height = size;
            VerticalAlignment = VerticalAlignment.Center;
            SnapsToDevicePixels = true;
        }

        public void Set(Kind kind, int level, bool muted = false, bool charging = false)
        {
            // Skips InvalidateVisual when nothing changed, so repeated polling with the same
            // values does no rendering work. Omitted muted and charging arguments reset those
            // flags to false.
            if (kind == What && level == Level && muted == Muted && charging == Charging) return;
            What = kind;
            Level = level;
            Muted = muted;
            Charging = charging;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Gives round caps and joins to every stroked line and arc.
            Pen Stroke(Brush brush, double thickness) => new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };
            double w = ActualWidth, h = ActualHeight;
            // There is nothing to draw until layout has given the element a size.
            if (w <= 0 || h <= 0) return;
            var ink = Ui.B(this.ink);
            // Unlit parts use the ink colour at low alpha, 90 in the seven style and 70 otherwise,
            // so an empty level still shows its shape.
            var dim = Ui.B(Ui.A(this.ink, seven ? (byte)90 : (byte)70));   // unlit cells
            var carve = new Pen(Ui.B(0x000000, 120), 1.6);          // dark outline

            switch (What)
            {
                case Kind.Wifi:
                case Kind.Offline:
                    if (seven)   // signal bars climbing left→right
                    {
                        // Level is scaled by 1.25 and clamped to 1..5, so a connected icon always
                        // lights at least one bar; Level 3 gives 3.75, which rounds to 4 lit bars.
                        // Offline lights none.
                        int lit = What == Kind.Offline ? 0 : Math.Max(1, Math.Min(5, (int)Math.Round(Level * 1.25)));
                        double bw = w / 6.2;  // bar width; bars are spaced 1.25 widths apart
                        for (int i = 0; i < 5; i++)
                        {
                            // Heights rise by 0.18h from 0.28h, so the fifth bar reaches exactly
                            // h. The fifth bar starts at 5 bar widths and ends at 6, inside the
                            // 6.2-width budget.
                            double bh = h * (0.28 + i * 0.18);
                            var bar = new Rect(i * bw * 1.25, h - bh, bw, bh);
                            dc.DrawRectangle(i < lit ? ink : dim, carve, bar);
                        }
                        // Offline also adds an amber dot at the top right over the dimmed bars.
                        if (What == Kind.Offline)
                            dc.DrawEllipse(Ui.B(0xD6A000), carve, new Point(w * 0.82, h * 0.25), h * 0.2, h * 0.2);
                    }
                    else         // three-arc radio fan, red slash when offline
                    {
                        // The arcs share a centre near the bottom edge so they fan upward, with
                        // radii of 0.32h, 0.59h and 0.86h.
                        var c = new Point(w / 2, h * 0.92);
                        // Level is scaled by 0.75, rounded up and clamped to 1..3: Level 1 gives
                        // 0.75, so one arc, and Level 3 gives 2.25, so all three.
                        int n = What == Kind.Offline ? 0 : Math.Max(1, Math.Min(3, (int)Math.Ceiling(Level * 0.75)));
                        for (int i = 0; i < 3; i++)
                        {
                            double r = h * (0.32 + i * 0.27);
                            var f = new StreamGeometry();
                            using (var g = f.Open())
                            {
                                // -135°→-45° (upper half fan)
                                double a0 = (-135.0) * Math.PI / 180, a1 = (-45.0) * Math.PI / 180;
                                // Both end angles have a negative sine, so with WPF's downward y
                                // both ends lie above the centre. The 90° clockwise sweep passes
                                // over the top, which is why isLargeArc is false.
                                g.BeginFigure(new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)), false, false);
                                g.ArcTo(new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)),
                                        new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                            }
                            dc.DrawGeometry(null, Stroke(i < n ? ink : dim, 1.7), f);
                        }
                        // A small filled dot at the fan's origin, drawn lit even when offline.
                        dc.DrawEllipse(ink, null, new Point(c.X, c.Y - 1), 1.6, 1.6);
                        if (What == Kind.Offline)
                        {
                            // A slash from the top left to the bottom right, across the dimmed
                            // arcs.
                            dc.DrawLine(Stroke(Ui.B(ZenStyle.Momiji), 1.7),
                                new Point(w * 0.2, h * 0.15), new Point(w * 0.8, h * 0.85));
                        }
                    }
                    break;

                case Kind.Wired:
                {
                    // The port rectangle is shared, and the two styles differ only in how it and
                    // the part below it are drawn.
                    var port = new Rect(w * 0.12, h * 0.12, w * 0.76, h * 0.55);
                    if (seven)
                    {
                        // The seven style fills the port with a top-to-bottom blue gradient and
                        // adds a solid plug block under it. The other style draws an outlined
                        // rounded port with a stem line down to 0.92h.
                        dc.DrawRectangle(Ui.V((0, Ui.C(0xBFE3FF)), (1, Ui.C(0x3A78C4))), carve, port);
                        dc.DrawRectangle(ink, carve, new Rect(w * 0.38, h * 0.7, w * 0.24, h * 0.22));
                    }
                    else
                    {
                        dc.DrawRoundedRectangle(null, Stroke(ink, 1.6), port, 2.5, 2.5);
                        dc.DrawLine(Stroke(ink, 1.6), new Point(w / 2, h * 0.67), new Point(w / 2, h * 0.92));
                    }
                    break;
                }

                case Kind.Sound:
                {
                    var speaker = new StreamGeometry();
                    using (var g = speaker.Open())
                    {
                        // A closed six-point outline: a box from 0.06w to 0.24w, then a cone
                        // widening to the full 0.14h..0.86h height at 0.46w.
                        g.BeginFigure(new Point(w * 0.06, h * 0.36), true, true);
                        g.LineTo(new Point(w * 0.24, h * 0.36), true, true);
                        g.LineTo(new Point(w * 0.46, h * 0.14), true, true);
                        g.LineTo(new Point(w * 0.46, h * 0.86), true, true);
                        g.LineTo(new Point(w * 0.24, h * 0.64), true, true);
                        g.LineTo(new Point(w * 0.06, h * 0.64), true, true);
                    }
                    if (seven) dc.DrawGeometry(ink, carve, speaker);
                    else dc.DrawGeometry(null, Stroke(ink, 1.6), speaker);

                    if (Muted)   // red X
                    {
                        // The X is red in the seven style and ZenStyle.Momiji otherwise, with a
                        // thicker line in the seven style. Its two lines cross in the right part
                        // of the glyph, where the waves would go.
                        var x = Stroke(Ui.B(seven ? Ui.C(0xE0352B) : ZenStyle.Momiji), seven ? 2.2 : 1.7);
                        dc.DrawLine(x, new Point(w * 0.62, h * 0.34), new Point(w * 0.92, h * 0.66));
                        dc.DrawLine(x, new Point(w * 0.92, h * 0.34), new Point(w * 0.62, h * 0.66));
                    }
                    else
                    {
                        // Maps Level to 0..3 waves: 0 or less gives none, 1..33 one, 34..66 two,
                        // and 67 or more three. For example, 50 lights two.
                        int level = Level <= 0 ? 0 : Level < 34 ? 1 : Level < 67 ? 2 : 3;
                        for (int i = 0; i < 3; i++)
                        {
                            // The waves are centred on the glyph middle with radii of 0.16h, 0.32h
                            // and 0.48h. Each spans ±0.85 rad, about 49° either side, opening to
                            // the right.
                            double r = h * (0.16 + i * 0.16);
                            var arc = new StreamGeometry();
                            var c = new Point(w * 0.5, h * 0.5);
                            using (var g = arc.Open())
                            {
                                // ~-49°→+49°
                                double a0 = -0.85, a1 = 0.85;
                                g.BeginFigure(new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)), false, false);
                                g.ArcTo(new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)),
                                        new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                            }
                            // The wider dark pen is drawn first, so the narrower coloured stroke
                            // on top leaves a dark rim around it.
                            if (seven)   // dark shadow under the arcs
                                dc.DrawGeometry(null, new Pen(Ui.B(0x000000, 110), 3.2)
                                {
                                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
                                }, arc);
                            dc.DrawGeometry(null, Stroke(i < level ? ink : dim, seven ? 1.6 : 1.5), arc);
                        }
                    }
                    break;
                }

                case Kind.Battery:
                    if (seven)
                    {
                        // An upright pack: a translucent white body, a nub centred on top, and a
                        // fill rising from the bottom.
                        var body = new Rect(w * 0.26, h * 0.14, w * 0.48, h * 0.84);
                        dc.DrawRectangle(Ui.B(0xFFFFFF, 60), carve, body);
                        dc.DrawRectangle(ink, carve, new Rect(w * 0.4, h * 0.03, w * 0.2, h * 0.12));
                        // The fill height is the inner body height times Level percent, with a 4%
                        // floor so an empty pack still shows a sliver. At h 16 the body is 13.44
                        // tall, and Level 50 gives (13.44 − 2) × 0.5 = 5.72.
                        double fill = (body.Height - 2) * Math.Max(4, Level) / 100;
                        // Red at 10 or less, amber at 25 or less, green above that. The gradient's
                        // top stop is Applier.Mix of the tone with white at 0.3.
                        var tone = Level <= 10 ? Ui.C(0xE0352B) : Level <= 25 ? Ui.C(0xF2B01E) : Ui.C(0x5BD33A);
                        dc.DrawRectangle(Ui.V((0, Applier.Mix(tone, Colors.White, 0.3)), (1, tone)), null,
                            new Rect(body.Left + 1, body.Bottom - 1 - fill, body.Width - 2, fill));
                        // The path text is formatted with InvariantCulture so coordinates always
                        // use a dot as the decimal separator, which WPF path markup needs whatever
                        // the user's locale.
                        if (Charging)
                            dc.DrawGeometry(Ui.B(0xFFE45C), new Pen(Ui.B(0x000000, 140), 0.8),   // lightning bolt
                                Geometry.Parse(string.Format(CultureInfo.InvariantCulture,
                                    "M{0},{1} L{2},{3} L{4},{5} L{6},{7} L{8},{9} L{10},{11} Z",
                                    w * 0.56, h * 0.2, w * 0.36, h * 0.58, w * 0.50, h * 0.58,
                                    w * 0.42, h * 0.92, w * 0.66, h * 0.48, w * 0.52, h * 0.48)));
                    }
                    else   // outline pack + fill
                    {
                        // A horizontal pack: a rounded outline, a nub on the right, and a fill
                        // growing left to right inside a 2-unit inset.
                        var body = new Rect(w * 0.04, h * 0.24, w * 0.82, h * 0.52);
                        dc.DrawRoundedRectangle(null, Stroke(ink, 1.5), body, 3.5, 3.5);
                        dc.DrawRoundedRectangle(ink, null,
                            new Rect(w * 0.88, h * 0.4, w * 0.08, h * 0.2), 1, 1);
                        // The fill width scales with Level and has a 6% floor. At w 24 the body is
                        // 19.68 wide, and Level 50 gives (19.68 − 4) × 0.5 = 7.84.
                        double fill = (body.Width - 4) * Math.Max(6, Level) / 100;
                        // Colour precedence: 15 or less while not charging uses ZenStyle.Momiji,
                        // charging uses ZenStyle.Moss at any level, and otherwise the tray colour
                        // is used.
                        var fillColor = Level <= 15 && !Charging ? ZenStyle.Momiji
                                      : Charging ? ZenStyle.Moss : this.ink;   // tray colour otherwise
                        dc.DrawRoundedRectangle(Ui.B(fillColor), null,
                            new Rect(body.Left + 2, body.Top + 2, fill, body.Height - 4), 2, 2);
                    }
                    break;
            }
        }
    }
}
