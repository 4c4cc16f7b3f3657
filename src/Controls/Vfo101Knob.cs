/*
 * Draws a WPF VFO dial in the style of the FT-101ZD. The dial has a knurled knob near the bottom
 * and a curved gold frequency scale arching above it. The base knob's radius and centre are
 * overridden to leave room for the scale. Rendering runs in three passes, each painted over the
 * last: the panel, then the scale built from ring sectors around the knob centre, then the knob.
 * The scale ticks are placed relative to _shown, so the scale slides under a fixed red hairline at
 * the top. The state it reads (_shown, _lit, _angle) is inherited from VfoKnob and never changed
 * here.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CwDecoder.Controls
{
    /// <summary>
    /// VFO in stile transceiver anni '70 (FT‑101ZD) con comando a cerchio, come una manopola.
    /// Scala curva dorata, collimatore rosso centrale, ghiera zigrinata con bottone di presa.
    /// Varia la frequenza: trascina in cerchio o rotella; passo = PASSO QSY; Shift = passo x10.
    /// </summary>
    public class Vfo101Knob : VfoKnob
    {
        /// <summary>Gradi di scala per kHz.</summary>
        const double DegPerKhz = 32.0;
        /// <summary>
        /// Half the angular width of the scale band in degrees, measured from straight up. The band
        /// spans -62° to +62°, and the dark pit behind it reaches 3° further on each side.
        /// </summary>
        const double HalfWin   = 62.0;

        public Vfo101Knob() => ToolTip =
            "VFO stile FT-101ZD: trascina in cerchio (o usa la rotella) per cambiare la frequenza della radio.\n" +
            "Passi: vedi \"PASSO QSY\". Shift = passo x10. 100 scatti = 1 giro.";

        /// <summary>
        /// Leaves 30 px of height for the scale above the knob. For example, ActualHeight 130 gives
        /// (130-30)/2-1 = 49, and the radius never drops below 10.
        /// </summary>
        protected override double KnobR => Math.Max(10, (ActualHeight - 30) / 2.0 - 1);
        /// <summary>
        /// Sits the knob 4 px above the bottom edge; with a height of 130 and R 49, the centre Y is
        /// 77.
        /// </summary>
        protected override Point KnobCenter => new(ActualWidth / 2.0, ActualHeight - KnobR - 4);

        /// <summary>
        /// The angle runs clockwise from straight up, so 0° is the top and 90° is the right. Y
        /// subtracts the cosine because screen Y grows downward. For example, r = 10 at 90° gives
        /// (c.X+10, c.Y).
        /// </summary>
        static Point Pol(Point c, double r, double degFromTop)
        {
            double a = degFromTop * Math.PI / 180.0;
            return new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a));
        }

        /// <summary>
        /// Builds a closed, filled ring sector: an outer arc clockwise from a0 to a1, a line
        /// inward, then an inner arc back counterclockwise. Since isLargeArc is false, the sweep
        /// must stay under 180°; the widest sweep used here is 130° (±65°).
        /// </summary>
        static StreamGeometry Sector(Point c, double rIn, double rOut, double a0, double a1)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(Pol(c, rOut, a0), true, true);
                ctx.ArcTo(Pol(c, rOut, a1), new Size(rOut, rOut), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(Pol(c, rIn, a1), true, false);
                ctx.ArcTo(Pol(c, rIn, a0), new Size(rIn, rIn), 0, false, SweepDirection.Counterclockwise, true, false);
            }
            g.Freeze();
            return g;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            // Below 60×80 nothing is drawn at all.
            if (W < 60 || H < 80) return;
            // A transparent fill over the full bounds makes the whole control hit-testable for the
            // mouse, even where nothing visible is painted.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));

            DrawPlate(dc, W, H);
            DrawCurvedScale(dc);
            DrawKnob101(dc);
        }

        // ── pannello: nero, viti agli angoli (da foto FT-101ZD) ───────
        void DrawPlate(DrawingContext dc, double W, double H)
        {
            var plate = new LinearGradientBrush(Color.FromRgb(46, 51, 55), Color.FromRgb(21, 24, 26), 90);
            dc.DrawRoundedRectangle(plate, new Pen(Sb(255, 7, 9, 10), 1.2), new Rect(0.6, 0.6, W - 1.2, H - 1.2), 5, 5);

            // viti agli angoli superiori
            foreach (double sx in new[] { 8.0, W - 8 })
            {
                var p = new Point(sx, 8);
                dc.DrawEllipse(new RadialGradientBrush(Color.FromRgb(106, 112, 114), Color.FromRgb(26, 28, 29)),
                    new Pen(Sb(255, 5, 6, 6), 0.8), p, 3.4, 3.4);
                dc.DrawLine(new Pen(Sb(255, 10, 11, 12), 0.9), new Point(sx - 2.2, p.Y - 1.4), new Point(sx + 2.2, p.Y + 1.4));
            }
        }

        // ── SCALA CURVA dorata: settore incavato + arco grande con graduazione ──
        void DrawCurvedScale(DrawingContext dc)
        {
            var c = KnobCenter;
            double R = KnobR;
            double rInArc  = R + 6;          // r interno della banda
            double rOutArc = R + 25;         // r esterno della banda
            // settore incavato dietro la scala
            var pitI = Sector(c, rInArc - 2, rOutArc + 2, -HalfWin - 3, HalfWin + 3);
            dc.DrawGeometry(Sb(255, 8, 9, 10), new Pen(Sb(255, 74, 80, 84), 1.0), pitI);

            // banda curva della scala con bagliore
            var band = Sector(c, rInArc, rOutArc, -HalfWin, +HalfWin);
            dc.DrawGeometry(Sb(255, 22, 8, 4), null, band);
            var bandGlow = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.1), Center = new Point(0.5, 0.1), RadiusX = 0.65, RadiusY = 1.3,
                GradientStops = new GradientStopCollection {
                    new GradientStop(_lit ? Color.FromArgb(150, 255, 122, 16) : Color.FromArgb(25, 255, 122, 16), 0),
                    new GradientStop(Color.FromArgb(0, 255, 122, 16), 1),
                }
            };
            dc.DrawGeometry(bandGlow, null, band);

            // Clips everything up to the Pop after the hairline to the band, trimming ticks,
            // labels and the hairline at its edges.
            dc.PushClip(band);
            var gold = _lit ? Color.FromRgb(255, 162, 50) : Color.FromRgb(92, 54, 20);
            var goldBr = new SolidColorBrush(gold);
            var majP = new Pen(goldBr, 1.5);
            var minP = new Pen(goldBr, 1.1);
            var tinyP = new Pen(goldBr, 0.8);
            double rD = rOutArc;       // ancoraggio tacche (bordo esterno della banda)
            double rT = rInArc + 7;    // raggio del testo delle tacche maggiori
            // A frequency of zero or below replaces the scale with dashes.
            if (_shown > 0)
            {
                // Ticks are generated over ±68°, slightly beyond the ±62° band, so the band edges
                // are always filled; the clip trims the overshoot.
                double halfDeg = 68;
                double fdeg = DegPerKhz / 1000.0;        // gradi per Hz
                // 68 / 0.032 = 2125 Hz on each side of the shown frequency.
                double halfHz = halfDeg / fdeg;          // mezza finestra in Hz
                // Rounds down to a 100 Hz boundary. For example, 7,030,050 - 2125 = 7,027,925
                // becomes 7,027,900, and the loop runs up to 7,032,275.
                long startK = (long)Math.Floor((_shown - halfHz) / 100.0) * 100;
                for (long f = startK; f <= _shown + halfHz + 100; f += 100)
                {
                    // The start can be negative when _shown is below 2125 Hz; those ticks are
                    // skipped.
                    if (f < 0) continue;
                    // The angle is measured from _shown, so _shown always lands at 0° under the
                    // hairline. Ticks every 100 Hz are 3.2° apart, and 1 kHz majors are 32° apart.
                    double deg = (f - _shown) * fdeg;
                    bool major = f % 1000 == 0, mid = f % 500 == 0;
                    double len = major ? 7 : (mid ? 5 : 3);
                    dc.DrawLine(major ? majP : (mid ? minP : tinyP), Pol(c, rD, deg), Pol(c, rD - len, deg));
                    if (major)
                    {
                        // Formats as MHz and zero-padded kHz; for example, 14,070,000 gives
                        // "14.070".
                        string s = (f / 1000000).ToString() + "." + ((f % 1000000) / 1000).ToString("D3");
                        var ft = Txt(s, 8, goldBr, TfBold);
                        // The label is drawn at the top position and rotated about the knob centre
                        // by the tick angle, so it ends up above its tick and tilted along the
                        // arc.
                        dc.PushTransform(new RotateTransform(deg, c.X, c.Y));
                        dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - rT - ft.Height / 2));
                        dc.Pop();
                    }
                }
            }
            else
            {
                var nt = Txt("- - - . - - -", 8.5, goldBr, TfBold);
                dc.DrawText(nt, new Point(c.X - nt.Width / 2, c.Y - (rInArc + rOutArc) / 2 - nt.Height / 2));
            }

            // sfumatura scura ai lati + riflesso del vetro
            var fadeSide = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                GradientStops = new GradientStopCollection {
                    new GradientStop(Color.FromArgb(215, 0, 0, 0), 0), new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.24),
                    new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.76), new GradientStop(Color.FromArgb(215, 0, 0, 0), 1) }
            };
            // Darkens the outer 24% on each side, measured horizontally across the band's bounding
            // box, so the scale fades out toward its ends.
            dc.DrawGeometry(fadeSide, null, band);
            var glass = new LinearGradientBrush(Color.FromArgb(46, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 60);
            dc.DrawGeometry(glass, null, band);

            // collimatore rosso centrale: alone + filo pieno attraverso la banda
            var ledC = _lit ? Color.FromRgb(255, 42, 32) : Color.FromRgb(106, 32, 32);
            // A wide translucent halo goes first and the thin solid line over it, both crossing
            // the band at 0°; the clip cuts them at the band edges.
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(80, ledC.R, ledC.G, ledC.B)), 4), Pol(c, rOutArc + 1, 0), Pol(c, rInArc - 1, 0));
            dc.DrawLine(new Pen(new SolidColorBrush(ledC), 1.3), Pol(c, rOutArc + 1, 0), Pol(c, rInArc - 1, 0));
            // Removes the clip pushed before the ticks.
            dc.Pop();
        }

        // ── MANOPOLA: ghiera zigrinata girevole + bottone di presa ───────────
        void DrawKnob101(DrawingContext dc)
        {
            var c = KnobCenter;
            double R = KnobR;
            if (R <= 8) return;   // contenitore troppo piccolo: niente manopola geometrica

            // A dark disc offset by (2,3) and one pixel larger than the knob acts as a drop
            // shadow.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), null, new Point(c.X + 2, c.Y + 3), R + 1, R + 1);

            // ghiera (zigrinata)
            var shell = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.35, 0.28), Center = new Point(0.5, 0.5), RadiusX = 0.78, RadiusY = 0.78,
                GradientStops = new GradientStopCollection {
                new GradientStop(Color.FromRgb(94, 99, 95), 0),
                new GradientStop(Color.FromRgb(58, 62, 59), 0.6),
                new GradientStop(Color.FromRgb(28, 31, 29), 1)}
            };
            dc.DrawEllipse(shell, new Pen(Sb(255, 8, 10, 9), 1.3), c, R, R);
            // Only the knurling and the grab button turn with _angle; the rings and brushed disc
            // drawn between them are not rotated.
            dc.PushTransform(new RotateTransform(_angle, c.X, c.Y));
            var incisePen = new Pen(Sb(190, 6, 8, 7), 1.1);   // incisioni
            var hlPen = new Pen(Sb(70, 255, 255, 255), 0.7);
            // The 90 notches are 4° apart. The angles here use plain cos/sin, so 0 points right
            // and angles grow clockwise on screen.
            const double step = 360.0 / 90.0;                 // 90 tacche
            for (int i = 0; i < 90; i++)
            {
                double a = i * step * Math.PI / 180.0;
                double ca = Math.Cos(a), sa = Math.Sin(a);
                dc.DrawLine(incisePen, new Point(c.X + R * .9 * ca, c.Y + R * .9 * sa), new Point(c.X + R * .985 * ca, c.Y + R * .985 * sa));
                // A faint light line sits 1.7° after each dark notch, giving the knurl an edge
                // highlight.
                double a2 = a + 1.7 * Math.PI / 180.0;        // riflesso accanto a ogni incisione
                double ca2 = Math.Cos(a2), sa2 = Math.Sin(a2);
                dc.DrawLine(hlPen, new Point(c.X + R * .9 * ca2, c.Y + R * .9 * sa2), new Point(c.X + R * .985 * ca2, c.Y + R * .985 * sa2));
            }
            dc.Pop();

            // anelli interni + disco spazzolato
            dc.DrawEllipse(null, new Pen(Sb(150, 0, 0, 0), 1.0), c, R * 0.885, R * 0.885);
            // The light ring sits just inside the dark one at 0.885R to form a bevel.
            dc.DrawEllipse(null, new Pen(Sb(60, 255, 255, 255), 0.7), c, R * 0.875, R * 0.875);
            DrawBrushedDisc(dc, c, R * 0.66);

            // bottone di presa: ruota con la ghiera
            dc.PushTransform(new RotateTransform(_angle, c.X, c.Y));
            // At _angle 0, 125° clockwise from the right places the button lower-left of the
            // centre. It sits 0.40R out with radius 0.27R, so it stays inside the knob.
            const double grabDeg = 125.0;
            double gr = grabDeg * Math.PI / 180.0;
            var pc = new Point(c.X + R * 0.40 * Math.Cos(gr), c.Y + R * 0.40 * Math.Sin(gr));
            double r2 = R * 0.27;
            // The button's shadow is drawn inside the rotation, so its offset turns with the knob.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, new Point(pc.X + 1.6, pc.Y + 2.6), r2, r2);
            var cap = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.3, 0.25), Center = new Point(0.5, 0.5), RadiusX = 0.8, RadiusY = 0.8,
                GradientStops = new GradientStopCollection {
                new GradientStop(Color.FromRgb(120, 125, 121), 0),
                new GradientStop(Color.FromRgb(60, 64, 61), 0.65),
                new GradientStop(Color.FromRgb(23, 25, 24), 1)}
            };
            dc.DrawEllipse(cap, new Pen(Sb(255, 8, 10, 9), 0.9), pc, r2, r2);
            // The thin light ring, shifted up-left, catches the same light as the cap's gradient
            // origin.
            dc.DrawEllipse(null, new Pen(Sb(90, 255, 255, 255), 0.7), new Point(pc.X - 0.4, pc.Y - 0.4), r2 - 0.8, r2 - 0.8);
            double r3 = r2 * 0.66;
            var inner = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.7, 0.75), Center = new Point(0.55, 0.55), RadiusX = 0.8, RadiusY = 0.8,
                GradientStops = new GradientStopCollection {
                new GradientStop(Color.FromRgb(74, 79, 75), 0),
                new GradientStop(Color.FromRgb(20, 22, 21), 0.55),
                new GradientStop(Color.FromRgb(5, 6, 6), 1)}
            };
            // The inner disc is lit from the lower right, the opposite of the cap, which makes it
            // read as a dish in the top of the button.
            dc.DrawEllipse(inner, new Pen(Sb(255, 6, 7, 7), 0.8), new Point(pc.X + 0.5, pc.Y + 0.6), r3, r3);
            dc.Pop();
        }
    }
}
