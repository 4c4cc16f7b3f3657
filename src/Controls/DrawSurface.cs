using System.Windows;
using System.Windows.Media;

namespace CwDecoder.Controls;

/// <summary>Black render surface with a caller-supplied painter (gauge panel).</summary>
public class DrawSurface : FrameworkElement
{
    /// <summary>
    /// Plain field: assigning it does not redraw; call InvalidateVisual. It receives the current
    /// width and height.
    /// </summary>
    public Action<DrawingContext, double, double>? Painter;

    public DrawSurface() => ClipToBounds = true;

    protected override void OnRender(DrawingContext dc)
    {
        // The display surface is pure black behind the painter.
        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, ActualWidth, ActualHeight));
        Painter?.Invoke(dc, ActualWidth, ActualHeight);
    }

    /// <summary>
    /// Measured at this element's current DPI with invariant culture.
    /// </summary>
    public FormattedText Text(string s, Brush b, double size) =>
        new(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, b,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
