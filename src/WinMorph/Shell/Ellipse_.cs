/*
 * Builds WPF ellipses that all share the Fill and Stroke brushes set on one instance, so colours
 * are set once and Make is called per shape.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WinMorph.Shell;

/// <summary>Erzeugt Kreise/Ellipsen mit gemeinsamer Füllung und Kontur.</summary>
internal sealed class Ellipse_
{
    public Brush? Fill, Stroke;

    /// <summary>
    /// If h is zero or negative the shape is a circle of width w. A 1 px outline is drawn only when
    /// Stroke is set. When top is true the shape sits at the top, 3 px down.
    /// </summary>
    public Ellipse Make(double w, double h = 0, bool top = false) => new()
    {
        Width = w, Height = h > 0 ? h : w, Fill = Fill, Stroke = Stroke, StrokeThickness = Stroke != null ? 1 : 0,
        VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = top ? new Thickness(0, 3, 0, 0) : new Thickness(0)
    };
}
