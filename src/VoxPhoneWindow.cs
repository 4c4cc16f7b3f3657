/*
 * Runs a live voice chain in a WPF window. Audio is captured from a chosen input device at 48 kHz
 * mono, passes through a BufferedWaveProvider into a VoxProcessor, and goes out to a chosen output
 * device as stereo; the sliders and check boxes set the processor's equalizer and compressor. A 50
 * ms timer polls the processor for the level and gain-reduction meters. When the spectrum view is
 * on, the same timer also takes a tap of recent samples, which is windowed, transformed and drawn
 * on a log-frequency canvas. Push-to-talk is never switched here: the button and SPACE only ask
 * the host through Ptt, and the host reports the real state back through SetTx. Settings are
 * loaded from a key=value text file during construction and saved when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Dsp;
using NAudio.Wave;

namespace CwDecoder
{
    /// <summary>
    /// Audio processor for phone (voice) operation.
    /// Records from the chosen input device, applies a 10-band parametric equalizer and a compressor,
    /// and plays on the chosen output device. PTT is requested through the Ptt callback
    /// (button or holding SPACE).
    /// </summary>
    public partial class VoxPhoneWindow : Window
    {
        /// <summary>
        /// Sample rate used both to open the capture device and to map FFT bins to hertz, so the
        /// two always agree.
        /// </summary>
        private const int Fs = 48000;
        /// <summary>
        /// Band count comes from the processor; every per-band array and loop below is sized by it.
        /// </summary>
        private const int N = VoxProcessor.Bands;
        private const double DefQ = 1.0;
        // Defaults: HF phone (SSB) profile — reduced lows, boosted clarity around 1.2–3.2 kHz, cut above 4 kHz
        private static readonly double[] DefFreq = { 100, 200, 400, 800, 1200, 1800, 2500, 3200, 4500, 7000 };
        /// <summary>
        /// Both default tables are read by band index 0..N-1, so each must hold at least N entries,
        /// matched pairwise (band 0 is 100 Hz at -6 dB).
        /// </summary>
        private static readonly double[] DefGain = { -6, -2, 0, 0, +1, +2, +3, +2, -4, -8 };

        /// <summary>
        /// All four audio objects exist only between StartAudio and StopAudio; _waveIn being
        /// non-null is the "running" test used elsewhere.
        /// </summary>
        private WaveInEvent? _waveIn;
        private WaveOutEvent? _waveOut;
        private BufferedWaveProvider? _buf;
        private VoxProcessor? _proc;
        /// <summary>
        /// Stays false until the constructor has built, loaded and wired everything, so slider
        /// events raised while loading are ignored and UpdateAll applies them once at the end.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Mirrors the transmit state reported by the host through SetTx, not the state requested
        /// here.
        /// </summary>
        private bool _tx;
        private bool _spaceHold;                     // SPACE pressed = PTT ON
        private bool _fftOn;
        private Polyline? _fftLine;
        private Polygon? _fftFill;
        private const double FftMaxHz = 8000;       // view up to 8 kHz
        private const double FftDbTop = 0;           // max dB level shown
        private const double FftDbBot = -100;        // min dB level shown
        /// <summary>
        /// Pairs of device number and product name; a combo box's SelectedIndex is a position in
        /// these lists.
        /// </summary>
        private List<(int Index, string Name)> _ins = new();
        private List<(int Index, string Name)> _outs = new();
        /// <summary>
        /// 50 ms gives about 20 meter and spectrum refreshes per second.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly Slider[] _slG = new Slider[N];
        private readonly Slider[] _slF = new Slider[N];
        private readonly Slider[] _slQ = new Slider[N];
        private readonly TextBlock[] _tbG = new TextBlock[N];
        private readonly TextBlock[] _tbF = new TextBlock[N];
        private readonly TextBlock[] _tbQ = new TextBlock[N];

        // FFT
        private readonly float[] _fftIn = new float[VoxProcessor.FftSize];
        /// <summary>
        /// Work buffers for the spectrum: raw tap samples, complex FFT input/output, a precomputed
        /// window, and per-bin dB values for the lower half of the spectrum.
        /// </summary>
        private readonly Complex[] _fftBuf = new Complex[VoxProcessor.FftSize];
        private readonly float[] _fftWin = new float[VoxProcessor.FftSize];
        private readonly double[] _fftDb = new double[VoxProcessor.FftSize / 2];
        /// <summary>
        /// Displayed level per bin; rises at once and decays gradually, and starts at the floor so
        /// the first frame is empty.
        /// </summary>
        private readonly double[] _fftSmooth = new double[VoxProcessor.FftSize / 2];

        /// <summary>
        /// Callbacks to the host: Ptt asks for transmit on/off, and AudioState reports whether
        /// audio has been started or stopped.
        /// </summary>
        public Action<bool>? Ptt { get; set; }
        public Action<bool>? AudioState { get; set; }

        // ---------- INIT ----------
        public VoxPhoneWindow()
        {
            InitializeComponent();
            // Hann window, zero at both ends and 1 at the middle, applied to each tap before the
            // FFT to limit spectral leakage.
            for (int i = 0; i < _fftWin.Length; i++)
                _fftWin[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (_fftWin.Length - 1))); // Hann
            for (int i = 0; i < _fftSmooth.Length; i++) _fftSmooth[i] = FftDbBot;
            // Order matters: the sliders must exist before LoadConfig can set them, and the device
            // lists must be filled before a saved device name can be matched.
            BuildEq();
            RefreshDevices();
            LoadConfig();
            _timer.Tick += (_, _) => { UpdateMeters(); UpdateFft(); };
            _timer.Start();
            _ready = true;
            UpdateAll();
        }

        /// <summary>
        /// Settings live in a fixed text file in a subfolder of the user's Documents folder.
        /// </summary>
        internal static string CfgPath() =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                         "CW-DALMELIN", "VOXPHONE.TXT");

        // ---------- EQUALIZER UI ----------
        private void BuildEq()
        {
            // Frequency sliders work in log10 units over 20 Hz to 16 kHz, so equal slider travel
            // is an equal frequency ratio.
            double lo = Math.Log10(20), hi = Math.Log10(16000);
            for (int i = 0; i < N; i++)
            {
                // Copy of the loop variable so each lambda below captures its own band number
                // instead of the shared i.
                int b = i;
                var g = new Grid { Margin = new Thickness(3, 0, 3, 0) };
                // Seven rows per band: label, gain slider (the only star row, so it takes the
                // spare height), gain text, frequency slider, frequency text, Q slider, Q text.
                for (int r = 0; r < 7; r++)
                    g.RowDefinitions.Add(new RowDefinition
                    { Height = r == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
                var gain = new TextBlock { Text = "B" + (i + 1), Style = (Style)FindResource("Lbl") };
                Grid.SetRow(gain, 0); g.Children.Add(gain);
                _slG[i] = new Slider { Orientation = Orientation.Vertical, Minimum = -15, Maximum = 15,
                    Value = DefGain[i], HorizontalAlignment = HorizontalAlignment.Center,
                    MinHeight = 80, TickFrequency = 5, TickPlacement = TickPlacement.BottomRight };
                _slG[i].ValueChanged += (_, _) => EqChanged(b);
                Grid.SetRow(_slG[i], 1); g.Children.Add(_slG[i]);
                _tbG[i] = new TextBlock { Style = (Style)FindResource("Lbl") };
                Grid.SetRow(_tbG[i], 2); g.Children.Add(_tbG[i]);
                _slF[i] = new Slider { Minimum = lo, Maximum = hi, Value = Math.Log10(DefFreq[i]), Margin = new Thickness(0, 4, 0, 0),
                    ToolTip = "Center frequency (logarithmic scale)" };
                _slF[i].ValueChanged += (_, _) => EqChanged(b);
                Grid.SetRow(_slF[i], 3); g.Children.Add(_slF[i]);
                _tbF[i] = new TextBlock { Style = (Style)FindResource("Lbl") };
                Grid.SetRow(_tbF[i], 4); g.Children.Add(_tbF[i]);
                _slQ[i] = new Slider { Minimum = 0.3, Maximum = 10, Value = DefQ, Margin = new Thickness(0, 4, 0, 0),
                    ToolTip = "Q: higher = narrower band" };
                _slQ[i].ValueChanged += (_, _) => EqChanged(b);
                Grid.SetRow(_slQ[i], 5); g.Children.Add(_slQ[i]);
                _tbQ[i] = new TextBlock { Style = (Style)FindResource("Lbl") };
                Grid.SetRow(_tbQ[i], 6); g.Children.Add(_tbQ[i]);
                eqGrid.Children.Add(g);
            }
        }

        /// <summary>
        /// Below 1000 Hz whole hertz ("100 Hz"); from 1000 up kilohertz with one or two decimals,
        /// e.g. 2500 gives "2.5 kHz".
        /// </summary>
        private static string FmtHz(double f) =>
            f >= 1000 ? (f / 1000).ToString("0.0#", CultureInfo.InvariantCulture) + " kHz"
                      : f.ToString("0", CultureInfo.InvariantCulture) + " Hz";

        /// <summary>
        /// Shared handler for all three sliders of band i: it refreshes that band's labels and, if
        /// audio is running, pushes the band to the processor.
        /// </summary>
        private void EqChanged(int i)
        {
            if (!_ready) return;
            // Slider holds log10(Hz), e.g. 3.0 becomes 1000 Hz.
            double freq = Math.Pow(10, _slF[i].Value);
            // Three-part format shows a sign on positive values, e.g. 3 gives "+3.0 dB" and 0
            // gives "0.0 dB".
            _tbG[i].Text = _slG[i].Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB";
            _tbF[i].Text = FmtHz(freq);
            _tbQ[i].Text = "Q " + _slQ[i].Value.ToString("0.0", CultureInfo.InvariantCulture);
            _proc?.SetEq(i, (float)freq, (float)_slQ[i].Value, (float)_slG[i].Value);
        }

        // ---------- FFT SPECTRUM ----------
        private void BtnFft_Click(object sender, RoutedEventArgs e)
        {
            // Toggling also asks the processor to keep or stop its sample tap, which UpdateFft
            // reads. LoadConfig calls this handler with null arguments to restore the saved state.
            _fftOn = !_fftOn;
            bdFft.Visibility = _fftOn ? Visibility.Visible : Visibility.Collapsed;
            btnFft.Background = _fftOn ? (Brush)new BrushConverter().ConvertFromString("#1e5836")!
                                       : (Brush)new BrushConverter().ConvertFromString("#0c2416")!;
            _proc?.SetTap(_fftOn);
            if (_fftOn) DrawFft();
        }

        private void CvFft_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_fftOn) DrawFft();
        }

        /// <summary>
        /// Maps a frequency to an x position on a log scale from 20 Hz (x=0) to 8 kHz (x=w); e.g.
        /// 400 Hz, the geometric middle, lands at w/2. Anything below 20 Hz is pinned to x=0.
        /// </summary>
        private static double FftX(double hz, double w)
        {
            double lo = Math.Log10(20), hi = Math.Log10(FftMaxHz);
            return (Math.Log10(Math.Max(hz, 20)) - lo) / (hi - lo) * w;
        }

        private void UpdateFft()
        {
            // Skipped entirely while the view is hidden, so no FFT work is done then.
            if (!_fftOn) return;
            if (_proc != null)
            {
                _proc.GetTap(_fftIn);
                for (int n = 0; n < _fftBuf.Length; n++)
                {
                    _fftBuf[n].X = _fftIn[n] * _fftWin[n];
                    _fftBuf[n].Y = 0;
                }
                // Forward transform in place; the second argument is log2 of the length, so the
                // tap size must be a power of two.
                FastFourierTransform.FFT(true, (int)Math.Log2(_fftBuf.Length), _fftBuf);
                // Multiplying by the length and by 4/length nets a factor of 4 on each bin's
                // magnitude.
                double norm = 4.0 / _fftBuf.Length;
                for (int k = 0; k < _fftDb.Length; k++)
                {
                    double mag = Math.Sqrt(_fftBuf[k].X * _fftBuf[k].X + _fftBuf[k].Y * _fftBuf[k].Y) * _fftBuf.Length * norm;
                    // Magnitude is floored at 1e-6 (-120 dB) to avoid log of zero, then clamped to
                    // the 0 to -100 dB view.
                    double db = 20 * Math.Log10(Math.Max(mag, 1e-6));
                    db = Math.Clamp(db, FftDbBot, FftDbTop);
                    // Peaks show immediately; falls are eased, e.g. a bin at -40 dB receiving -60
                    // dB moves to -44 dB this tick.
                    _fftSmooth[k] = db > _fftSmooth[k] ? db : _fftSmooth[k] * 0.8 + db * 0.2;
                }
            }
            else
            {
                // Decay to floor
                for (int k = 0; k < _fftSmooth.Length; k++) _fftSmooth[k] = _fftSmooth[k] * 0.8 + FftDbBot * 0.2;
            }
            DrawFft();
        }

        /// <summary>
        /// Rebuilds the whole canvas on every call: grid, labels, filled curve and, when stopped, a
        /// hint. Nothing is drawn on a canvas smaller than 20 pixels in either direction.
        /// </summary>
        private void DrawFft()
        {
            double W = cvFft.ActualWidth, H = cvFft.ActualHeight;
            if (W < 20 || H < 20) return;
            cvFft.Children.Clear();
            var grid = (Brush)new BrushConverter().ConvertFromString("#133822")!;
            var lbl = (Brush)new BrushConverter().ConvertFromString("#23804d")!;
            // horizontal dB lines
            for (int db = (int)FftDbTop; db >= FftDbBot; db -= 20)
            {
                // Linear dB scale from top (0 dB) to bottom (-100 dB); the loop draws six lines,
                // e.g. -20 dB sits at 20% of the height.
                double yv = (FftDbTop - db) / (FftDbTop - FftDbBot) * H;
                cvFft.Children.Add(new Line { X1 = 0, X2 = W, Y1 = yv, Y2 = yv, Stroke = grid, StrokeThickness = 1 });
                var t = new TextBlock { Text = db + " dB", Foreground = lbl, FontSize = 9 };
                // The bottom label is pulled up so it stays inside the canvas.
                Canvas.SetLeft(t, 2); Canvas.SetTop(t, Math.Min(H - 12, yv + 1));
                cvFft.Children.Add(t);
            }
            // vertical frequency lines with labels
            double[] freqs = { 100, 200, 500, 1000, 2000, 3000, 5000 };
            foreach (var f in freqs)
            {
                double xv = FftX(f, W);
                cvFft.Children.Add(new Line { X1 = xv, X2 = xv, Y1 = 0, Y2 = H, Stroke = grid, StrokeThickness = 1 });
                var t = new TextBlock { Text = FmtHz(f), Foreground = lbl, FontSize = 9 };
                Canvas.SetLeft(t, xv + 2); Canvas.SetTop(t, 0);
                cvFft.Children.Add(t);
            }
            // curve
            double binHz = (double)Fs / 2 / _fftSmooth.Length;
            var pts = new PointCollection();
            double lastX = -1;
            for (int k = 1; k < _fftSmooth.Length; k++)
            {
                double f = k * binHz;
                if (f < 20) continue;
                if (f > FftMaxHz) break;
                double xv = FftX(f, W);
                // At most one point per pixel column: the many high-frequency bins that crowd
                // together on the log axis are dropped.
                if (xv - lastX < 1) continue;
                lastX = xv;
                double yv = (FftDbTop - _fftSmooth[k]) / (FftDbTop - FftDbBot) * H;
                pts.Add(new Point(xv, yv));
            }
            if (pts.Count < 2) return;
            // Closing the curve down to the bottom corners turns it into a polygon that can be
            // filled.
            var fill = new PointCollection(pts) { new Point(pts[^1].X, H), new Point(pts[0].X, H) };
            _fftFill = new Polygon { Points = fill, Fill = new SolidColorBrush(Color.FromArgb(60, 61, 220, 132)) };
            _fftLine = new Polyline { Points = pts, Stroke = (Brush)new BrushConverter().ConvertFromString("#3ddc84")!, StrokeThickness = 1.4 };
            cvFft.Children.Add(_fftFill);
            cvFft.Children.Add(_fftLine);
            if (_proc == null)
            {
                var msg = new TextBlock { Text = "Press START to view the spectrum", Foreground = lbl, FontSize = 11, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(msg, W / 2 - 100); Canvas.SetTop(msg, H / 2 - 8);
                cvFft.Children.Add(msg);
            }
        }

        private void BtnEqReset_Click(object sender, RoutedEventArgs e)
        {
            // Setting each slider raises its ValueChanged, so EqChanged updates the labels and the
            // running processor for every band.
            for (int i = 0; i < N; i++)
            {
                _slG[i].Value = DefGain[i];
                _slF[i].Value = Math.Log10(DefFreq[i]);
                _slQ[i].Value = DefQ;
            }
        }

        /// <summary>
        /// Shared handler for the compressor, output and enable controls; ignored until
        /// construction is finished.
        /// </summary>
        private void Param_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            UpdateParams();
        }

        private void UpdateParams()
        {
            tbThr.Text = slThr.Value.ToString("0", CultureInfo.InvariantCulture) + " dB";
            tbRatio.Text = slRatio.Value.ToString("0.0", CultureInfo.InvariantCulture) + ":1";
            tbAtt.Text = slAtt.Value.ToString("0", CultureInfo.InvariantCulture) + " ms";
            tbRel.Text = slRel.Value.ToString("0", CultureInfo.InvariantCulture) + " ms";
            tbMk.Text = "+" + slMk.Value.ToString("0.0", CultureInfo.InvariantCulture) + " dB";
            tbVol.Text = slVol.Value.ToString("0", CultureInfo.InvariantCulture) + " %";
            // Labels are always refreshed; the processor is only updated while audio is running,
            // and StartAudio calls UpdateAll to catch it up.
            if (_proc == null) return;
            _proc.SetEqEnabled(chkEq.IsChecked == true);
            _proc.SetCompressor(chkComp.IsChecked == true, (float)slThr.Value, (float)slRatio.Value,
                (float)slAtt.Value, (float)slRel.Value, (float)slMk.Value);
            _proc.SetOutput((float)(slVol.Value / 100.0), chkMute.IsChecked == true);
        }

        private void UpdateAll()
        {
            // Pushes every band and every parameter, used after construction and right after a
            // processor is created.
            for (int i = 0; i < N; i++) EqChanged(i);
            UpdateParams();
        }

        // ---------- AUDIO DEVICES ----------
        private void RefreshDevices()
        {
            // Previous selections are matched by product name after the lists are rebuilt, since
            // device numbers can shift when devices come and go.
            string? prevIn = cbIn.SelectedItem as string;
            string? prevOut = cbOut.SelectedItem as string;
            _ins = Enumerable.Range(0, WaveInEvent.DeviceCount).Select(i =>
                (i, WaveInEvent.GetCapabilities(i).ProductName)).ToList();
            cbIn.ItemsSource = _ins.Select(d => d.Name).ToList();
            int a = prevIn != null ? _ins.FindIndex(d => d.Name == prevIn) : -1;
            // Falls back to the first input, or to no selection when there are no input devices at
            // all.
            cbIn.SelectedIndex = a >= 0 ? a : (_ins.Count > 0 ? 0 : -1);
            // The output list always starts with an entry of device number -1, which WaveOutEvent
            // treats as the default device, so an output is always selectable.
            _outs = new List<(int, string)> { (-1, "Predefinito di Windows") }
                .Concat(Enumerable.Range(0, WaveOut.DeviceCount).Select(i =>
                    (i, WaveOut.GetCapabilities(i).ProductName))).ToList();
            cbOut.ItemsSource = _outs.Select(d => d.Name).ToList();
            int b = prevOut != null ? _outs.FindIndex(d => d.Name == prevOut) : -1;
            cbOut.SelectedIndex = b >= 0 ? b : 0;
        }

        /// <summary>
        /// Lists are only refreshed while stopped, because the running devices were opened by their
        /// numbers.
        /// </summary>
        private void CbIn_DropDownOpened(object sender, EventArgs e) { if (_waveIn == null) RefreshDevices(); }
        private void CbOut_DropDownOpened(object sender, EventArgs e) { if (_waveIn == null) RefreshDevices(); }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            if (_waveIn != null) StopAudio();
            else
            {
                // A failed start is rolled back by StopAudio, which copes with any objects that
                // were only partly created.
                try { StartAudio(); }
                catch (Exception ex) { StopAudio(); MessageBox.Show("Impossibile avviare l'audio: " + ex.Message, "FONIA", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Builds the chain in dependency order: capture feeds a 250 ms buffer, the processor reads
        /// that buffer as samples, and playback pulls from the processor through a mono-to-stereo
        /// adapter. Recording starts before playback so the buffer begins filling first.
        /// </summary>
        private void StartAudio()
        {
            // Without an input device there is nothing to start; the exception is shown by
            // BtnRun_Click.
            if (cbIn.SelectedIndex < 0) throw new InvalidOperationException("Nessuna sorgente audio selezionata.");
            int inDev = _ins[cbIn.SelectedIndex].Index;
            int outDev = (cbOut.SelectedIndex >= 0) ? _outs[cbOut.SelectedIndex].Index : -1;
            AudioState?.Invoke(true);
            _waveIn = new WaveInEvent { DeviceNumber = inDev, WaveFormat = new WaveFormat(Fs, 16, 1), BufferMilliseconds = 20, NumberOfBuffers = 3 };
            // When playback falls behind, overflowing samples are discarded rather than letting
            // the delay grow.
            _buf = new BufferedWaveProvider(_waveIn.WaveFormat) { BufferDuration = TimeSpan.FromMilliseconds(250), DiscardOnBufferOverflow = true };
            // The null-conditional lets a late capture callback arriving after StopAudio cleared
            // the buffer do nothing.
            _waveIn.DataAvailable += (_, a) => _buf?.AddSamples(a.Buffer, 0, a.BytesRecorded);
            _proc = new VoxProcessor(_buf.ToSampleProvider(), Fs);
            UpdateAll();
            _proc.SetTap(_fftOn);
            _waveOut = new WaveOutEvent { DeviceNumber = outDev, DesiredLatency = 80 };
            _waveOut.Init(new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(_proc));
            _waveIn.StartRecording();
            _waveOut.Play();
            btnRun.Content = "STOP";
            cbIn.IsEnabled = cbOut.IsEnabled = false;
            // During transmit the TX indicator is left as it is; SetTx restores the running state
            // when transmit ends.
            if (!_tx) SetState("ATTIVO", "#3ddc84", "#06210f", "#1e5836");
        }

        private void StopAudio()
        {
            // Each step is guarded separately so one failing call does not stop the others from
            // running.
            try { _waveIn?.StopRecording(); } catch { }
            try { _waveOut?.Stop(); } catch { }
            try { _waveIn?.Dispose(); } catch { }
            try { _waveOut?.Dispose(); } catch { }
            _waveIn = null; _waveOut = null; _buf = null; _proc = null;
            AudioState?.Invoke(false);
            btnRun.Content = "AVVIA";
            cbIn.IsEnabled = cbOut.IsEnabled = true;
            pbLevel.Value = 0; pbGr.Value = 0;
            if (!_tx) SetState("OFF", "#ff4136", "#1b0a09", "#6a1f1b");
        }

        private void SetState(string text, string fg, string bg, string border)
        {
            tbState.Text = text;
            tbState.Foreground = (Brush)new BrushConverter().ConvertFromString(fg)!;
            bdState.Background = (Brush)new BrushConverter().ConvertFromString(bg)!;
            bdState.BorderBrush = (Brush)new BrushConverter().ConvertFromString(border)!;
        }

        // ---------- PTT ----------
        private void RequestPtt(bool on) => Ptt?.Invoke(on);

        /// <summary>
        /// Called by the host to show the actual transmit state; it chooses between TX, running and
        /// off displays.
        /// </summary>
        public void SetTx(bool on)
        {
            _tx = on;
            btnPtt.Content = on ? "TRANSMISSION... (SPACE)" : "PTT (SPACE)";
            if (on) SetState("TX", "#000000", "#e0a800", "#ffd45a");
            else if (_waveIn != null) SetState("ATTIVO", "#3ddc84", "#06210f", "#1e5836");
            else SetState("OFF", "#ff4136", "#1b0a09", "#6a1f1b");
        }

        /// <summary>
        /// The button requests the opposite of the state the host last reported.
        /// </summary>
        private void BtnPtt_Click(object sender, RoutedEventArgs e) => RequestPtt(!_tx);

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // SPACE acts as PTT only once per press: auto-repeats and a second key-down while held
            // are ignored. The key is marked handled so it does not also press a focused button.
            if (e.Key != Key.Space) return;
            var fe = Keyboard.FocusedElement as DependencyObject;
            var cb = fe as ComboBox ?? FindParent<ComboBox>(fe);
            // With a combo box list open, SPACE is left to the drop-down.
            if (cb != null && cb.IsDropDownOpen) return;
            if (!e.IsRepeat && !_spaceHold) { _spaceHold = true; RequestPtt(true); }
            e.Handled = true;
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Only a press that began here releases PTT, so a SPACE key-up alone never sends an
            // off request.
            if (e.Key != Key.Space || !_spaceHold) return;
            _spaceHold = false;
            RequestPtt(false);
            e.Handled = true;
        }

        /// <summary>
        /// If focus leaves while SPACE is held, the key-up would go to another window, so PTT is
        /// released now.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (_spaceHold) { _spaceHold = false; RequestPtt(false); }
        }

        /// <summary>
        /// Walks up from an element until one of type T is found, returning null when the top is
        /// reached.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T t) return t;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D; other elements are
                // walked through their logical parent. A drop-down's popup root has no visual
                // parent, so its logical parent (the Popup inside the combo box) continues the walk.
                child = (child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            }
            return null;
        }

        // ---------- METERS ----------
        private void UpdateMeters()
        {
            // Meters are left as StopAudio zeroed them while stopped.
            if (_proc == null) return;
            pbLevel.Value = Math.Min(1.0, _proc.TakePeak());
            float gr = _proc.GainReductionDb;
            // The bar is capped at 24 dB, while the text shows the uncapped value.
            pbGr.Value = Math.Min(24, gr);
            tbGr.Text = "COMPR. " + gr.ToString("0.0", CultureInfo.InvariantCulture) + " dB";
        }

        // ---------- SAVE / LOAD SETTINGS ----------
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes one key=value line per setting, with a leading '#' comment line. Band frequencies
        /// are stored as the slider's log10 value, not in hertz. Any I/O error is silently ignored.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# FONIA - impostazioni");
                sb.AppendLine("in=" + (cbIn.SelectedItem as string));
                sb.AppendLine("out=" + (cbOut.SelectedItem as string));
                sb.AppendLine("eq=" + (chkEq.IsChecked == true ? 1 : 0));
                sb.AppendLine("comp=" + (chkComp.IsChecked == true ? 1 : 0));
                sb.AppendLine("mute=" + (chkMute.IsChecked == true ? 1 : 0));
                sb.AppendLine("fft=" + (_fftOn ? 1 : 0));
                sb.AppendLine("thr=" + D(slThr.Value));
                sb.AppendLine("ratio=" + D(slRatio.Value));
                sb.AppendLine("att=" + D(slAtt.Value));
                sb.AppendLine("rel=" + D(slRel.Value));
                sb.AppendLine("mk=" + D(slMk.Value));
                sb.AppendLine("vol=" + D(slVol.Value));
                for (int i = 0; i < N; i++)
                {
                    sb.AppendLine($"b{i}g=" + D(_slG[i].Value));
                    sb.AppendLine($"b{i}f=" + D(_slF[i].Value));
                    sb.AppendLine($"b{i}q=" + D(_slQ[i].Value));
                }
                string path = CfgPath();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                File.WriteAllText(path, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Runs during construction, before _ready is set, so slider and check box changes made
        /// here reach the processor only through the later UpdateAll.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                string path = CfgPath();
                if (!File.Exists(path)) return;
                var kv = new Dictionary<string, string>();
                // Lines starting with '#', lines without '=' and lines with an empty key are
                // skipped; keys and values are trimmed, and a repeated key keeps its last value.
                foreach (var line in File.ReadAllLines(path))
                {
                    if (line.StartsWith("#")) continue;
                    int i = line.IndexOf('=');
                    if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                string? v;
                void GetD(string key, Slider s)
                {
                    // Unparsable numbers leave the slider unchanged, and out-of-range ones are
                    // clamped to the slider's limits.
                    if (kv.TryGetValue(key, out v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        s.Value = Math.Clamp(d, s.Minimum, s.Maximum);
                }
                void GetB(string key, CheckBox c) { if (kv.TryGetValue(key, out v)) c.IsChecked = (v == "1"); }
                // A saved device that is no longer present leaves the selection made by
                // RefreshDevices.
                if (kv.TryGetValue("in", out string? inN)) { int a = _ins.FindIndex(d => d.Name == inN); if (a >= 0) cbIn.SelectedIndex = a; }
                if (kv.TryGetValue("out", out string? outN)) { int a = _outs.FindIndex(d => d.Name == outN); if (a >= 0) cbOut.SelectedIndex = a; }
                GetB("eq", chkEq); GetB("comp", chkComp); GetB("mute", chkMute);
                // _fftOn starts false, so the toggle turns the spectrum view on.
                if (kv.TryGetValue("fft", out v) && v == "1") BtnFft_Click(null!, null!);
                GetD("thr", slThr); GetD("ratio", slRatio); GetD("att", slAtt); GetD("rel", slRel);
                GetD("mk", slMk); GetD("vol", slVol);
                for (int i = 0; i < N; i++)
                {
                    GetD($"b{i}g", _slG[i]); GetD($"b{i}f", _slF[i]); GetD($"b{i}q", _slQ[i]);
                }
            }
            catch { }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A PTT keyed by the button is dropped too: once closed, nothing here can release it.
            if (_spaceHold || _tx) { _spaceHold = false; RequestPtt(false); }
            // The timer is stopped first so no tick reads the processor while it is being torn
            // down, and settings are saved while the controls still hold their values.
            _timer.Stop();
            SaveConfig();
            StopAudio();
        }
    }
}
