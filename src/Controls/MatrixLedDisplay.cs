/*
 * Draws a string as a row of seven-segment digits. MeasureOverride and OnRender walk Text with the
 * same per-character widths from PitchFor and the same size factor from Scale, so the measured
 * width matches what is drawn. For each digit, OnRender looks up the lit segment letters in Segs,
 * paints the unlit segments first and then the lit ones, and SegGeometry turns each letter into a
 * six-point bar. Characters from index SecondaryFrom onward are drawn at SecondaryScale and
 * bottom-aligned with the full-size ones, while a '.' becomes a small square instead of a digit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CwDecoder.Controls;

/// <summary>
/// Значения сегментов: 0=abcdef 1=bc 2=abdeg 3=abcdg 4=bcfg 5=acdfg 6=acdefg 7=abc 8=abcdefg 9=abcdfg - ' ' .
/// Рисуются все семь сегментов 7-сегментного индикатора: погашенные — тусклым OffDotBrush,
/// горящие — OnBrush (или SecondaryOnBrush для вторичных разрядов).
/// </summary>
public class MatrixLedDisplay : FrameworkElement
{
    /// <summary>
    /// Maps a character to the letters of its lit segments. A character missing from this table is
    /// looked up as an empty string, so it draws as a digit with every segment unlit, just like '
    /// '.
    /// </summary>
    private static readonly Dictionary<char, string> Segs = new()
    {
        ['0'] = "abcdef", ['1'] = "bc", ['2'] = "abdeg", ['3'] = "abcdg", ['4'] = "bcfg",
        ['5'] = "acdfg", ['6'] = "acdefg", ['7'] = "abc", ['8'] = "abcdefg", ['9'] = "abcdfg",
        ['-'] = "g", [' '] = "", ['.'] = "",
    };

    /// <summary>
    /// Width of the segment box as a fraction of digit height: a digit 70 high gets a box 40.6
    /// wide.
    /// </summary>
    private const double Wr = 0.58;
    /// <summary>
    /// Segment thickness as a fraction of digit height (70 gives 9.1); PitchFor, the dot size and
    /// the gaps in SegGeometry also scale from it.
    /// </summary>
    private const double Tr = 0.13;

    /// <summary>
    /// Text, DotPitch, SecondaryFrom and SecondaryScale change the measured width, so they
    /// re-measure as well as re-render; the brushes and IsOn only re-render.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>Шаг в DIP: высота разряда = 7 × DotPitch, больше = крупнее разряд.</summary>
    public static readonly DependencyProperty DotPitchProperty =
        DependencyProperty.Register(nameof(DotPitch), typeof(double), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>Разряды начиная с этого индекса рисуются мельче.</summary>
    public static readonly DependencyProperty SecondaryFromProperty =
        DependencyProperty.Register(nameof(SecondaryFrom), typeof(int), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(int.MaxValue, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SecondaryScaleProperty =
        DependencyProperty.Register(nameof(SecondaryScale), typeof(double), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(0.7, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty OnBrushProperty =
        DependencyProperty.Register(nameof(OnBrush), typeof(Brush), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xFF, 0x9E, 0x1B)), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SecondaryOnBrushProperty =
        DependencyProperty.Register(nameof(SecondaryOnBrush), typeof(Brush), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xFF, 0xC0, 0x60)), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SeparatorBrushProperty =
        DependencyProperty.Register(nameof(SeparatorBrush), typeof(Brush), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xA8, 0x5A, 0x00)), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty DimBrushProperty =
        DependencyProperty.Register(nameof(DimBrush), typeof(Brush), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x3A, 0x22, 0x08)), FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>Цвет OFF-сегментов — приглушённый янтарь (тёмный, но различимый на чёрном фоне).</summary>
    public static readonly DependencyProperty OffDotBrushProperty =
        DependencyProperty.Register(nameof(OffDotBrush), typeof(Brush), typeof(MatrixLedDisplay),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x1F, 0x15, 0x08)), FrameworkPropertyMetadataOptions.AffectsRender));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public double DotPitch { get => (double)GetValue(DotPitchProperty); set => SetValue(DotPitchProperty, value); }
    public int SecondaryFrom { get => (int)GetValue(SecondaryFromProperty); set => SetValue(SecondaryFromProperty, value); }
    public double SecondaryScale { get => (double)GetValue(SecondaryScaleProperty); set => SetValue(SecondaryScaleProperty, value); }
    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public Brush OnBrush { get => (Brush)GetValue(OnBrushProperty); set => SetValue(OnBrushProperty, value); }
    public Brush SecondaryOnBrush { get => (Brush)GetValue(SecondaryOnBrushProperty); set => SetValue(SecondaryOnBrushProperty, value); }
    public Brush SeparatorBrush { get => (Brush)GetValue(SeparatorBrushProperty); set => SetValue(SeparatorBrushProperty, value); }
    public Brush DimBrush { get => (Brush)GetValue(DimBrushProperty); set => SetValue(DimBrushProperty, value); }
    public Brush OffDotBrush { get => (Brush)GetValue(OffDotBrushProperty); set => SetValue(OffDotBrushProperty, value); }

    /// <summary>
    /// Size factor for the character at this index: SecondaryScale from SecondaryFrom onward, 1.0
    /// before it. With the default of int.MaxValue no index reaches the threshold, so every
    /// character is full size.
    /// </summary>
    private double Scale(int index) => index >= SecondaryFrom ? SecondaryScale : 1.0;

    /// <summary>Ширина ячейки символа высотой h: точка — узкая, цифра — ширина сегментов плюс промежуток.</summary>
    private static double PitchFor(char c, double h) => c == '.' ? h * Tr * 2.2 : h * Wr + h * Tr * 1.1;

    /// <summary>
    /// Width is the sum of every cell width and height is one full-size digit, 7 × DotPitch;
    /// availableSize is not consulted. With DotPitch 10, SecondaryFrom 3, SecondaryScale 0.7 and
    /// Text "12.5": 50.61 + 50.61 + 20.02 for the dot + 35.43 for the digit at height 49 ≈ 156.67
    /// wide and 70 high. Null Text measures 0 wide.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var s = Text ?? "";
        double w = 0;
        // The scaled height is passed here exactly as OnRender does, so secondary cells are
        // measured at the same width they are drawn.
        for (int i = 0; i < s.Length; i++) w += PitchFor(s[i], 7.0 * DotPitch * Scale(i));
        return new Size(w, 7.0 * DotPitch);
    }

    /// <summary>
    /// All seven segment letters, used to find the ones a digit leaves unlit.
    /// </summary>
    private const string AllSegs = "abcdefg";

    // Разряды выравниваются по нижнему краю; уменьшенные вторичные разряды сдвигаются вниз.
    protected override void OnRender(DrawingContext dc)
    {
        var s = Text ?? "";
        // h0 is the full digit height and the shared bottom line; x advances by one cell per
        // character.
        double h0 = 7.0 * DotPitch,
               x = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            double h = h0 * Scale(i);
            if (c == '.')
            {
                var sep = IsOn ? SeparatorBrush : DimBrush;
                // The dot's side is 1.15 × thickness, inset half a thickness from the cell's left
                // edge; at height 70 that is a 10.465 square starting 4.55 in.
                double dh = h * Tr * 1.15;
                // The dot sits on the shared bottom edge at any scale.
                dc.DrawRectangle(sep, null, new Rect(x + h * Tr * 0.5, h0 - dh, dh, dh));
                x += PitchFor(c, h);
                continue;
            }
            // oy pushes a smaller digit down so its bottom meets h0; a 0.7-scaled digit at
            // DotPitch 10 starts at y 21.
            double oy = h0 - h,
                   t = h * Tr;
            double wd = h * Wr;
            string seg = Segs.TryGetValue(c, out var v) ? v : "";
            // The secondary colour applies only while IsOn is true; when it is false, lit segments
            // of every digit use DimBrush regardless of index.
            var onBrush = !IsOn ? DimBrush
                : (i >= SecondaryFrom ? SecondaryOnBrush : OnBrush);

            // Сначала погашенные сегменты, затем горящие.
            foreach (var sg in AllSegs)
                if (seg.IndexOf(sg) < 0) dc.DrawGeometry(OffDotBrush, null, SegGeometry(sg, x, oy, wd, h, t));
            // Each of the seven letters lands in exactly one of the two passes, so every segment
            // is painted once.
            foreach (var sg in seg)
                dc.DrawGeometry(onBrush, null, SegGeometry(sg, x, oy, wd, h, t));

            // Advances by this character's own scaled cell width, matching MeasureOverride.
            x += PitchFor(c, h);
        }
    }

    // ─────────────────────────── геометрия сегментов ───────────────────────────
    private static Geometry SegGeometry(char seg, double ox, double oy, double w, double h, double t)
    {
        // band shortens each bar at both ends, leaving a gap where segments meet. bh is half the
        // thickness, so each bar is t thick; t 9.1 gives bh 4.55 and band about 1.27.
        double band = t * 0.14, // узкая щель между сегментами
               bh = t / 2; // полутолщина полосы
        Point[] pts;
        switch (seg)
        {
        // Horizontal bars: a sits on the top edge, g on the mid-line and d on the bottom edge,
        // each inset by bh + band from both sides so it clears the vertical bars.
        case 'a': pts = Horiz(ox + bh + band, ox + w - bh - band, oy + bh, bh); break;
        case 'g': pts = Horiz(ox + bh + band, ox + w - bh - band, oy + h / 2, bh); break;
        case 'd': pts = Horiz(ox + bh + band, ox + w - bh - band, oy + h - bh, bh); break;
        // Vertical bars: f and e sit on the left edge and b and c on the right. The upper pair
        // runs from the top to the mid-line and the lower pair from the mid-line to the bottom,
        // each trimmed by band at both ends.
        case 'f': pts = Vert(ox + bh, oy + bh + band, oy + h / 2 - band, bh); break;
        case 'b': pts = Vert(ox + w - bh, oy + bh + band, oy + h / 2 - band, bh); break;
        case 'e': pts = Vert(ox + bh, oy + h / 2 + band, oy + h - bh - band, bh); break;
        // Any letter not matched above draws as c, the lower-right bar.
        default: pts = Vert(ox + w - bh, oy + h / 2 + band, oy + h - bh - band, bh); break;
        }
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure is filled and closed, so the edge back to pts[0] is added automatically
            // and the six points form a solid hexagon.
            ctx.BeginFigure(pts[0], true, true);
            ctx.PolyLineTo(new[] { pts[1], pts[2], pts[3], pts[4], pts[5] }, true, false);
        }
        // Once frozen, the geometry can no longer be modified.
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// Hexagon for a horizontal bar with pointed ends at x0 and x1 on the centre line y. The long
    /// sides sit ht above and below that line, so the tips are bevelled at 45 degrees.
    /// </summary>
    private static Point[] Horiz(double x0, double x1, double y, double ht) => new[]
    {
        new Point(x0, y),
        new Point(x0 + ht, y - ht),
        new Point(x1 - ht, y - ht),
        new Point(x1, y),
        new Point(x1 - ht, y + ht),
        new Point(x0 + ht, y + ht),
    };

    /// <summary>
    /// The same hexagon turned upright: pointed ends at y0 and y1 on the centre line x, with long
    /// sides ht to the left and right.
    /// </summary>
    private static Point[] Vert(double x, double y0, double y1, double ht) => new[]
    {
        new Point(x, y0),
        new Point(x + ht, y0 + ht),
        new Point(x + ht, y1 - ht),
        new Point(x, y1),
        new Point(x - ht, y1 - ht),
        new Point(x - ht, y0 + ht),
    };
}
