/*
 * Applies a themed set of Windows system cursors and can put the defaults back. Apply first resets
 * every system cursor, then picks a pack by theme id. The Aero pack loads cursor files that ship
 * with Windows. The other packs draw WPF vector art on a 32×32 grid, render it with CurBytes into
 * .cur (and, for the macOS pack, .ani) files cached under Backup.DataDir, and install each file
 * through Set. Each cache folder name carries the pack, the size and, for the hacker pack, the
 * accent, so a file is only written when it is missing and is reused after that.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinMorph.Core;

namespace WinMorph.Shell;

internal static class CursorSkin
{
    /// <summary>
    /// Cursor ids passed to SetSystemCursor; each pack maps its images onto a subset of these.
    /// </summary>
    const uint NORMAL = 32512, IBEAM = 32513, WAIT = 32514, CROSS = 32515, UP = 32516,
        SIZENWSE = 32642, SIZENESW = 32643, SIZEWE = 32644, SIZENS = 32645, SIZEALL = 32646,
        NO = 32648, HAND = 32649, APPSTARTING = 32650, HELP = 32651, PIN = 32671, PERSON = 32672;

    [DllImport("user32.dll")] static extern bool SetSystemCursor(IntPtr cursor, uint id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadCursorFromFile(string file);
    [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint flags);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] static extern bool DestroyCursor(IntPtr h);

    /// <summary>
    /// Any exception from the call is swallowed, so Reset can run inside other catch blocks without
    /// throwing again.
    /// </summary>
    public static void Reset()
    {
        try { SystemParametersInfo(0x0057, 0, IntPtr.Zero, 0); } catch { }
    }

    public static void Apply(ShellTheme t)
    {
        try
        {
            // Resetting first means ids the chosen pack does not set (for example HELP or PIN
            // under the hacker pack) fall back to the default cursors rather than keeping a
            // previous pack's images.
            Reset();
            if (t.Id == "win7")     Seven();
            else if (t.Id == "terminal") Hacker(t.Accent);
            else if (t.Id == "zen")      Zen();
            else if (t.Id == "macos")    Mac();
            else Reset();
        }
        catch { Reset(); }
    }

    /// <summary>
    /// Missing files and failed loads are skipped without an error, so a pack with gaps simply
    /// leaves those ids at whatever Reset restored.
    /// </summary>
    static void Set(string file, uint id)
    {
        if (!File.Exists(file)) return;
        var h = LoadCursorFromFile(file);
        if (h != IntPtr.Zero) SetSystemCursor(h, id);
    }

    // ── Aero pack (the system's own .cur/.ani) ──
    static void Seven()
    {
        // Files absent from the Windows Cursors folder are skipped by Set. IBEAM and CROSS are not
        // in this list, so they keep their defaults.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Cursors");
        foreach (var (f, id) in new[] {
            ("aero_arrow.cur", NORMAL), ("aero_link.cur", HAND), ("aero_busy.ani", WAIT),
            ("aero_working.ani", APPSTARTING), ("aero_helpsel.cur", HELP),
            ("aero_ns.cur", SIZENS), ("aero_ew.cur", SIZEWE), ("aero_nwse.cur", SIZENWSE),
            ("aero_nesw.cur", SIZENESW), ("aero_move.cur", SIZEALL), ("aero_unavail.cur", NO),
            ("aero_up.cur", UP), ("aero_pin.cur", PIN), ("aero_person.cur", PERSON) })
            Set(Path.Combine(dir, f), id);
    }

    // Self-test that a generated .cur (a plain 32px arrow) loads as a cursor.
    internal static bool SelfCheck(string file)
    {
        try
        {
            // Writes a single-image .cur at the 32px base size and checks that the system loader
            // accepts it. The handle is destroyed straight away, and the finally block deletes the
            // file whether or not the load worked.
            WriteCur(file, Arrow(Color.FromRgb(0x00, 0xFF, 0x41), false), new Point(1, 1), 32);
            var h = LoadCursorFromFile(file);
            if (h == IntPtr.Zero) return false;
            DestroyCursor(h);
            return true;
        }
        catch { return false; }
        finally { try { File.Delete(file); } catch { } }
    }

    // ── Hacker pack: accent-coloured arrow, beams, concentric rings ──
    static void Hacker(Color g)
    {
        // sz is the value GetSystemMetrics returns for index 13, raised to at least 32. It goes
        // into CurBytes as an extra render size and into the folder name.
        var sz = Math.Max(32, GetSystemMetrics(13));
        // The folder name encodes accent and size, so changing either one produces fresh files.
        // For example, accent 00,FF,41 at sz 32 gives the folder hacker-00FF41-32-v1.
        var dir = Path.Combine(Backup.DataDir, "cursors", $"hacker-{g.R:X2}{g.G:X2}{g.B:X2}-{sz}-v1");
        Directory.CreateDirectory(dir);
        // Each entry is a file name, a cursor id, a lazy art builder and a hot spot in 32-unit art
        // coordinates. Art is built only when the file has to be written.
        var items = new (string, uint, Func<DrawingGroup>, Point)[] {
            ("arrow", NORMAL, () => Arrow(g, false), new Point(1,1)),
            ("link", HAND, () => Arrow(g, true), new Point(1,1)),
            ("beam", IBEAM, () => Beam(g), new Point(16,16)),
            ("wait", WAIT, () => Ring(g, false), new Point(16,16)),
            ("working", APPSTARTING, () => Ring(g, true), new Point(1,1)),
            ("cross", CROSS, () => Cross(g), new Point(16,16)),
            ("ns", SIZENS, () => Double(g, 90), new Point(16,16)),
            ("we", SIZEWE, () => Double(g, 0), new Point(16,16)),
            ("nwse", SIZENWSE, () => Double(g, 45), new Point(16,16)),
            ("nesw", SIZENESW, () => Double(g, -45), new Point(16,16)),
            ("move", SIZEALL, () => Move(g), new Point(16,16)),
            ("no", NO, () => No(g), new Point(16,16)),
        };
        foreach (var (f, id, art, hot) in items)
        {
            var path = Path.Combine(dir, f + ".cur");
            // Existing files are reused as they are. The art is drawn and encoded only on a cache
            // miss.
            if (!File.Exists(path)) WriteCur(path, art(), hot, sz);
            Set(path, id);
        }
    }

    // ── Zen pack: an ink arrow for the default state, teal for
    // wait/beams/resizes, and a koi-orange dot on the arrow whenever
    // something is clickable. ──
    static void Zen()
    {
        var sz = Math.Max(32, GetSystemMetrics(13));
        // The Zen colours are fixed, so only the size separates one cache folder from another.
        var dir = Path.Combine(Backup.DataDir, "cursors", $"zen-{sz}-v1");
        Directory.CreateDirectory(dir);
        var ink = Color.FromRgb(0x1C, 0x2A, 0x2D);
        var pond = Color.FromRgb(0x0E, 0x7C, 0x78);
        var koi = Color.FromRgb(0xF0, 0x62, 0x1F);
        var items = new (string, uint, Func<DrawingGroup>, Point)[] {
            ("arrow", NORMAL, () => SoftArrow(ink, null), new Point(2,2)),
            ("link", HAND, () => SoftArrow(ink, koi), new Point(2,2)),
            ("working", APPSTARTING, () => SoftArrow(ink, pond), new Point(2,2)),
            ("wait", WAIT, () => Pebble(pond), new Point(16,16)),
            ("beam", IBEAM, () => Beam(pond), new Point(16,16)),
            ("ns", SIZENS, () => Double(pond, 90), new Point(16,16)),
            ("we", SIZEWE, () => Double(pond, 0), new Point(16,16)),
            ("nwse", SIZENWSE, () => Double(pond, 45), new Point(16,16)),
            ("nesw", SIZENESW, () => Double(pond, -45), new Point(16,16)),
            ("move", SIZEALL, () => Move(pond), new Point(16,16)),
            ("no", NO, () => No(Color.FromRgb(0xC9, 0x30, 0x2A)), new Point(16,16)),
        };
        foreach (var (f, id, art, hot) in items)
        {
            var path = Path.Combine(dir, f + ".cur");
            if (!File.Exists(path)) WriteCur(path, art(), hot, sz);
            Set(path, id);
        }
    }

    // The shared default-state arrow: ink fill, white outline (so it reads on
    // any wallpaper), and an optional small colour dot — teal for the working
    // state, koi on the link arrow.
    static DrawingGroup SoftArrow(Color ink, Color? dot)
    {
        // The outline path starts at (2.5,2.5), which matches the (2,2) hot spots given to the
        // arrow entries in Zen.
        var g = Geo("M2.5,2.5 C2.5,2.5 2.5,20 2.5,20.5 C2.5,21.6 3.6,22 4.4,21.2 L8.2,17.4 L11,23.6 C11.4,24.5 12.3,24.8 13.1,24.4 C13.9,24 14.2,23.1 13.8,22.3 L11.1,16.2 L16.3,16.2 C17.4,16.2 17.9,14.9 17.1,14.2 Z");
        var pen = new Pen(Frozen(Color.FromRgb(0xFF, 0xFF, 0xFF)), 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        var gr = Group(new GeometryDrawing(Frozen(ink), pen, g));
        // The dot sits at (21,23) with radius 4.2 and a thinner white rim. With dot null, the
        // arrow alone is returned.
        if (dot is { } d)
            gr.Children.Add(new GeometryDrawing(Frozen(d),
                new Pen(Frozen(Color.FromRgb(0xFF, 0xFF, 0xFF)), 1.2),
                new EllipseGeometry(new Point(21, 23), 4.2, 4.2)));
        return gr;
    }

    // A teal ring with a white-edged koi dot on top — the Zen wait cue.
    static DrawingGroup Pebble(Color c)
    {
        var halo = new Pen(Frozen(Color.FromRgb(0xFF, 0xFF, 0xFF)), 1.6);
        halo.Freeze();
        // The ring has no fill. The dot at (16,7) sits on the ring's top edge, since the ring has
        // radius 9 around (16,16).
        return Group(
            new GeometryDrawing(null, new Pen(Frozen(c), 3.2), new EllipseGeometry(new Point(16, 16), 9, 9)),
            new GeometryDrawing(Frozen(Color.FromRgb(0xF0, 0x62, 0x1F)), halo,
                new EllipseGeometry(new Point(16, 7), 3.2, 3.2)));
    }

    /// <summary>
    /// Every brush is frozen so the art can be reused across renders and cannot be changed after it
    /// is built.
    /// </summary>
    static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    static Pen Line(Color c, double w) { var p = new Pen(Frozen(c), w) { LineJoin = PenLineJoin.Miter, StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square }; p.Freeze(); return p; }
    /// <summary>
    /// Near-opaque black (alpha 0xEB) used as the dark fill behind the accent outlines.
    /// </summary>
    static readonly Brush Black = Frozen(Color.FromArgb(0xEB, 0, 0, 0));

    /// <summary>
    /// Every piece of art is drawn on a 32×32 unit grid. The clip keeps stray strokes inside that
    /// box, and CurBytes later scales the box to each output size.
    /// </summary>
    static DrawingGroup Group(params Drawing[] d) { var g = new DrawingGroup(); foreach (var x in d) g.Children.Add(x); g.ClipGeometry = new RectangleGeometry(new Rect(0, 0, 32, 32)); return g; }
    static Geometry Geo(string s) => Geometry.Parse(s);

    /// <summary>
    /// filled swaps the roles of the colours: accent fill with a black outline for the link arrow,
    /// or a dark fill with an accent outline for the normal arrow.
    /// </summary>
    static DrawingGroup Arrow(Color g, bool filled) => Group(
        new GeometryDrawing(filled ? Frozen(g) : Black, Line(filled ? Color.FromRgb(0, 0, 0) : g, 1.3),
            Geo("M1.5,1.5 L1.5,22 L6.5,17.2 L10,25.5 L13.4,24 L10,15.8 L16.8,15.8 Z")));

    /// <summary>
    /// The same path is drawn twice, a 4-wide black stroke under a 1.6-wide accent stroke, so the
    /// accent line has a dark border on any background.
    /// </summary>
    static DrawingGroup Beam(Color g) => Group(
        new GeometryDrawing(null, Line(Color.FromRgb(0, 0, 0), 4), Geo("M12,6 L20,6 M16,6 L16,26 M12,26 L20,26")),
        new GeometryDrawing(null, Line(g, 1.6), Geo("M12,6 L20,6 M16,6 L16,26 M12,26 L20,26")));

    // Concentric ring stack — wait (centred ring) or working (arrow + small ring).
    static DrawingGroup Ring(Color g, bool withArrow)
    {
        var parts = new System.Collections.Generic.List<Drawing>();
        // The working variant moves the ring to (22,22) with radius 7 so it clears the arrow. The
        // wait variant centres a radius-10 ring at (16,16).
        double cx = withArrow ? 22 : 16, cy = withArrow ? 22 : 16;
        double off = withArrow ? 7 : 10;
        // The dark disc has radius off+3, which is 13 or 10, so it reaches past the ring stroke on
        // both sides. For the wait ring it spans 3..29.
        parts.Add(new GeometryDrawing(Black, null, new EllipseGeometry(new Point(cx, cy), off + 3, off + 3)));
        // A faint full ring (alpha 110) serves as the track under the bright arc.
        parts.Add(new GeometryDrawing(null, Line(Color.FromArgb(110, g.R, g.G, g.B), 2.6), new EllipseGeometry(new Point(cx, cy), off, off)));
        var arc = new PathGeometry();
        var fig = new PathFigure { StartPoint = new Point(cx, cy - off) };
        // The arc goes from the top point clockwise to the left point, with the large-arc flag
        // set, so it covers three quarters of the circle.
        fig.Segments.Add(new ArcSegment(new Point(cx - off, cy), new Size(off, off), 0, true, SweepDirection.Clockwise, true));
        arc.Figures.Add(fig);
        parts.Add(new GeometryDrawing(null, Line(g, 2.6), arc));
        var content = new System.Collections.Generic.List<Drawing>();
        // The arrow's drawings go in first, so the rings paint over the arrow where the two
        // overlap. The outer Group applies the 32×32 clip again.
        if (withArrow) content.AddRange(Arrow(g, false).Children);
        content.AddRange(parts);
        return Group(content.ToArray());
    }

    /// <summary>
    /// The four arms stop 4 units short of the centre. The 2×2 square at (15,15) marks the exact
    /// spot.
    /// </summary>
    static DrawingGroup Cross(Color g) => Group(
        new GeometryDrawing(null, Line(Color.FromRgb(0, 0, 0), 3.6), Geo("M16,3 L16,12 M16,20 L16,29 M3,16 L12,16 M20,16 L29,16")),
        new GeometryDrawing(null, Line(g, 1.4), Geo("M16,3 L16,12 M16,20 L16,29 M3,16 L12,16 M20,16 L29,16")),
        new GeometryDrawing(Frozen(g), null, new RectangleGeometry(new Rect(15, 15, 2, 2))));

    static DrawingGroup Double(Color g, double angle)
    {
        // A horizontal double-headed arrow spanning x 2..30. Every resize cursor is this shape
        // rotated around the grid centre.
        var shape = Geo("M2,16 L8,10 L8,14 L24,14 L24,10 L30,16 L24,22 L24,18 L8,18 L8,22 Z");
        var d = new GeometryDrawing(Black, Line(g, 1.2), shape);
        // The rotation sits on an inner group and the outer Group clips the rotated result. With y
        // pointing down, a positive angle turns clockwise, so 45 gives the NW–SE diagonal and 90
        // the vertical.
        var rot = Group(d); rot.Transform = new RotateTransform(angle, 16, 16);
        return Group(rot);
    }

    static DrawingGroup Move(Color g)
    {
        // The move cursor overlays the horizontal and vertical double arrows.
        var a = Double(g, 0);
        var b = Double(g, 90);
        return Group(a, b);
    }

    // Circle with bar — unavailable.
    static DrawingGroup No(Color g) => Group(
        new GeometryDrawing(Black, Line(g, 2.2), new EllipseGeometry(new Point(16, 16), 11, 11)),
        new GeometryDrawing(null, Line(g, 2.2), Geo("M8.5,8.5 L23.5,23.5")));

    // ── macOS pack (generated .cur / .ani) ──
    // Arrow: black fill, white outline, soft drop shadow; an animated colour
    // wheel for busy.
    static void Mac()
    {
        // Same size rule and caching as the other generated packs. The art here uses black and
        // white, with the accent only in the busy wheel.
        var sz = Math.Max(32, GetSystemMetrics(13));
        var dir = Path.Combine(Backup.DataDir, "cursors", $"mac-{sz}-v1");
        Directory.CreateDirectory(dir);
        var white = Color.FromRgb(255, 255, 255);
        // The arrow hot spot (4,2.5) is the tip of the MacArrow path. The hand hot spot (13,3) is
        // near the fingertip.
        foreach (var (f, id, art, hot) in new (string, uint, Func<DrawingGroup>, Point)[] {
            ("arrow", NORMAL, MacArrow, new Point(4,2.5)),
            ("link", HAND, MacHand, new Point(13,3)),
            ("beam", IBEAM, MacBeam, new Point(16,16)),
            ("ns", SIZENS, () => Double(white, 90), new Point(16,16)),
            ("we", SIZEWE, () => Double(white, 0), new Point(16,16)),
            ("nwse", SIZENWSE, () => Double(white, 45), new Point(16,16)),
            ("nesw", SIZENESW, () => Double(white, -45), new Point(16,16)),
            ("move", SIZEALL, () => Move(white), new Point(16,16)),
            ("no", NO, MacNo, new Point(16,16)),
            ("cross", CROSS, () => Cross(white), new Point(16,16)),
        })
        {
            var p = Path.Combine(dir, f + ".cur");
            if (!File.Exists(p)) WriteCur(p, art(), hot, sz);
            Set(p, id);
        }
        // Animated wheel for busy, and the arrow with a small wheel for working.
        var busy = Path.Combine(dir, "wait.ani");
        if (!File.Exists(busy))
            WriteAni(busy, Enumerable.Range(0, 8).Select(i => Wheel(i * 45.0, 16, 16, 11)).ToList(), new Point(16, 16), sz);
        Set(busy, WAIT);
        var bg = Path.Combine(dir, "working.ani");
        if (!File.Exists(bg))
            WriteAni(bg, Enumerable.Range(0, 8).Select(i =>
            {
                // A fresh MacArrow is built for each frame, because adding the wheel changes that
                // group's children.
                var g = MacArrow();
                // The small wheel (radius 7 at 23,23) sits below and to the right of the arrow
                // tip, inside the 32-unit box.
                g.Children.Add(Wheel(i * 45.0, 23, 23, 7));
                return g;
            }).ToList(), new Point(4, 2.5), sz);
        Set(bg, APPSTARTING);
    }

    static DrawingGroup MacArrow()
    {
        var shape = Geo("M4,2.5 L4,24 L9,19.4 L12.4,27.2 C12.6,27.7 13.1,27.9 13.6,27.7 L15.7,26.8 C16.2,26.6 16.4,26.1 16.2,25.6 L12.8,17.9 L19.4,17.9 Z");
        var pen = new Pen(Frozen(Color.FromRgb(255, 255, 255)), 1.5) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        // Drop shadow approximated as a soft dark duplicate behind the arrow.
        var shadow = new DrawingGroup { Transform = new TranslateTransform(0.6, 1.2), Opacity = 0.32 };
        shadow.Children.Add(new GeometryDrawing(Frozen(Color.FromRgb(0, 0, 0)),
            new Pen(Frozen(Color.FromRgb(0, 0, 0)), 2.2), shape));
        return Group(shadow, new GeometryDrawing(Frozen(Color.FromRgb(0, 0, 0)), pen, shape));
    }

    static DrawingGroup MacHand()
    {
        // Point-finger; the hot spot is the fingertip (13,3).
        var hand = Geo("M11,4.5 C11,3.4 11.9,2.6 13,2.6 C14.1,2.6 15,3.4 15,4.5 L15,12.8 C15.3,12.1 16,11.6 16.9,11.6 C18,11.6 18.8,12.4 18.8,13.5 L18.8,14.2 C19.1,13.6 19.8,13.1 20.6,13.1 C21.7,13.1 22.5,13.9 22.5,15 L22.5,15.8 C22.8,15.3 23.4,14.9 24.2,14.9 C25.3,14.9 26,15.7 26,16.8 L26,22.5 C26,26.6 23,29.6 19,29.6 L16.4,29.6 C14,29.6 12.4,28.6 11,26.8 L6.2,20.6 C5.5,19.7 5.7,18.5 6.6,17.8 C7.5,17.1 8.7,17.3 9.4,18.1 L11,20 Z");
        var pen = new Pen(Frozen(Color.FromRgb(0, 0, 0)), 1.3) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        var seam = new Pen(Frozen(Color.FromRgb(0, 0, 0)), 1.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        seam.Freeze();
        // The hand shadow has no pen, so it is only a soft filled offset of the hand's outline.
        var shadow = new DrawingGroup { Transform = new TranslateTransform(0.6, 1.2), Opacity = 0.28 };
        shadow.Children.Add(new GeometryDrawing(Frozen(Color.FromRgb(0, 0, 0)), null, hand));
        return Group(shadow,
            new GeometryDrawing(Frozen(Color.FromRgb(255, 255, 255)), pen, hand),
            new GeometryDrawing(null, seam, Geo("M15,13 L15,18.6 M18.8,14.4 L18.8,18.6 M22.5,16 L22.5,18.6")));
    }

    static DrawingGroup MacBeam()
    {
        var beam = Geo("M12.5,5 C14.4,5 15.4,5.6 16,6.6 C16.6,5.6 17.6,5 19.5,5 M16,6.6 L16,25.4 M12.5,27 C14.4,27 15.4,26.4 16,25.4 C16.6,26.4 17.6,27 19.5,27 M13.6,16 L18.4,16");
        // A wide white stroke under a thin black stroke on the same path gives the beam a light
        // halo against dark backgrounds.
        var halo = new Pen(Frozen(Color.FromRgb(255, 255, 255)), 3.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        halo.Freeze();
        var ink = new Pen(Frozen(Color.FromRgb(0, 0, 0)), 1.3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        ink.Freeze();
        return Group(new GeometryDrawing(null, halo, beam), new GeometryDrawing(null, ink, beam));
    }

    static DrawingGroup MacNo()
    {
        // The halo is about twice the width of the ink, so roughly a 1.4-unit white border shows
        // on each side of the black ring and bar.
        var halo = new Pen(Frozen(Color.FromRgb(255, 255, 255)), 5.4);
        halo.Freeze();
        var ink = new Pen(Frozen(Color.FromRgb(0, 0, 0)), 2.6);
        ink.Freeze();
        var o = new EllipseGeometry(new Point(16, 16), 10, 10);
        var bar = Geo("M9,9 L23,23");
        return Group(
            new GeometryDrawing(null, halo, o), new GeometryDrawing(null, halo, bar),
            new GeometryDrawing(null, ink, o), new GeometryDrawing(null, ink, bar));
    }

    // One frame of the colour wheel, rotated by angle, centred at (cx, cy).
    static DrawingGroup Wheel(double angle, double cx, double cy, double r)
    {
        // Seven equal segments, each lighter at the hub and full colour at the rim.
        var cols = new[] { (62, 194, 95), (45, 183, 232), (61, 111, 230), (176, 79, 214),
            (232, 69, 60), (242, 140, 40), (247, 199, 68) };
        var g = new DrawingGroup();
        for (int i = 0; i < cols.Length; i++)
        {
            // Each segment spans 360/7 ≈ 51.43°, starting at the frame's angle. Degrees are
            // converted to radians for Math.Cos and Math.Sin.
            double a0 = (angle + i * 360.0 / cols.Length) * Math.PI / 180;
            double a1 = (angle + (i + 1) * 360.0 / cols.Length) * Math.PI / 180;
            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                // Each wedge goes hub, out to the rim, then a clockwise minor arc, and closes back
                // to the hub. With y pointing down, clockwise matches increasing angle.
                ctx.BeginFigure(new Point(cx, cy), true, true);
                ctx.LineTo(new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0)), true, true);
                ctx.ArcTo(new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1)), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
            }
            geom.Freeze();
            var c = cols[i];
            // Inner colour is each channel plus 60, capped at 255. For example, (232,69,60)
            // becomes (255,129,120). The gradient follows the bounding box of each wedge.
            var fill = new RadialGradientBrush(Color.FromRgb((byte)Math.Min(255, c.Item1 + 60), (byte)Math.Min(255, c.Item2 + 60), (byte)Math.Min(255, c.Item3 + 60)), Color.FromRgb((byte)c.Item1, (byte)c.Item2, (byte)c.Item3))
            { Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            fill.Freeze();
            g.Children.Add(new GeometryDrawing(fill, null, geom));
        }
        // A glossy highlight over the whole wheel, with a thin dark rim.
        var cap = new RadialGradientBrush(Color.FromArgb(150, 255, 255, 255), Color.FromArgb(0, 255, 255, 255))
        { GradientOrigin = new Point(0.35, 0.25), Center = new Point(0.4, 0.3), RadiusX = 0.6, RadiusY = 0.6 };
        cap.Freeze();
        // The highlight and rim are added last, over all seven wedges. The group has no clip, so
        // callers rely on the radius keeping the wheel inside the art box.
        g.Children.Add(new GeometryDrawing(cap, new Pen(Frozen(Color.FromArgb(150, 40, 40, 40)), 0.7), new EllipseGeometry(new Point(cx, cy), r, r)));
        return g;
    }

    /// <summary>
    /// Builds a RIFF ACON (.ani) file. Each frame is a full .cur from CurBytes. The RIFF and LIST
    /// sizes are written as zero placeholders and patched once the total length is known.
    /// </summary>
    static void WriteAni(string file, System.Collections.Generic.List<DrawingGroup> frames, Point hot, int size, int jiffies = 4)
    {
        var curs = frames.Select(f => CurBytes(f, hot, size)).ToList();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        void Tag(string s) => w.Write(System.Text.Encoding.ASCII.GetBytes(s));
        // jiffies is a per-frame delay in sixtieths of a second. The default of 4 gives about 67
        // ms per frame, or about 0.53 s for the eight-frame wheel.
        Tag("RIFF"); w.Write(0); Tag("ACON");
        Tag("anih"); w.Write(36);
        // The anih header holds its own size, then the frame count and the step count (equal here,
        // so frames play in order once each), then four zeroed fields that .cur frames do not
        // need.
        w.Write(36); w.Write(frames.Count); w.Write(frames.Count);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        w.Write(jiffies); w.Write(1); // frame rate in jiffies; frames are icon data
        // listLen records where the LIST size field sits, so it can be overwritten later.
        Tag("LIST"); long listLen = ms.Position; w.Write(0);
        Tag("fram");
        foreach (var bytes in curs)
        {
            Tag("icon"); w.Write(bytes.Length); w.Write(bytes);
            // RIFF chunks must be an even length, so an odd-length frame gets one pad byte.
            if (bytes.Length % 2 == 1) w.Write((byte)0);
        }
        long end = ms.Position;
        // The LIST size counts everything after its own size field. The RIFF size counts
        // everything after its first 8 bytes.
        ms.Position = listLen; w.Write((int)(end - listLen - 4));
        ms.Position = 4; w.Write((int)(end - 8));
        File.WriteAllBytes(file, ms.ToArray());
    }

    static void WriteCur(string file, DrawingGroup art, Point hot, int size) => File.WriteAllBytes(file, CurBytes(art, hot, size));

    /// <summary>
    /// Returns the bytes of a multi-image .cur. Each image is the art scaled by dim/32, and the hot
    /// spot is scaled the same way.
    /// </summary>
    static byte[] CurBytes(DrawingGroup art, Point hot, int size)
    {
        // Render the art at 32/48/64 and the system cursor size, and pack each as a 32-bit DIB image in one .cur.
        var sizes = new System.Collections.Generic.SortedSet<int> { 32, 48, 64, size };
        // The SortedSet drops duplicates, so size 32 gives three images (32, 48, 64) while size 40
        // gives four (32, 40, 48, 64), in ascending order.
        var images = new System.Collections.Generic.List<(int dim, byte[] bmp)>();
        foreach (var dim in sizes)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen()) { dc.PushTransform(new ScaleTransform(dim / 32.0, dim / 32.0)); dc.DrawDrawing(art); }
            var rtb = new RenderTargetBitmap(dim, dim, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Cursor DIB pixels are BGRA with un-premultiplied alpha; unpremultiply the render.
            var px = new byte[dim * dim * 4];
            // The rendered pixels are premultiplied BGRA, with stride dim*4 and the top row first.
            rtb.CopyPixels(px, dim * 4, 0);
            using var bmp = new MemoryStream();
            using (var bw = new BinaryWriter(bmp))
            {
                // A 40-byte BITMAPINFOHEADER. The height is doubled because an icon image stacks
                // the colour data and the AND mask.
                bw.Write(40); bw.Write(dim); bw.Write(dim * 2); bw.Write((short)1); bw.Write((short)32);
                bw.Write(0); bw.Write(dim * dim * 4); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
                // DIB rows are bottom-up.
                for (int y = dim - 1; y >= 0; y--)
                    for (int x = 0; x < dim; x++)
                    {
                        // Un-premultiply each channel. For example, blue 64 at alpha 128 becomes
                        // 64*255/128 = 127. Fully transparent pixels are written as four zero
                        // bytes.
                        int o = (y * dim + x) * 4; byte a = px[o + 3];
                        if (a == 0) bw.Write(0);
                        else { bw.Write((byte)Math.Min(255, px[o] * 255 / a)); bw.Write((byte)Math.Min(255, px[o + 1] * 255 / a)); bw.Write((byte)Math.Min(255, px[o + 2] * 255 / a)); bw.Write(a); }
                    }
                // AND mask: all zeros; transparency comes from the alpha channel.
                int stride = (dim + 31) / 32 * 4;
                bw.Write(new byte[stride * dim]);
                images.Add((dim, bmp.ToArray()));
            }
        }

        const int P = 0;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // ICONDIR header: reserved 0, type 2 for a cursor, then the image count.
        w.Write((short)0); w.Write((short)2); w.Write((short)images.Count);
        // Image data starts after the 6-byte header and one 16-byte entry per image.
        int offset = 6 + 16 * images.Count;
        foreach (var (dim, g) in images)
        {
            // A width or height of 256 or more is stored as 0. Colour count is 0 because the
            // images are 32-bit.
            w.Write((byte)(dim >= 256 ? 0 : dim)); w.Write((byte)(dim >= 256 ? 0 : dim)); w.Write((byte)0); w.Write((byte)P);
            // The hot spot is scaled from 32 units to the image size. For example, (4,2.5) at dim
            // 48 becomes (6,4), since 3.75 rounds to 4.
            w.Write((short)Math.Round(hot.X * dim / 32.0)); w.Write((short)Math.Round(hot.Y * dim / 32.0));
            w.Write(g.Length); w.Write(offset);
            offset += g.Length;
        }
        // The images are appended in the same order as their entries, which matches the offsets
        // computed above.
        foreach (var (_, g) in images) w.Write(g);
        w.Flush();
        return ms.ToArray();
    }
}
