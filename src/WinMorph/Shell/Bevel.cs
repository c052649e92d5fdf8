/*
 * Draws a two-ring, one-pixel 3D border around a single child. Measure reserves three pixels on
 * each side, arrange places the child inside that margin, and render paints the face and then
 * eight lines whose pens swap when Sunken is set. The dithered face is built once, frozen and held
 * in a static field that every instance reuses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinMorph.Shell;

/// <summary>
/// A classic 3D frame: two one-pixel edges, light on the top left and dark on the bottom right
/// (reversed when sunken), around a flat or dithered face.
/// </summary>
internal sealed class Bevel : Decorator
{
    public bool Sunken;
    public bool Dither;
    public Brush Fill = Ui.B(0xC0C0C0, 255);

    private static Brush dither;

    private static readonly Pen White = new Pen(Ui.B(0xFFFFFF, 255), 1);
    private static readonly Pen Light = new Pen(Ui.B(0xDFDFDF, 255), 1);
    private static readonly Pen Dark = new Pen(Ui.B(0x808080, 255), 1);
    private static readonly Pen Black = new Pen(Ui.B(0x000000, 255), 1);

    protected override Size MeasureOverride(Size s)
    {
        // Without a child the frame still asks for 4 by 4, the smallest size OnRender draws.
        if (Child == null) return new Size(4, 4);
        // Six is three pixels per side; the clamp stops a tiny slot such as 4 wide from giving the
        // child a negative size.
        Child.Measure(new Size(Math.Max(0, s.Width - 6), Math.Max(0, s.Height - 6)));
        return new Size(Child.DesiredSize.Width + 6, Child.DesiredSize.Height + 6);
    }

    protected override Size ArrangeOverride(Size s)
    {
        // A sunken frame nudges its content one pixel down and right, like a pressed button.
        int offset = 3 + (Sunken ? 1 : 0);
        // With s of 100 by 30 the child gets 94 by 24 at (3,3), or at (4,4) when sunken.
        Child?.Arrange(new Rect(offset, offset, Math.Max(0, s.Width - 6), Math.Max(0, s.Height - 6)));
        return s;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The half-pixel shift puts each one-pixel pen on pixel centres, so a line fills one row
        // or column instead of blurring across two.
        void Line(Pen p, double x1, double y1, double x2, double y2) =>
            dc.DrawLine(p, new Point(x1 + 0.5, y1 + 0.5), new Point(x2 + 0.5, y2 + 0.5));

        double w = ActualWidth, h = ActualHeight;
        // Below 4 pixels in either direction nothing is drawn, face included.
        if (w < 4 || h < 4) return;

        dc.DrawRectangle(Dither ? DitherBrush() : Fill, null, new Rect(0, 0, w, h));

        // Sunken swaps the light and dark pens so the top-left edges become the shadow.
        var outerLight = Sunken ? Black : White;
        var outerDark = Sunken ? White : Black;
        var innerLight = Sunken ? Dark : Light;
        var innerDark = Sunken ? Light : Dark;

        // The outer ring uses rows and columns 0 and w-1, the inner ring 1 and w-2; shared corners
        // take the colour drawn later.
        Line(outerLight, 0, 0, w - 1, 0);
        Line(outerLight, 0, 0, 0, h - 1);
        Line(outerDark, 0, h - 1, w - 1, h - 1);
        Line(outerDark, w - 1, 0, w - 1, h - 1);
        Line(innerLight, 1, 1, w - 2, 1);
        Line(innerLight, 1, 1, 1, h - 2);
        Line(innerDark, 1, h - 2, w - 2, h - 2);
        Line(innerDark, w - 2, 1, w - 2, h - 2);
    }

    /// <summary>A grey and white checkerboard, one pixel per square, shared by every bevel.</summary>
    private static Brush DitherBrush()
    {
        if (dither != null) return dither;
        // A 2 by 2 grey tile with white at (0,0) and (1,1) becomes a checkerboard when tiled.
        var group = new DrawingGroup
        {
            Children =
            {
                new GeometryDrawing(Ui.B(0xC0C0C0, 255), null, new RectangleGeometry(new Rect(0, 0, 2, 2))),
                new GeometryDrawing(Ui.B(0xFFFFFF, 255), null, new RectangleGeometry(new Rect(0, 0, 1, 1))),
                new GeometryDrawing(Ui.B(0xFFFFFF, 255), null, new RectangleGeometry(new Rect(1, 1, 1, 1))),
            },
        };
        // Absolute units repeat the tile every two units whatever the bevel's size.
        var b = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 2, 2),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
        };
        b.Freeze();
        dither = b;
        return b;
    }
}
