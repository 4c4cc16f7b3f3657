using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CwDecoder.Core;

namespace CwDecoder.Controls;

/// <summary>
/// Waterfall come indicatore della posizione dei segnali: una striscia sottile, una riga
/// nuova in cima per ogni fetta audio. Le 96 colonne della finestra corrente sono
/// interpolate linearmente su 768 pixel (8 px per colonna); la finestra evidenziata
/// (<see cref="MarkerFrom"/>, <see cref="MarkerCount"/>) è disegnata sopra l'immagine.
/// </summary>
public class WaterfallView : FrameworkElement
{
    /// <summary>Bitmap 768×320.</summary>
    private const int W = 768, H = 320, BW = 8;
    private const int Black = -16777216;

    private readonly WriteableBitmap _bmp = new(W, H, 96, 96, PixelFormats.Bgra32, null);
    private readonly int[] _pix = new int[W * H];
    private bool _dirty;
    private int _lastWinS = -1;

    /// <summary>Primo bin della finestra mostrata.</summary>
    public int WindowStart { get; set; }

    /// <summary>Evidenziazione sopra il waterfall: prima colonna e numero di colonne (su 96).</summary>
    public int MarkerFrom  { get; set; }
    public int MarkerCount { get; set; } = 1;

    /// <summary>Click sul waterfall: bin sotto il mouse (WindowStart + colonna, limitato a 0..255).</summary>
    public event Action<int>? BinClicked;

    public WaterfallView()
    {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        ClipToBounds = true;
        Cursor = Cursors.Cross;
        Clear();
    }

    public void Clear()
    {
        Array.Fill(_pix, Black);
        _lastWinS = -1;
        _dirty = true;
    }

    /// <summary>Valore normalizzato [0,1] ⇒ colore su una scala a cinque tappe (dal blu notte al bianco).</summary>
    private static int HeatColor(double t)
    {
        t = Math.Clamp(t, 0, 1);
        double u = t * 4;
        // Capping i at 3 lets t = 1 land on the last stop with f = 1. For example, t = 0.6 gives i
        // = 2, f = 0.4 and red 32 + 164 × 0.4 = 97.
        int i = Math.Min(3, (int)u);
        double f = u - i;
        int[,] stops = { { 6, 10, 16 }, { 16, 46, 108 }, { 32, 126, 158 }, { 196, 172, 72 }, { 232, 232, 222 } };
        int r = (int)(stops[i, 0] + (stops[i + 1, 0] - stops[i, 0]) * f);
        int gr = (int)(stops[i, 1] + (stops[i + 1, 1] - stops[i, 1]) * f);
        int b = (int)(stops[i, 2] + (stops[i + 1, 2] - stops[i, 2]) * f);
        return Black | (r << 16) | (gr << 8) | b;
    }

    /// <summary>La finestra si è spostata di <paramref name="dx"/> pixel: lo storico scorre
    /// di conseguenza, i pixel scoperti diventano neri.</summary>
    private void ShiftHorizontal(int dx)
    {
        if (dx == 0) return;
        for (int y = 0; y < H; y++)
        {
            int o = y * W;
            if (dx > 0)
            {
                Array.Copy(_pix, o, _pix, o + dx, W - dx);
                Array.Fill(_pix, Black, o, dx);
            }
            else
            {
                int k = -dx;
                Array.Copy(_pix, o + k, _pix, o, W - k);
                Array.Fill(_pix, Black, o + W - k, k);
            }
        }
    }

    /// <summary>Aggiunge una riga in cima. <c>r.S</c> è l'inizio della finestra per quella riga:
    /// se è cambiato rispetto alla riga precedente lo storico viene prima spostato (o cancellato
    /// se lo spostamento supera la larghezza). Le 96 colonne sono mappate sui pixel con
    /// <c>t = (sx + 0,5) / 8 - 0,5</c> e interpolate linearmente.</summary>
    public void AddRow(WfRow r, double span)
    {
        // -1 means there is no previous row, so the first row after Clear never shifts.
        if (_lastWinS >= 0 && _lastWinS != r.S)
        {
            // W / WIN = 8 px per bin. If the start moves from 100 to 98, old bins sit two columns
            // further right, so dx = +16.
            int dx = (int)Math.Round((_lastWinS - r.S) * (double)W / SpectrumEngine.WIN);
            // A shift of a full width or more leaves no old pixel on screen, so the history is
            // cleared instead.
            if (Math.Abs(dx) < W) ShiftHorizontal(dx);
            else Array.Fill(_pix, Black);
        }
        _lastWinS = r.S;

        // This scrolls the history down one row, dropping the last, before row 0 is rewritten.
        Array.Copy(_pix, 0, _pix, W, W * (H - 1));
        const int n = SpectrumEngine.WIN;
        for (int sx = 0; sx < W; sx++)
        {
            // sx = 4 gives t = 0 and sx = 12 gives t = 1, and the outer 4 pixels on each side hold
            // the edge columns. r.Db needs at least 96 values.
            double t = Math.Clamp((sx + 0.5) / BW - 0.5, 0, n - 1);
            int i0 = (int)t;
            int i1 = Math.Min(n - 1, i0 + 1);
            double f = t - i0;
            double v = r.Db[i0] + (r.Db[i1] - r.Db[i0]) * f;
            // span should be positive; HeatColor clamps levels outside DbMin..DbMin+span.
            _pix[sx] = HeatColor((v - r.DbMin) / span);
        }
        _dirty = true;
    }

    public void Flush()
    {
        if (_dirty)
        {
            _bmp.WritePixels(new Int32Rect(0, 0, W, H), _pix, W * 4, 0);
            _dirty = false;
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, ActualWidth, ActualHeight));
        dc.DrawImage(_bmp, new Rect(0, 0, ActualWidth, ActualHeight));

        double scale = ActualWidth / SpectrumEngine.WIN;
        double x = MarkerFrom * scale;
        double w = Math.Max(3, MarkerCount * scale);
        dc.DrawRectangle(MarkFill, null, new Rect(x, 0, w, ActualHeight));
        dc.DrawLine(MarkPen, new Point(x, 0), new Point(x, ActualHeight));
        dc.DrawLine(MarkPen, new Point(x + w, 0), new Point(x + w, ActualHeight));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        double px = e.GetPosition(this).X;
        // The column is px / ActualWidth × 96, so on a 384 px wide control x = 100 gives column
        // 25.
        int bin = WindowStart + (int)Math.Floor(px / ActualWidth * W / BW);
        bin = Math.Max(0, Math.Min(SpectrumEngine.NB - 1, bin));
        BinClicked?.Invoke(bin);
        e.Handled = true;
    }

    private static readonly System.Windows.Media.Brush MarkFill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 61, 220, 132));
    private static readonly System.Windows.Media.Pen MarkPen = new(new SolidColorBrush(System.Windows.Media.Color.FromRgb(61, 220, 132)), 1);
}
