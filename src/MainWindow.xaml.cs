/*
 * Runs the station window. A 50 ms timer pulls decoded text, waterfall rows and spectrum snapshots
 * from the engine that the audio input feeds, and copies the CAT link's state, frequency and meter
 * to the display. Sending starts the tone output, then either hands the text to the radio over CAT
 * or keys PTT around the local keyer. When the keyer ends, it releases that PTT. The log book is
 * shared with the log window and is checked for unsaved changes on close. Settings are restored
 * once, before the control events are wired, and written back on close and whenever the log's path
 * changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CwDecoder.Core;
using Microsoft.Win32;

namespace CwDecoder;

/// <summary>
/// The station: CW receiver with spectrum and waterfall, radio control over CAT, CW sender, the QSO
/// in progress, and the doors to the log and phone windows. Creates the parts and joins them.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// These are only the list entries. BtnCat_Click parses the box's text, not the selected item.
    /// </summary>
    private static readonly int[] Bauds = { 4800, 9600, 19200, 38400, 57600, 115200 };
    /// <summary>
    /// QSY steps in Hz for the VFO knobs. Index 2 (100 Hz) is the default, and a saved step is
    /// restored only if it is one of these.
    /// </summary>
    private static readonly int[] Steps = { 10, 50, 100, 500, 1000, 5000 };
    /// <summary>dB shown from the spectrum's running minimum up, in both views.</summary>
    private const double SpanDb = 60;

    private readonly SpectrumEngine _eng = new();
    private readonly AudioInput _in;
    private readonly ToneOutput _tone = new();
    private readonly RadioCat _cat = new();
    private readonly CwKeyer _keyer;
    private readonly LogBook _log = new();
    private LogWindow? _logWin;
    private VoxPhoneWindow? _vox;
    /// <summary>
    /// Set only while BtnSend_Click has keyed PTT because the radio would not send the CW itself.
    /// KeyerEnded and CatOff clear it, so PTT raised from the phone window is never dropped by the
    /// keyer.
    /// </summary>
    private bool _pttByKeyer;
    /// <summary>
    /// Stays false until settings are restored and events are wired. Handlers that fire while the
    /// controls are being built or loaded check it and do nothing.
    /// </summary>
    private bool _ready;

    private List<(int index, string name)> _ins = new();
    private List<(int devNum, string name)> _outs = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Version of the receive text last shown. Starting at -1 makes the first TryGetRx hand over
    /// the text; after that, ticks only get text when it has changed.
    /// </summary>
    private int _rxVer = -1;
    /// <summary>
    /// Starts at 0, so the first tick runs Housekeeping. After that it runs every 1000 ms, about
    /// every 20th tick.
    /// </summary>
    private long _lastHousekeeping;
    /// <summary>
    /// Reused on every tick to take the rows queued since the last one, so no new list is made per
    /// tick.
    /// </summary>
    private readonly List<WfRow> _rows = new();
    /// <summary>
    /// Snapshot fills all NB bins here, but PaintSpectrum draws only the WIN bins from the window
    /// start.
    /// </summary>
    private readonly float[] _spec = new float[SpectrumEngine.NB];

    private static readonly Brush Green = (Brush)new BrushConverter().ConvertFromString("#3ddc84")!;
    private static readonly Brush Amber = (Brush)new BrushConverter().ConvertFromString("#e0a800")!;
    private static readonly Brush Dim = (Brush)new BrushConverter().ConvertFromString("#23804d")!;
    private static readonly Pen SpecPen = new(Green, 1.2);
    private static readonly Brush MarkFill = new SolidColorBrush(Color.FromArgb(60, 224, 168, 0));

    public MainWindow()
    {
        // Before anything opens: an expired or tampered demo shows why, then the program ends.
        var trial = TrialGuard.Check();
        if (trial.Status != TrialGuard.TrialStatus.Ok)
        {
            MessageBox.Show(TrialGuard.Message(trial), "DEMO", MessageBoxButton.OK, MessageBoxImage.Stop);
            Environment.Exit(1);
        }

        InitializeComponent();
        // DaysLeft is rounded up, so 6.2 days left shows as 7.
        Title = $"CW Decoder - DEMO: {Math.Ceiling(trial.DaysLeft):0} days left";
        // The audio input is handed the engine it feeds. The keyer keys the tone output through
        // its Key method.
        _in = new AudioInput(_eng);
        _keyer = new CwKeyer(_tone.Key);
        // Ended comes on the keyer's thread; BeginInvoke, so a Stop on the UI thread never waits on it.
        _keyer.Ended += () => Dispatcher.BeginInvoke(KeyerEnded);

        _ins = AudioInput.ListDevices();
        cbIn.ItemsSource = _ins.Select(d => d.name).ToList();
        // With no input device the box stays unselected, and BtnRx_Click then does nothing.
        cbIn.SelectedIndex = _ins.Count > 0 ? 0 : -1;
        _outs = ToneOutput.ListDevices();
        cbOut.ItemsSource = _outs.Select(d => d.name).ToList();
        // If nothing is selected, BtnSend_Click falls back to the first output device.
        cbOut.SelectedIndex = 0;
        cbRadio.ItemsSource = RadioCatalog.All;
        cbRadio.SelectedItem = RadioCatalog.Default;
        cbBaud.ItemsSource = Bauds;
        cbBaud.Text = RadioCatalog.Default.DefaultBaud.ToString(CultureInfo.InvariantCulture);
        cbPort.ItemsSource = SerialPort.GetPortNames();
        cbPort.SelectedIndex = cbPort.Items.Count > 0 ? 0 : -1;
        cbStep.ItemsSource = Steps;
        cbStep.SelectedIndex = 2;

        // Runs before the knob and log handlers below are attached, so setting the restored values
        // triggers none of them. The single Rx_Changed call after _ready is set then applies them
        // all at once.
        LoadSettings();

        // The knobs' events carry only the value, so the shared handler is given this window and
        // an args value it never reads.
        kSq.ValueChanged += _ => Rx_Changed(this, null!);
        kRange.ValueChanged += _ => Rx_Changed(this, null!);
        kGain.ValueChanged += _ => Rx_Changed(this, null!);
        kTone.ValueChanged += v => _tone.SetFrequency((int)v);
        spectrum.Painter = PaintSpectrum;
        // A click on the waterfall picks the engine's decoded bin. While tracking, the engine
        // snaps to the strongest bin within two of the click.
        waterfall.BinClicked += _eng.SelectCenterFromClick;
        vfo.Step += Qsy;
        vfo101.Step += Qsy;
        // Attached only after LoadSettings, so reopening the saved log during restore does not
        // write the settings file back before all controls are restored.
        _log.PathChanged += SaveSettings;
        _ready = true;
        Rx_Changed(this, null!);
        // The timer starts last, once everything it reads exists.
        _timer.Tick += Tick;
        _timer.Start();
    }

    // ------------------------------------------------------------------ timer

    private void Tick(object? sender, EventArgs e)
    {
        // TryGetRx returns false unless the text changed since _rxVer, which it updates. done is
        // the committed text and live is the line still being decoded; live turns amber while the
        // decoder's speed is locked.
        if (_eng.TryGetRx(ref _rxVer, out var done, out var live, out bool locked))
        {
            tbDone.Text = done;
            tbDone.ScrollToEnd();
            tbLive.Text = live;
            tbLive.Foreground = locked ? Amber : Dim;
        }
        if (Environment.TickCount64 - _lastHousekeeping >= 1000)
        {
            _lastHousekeeping = Environment.TickCount64;
            _eng.Housekeeping();
        }

        // Rows are drawn in the order they were queued, over the same 60 dB span as the spectrum.
        // The marker is relative to the window start: a center of 40 with the window at 35 marks
        // column 5.
        _rows.Clear();
        _eng.DequeueRows(_rows);
        foreach (var r in _rows) waterfall.AddRow(r, SpanDb);
        int ws = _eng.FirstBinOfWindow();
        waterfall.WindowStart = ws;
        waterfall.MarkerFrom = _eng.Center - ws;
        waterfall.Flush();
        spectrum.InvalidateVisual();

        var st = _cat.State;
        bool on = st == RadioState.Online;
        ShowCat(st);
        long f = _cat.FreqHz;
        // Hz is shown as MHz.kHz.Hz. 14025300 gives " 14.025.300", with the MHz part padded to
        // three characters so the dots stay in place.
        led.Text = (f / 1_000_000).ToString(CultureInfo.InvariantCulture).PadLeft(3) + "." +
                   (f / 1000 % 1000).ToString("000", CultureInfo.InvariantCulture) + "." +
                   (f % 1000).ToString("000", CultureInfo.InvariantCulture);
        led.IsOn = on;
        vfo.FreqHz = vfo101.FreqHz = f;
        vfo.Lit = vfo101.Lit = on;
        // When offline, both meters and the S text show 0. TxMode still follows the link's Tx
        // flag.
        double m = on ? _cat.Meter : 0;
        meter.TxMode = _cat.Tx;
        meter.Value = m;
        smeter.Value = m;
        tbS.Text = Controls.SMeter.TextFor(m);
    }

    private void ShowCat(RadioState st)
    {
        string text = st switch { RadioState.Online => "ONLINE", RadioState.NoData => "NO DATA", _ => "OFF" };
        // Called on every tick. The early return skips making three new brushes when the state is
        // unchanged, with tbCat's text serving as the last state shown.
        if (tbCat.Text == text) return;
        tbCat.Text = text;
        var (fg, bg, border) = st switch
        {
            RadioState.Online => ("#3ddc84", "#06210f", "#1e5836"),
            RadioState.NoData => ("#000000", "#e0a800", "#ffd45a"),
            _ => ("#ff4136", "#1b0a09", "#6a1f1b"),
        };
        tbCat.Foreground = (Brush)new BrushConverter().ConvertFromString(fg)!;
        bdCat.Background = (Brush)new BrushConverter().ConvertFromString(bg)!;
        bdCat.BorderBrush = (Brush)new BrushConverter().ConvertFromString(border)!;
    }

    /// <summary>The WIN bins from the window start as levels above dbMin, the decoded bin marked.</summary>
    private void PaintSpectrum(DrawingContext dc, double w, double h)
    {
        // Snapshot copies the magnitudes and reports the level floor, the window start, the
        // decoded bin range em0 to em1 and the sample rate. Each x position is the bin minus the
        // window start, and each bin is bw pixels wide.
        _eng.Snapshot(_spec, out double dbMin, out int start, out int em0, out int em1, out int fs);
        double bw = w / SpectrumEngine.WIN;
        // Shades the decoded range. It is at least 2 px wide, so a single bin (em1 equal to em0)
        // still shows.
        dc.DrawRectangle(MarkFill, null, new Rect((em0 - start) * bw, 0, Math.Max(2, (em1 - em0) * bw), h));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            for (int j = 0; j < SpectrumEngine.WIN; j++)
            {
                // The 1e-9 keeps the log finite for an empty bin. Such a bin lands at -180 dB and
                // is clamped to the bottom.
                double db = 20 * Math.Log10(_spec[start + j] + 1e-9);
                // Level is mapped linearly over SpanDb: 30 dB above dbMin sits at half height, and
                // 60 dB or more at the top.
                var p = new Point((j + 0.5) * bw, h - Math.Clamp((db - dbMin) / SpanDb, 0, 1) * h);
                if (j == 0) ctx.BeginFigure(p, false, false); else ctx.LineTo(p, true, false);
            }
        }
        dc.DrawGeometry(null, SpecPen, geo);
        // The label frequency is the bin times fs over NFFT. Bin 8 at 48000 Hz, with 93.75 Hz a
        // bin, reads 750 Hz.
        double hz = em0 * (double)fs / SpectrumEngine.NFFT;
        dc.DrawText(spectrum.Text(hz.ToString("0", CultureInfo.InvariantCulture) + " Hz", Amber, 12), new Point(4, 2));
    }

    // ------------------------------------------------------------------ receiver

    private void BtnRx_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the input. A running input is stopped and its device can be chosen again; the
        // device box stays locked while the input runs.
        if (_in.Active) { _in.Stop(); btnRx.Content = "START"; cbIn.IsEnabled = true; return; }
        if (cbIn.SelectedIndex < 0) return;
        try
        {
            _in.Start(_ins[cbIn.SelectedIndex].index);
            btnRx.Content = "STOP";
            cbIn.IsEnabled = false;
        }
        catch (Exception ex)
        {
            // A failed Start is undone before the error is reported. The button still reads START,
            // so the next click tries again.
            _in.Stop();
            MessageBox.Show(this, "Unable to start the audio input: " + ex.Message, "AUDIO", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Discards the receive text so far; decoding carries on from here.
    /// </summary>
    private void BtnClear_Click(object sender, RoutedEventArgs e) => _eng.ClearRx();

    private void Rx_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Copies all four receiver settings whichever control changed, so the engine and the input
        // are always updated together.
        _eng.Squelch = (int)kSq.Value;
        _eng.TrackRangeHz = (int)kRange.Value;
        _eng.AutoTrack = chkTrack.IsChecked == true;
        _in.Gain = (float)kGain.Value;
    }

    // ------------------------------------------------------------------ radio

    private RadioModel Model => cbRadio.SelectedItem as RadioModel ?? RadioCatalog.Default;

    private void CbRadio_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A new model sets its default baud only after startup. This way the baud restored by
        // LoadSettings is not replaced when it selects the saved radio.
        if (_ready) cbBaud.Text = Model.DefaultBaud.ToString(CultureInfo.InvariantCulture);
    }

    private void CbPort_DropDownOpened(object sender, EventArgs e)
    {
        // The port list is re-read each time the box opens, so ports added since then appear. The
        // previous selection is put back by name.
        var cur = cbPort.SelectedItem as string;
        cbPort.ItemsSource = SerialPort.GetPortNames();
        cbPort.SelectedItem = cur;
    }

    private void BtnCat_Click(object sender, RoutedEventArgs e)
    {
        // Any state other than Off, NoData included, means a link is open, so the click closes it.
        if (_cat.State != RadioState.Off)
        {
            CatOff();
            btnCat.Content = "CAT ON";
            return;
        }
        // NumberStyles.None accepts digits only. "9600" opens the link, while " 9600" or "-9600"
        // leaves it off with no message.
        if (cbPort.SelectedItem is not string port ||
            !int.TryParse(cbBaud.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int baud)) return;
        try
        {
            _cat.Open(port, Model, baud);
            btnCat.Content = "CAT OFF";
        }
        catch (Exception ex)
        {
            // Close releases whatever Open had taken before it failed. The button still reads CAT
            // ON.
            _cat.Close();
            MessageBox.Show(this, "Unable to open " + port + ": " + ex.Message, "CAT", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Never leaves the radio keyed: the sender stops and PTT drops before the link closes.</summary>
    private void CatOff()
    {
        _keyer.Stop();
        // Cleared here, so a KeyerEnded still queued from the stop finds nothing to release on a
        // closed link.
        _pttByKeyer = false;
        if (_cat.Tx) _cat.SetPtt(false);
        _cat.Close();
        // The phone window is told it is no longer transmitting, since its PTT went down with the
        // link.
        _vox?.SetTx(false);
    }

    private void CbVfo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the window, before
        // vfo is set. Index 1 shows the second VFO style instead.
        if (vfo == null) return;
        vfo.Visibility = cbVfo.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
        vfo101.Visibility = cbVfo.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Knob steps move the radio by the QSY step.</summary>
    private void Qsy(int n)
    {
        if (_cat.State != RadioState.Online || cbStep.SelectedItem is not int step) return;
        // n is a signed count of knob steps: -3 at a 100 Hz step moves down 300 Hz. The product is
        // computed as a long before it is added to the frequency.
        _cat.SetFreq(_cat.FreqHz + (long)n * step);
    }

    // ------------------------------------------------------------------ send CW

    private void TbTx_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { BtnSend_Click(sender, e); e.Handled = true; }
    }

    private void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        string text = tbTx.Text.Trim();
        if (text.Length == 0) return;
        // Any sending in progress is cut off, so the new text starts at once.
        _keyer.Stop();
        try
        {
            // The tone output opens on the first send, at the knob's pitch. If no device is
            // selected, the first one is used.
            if (!_tone.Active) _tone.Start(_outs[Math.Max(0, cbOut.SelectedIndex)].devNum, (int)kTone.Value);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Unable to open the audio output: " + ex.Message, "AUDIO", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // CAT CW where the radio sends it, the tone then as sidetone; else PTT around the keyed tone,
        // which goes to the radio's audio input; with no link, the tone alone.
        if (_cat.State == RadioState.Online)
        {
            // SendCw returning false means the radio takes no CW over CAT. PTT is then keyed here,
            // and _pttByKeyer marks it for KeyerEnded to release.
            if (!_cat.SendCw(text)) { _cat.SetPtt(true); _pttByKeyer = true; }
        }
        _keyer.Send(text, (int)kWpm.Value);
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e) => _keyer.Stop();

    private void KeyerEnded()
    {
        // Runs later, on the UI thread. If a new send has already made the keyer busy again, PTT
        // is left up for it.
        if (!_pttByKeyer || _keyer.Busy) return;
        _pttByKeyer = false;
        _cat.SetPtt(false);
    }

    private void CbOut_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A running output moves to the new device.
        if (!_ready || !_tone.Active || cbOut.SelectedIndex < 0) return;
        _keyer.Stop();
        // If the new device fails, the output is stopped with no message, and the next send opens
        // it again.
        try { _tone.Start(_outs[cbOut.SelectedIndex].devNum, (int)kTone.Value); } catch { _tone.Stop(); }
    }

    // ------------------------------------------------------------------ QSO and log

    private void TbCall_TextChanged(object sender, TextChangedEventArgs e)
    {
        string call = tbCall.Text.Trim();
        // Calls are matched by base call, so a portable or prefixed form of a worked call also
        // shows its summary and turns orange.
        tbWorked.Text = call.Length > 0 ? _log.Summary(call) : "";
        tbCall.Foreground = call.Length > 0 && _log.IsWorked(call) ? Brushes.DarkOrange : Brushes.Black;
    }

    private void BtnLog_Click(object sender, RoutedEventArgs e)
    {
        string call = tbCall.Text.Trim();
        if (call.Length == 0)
        {
            MessageBox.Show(this, "Enter the call sign first.", "LOG", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Offline, the QSO gets 0 kHz. Online, 14025300 Hz is logged as 14025.3 kHz.
        double khz = _cat.State == RadioState.Online ? _cat.FreqHz / 1000.0 : 0;
        // The time is taken in UTC at the moment of the click.
        _log.Add(Qso.Create(call, DateTime.UtcNow, khz, "CW", tbRstS.Text, tbRstR.Text, tbNrS.Text, tbNrR.Text, tbMyCall.Text));
        // The call and received number are cleared for the next QSO; the RSTs and the sent number
        // stay.
        tbCall.Clear();
        tbNrR.Clear();
    }

    private void BtnLogBook_Click(object sender, RoutedEventArgs e)
    {
        // Only one log window exists at a time. Its Closed handler clears _logWin, which
        // Window_Closing uses to tell whether that window really closed.
        if (_logWin != null) { _logWin.Activate(); return; }
        _logWin = new LogWindow(_log) { Owner = this };
        _logWin.Closed += (_, _) => _logWin = null;
        _logWin.Show();
    }

    /// <summary>Saves to the log's file, or asks for one; false when cancelled or failed.</summary>
    private bool SaveLog()
    {
        string path = _log.FilePath;
        if (path.Length == 0)
        {
            var dlg = new SaveFileDialog { Filter = "ADIF (*.adi;*.adif)|*.adi;*.adif|All files (*.*)|*.*", DefaultExt = ".adi", FileName = "LOG.ADI" };
            if (dlg.ShowDialog(this) != true) return false;
            path = dlg.FileName;
        }
        // A save error is shown and returned as false, which Window_Closing treats like Cancel.
        try { _log.Save(path); return true; }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Unable to save the log: " + ex.Message, "LOG", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    // ------------------------------------------------------------------ phone

    private void BtnVox_Click(object sender, RoutedEventArgs e)
    {
        if (_vox != null) { _vox.Activate(); return; }
        _vox = new VoxPhoneWindow { Owner = this };
        // The local copy keeps the callbacks tied to this window even after Closed sets _vox to
        // null.
        var vox = _vox;
        // The window asks; the radio link answers with the state it reports.
        vox.Ptt = on =>
        {
            // With the link off, the request is refused and the window is shown as not
            // transmitting.
            if (_cat.State == RadioState.Off) { vox.SetTx(false); return; }
            _cat.SetPtt(on);
            // The window shows the Tx state the link reports after the command, not the state that
            // was asked for.
            vox.SetTx(_cat.Tx);
        };
        vox.AudioState = on => tbAudio.Text = on ? "FONIA: ATTIVO" : "FONIA: OFF";
        vox.Closed += (_, _) => _vox = null;
        vox.Show();
    }

    // ------------------------------------------------------------------ settings

    /// <summary>Beside the phone window's VOXPHONE.TXT, in the same key=value form.</summary>
    private static string CfgPath() =>
        Path.Combine(Path.GetDirectoryName(VoxPhoneWindow.CfgPath())!, "STATION.TXT");

    /// <summary>
    /// "R" with the invariant culture writes text that parses back to the same double, with '.' as
    /// the decimal point in any locale.
    /// </summary>
    private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private void SaveSettings()
    {
        // Any failure is swallowed, so a write error during closing or after a log path change
        // never stops either one.
        try
        {
            // One key=value per line. LoadSettings reads the values back by key, so their order
            // here does not matter.
            var sb = new StringBuilder();
            sb.AppendLine("# STAZIONE - impostazioni");
            sb.AppendLine("in=" + (cbIn.SelectedItem as string));
            sb.AppendLine("out=" + (cbOut.SelectedItem as string));
            sb.AppendLine("radio=" + Model.DisplayName);
            sb.AppendLine("port=" + (cbPort.SelectedItem as string));
            sb.AppendLine("baud=" + cbBaud.Text);
            sb.AppendLine("step=" + cbStep.SelectedItem);
            sb.AppendLine("vfo=" + cbVfo.SelectedIndex);
            sb.AppendLine("sq=" + D(kSq.Value));
            sb.AppendLine("range=" + D(kRange.Value));
            sb.AppendLine("gain=" + D(kGain.Value));
            sb.AppendLine("wpm=" + D(kWpm.Value));
            sb.AppendLine("tone=" + D(kTone.Value));
            sb.AppendLine("track=" + (chkTrack.IsChecked == true ? 1 : 0));
            sb.AppendLine("mycall=" + tbMyCall.Text);
            // Empty when the log has no file; File.Exists then fails on load and no log is
            // reopened.
            sb.AppendLine("log=" + _log.FilePath);
            string path = CfgPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, sb.ToString());
        }
        catch { }
    }

    private void LoadSettings()
    {
        try
        {
            string path = CfgPath();
            // Without a file, the constructor's defaults stay in place.
            if (!File.Exists(path)) return;
            var kv = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(path))
            {
                // Lines starting with '#' are skipped. Each line is split at the first '=', so
                // "a=b=c" gives key a and value "b=c". A line with no key or no '=' is ignored,
                // and a repeated key keeps its last value.
                if (line.StartsWith("#")) continue;
                int i = line.IndexOf('=');
                if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            // Missing keys read as empty, which matches no device, model, port or step, so those
            // controls keep their defaults.
            string Get(string key) => kv.TryGetValue(key, out var v) ? v : "";
            void GetD(string key, Controls.Knob k)
            {
                // An unparsable value leaves the knob alone, and a value outside the knob's range
                // is clamped to its nearest end.
                if (double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    k.Value = Math.Clamp(d, k.Minimum, k.Maximum);
            }
            // Devices are matched by name, not index. A device that is no longer listed leaves the
            // default selection.
            int a = _ins.FindIndex(d => d.name == Get("in")); if (a >= 0) cbIn.SelectedIndex = a;
            int b = _outs.FindIndex(d => d.name == Get("out")); if (b >= 0) cbOut.SelectedIndex = b;
            int r = RadioCatalog.IndexOf(Get("radio")); if (r >= 0) cbRadio.SelectedIndex = r;
            if (cbPort.Items.Contains(Get("port"))) cbPort.SelectedItem = Get("port");
            if (Get("baud").Length > 0) cbBaud.Text = Get("baud");
            if (int.TryParse(Get("step"), out int st) && Steps.Contains(st)) cbStep.SelectedItem = st;
            if (Get("vfo") == "1") cbVfo.SelectedIndex = 1;
            GetD("sq", kSq); GetD("range", kRange); GetD("gain", kGain); GetD("wpm", kWpm); GetD("tone", kTone);
            // Only a present track key changes the checkbox; a file without it leaves the checkbox
            // as it was.
            if (kv.ContainsKey("track")) chkTrack.IsChecked = Get("track") == "1";
            tbMyCall.Text = Get("mycall");
            // The log reopens where it was, if the file is still there.
            if (File.Exists(Get("log"))) _log.LoadFrom(Get("log"));
        }
        catch { }
    }

    // ------------------------------------------------------------------ closing

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The log window asks about unsaved changes itself; a Cancel there keeps both open.
        if (_logWin != null)
        {
            // Close returns with _logWin still set if the log window cancelled its own closing,
            // because its Closed handler never ran. In that case the main window stays open too.
            _logWin.Close();
            if (_logWin != null) { e.Cancel = true; return; }
        }
        else if (_log.Dirty)
        {
            var r = MessageBox.Show(this, "The log has unsaved changes.\n\nYES = save\nNO = discard the changes",
                                    "LOG", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel, or Yes followed by a save that was cancelled or failed, keeps the window
            // open. No closes without saving.
            if (r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !SaveLog())) { e.Cancel = true; return; }
        }
        // Shutdown begins only once closing is certain. The timer stops before the devices it
        // reads, the radio link closes with PTT dropped, and the audio closes last.
        _vox?.Close();
        _timer.Stop();
        SaveSettings();
        CatOff();
        _tone.Stop();
        _in.Stop();
    }
}
