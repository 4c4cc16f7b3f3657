/*
 * Draws a WPF gauge whose needle eases toward each new raw meter reading over two fixed scales.
 * Setting Value starts a 180 ms ease-out animation on the private Shown property, and since Shown
 * affects rendering, each animation tick re-runs OnRender. OnRender stores size, center and DPI in
 * fields that Pt, OutPt and Label read, so those helpers only give meaningful results during a
 * render pass. Frac turns raw counts into a position along the signal arc. LightFactor dims the
 * background, glow and lamp as Shown rises, using a lower full-scale count when TxMode is set.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CwDecoder.Controls;

/// <summary>
/// Analog S-meter: SIGNAL arc (S1–S9, +10…+60 dB) over a smaller RF OUTPUT %
/// arc with an indicator lamp. Custom-drawn (StreamGeometry + FormattedText)
/// like Knob.
/// </summary>
public class AnalogSMeter : FrameworkElement
{
    private static readonly Color Amber = Color.FromRgb(0xFF, 0x9E, 0x1B);
    private static readonly Color RedC = Color.FromRgb(0xFF, 0x22, 0x18);

    // S9 = raw 120. S1->S9 spans 60% of the gauge and +10..+60 dB the
    // last 40%.
    public const double RawS9 = 120.0;
    /// <summary>
    /// Top of the raw range. Frac clamps to it, so readings from 241 to 255 leave the needle pinned
    /// at the end of the arc.
    /// </summary>
    public const double RawMax = 241.0;
    private const double S9Frac = 0.6;
    /// <summary>
    /// Largest dimming LightFactor applies, so the factor never drops below 0.7.
    /// </summary>
    private const double DimMax = 0.3;
    /// <summary>
    /// Full-scale count used instead of RawMax for dimming while TxMode is true; it does not change
    /// where the needle points.
    /// </summary>
    private const double TxFull = 213.0;

    /// <summary>
    /// Per-render cache of width, height, shared arc center and pixels-per-dip. OnRender writes
    /// these at its start, before any helper reads them.
    /// </summary>
    private double _W, _H, _cx, _cy, _ppd;

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(AnalogSMeter),
            new PropertyMetadata(0.0, OnValueChanged));

    // Displayed (eased) value 0..255.
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register(nameof(Shown), typeof(double), typeof(AnalogSMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // ---- TX mode: the light factor is normalized to the TX full-scale count
    //      instead of RawMax.
    public static readonly DependencyProperty TxModeProperty =
        DependencyProperty.Register(nameof(TxMode), typeof(bool), typeof(AnalogSMeter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool TxMode
    {
        get => (bool)GetValue(TxModeProperty);
        set => SetValue(TxModeProperty, value);
    }

    /// <summary>
    /// Maps Shown to an opacity multiplier through a smoothstep curve. Example outside TX mode:
    /// Shown 120 gives t ≈ 0.498, smoothstep ≈ 0.497, and a factor ≈ 0.85. Any Shown at or above
    /// the peak gives 0.7.
    /// </summary>
    private double LightFactor()
    {
        double peak = TxMode ? TxFull : RawMax;
        double t = Math.Max(0, Math.Min(1, Shown / peak));
        t = t * t * (3 - 2 * t); // smoothstep
        return 1 - DimMax * t;   // 1.0 at rest → 0.7 at full scale
    }

    /// <summary>Raw meter count 0..241 (S9 = 120).</summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    private double Shown { get => (double)GetValue(ShownProperty); set => SetValue(ShownProperty, value); }

    /// <summary>
    /// Animates Shown rather than setting it, so the needle glides. The animation sets only a
    /// target, so it starts from Shown's current animated value. A reading that arrives mid-motion
    /// therefore continues from where the needle is instead of jumping.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var meter = (AnalogSMeter)d;
        // Clamped to 0..255, which is wider than RawMax.
        double target = Math.Max(0, Math.Min(255, (double)e.NewValue));
        var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        meter.BeginAnimation(ShownProperty, anim);
    }

    public AnalogSMeter()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Piecewise-linear map from raw count to arc position: 0..120 fills the first 60% and 120..241
    /// the last 40%. Example: raw 60 gives 0.3; raw 180 gives 0.6 + 60/121 × 0.4 ≈ 0.798.
    /// </summary>
    private static double Frac(double raw)
    {
        raw = Math.Max(0, Math.Min(RawMax, raw));
        return raw <= RawS9
            ? raw / RawS9 * S9Frac
            : S9Frac + (raw - RawS9) / (RawMax - RawS9) * (1 - S9Frac);
    }
    /// <summary>
    /// S-unit ticks are spaced evenly below S9: S1 = 13.3, S5 ≈ 66.7, S9 = 120.
    /// </summary>
    private static double RawForS(int s) => s * RawS9 / 9.0;
    /// <summary>
    /// dB ticks are spaced evenly from 120 to 241, so +60 dB lands exactly on RawMax (frac 1) and
    /// +30 dB at 180.5 (frac 0.8).
    /// </summary>
    private static double RawForDb(int db) => RawS9 + db * (RawMax - RawS9) / 60.0;

    /// <summary>
    /// Falls back to 300×110 in any direction where layout gives no limit.
    /// </summary>
    protected override Size MeasureOverride(Size a) =>
        new(double.IsInfinity(a.Width) ? 300 : a.Width,
            double.IsInfinity(a.Height) ? 110 : a.Height);

    // frac 0..1 maps to the gauge arc, -aHalf (fs) .. +aHalf (end)
    private Point Pt(double frac, double aHalf, double rx, double ry)
    {
        double a = -aHalf + 2 * aHalf * frac;
        return new Point(_cx + rx * Math.Sin(a), _cy - ry * Math.Cos(a));
    }
    /// <summary>
    /// Same point as Pt, then moved dist pixels outward along the ellipse normal, so ticks and
    /// labels stand perpendicular to the arc even where rx and ry differ.
    /// </summary>
    private Point OutPt(double frac, double aHalf, double rx, double ry, double dist)
    {
        double a = -aHalf + 2 * aHalf * frac;
        var p = new Point(_cx + rx * Math.Sin(a), _cy - ry * Math.Cos(a));
        // Gradient of the ellipse equation at angle a; dividing by its length gives the outward
        // unit normal.
        double ux = Math.Sin(a) / rx, uy = -Math.Cos(a) / ry;
        double m = Math.Sqrt(ux * ux + uy * uy);
        return new Point(p.X + ux / m * dist, p.Y + uy / m * dist);
    }

    protected override void OnRender(DrawingContext dc)
    {
        _W = ActualWidth;
        _H = ActualHeight;
        // Below this size nothing is drawn, not even the background.
        if (_W < 120 || _H < 70) return;
        _ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        _cx = _W / 2.0;
        // The center sits 6 px above the bottom edge, which puts the signal arc's top at _cy - gh
        // = 34 px and leaves a band for the SIGNAL title and scale labels.
        _cy = _H - 6;  // arcs share center

        double d = LightFactor();
        var bg = new RadialGradientBrush
        {
            Center = new Point(0.5, 1), GradientOrigin = new Point(0.5, 1),
            RadiusX = 0.75, RadiusY = 1.05,
            Opacity = 0.72 + 0.28 * d,
        };
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(0xD0, 0x7C, 0x0A), 0.0));
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x5E, 0x32, 0x04), 0.3));
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x18, 0x0D, 0x03), 0.65));
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x08, 0x05, 0x02), 1.0));
        dc.DrawRoundedRectangle(bg,
            new Pen(new SolidColorBrush(Color.FromRgb(0x3A, 0x2A, 0x10)), 1.5),
            new Rect(0.75, 0.75, _W - 1.5, _H - 1.5), 5, 5);

        // ---- signal arc: 58-degree half sweep ----
        const double fs = 58.0 * Math.PI / 180;
        // Chosen so the arc ends at ±58° land 12 px inside the side edges: _cx ± rx·sin(58°) =
        // _W/2 ± (_W/2 - 12).
        double rx = (_W / 2 - 12) / Math.Sin(fs);
        double gh = _H - 6 - 34;            // signal-arc vertical radius
        if (gh < 30) return;

        // RF OUTPUT % arc inside the signal arc, 50-degree half sweep.
        const double afs = 50.0 * Math.PI / 180;
        // Smaller radii around the same center give a concentric arc below the signal scale.
        double rxa = rx * 0.78, rya = gh * 0.62;

        var amberB = new SolidColorBrush(Amber);
        var redB = new SolidColorBrush(RedC);
        var gaugePen = new Pen(amberB, 3.0) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
        var redPen = new Pen(redB, 3.4);    // over S9..S9+60
        var tickPen = new Pen(amberB, 1.5);
        var redTick = new Pen(redB, 1.5);
        gaugePen.Freeze(); redPen.Freeze(); tickPen.Freeze(); redTick.Freeze();

        // Amber up to S9, red from S9 to +60 dB. Both sweeps are under 180°, so the small-arc,
        // clockwise ArcTo runs over the top.
        DrawArc(dc, gaugePen, Pt(0, fs, rx, gh), Pt(S9Frac, fs, rx, gh), rx, gh);
        DrawArc(dc, redPen, Pt(S9Frac, fs, rx, gh), Pt(1, fs, rx, gh), rx, gh);

        for (int s = 1; s <= 9; s++)
        {
            double f = Frac(RawForS(s));
            bool major = (s == 1 || s == 5 || s == 9);
            dc.DrawLine(tickPen, Pt(f, fs, rx, gh), OutPt(f, fs, rx, gh, major ? 9 : 5));
            // Only S1, S5 and S9 get labels and 9 px ticks; the rest get 5 px minor ticks.
            if (major) Label(dc, s.ToString(), OutPt(f, fs, rx, gh, 17), amberB, 13, true);
        }
        foreach (int db in new[] { 10, 20, 30, 40, 50, 60 })
        {
            double f = Frac(RawForDb(db));
            bool major = (db % 20 == 0);
            dc.DrawLine(redTick, Pt(f, fs, rx, gh), OutPt(f, fs, rx, gh, major ? 9 : 5));
            // Only +20, +40 and +60dB are labeled.
            if (major)
                Label(dc, db == 60 ? "+60dB" : "+" + db, OutPt(f, fs, rx, gh, 17), redB, 12, true);
        }
        Label(dc, "SIGNAL", new Point(_cx, 9), amberB, 12, true);
        Label(dc, "S", new Point(10, _H - 26), amberB, 13, true);

        DrawArc(dc, gaugePen, Pt(0, afs, rxa, rya), Pt(1, afs, rxa, rya), rxa, rya);
        double[] pct = { 0, 10, 25, 50, 100 };
        // Hand-placed positions for the percent marks. Frac does not compute them, and the needle
        // does not follow this scale.
        double[] pf = { 0, 0.27, 0.50, 0.70, 0.92 };
        for (int i = 0; i < pct.Length; i++)
        {
            dc.DrawLine(tickPen, Pt(pf[i], afs, rxa, rya), OutPt(pf[i], afs, rxa, rya, 8));
            Label(dc, pct[i].ToString("0"), OutPt(pf[i], afs, rxa, rya, 15), amberB, 12, true);
            if (i < pct.Length - 1)
            {
                // An unlabeled minor tick goes halfway between each pair of labeled marks; there
                // is none after the last mark.
                double mid = (pf[i] + pf[i + 1]) / 2;
                dc.DrawLine(tickPen, Pt(mid, afs, rxa, rya), OutPt(mid, afs, rxa, rya, 5));
            }
        }
        Label(dc, "%", OutPt(1, afs, rxa, rya, 12), amberB, 13, true);
        Label(dc, "Po", new Point(36, _H - 16), amberB, 13, true);
        Label(dc, "RF OUTPUT", new Point(_cx, _cy - rya + 20), amberB, 11, true);

        // ---- glow and indicator lamp at the bottom, dimmed by the light factor
        dc.PushOpacity(d);
        // The opacity pushed from d dims glow and lamp together. The matching Pop comes before the
        // needle, so the needle stays at full brightness.
        var glow = new RadialGradientBrush();
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0xC8, 0xFF, 0xC8, 0x40), 0));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x9E, 0x1B), 1));
        // Centered on the bottom edge; ClipToBounds cuts off the lower half.
        dc.DrawEllipse(glow, null, new Point(_cx, _H), 44, 28);
        var lamp = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.35), GradientOrigin = new Point(0.5, 0.35),
        };
        lamp.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xF8, 0xC0), 0.0));
        lamp.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xC0, 0x30), 0.55));
        lamp.GradientStops.Add(new GradientStop(Color.FromRgb(0xA8, 0x5A, 0x00), 1.0));
        dc.DrawEllipse(lamp, new Pen(new SolidColorBrush(Color.FromRgb(0x30, 0x20, 0x08)), 1.5),
            new Point(_cx, _H + 2), 22, 14);
        dc.Pop();

        // pointer: offset shadow line + lit needle
        double f0 = Frac(Shown);
        // The needle runs from the shared center to 6 px beyond the signal arc. The shadow is the
        // same line offset 1.5 px down and right, drawn first so the needle covers it.
        var tip = OutPt(f0, fs, rx, gh, 6);
        var bot = new Point(_cx, _cy);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(0x96, 0x00, 0x00, 0x00)), 3.2),
            new Point(bot.X + 1.5, bot.Y + 1.5), new Point(tip.X + 1.5, tip.Y + 1.5));
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xC8)), 1.8), bot, tip);
    }

    /// <summary>
    /// Builds an open, unfilled elliptical arc. Callers pass endpoints from Pt with the same radii,
    /// so the arc follows the ellipse the ticks sit on.
    /// </summary>
    private static void DrawArc(DrawingContext dc, Pen pen, Point from, Point to,
                                double rx, double ry)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(from, false, false);
            ctx.ArcTo(to, new Size(rx, ry), 0, false, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private void Label(DrawingContext dc, string text, Point center, Brush br, double size, bool bold)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, br, _ppd);
        // clamp inside the panel horizontally and below the top edge
        double x = center.X - ft.Width / 2;
        // Keeps wide labels near the ends, such as +60dB, inside the panel with a 3 px margin.
        x = Math.Max(3, Math.Min(_W - 3 - ft.Width, x));
        double y = Math.Max(2, center.Y - ft.Height / 2);
        dc.DrawText(ft, new Point(x, y));
    }
}
