/*
 * Draws a rotary control on a fixed 64×64 coordinate grid scaled to the element size, and turns
 * mouse input into snapped values. The pointer angle maps Minimum..Maximum linearly onto
 * -135°..+135°, with 0° straight up. Drags, wheel notches and double-clicks all go through
 * SetValueSnapped, which clamps and rounds to the Step grid before setting Value. The Value
 * property callback then raises ValueChanged, so programmatic sets raise it too. Pens and brushes
 * are frozen statics shared by every instance.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CwDecoder.Controls;

/// <summary>
/// Rotary control. Arc spans ±135° from straight up. Drag vertically to set,
/// scroll to step, double-click to reset (Shift = fine). Custom-drawn.
/// </summary>
public class Knob : FrameworkElement
{
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(Knob),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Knob),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(Knob),
            new PropertyMetadata(1.0));
    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.Register(nameof(DefaultValue), typeof(double), typeof(Knob),
            new PropertyMetadata(0.0));
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(Knob),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
                OnValueChanged));

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    public double DefaultValue { get => (double)GetValue(DefaultValueProperty); set => SetValue(DefaultValueProperty, value); }
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public event Action<double>? ValueChanged;

    /// <summary>
    /// Raised from the property callback, so it fires only when Value actually changes, whatever
    /// set it.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((Knob)d).ValueChanged?.Invoke((double)e.NewValue);

    /// <summary>
    /// Angle range in degrees, and the grid center in 64-unit coordinates.
    /// </summary>
    private const double A0 = -135, A1 = 135, CX = 32, CY = 32;

    // Static shared resources (frozen, so safe across all knob instances)
    private static readonly Brush TickBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x1C, 0x52, 0x31)));
    private static readonly Brush FillBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84)));
    private static readonly Pen TickPen = FreezeP(new Pen(TickBrush, 1.2));
    private static readonly Pen TrackPen = FreezeP(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x13, 0x38, 0x22))), 3));
    private static readonly Pen FillPen = FreezeP(new Pen(FillBrush, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Brush CapOuter = Freeze(new SolidColorBrush(Color.FromRgb(0x04, 0x0C, 0x07)));
    private static readonly Brush CapBody = Freeze(new RadialGradientBrush(
        Color.FromRgb(0x1E, 0x3B, 0x27), Color.FromRgb(0x04, 0x0A, 0x06)) { GradientOrigin = new Point(0.35, 0.30) });
    private static readonly Brush CapTop = Freeze(new RadialGradientBrush(
        Color.FromRgb(0x16, 0x30, 0x1D), Color.FromRgb(0x08, 0x14, 0x0C)) { GradientOrigin = new Point(0.4, 0.35) });
    private static readonly Pen EdgePen = FreezeP(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x13, 0x38, 0x22))), 1));
    /// <summary>
    /// Assigned in the static constructor, which runs after the static field initializers above.
    /// </summary>
    private static readonly Pen RimPen;
    private static readonly Pen PtrPen = FreezeP(new Pen(FillBrush, 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

    static Brush Freeze(Brush b) { b.Freeze(); return b; }
    static Pen FreezeP(Pen p) { p.Freeze(); return p; }

    public Knob()
    {
        Width = Height = 64;  // base px
        Cursor = Cursors.SizeNS;
        Focusable = false;
    }

    static Knob()
    {
        RimPen = FreezeP(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x1C, 0x52, 0x31))), 2.2)
        {
            // Dash and gap lengths are multiples of the 2.2 pen thickness, which breaks the rim
            // into short dashes.
            DashStyle = new DashStyle(new double[] { 0.55, 0.75 }, 0),
        });
    }

    /// <summary>
    /// Angle is measured in degrees clockwise from straight up: 0° gives (32, 32 - r) and 90° gives
    /// (32 + r, 32).
    /// </summary>
    private static Point Polar(double r, double deg)
    {
        double a = deg * Math.PI / 180;
        return new Point(CX + r * Math.Sin(a), CY - r * Math.Cos(a));
    }

    private static Geometry Arc(double r, double a, double b)
    {
        // A sweep under half a degree returns an empty geometry, so at the minimum the fill arc
        // draws nothing.
        if (b - a < 0.5) return Geometry.Empty;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(Polar(r, a), false, false);
            // The large-arc flag is set once the sweep passes 180°, as the full 270° track does.
            ctx.ArcTo(Polar(r, b), new Size(r, r), 0, (b - a) > 180,
                      SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Scale the fixed 64x64 coordinate system to fit ActualSize.
        double sx = ActualWidth / 64, sy = ActualHeight / 64;
        // Width and height scale separately, so a non-square size stretches the drawing.
        dc.PushTransform(new ScaleTransform(sx, sy));

        // Eleven ticks, 27° apart, from -135° to +135°.
        for (int i = 0; i <= 10; i++)
        {
            double deg = A0 + i * 270.0 / 10;
            dc.DrawLine(TickPen, Polar(28.5, deg), Polar(31.5, deg));
        }
        dc.DrawGeometry(null, TrackPen, Arc(26, A0, A1));
        double frac = Math.Max(0, Math.Min(1, (Value - Minimum) / (Maximum - Minimum)));
        double ptr = A0 + frac * 270;
        dc.DrawGeometry(null, FillPen, Arc(26, A0, ptr));
        // Cap and pointer are drawn pointing straight up, then rotated about the center to the
        // value angle.
        dc.PushTransform(new RotateTransform(ptr, CX, CY));
        var c = new Point(CX, CY);
        dc.DrawEllipse(CapOuter, EdgePen, c, 22, 22);
        dc.DrawEllipse(CapBody, EdgePen, c, 20, 20);
        dc.DrawEllipse(null, RimPen, c, 18, 18);
        dc.DrawEllipse(CapTop, EdgePen, c, 12, 12);
        dc.DrawLine(PtrPen, new Point(CX, 13.5), new Point(CX, 22));
        dc.Pop();

        // Pops the scale pushed at the start; the inner Pop above removed the rotation.
        dc.Pop();
    }

    # region interaction
    private bool _drag;
    private double _startY, _startVal;

    private void SetValueSnapped(double v)
    {
        double min = Minimum, max = Maximum, st = Step <= 0 ? 1 : Step;
        v = Math.Max(min, Math.Min(max, v));
        // Rounds onto a grid anchored at Minimum; a Step of zero or less counts as 1.
        v = Math.Round((v - min) / st) * st + min;
        // This second clamp matters when the range is not a multiple of Step. With 0..10 and step
        // 6, v = 10 rounds to 12 and is brought back to 10.
        Value = Math.Max(min, Math.Min(max, v));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // A double-click resets to DefaultValue without starting a drag.
        if (e.ClickCount == 2) { SetValueSnapped(DefaultValue); e.Handled = true; return; }
        _drag = true;
        _startY = e.GetPosition(this).Y;
        _startVal = Value;
        // Capture keeps mouse moves coming to this control when the pointer leaves it mid-drag.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_drag) return;
        double range = Maximum - Minimum;
        double pxPerFull = 220; // full sweep mapped to this much drag
        bool fine = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // Measured from the position at button-down, with upward movement positive. 220 px covers
        // the whole range, or 1100 px with Shift. Example: for range 0..100, moving 55 px up adds
        // 25.
        double delta = (_startY - e.GetPosition(this).Y) / pxPerFull * range * (fine ? 0.2 : 1);
        SetValueSnapped(_startVal + delta);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Releases only the capture this control took for a drag.
        if (_drag) { _drag = false; ReleaseMouseCapture(); }
    }

    // Capture lost mid-drag (another window took it) means no button-up will arrive, so the drag
    // ends here.
    protected override void OnLostMouseCapture(MouseEventArgs e) => _drag = false;

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        bool fine = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        double st = Step <= 0 ? 1 : Step;
        // Each wheel event moves one unit whatever the size of Delta. A coarse unit is at least
        // 1/50 of the range. Example: 0..100 with Step 1 moves 2 per notch, or 1 with Shift.
        double big = fine ? st : Math.Max(st, (Maximum - Minimum) / 50.0);
        SetValueSnapped(Value + (e.Delta > 0 ? 1 : -1) * big);
        e.Handled = true;
    }
    #endregion
}
