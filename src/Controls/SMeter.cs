/*
 * Draws a horizontal signal bar for a Value from 0 to 241, with labels above it. OnRender maps
 * Value to a percentage of the inner width, fills up to the 120 mark in green and the rest in the
 * overload colour, then places each Scale entry at its percentage. TextFor gives the matching text
 * reading.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CwDecoder.Controls;

/// <summary>
/// Шкала S-метра: значение 0…241, до 120 — зелёная зона (S1…S9), выше — перегруз (+20…+60) другим цветом.
/// </summary>
public class SMeter : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(SMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(2, 5, 3));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(61, 220, 132));
    private static readonly Brush Over = new SolidColorBrush(Color.FromRgb(255, 159, 28));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(35, 128, 77));
    private static readonly Pen Edge = new(new SolidColorBrush(Color.FromRgb(19, 56, 34)), 1);

    /// <summary>
    /// Positions are percentages of the full width. Label n sits at n/9 of the 120 mark, e.g. "3"
    /// at 49.79 × 3/9 ≈ 16.6, and "+20" at (120 + 121 × 20/60) / 241 ≈ 66.5.
    /// </summary>
    private static readonly (double Pos, string Text, bool Over)[] Scale = new[]
    {
        (5.5, "1", false), (16.6, "3", false), (27.7, "5", false), (38.7, "7", false), (49.8, "9", false),
        (66.4, "+20", true), (83.3, "+40", true), (99.0, "+60", true),
    };

    /// <summary>
    /// Up to 120 the reading scales to S0–S9: 60 gives 4.5, and Math.Round rounds halves to even,
    /// so the result is "S4". Above 120 the remaining 121 units scale to 0–60: 180 gives 29.75,
    /// which becomes "S9+30".
    /// </summary>
    public static string TextFor(double v)
    {
        if (v <= 120) return "S" + (int)Math.Round(v / 120 * 9);
        return "S9+" + (int)Math.Round((v - 120) / 121 * 60);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The bar is 10 high with its top 12 above the bottom edge; labels go 14 above the bar
        // top.
        double by = h - 12;
        double barH = 10;
        dc.DrawRectangle(Bg, Edge, new Rect(0.5, by, w - 1, barH));

        // Clamping means out-of-range Value draws an empty or a full bar.
        double vClamped = Math.Max(0, Math.Min(241, Value));
        double pct = vClamped / 241.0 * 100.0;
        const double critT = 49.79253112033195; // 120/241 × 100
        // Fills start at x 1 and span w − 2, inside the edge. With w 242 and Value 180 (74.7
        // percent), the green part is 119.5 wide and the overload part starts at 120.5 and is
        // 59.75 wide.
        double fillGreen = Math.Min(pct, critT) / 100.0 * (w - 2);
        if (fillGreen > 0)
            dc.DrawRectangle(Green, null, new Rect(1, by + 1, fillGreen, barH - 2));
        if (pct > critT)
        {
            double x0 = critT / 100.0 * (w - 2) + 1;
            dc.DrawRectangle(Over, null, new Rect(x0, by + 1, (pct - critT) / 100.0 * (w - 2), barH - 2));
        }

        foreach (var (pos, text, isOver) in Scale)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Consolas"), 10, isOver ? Over : Dim, ppd);
            double tx = pos / 100.0 * w - ft.Width / 2;
            // Labels are centred on their position and then kept inside the control, so "1" and
            // "+60" stay within its edges.
            tx = Math.Max(0, Math.Min(w - ft.Width, tx));
            dc.DrawText(ft, new Point(tx, by - 14));
        }
    }
}
