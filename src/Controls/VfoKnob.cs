using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CwDecoder.Controls;

/// <summary>
/// Selettore di frequenza stile "VFO" di un ricetrasmettitore. In alto una scala graduata
/// che scorre con la frequenza (indice rosso fisso al centro), sotto una manopola da trascinare
/// in cerchio o da girare con la rotella. Ogni scatto di <see cref="DegreesPerStep"/> gradi
/// emette <see cref="Step"/> (Shift = passo x10).
/// </summary>
public class VfoKnob : FrameworkElement
{
    private const double DialH   = 34;                 // altezza della scala
    private const double Gap     = 4;                  // spazio tra scala e manopola
    private const double PxPerKhz = 44;                // px per kHz sulla scala
    /// <summary>
    /// This must be nonzero because Rotate divides by it. At 3.6° one step moves the knob by
    /// exactly one of the 100 drawn ticks.
    /// </summary>
    public  double DegreesPerStep { get; set; } = 3.6; // 100 scatti = 360°

    public event Action<int>? Step;

    protected double _angle;          // angolo della manopola, in gradi
    private double _lastMouseAngle, _acc;
    private bool _drag;
    private double _target;
    protected double _shown;          // frequenza mostrata, valore animato
    private bool _animating;

    // Le fette del disco "brushed metal" vengono ricostruite solo quando cambiano centro o raggio:
    // in rotazione si riusano quelle in cache.
    protected readonly List<(Brush, Geometry)> _wedges = new();
    private double _wedgeR = -1;
    private Point _wedgeCenter;

    public long FreqHz
    {
        // This returns the target, not the animated value, so a read right after a set sees the
        // new frequency while the scale is still gliding.
        get => (long)_target;
        set
        {
            double v = value;
            // Primo valore, rimessa a zero o salto grande ⇒ salto diretto,
            // senza animazione:
            if ((v <= 0 || _target <= 0) || Math.Abs(v - _shown) > 300_000)
            { _target = _shown = Math.Max(0, v); StopAnim(); InvalidateVisual(); }
            else
            {
                // The flag keeps OnFrame subscribed only once; a second subscription would run it
                // twice per frame.
                _target = v;
                if (!_animating) { CompositionTarget.Rendering += OnFrame; _animating = true; }
            }
        }
    }

    /// <summary>Display acceso/spento: da spento scala e indice usano colori scuri.</summary>
    protected bool _lit = true;
    public  bool Lit
    {
        get => _lit;
        set { if (_lit != value) { _lit = value; InvalidateVisual(); } }
    }

    /// <summary>
    /// Frozen brushes and pens cannot change, so the static fields can share them across instances
    /// and threads.
    /// </summary>
    protected static SolidColorBrush Sb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    protected static Pen P(Brush b, double t, bool round = false)
    {
        var pen = new Pen(b, t);
        if (round)
        {
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap   = PenLineCap.Round;
        }
        pen.Freeze();
        return pen;
    }

    // ------------------------------------------------------- risorse (immutabili)

    protected static readonly Typeface TfBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold,    FontStretches.Normal);
    protected static readonly Typeface TfSemi = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>Fondo della cornice del display.</summary>
    private static readonly Brush BezelFill = Sb(255, 18, 20, 19);

    /// <summary>Tacche e cifre della scala: divisioni da 1 kHz, 500 Hz e 100 Hz.</summary>
    private static readonly Pen InkMaj = P(Sb(255, 42, 26, 4), 1.4);
    private static readonly Pen InkMid = P(Sb(255, 42, 26, 4), 1.0);
    private static readonly Pen InkMin = P(Sb(200, 42, 26, 4), 0.8);
    private static readonly Brush InkText = Sb(255, 36, 22, 3);

    /// <summary>Tacche e cifre della manopola: chiare sul metallo scuro, i passi grandi piu' vistosi dei minori.</summary>
    private static readonly Pen RingTickMaj = P(Sb(255, 230, 234, 234), 1.6, true);
    private static readonly Pen RingTickMid = P(Sb(255, 184, 190, 190), 1.2, true);
    private static readonly Pen RingTickMin = P(Sb(210, 140, 148, 148), 0.9, true);
    private static readonly Brush RingText = Sb(255, 226, 230, 230);

    public VfoKnob()
    {
        Width = 200; Height = 132;
        Cursor = Cursors.Hand;
        Focusable = false;
        SnapsToDevicePixels = false;
        ToolTip = "VFO: trascina in cerchio (o usa la rotella) per cambiare la frequenza della radio.\n" +
                  "Passi: vedi \"PASSO QSY\". Shift = passo x10. 100 scatti = 1 giro.";
        Unloaded += (_, _) => StopAnim();
    }

    /// <summary>Il disegno insegue FreqHz avvicinandosi del 30% a ogni fotogramma;
    /// sotto 0,3 Hz di differenza si ferma sul valore esatto.</summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        // Each frame closes 30% of the remaining gap. A 1000 Hz change leaves 700 Hz after one
        // frame and drops under 0.3 Hz after about 23 frames; at that point the value snaps to the
        // exact target and the handler unsubscribes.
        double dt = _target - _shown;
        if (Math.Abs(dt) < 0.3) { _shown = _target; StopAnim(); }
        else                    { _shown += dt * 0.30; }
        InvalidateVisual();
    }

    private void StopAnim()
    {
        // Unloaded also calls this, so the static Rendering event stops driving a control that has
        // left the tree.
        if (!_animating) return;
        CompositionTarget.Rendering -= OnFrame;
        _animating = false;
    }

    // ------------------------------------------------------- geometria

    protected virtual double KnobR      => Math.Max(10, (ActualHeight - DialH - Gap) / 2 - 2);
    /// <summary>
    /// The knob sits 2 px below the dial and its gap. At the default 132 px height the radius is
    /// (132 - 34 - 4) / 2 - 2 = 45 and the centre Y is 85, leaving 2 px at the bottom.
    /// </summary>
    protected virtual Point  KnobCenter => new(ActualWidth / 2, DialH + Gap + KnobR + 2);

    private double MouseAngle(Point p)
    {
        var c = KnobCenter;
        return Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        if ((p - KnobCenter).Length > KnobR + 6) return;   // solo dentro la manopola
        _drag = true;
        _lastMouseAngle = MouseAngle(p);
        _acc = 0;
        // Capture keeps move and up events arriving when a circular drag leaves the control.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_drag) return;
        // Screen Y points down, so a clockwise drag gives a growing angle and positive steps.
        double a = MouseAngle(e.GetPosition(this)), d = a - _lastMouseAngle;
        // Atan2 jumps between +180 and -180 on the left side. Unwrapping turns a move from 179° to
        // -179° into +2° instead of -358°.
        if (d >  180) d -= 360;                            // scavallo senza strappi
        if (d <= -180) d += 360;
        _lastMouseAngle = a;
        Rotate(d);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_drag) return;
        _drag = false;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    // Capture lost mid-drag (e.g. the window deactivated) means no button-up will arrive, so the
    // drag ends here and hovering no longer turns the knob.
    protected override void OnLostMouseCapture(MouseEventArgs e) => _drag = false;

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // A standard notch is 120. Smaller deltas from fine-grained wheels would divide to 0, so
        // they still move one step in their direction.
        int detents = e.Delta / 120;
        if (detents == 0) detents = e.Delta > 0 ? 1 : -1;
        Rotate(detents * DegreesPerStep);
        e.Handled = true;
    }

    private void Rotate(double deg)
    {
        _angle = (_angle + deg) % 360;
        _acc  += deg;
        // The cast truncates toward zero, so the leftover in _acc keeps its sign. With 3.6° per
        // step, an 8° drag emits 2 steps and keeps 0.8°, and a reverse drag cancels that remainder
        // first.
        int n = (int)(_acc / DegreesPerStep);
        if (n != 0)
        {
            _acc -= n * DegreesPerStep;
            // Shift is read when the steps fire and multiplies the whole batch n by 10.
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            Step?.Invoke(n * (shift ? 10 : 1));
        }
        InvalidateVisual();
    }

    /// <summary>Testo formattato per la DPI corrente.</summary>
    protected FormattedText Txt(string s, double size, Brush b, Typeface tf) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size, b,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    // ------------------------------------------------------- rendering

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth < 40 || ActualHeight < 60) return;

        // A transparent fill makes the whole rectangle hit-testable, so clicks and wheel events
        // between drawn shapes still reach the control.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        DrawDial(dc);
        DrawKnob(dc);
    }

    private void DrawDial(DrawingContext dc)
    {
        double w  = ActualWidth;

        // 1. Cornice del display, alta DialH.
        var glass = new LinearGradientBrush(Color.FromRgb(216, 220, 220), Color.FromRgb(58, 64, 64), 90);
        var oc    = new Rect(0.75, 0.75, w - 1.5, DialH - 1.5);
        dc.DrawRoundedRectangle(BezelFill, new Pen(glass, 1.5), oc, 4, 4);

        // 2. Il vetro del display, illuminato dall'alto (chiaro in cima, ambra scuro in fondo).
        var dat = new Rect(3, 3, w - 6, DialH - 6);
        var dis = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint   = new Point(0.5, 1),
            GradientStops =
            {
                new GradientStop(_lit ? Color.FromRgb(255, 243, 200) : Color.FromRgb( 74,  68,  52), 0.00),
                new GradientStop(_lit ? Color.FromRgb(240, 207, 124) : Color.FromRgb( 56,  51,  39), 0.55),
                new GradientStop(_lit ? Color.FromRgb(201, 147,  52) : Color.FromRgb( 37,  34,  26), 1.00),
            }
        };
        dc.DrawRectangle(dis, null, dat);

        dc.PushClip(new RectangleGeometry(dat, 2, 2));

        double center = w / 2;
        // The setter never stores a negative value, so zero means no frequency and shows dashes.
        if (_shown > 0)
        {
            // 3. Scala attorno alla frequenza mostrata: una tacca ogni 100 Hz, media ogni 500 Hz,
            //    lunga con etichetta (MHz.kHz) ogni kHz.
            double hzPerPx = 1000.0 / PxPerKhz;
            // At 44 px per kHz one pixel is about 22.7 Hz, so a 200 px wide dial spans about ±2273
            // Hz around the shown frequency.
            double lo = _shown - center * hzPerPx;
            double hi = _shown + center * hzPerPx;
            // Flooring to a multiple of 100 puts ticks on round frequencies. The loop runs one
            // tick past hi to cover the right edge, and the clip trims the excess.
            long first = (long)(Math.Floor(lo / 100) * 100);
            double baseY = dat.Bottom;

            for (long f = first; f <= hi + 100; f += 100)
            {
                if (f < 0) continue;
                double x = center + (f - _shown) / hzPerPx;
                bool maj = f % 1000 == 0;
                bool mid = f % 500  == 0;
                double len = maj ? 13 : mid ? 9 : 5;
                dc.DrawLine(maj ? InkMaj : mid ? InkMid : InkMin,
                            new Point(x, baseY), new Point(x, baseY - len));
                if (maj)
                {
                    // For example, f = 7,030,000 gives "7.030".
                    string label = $"{f / 1_000_000}.{f % 1_000_000 / 1000:D3}";
                    var ft = Txt(label, 9.5, InkText, TfBold);
                    dc.DrawText(ft, new Point(x - ft.Width / 2, dat.Top + 2));
                }
            }
        }
        else
        {
            var ft = Txt("- - - . - - -", 10, InkText, TfBold);
            dc.DrawText(ft, new Point(center - ft.Width / 2, dat.Top + 8));        // nessuna frequenza ⇒ trattini
        }

        // vignettatura ai lati
        var vig = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(190, 0, 0, 0), 0.00),
                new GradientStop(Color.FromArgb(  0, 0, 0, 0), 0.22),
                new GradientStop(Color.FromArgb(  0, 0, 0, 0), 0.78),
                new GradientStop(Color.FromArgb(190, 0, 0, 0), 1.00),
            }
        };
        dc.DrawRectangle(vig, null, dat);

        // riflesso sulla metà alta del vetro
        var glare = new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(5, 255, 255, 255), 90);
        dc.DrawRectangle(glare, null, new Rect(dat.Left, dat.Top, dat.Width, dat.Height * 0.45));

        // 4. Indice fisso rosso al centro, con un alone più largo e trasparente.
        var red = _lit ? Color.FromRgb(224, 20, 16) : Color.FromRgb(96, 32, 32);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(70, red.R, red.G, red.B)), 4),
                    new Point(center, dat.Top), new Point(center, dat.Bottom));
        dc.DrawLine(new Pen(new SolidColorBrush(red), 1.3),
                    new Point(center, dat.Top), new Point(center, dat.Bottom));

        dc.Pop();
    }

    private void DrawKnob(DrawingContext dc)
    {
        var c = KnobCenter;
        double rOut = KnobR;
        if (rOut <= 8) return;                             // troppo piccola: niente manopola

        // Ombra spostata in basso a destra.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null,
                       new Point(c.X + 2, c.Y + 3), rOut + 1, rOut + 1);

        // Bordo metallico e faccia scura della manopola.
        var edge = new LinearGradientBrush(Color.FromRgb(228, 232, 232), Color.FromRgb(40, 44, 44), 55);
        dc.DrawEllipse(edge, null, c, rOut, rOut);
        var faceFill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromRgb(16, 18, 18), 0.00),
                new GradientStop(Color.FromRgb(28, 31, 31), 0.75),
                new GradientStop(Color.FromRgb(44, 48, 48), 1.00),
            }
        };
        dc.DrawEllipse(faceFill, null, c, rOut - 2, rOut - 2);

        // Tacche e cifre ruotano con la manopola.
        dc.PushTransform(new RotateTransform(_angle, c.X, c.Y));

        // 100 tacche: lunghe ogni 10, medie ogni 5, corte le altre.
        for (int i = 0; i < 100; i++)
        {
            // The -90 puts tick 0 at the top, under the fixed pointer. Ticks advance
            // counterclockwise, so after a clockwise turn of n × 3.6° tick n sits under the
            // pointer.
            double a = (-90 - i * (360.0 / 100)) * Math.PI / 180;
            bool major = i % 10 == 0, mid = i % 5 == 0;
            double rIn = (rOut - 2) * 0.96;
            double rT  = rIn - (rOut - 2) * (major ? 0.15 : mid ? 0.10 : 0.06);
            double cs = Math.Cos(a), sn = Math.Sin(a);
            dc.DrawLine(major ? RingTickMaj : mid ? RingTickMid : RingTickMin,
                        new Point(c.X + rT * cs,  c.Y + rT * sn),
                        new Point(c.X + rIn * cs, c.Y + rIn * sn));
        }

        // Cifre 0..90 lungo la corona, proporzionate al raggio.
        double digitSz = Math.Max(6.5, rOut * 0.165);
        double digitR  = (rOut - 2) * 0.70;
        for (int i = 0; i < 10; i++)                       // 0,10,20,… 90
        {
            // Rotating by -36° per digit places digit 10·i over major tick 10·i.
            dc.PushTransform(new RotateTransform(-i * 36, c.X, c.Y));
            var ft = Txt((i * 10).ToString(), digitSz, RingText, TfSemi);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - digitR - ft.Height / 2));
            dc.Pop();
        }

        // This closes the knob rotation. The cap and pointer are drawn after it, unrotated, so the
        // cached wedges never depend on _angle.
        dc.Pop();                                          // fine rotazione

        // Cappello centrale in metallo spazzolato (lascia visibili tacche e cifre intorno).
        double cap = (rOut - 2) * 0.60;
        DrawBrushedDisc(dc, c, cap);

        // Indice fisso della lancetta: freccia punta in giù sul bordo in alto.
        var pointer = new StreamGeometry();
        using (var g = pointer.Open())
        {
            g.BeginFigure(new Point(c.X - 4, c.Y - rOut + 0.5), true, true);
            g.LineTo(new Point(c.X + 4, c.Y - rOut + 0.5), true, false);
            g.LineTo(new Point(c.X,     c.Y - rOut + 7  ), true, false);   // vertice in basso
        }
        pointer.Freeze();
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 138, 31)),   // sempre arancio sul grigio metallo
                        new Pen(new SolidColorBrush(Color.FromRgb(48, 20, 0)), 0.7), pointer);
    }

    /// <summary>Disco "brushed metal": bordo a gradiente, le 120 fette in cache di <see cref="EnsureWedges"/>,
    /// anelli sottili alternati ombra/luce e un riflesso radiale sopra.</summary>
    protected void DrawBrushedDisc(DrawingContext dc, Point c, double rb)
    {
        EnsureWedges(c, rb);

        var rim = new LinearGradientBrush(Color.FromRgb(242, 244, 244), Color.FromRgb(48, 52, 52), 45);
        dc.DrawEllipse(rim, null, c, rb + 2.2, rb + 2.2);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(10, 12, 12)), null, c, rb + 0.6, rb + 0.6);

        foreach (var (brush, geo) in _wedges)
            dc.DrawGeometry(brush, null, geo);

        // Anelli sottili concentrici (ombra/luce alternate).
        for (double f = 0.18; f < 0.98; f += 0.115)
        {
            double ar = rb * f;
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)), 0.6),
                           c, ar, ar);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)), 0.5),
                           c, ar + 0.6, ar + 0.6);
        }

        // Riflesso radiale dall'alto a sinistra.
        var sheen = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.32, 0.26),
            Center         = new Point(0.40, 0.34),
            RadiusX        = 0.75, RadiusY = 0.75,
            GradientStops  =
            {
                new GradientStop(Color.FromArgb(95, 255, 255, 255), 0.00),
                new GradientStop(Color.FromArgb( 0, 255, 255, 255), 0.65),
                new GradientStop(Color.FromArgb(70,   0,   0,   0), 1.00),
            }
        };
        dc.DrawEllipse(sheen, null, c, rb, rb);
    }

    /// <summary>Ricostruisce le 120 fette del disco solo se centro o raggio sono cambiati.</summary>
    protected void EnsureWedges(Point c, double r)
    {
        // The cache key is the radius within 0.01 plus the exact centre, so a resize that moves
        // KnobCenter forces a rebuild.
        if (Math.Abs(r - _wedgeR) < 0.01 && _wedgeCenter == c && _wedges.Count > 0) return;
        _wedges.Clear();
        _wedgeR = r;
        _wedgeCenter = c;

        const int segs = 120;                               // 3° per fetta
        const double stepA = 2 * Math.PI / segs;
        for (int i = 0; i < segs; i++)
        {
            double a0 = i * stepA;
            // Each slice is 2% wider than its step, so the overlap stays the same all round:
            // slice 0 ends at 3.06° and slice 119 at 360.06°.
            double a1 = a0 + stepA * 1.02;                  // un filo di sovrapposizione anti-artefatti
            double midA = (a0 + a1) / 2;
            // The cosine of twice the angle gives two bright and two dark lobes around the disc,
            // and the 6× term adds fainter bands.
            double shade = 0.5 + 0.5 * Math.Cos(2 * (midA - 0.7));
            shade = Math.Pow(shade, 1.5) * 0.85 + 0.15 * (0.5 + 0.5 * Math.Cos(6 * midA));
            // This depends only on i, so every rebuild yields the same grain.
            double grain = Math.Sin(i * 12.9898) * 7;        // venatura pseudo-casuale per fetta
            int k = (int)Math.Clamp(78 + 160 * shade + grain, 40, 246);
            var brushW = new SolidColorBrush(Color.FromRgb(
                (byte)k, (byte)(k + 1 > 255 ? 255 : k + 1), (byte)Math.Min(255, k + 3)));
            brushW.Freeze();
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(c, true, true);
                ctx.LineTo(new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)), false, false);
                // Screen angles grow clockwise, so a clockwise arc runs from a0 to a1.
                ctx.ArcTo(new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)),
                          new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
            }
            geo.Freeze();
            _wedges.Add((brushW, geo));
        }
    }
}
