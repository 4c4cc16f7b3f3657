using System;
using System.Collections.Generic;
using System.Text;

namespace CwDecoder.Core;

/// <summary>
/// Turns captured audio into 512-point spectra at 500 per second, runs one decoder on the operating
/// bin and queues waterfall rows. Every member that touches state holds Sync, because Feed runs on
/// the capture thread while the others run on the UI thread.
/// </summary>
public class SpectrumEngine : IRxSink
{
    public readonly object Sync = new();

    public const int NFFT = 512;
    /// <summary>
    /// Only bins below Nyquist are kept, so NB is NFFT/2. At 48 kHz each bin is 48000/512 = 93.75
    /// Hz.
    /// </summary>
    public const int NB = 256;          // analyzed bins ~93.75 Hz/bin
    /// <summary>
    /// 96 bins × 93.75 Hz = 9 kHz shown in the waterfall.
    /// </summary>
    public const int WIN = 96;          // window ~9 kHz
    /// <summary>
    /// At 48 kHz the hop is 96 samples, so consecutive 512-sample frames overlap by 416.
    /// </summary>
    public const int SPS = 500;         // spectra per second (2 ms)

    /// <summary>
    /// Half-size twiddle tables are enough because the butterfly index k stays below NFFT/2. The
    /// negated sine gives a forward transform.
    /// </summary>
    private readonly float[] _cosT = new float[NB];
    private readonly float[] _sinT = new float[NB];
    private readonly float[] _hann = new float[NFFT];
    private readonly int[] _rev = new int[NFFT];
    private readonly float[] _re = new float[NFFT];
    private readonly float[] _im = new float[NFFT];
    /// <summary>
    /// Circular sample buffer. _rp is both the next write slot and the oldest sample.
    /// </summary>
    private readonly float[] _ring = new float[NFFT];
    private readonly float[] _mag = new float[NB];
    private readonly float[] _smoothMag = new float[NB];

    private int _fs = 48000;
    /// <summary>
    /// Samples per spectrum. It can be fractional (44.1 kHz gives 88.2), and _acc carries the
    /// remainder between spectra.
    /// </summary>
    private double _hop = 96.0;
    private double _acc;
    private int _rp;

    private double _dbMin = -90;
    private bool _running;
    private readonly Queue<WfRow> _rows = new();

    private double _noise = 1e-4;
    private int _specCount;

    private readonly ElementHandler[] _handlers = new ElementHandler[NB];

    // RX text
    private readonly StringBuilder _rxDone = new();
    private string _liveText = "";
    private bool _liveLocked;
    private int _rxVer;

    // operating point
    private int _center = 10;
    /// <summary>
    /// -1 means no window has been built yet, so the first OperatingPoint() call builds one.
    /// </summary>
    private int _winS = -1;

    // receiver controls (Settings UI)
    private int _squelch = 12;      // dB above the noise floor; 0 = off
    private bool _autoTrack = true;
    private int _trackRangeHz = 500;

    // auto-tracking: follows the strongest peak near the operating bin
    private readonly float[] _trkPk = new float[NB];
    private int _trkCand = -1, _trkCnt;

    // bin whose decoder is currently active: a centre change restarts it
    // (prevents stale state from whatever element was there before)
    private int _lastDecodedBin = -1;

    public SpectrumEngine()
    {
        for (int a = 0; a < NB; a++)
        {
            _cosT[a] = (float)Math.Cos(2 * Math.PI * a / NFFT);
            _sinT[a] = (float)-Math.Sin(2 * Math.PI * a / NFFT);
        }
        for (int n = 0; n < NFFT; n++)
        {
            _hann[n] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / NFFT));
            int r = 0, v = n;
            // 9 bits because 2^9 = NFFT. This loop must change if NFFT changes.
            for (int b = 0; b < 9; b++) { r = (r << 1) | (v & 1); v >>= 1; }
            _rev[n] = r;
        }
    }

    public int SampleRate { get { lock (Sync) return _fs; } }

    public bool Running { get { lock (Sync) return _running; } }

    public int Squelch { get { lock (Sync) return _squelch; } set { lock (Sync) _squelch = value; } }
    /// <summary>
    /// Clearing the candidate stops an old count from moving the centre right after tracking is
    /// re-enabled.
    /// </summary>
    public bool AutoTrack { get { lock (Sync) return _autoTrack; } set { lock (Sync) { _autoTrack = value; TrkReset(); } } }
    public int TrackRangeHz { get { lock (Sync) return _trackRangeHz; } set { lock (Sync) _trackRangeHz = value; } }

    /// <summary>
    /// Sets the operating bin. If the effective bin changes,
    /// handlers and text are reset: the old decodes belonged to another frequency.
    /// </summary>
    public void SetCenter(int c)
    {
        lock (Sync)
        {
            _center = c;
            OnCenterChange();
        }
    }

    /// <summary>
    /// A click on the spectrum selects the signal under the cursor
    /// (the strongest bin within two bins of it when tracking is active).
    /// </summary>
    public void SelectCenterFromClick(int c)
    {
        lock (Sync)
        {
            // _trkPk is filled only while spectra are being computed.
            if (_autoTrack && _running)
            {
                // snap to the strongest bin of the local cluster
                float best = _trkPk[Math.Clamp(c, 0, NB - 1)];
                // Snap candidates stay within 1..NB-2. An out-of-range click is clamped later by
                // OperatingPoint().
                for (int b = Math.Max(1, c - 2); b <= Math.Min(NB - 2, c + 2); b++)
                    if (_trkPk[b] > best) { best = _trkPk[b]; c = b; }
            }
            _center = c;
            TrkReset();
            OnCenterChange();
        }
    }

    /// <summary>
    /// Returns the clamped bin, not the raw _center.
    /// </summary>
    public int Center { get { lock (Sync) return OperatingPoint().c; } }
    public int FirstBinOfWindow() { lock (Sync) return OperatingPoint().ws; }

    // ---------- lifecycle ----------
    public void Start(int sampleRate)
    {
        lock (Sync)
        {
            _fs = sampleRate;
            _hop = _fs / (double)SPS;
            _acc = 0; _rp = 0;
            Array.Clear(_ring); Array.Clear(_smoothMag);
            Array.Clear(_trkPk);
            TrkReset();
            _dbMin = -90; _specCount = 0; _noise = 1e-4;
            // Each handler is retired before it is dropped, so its pending text is committed to
            // the done text.
            for (int b = 0; b < NB; b++) { RetireHandler(_handlers[b]); _handlers[b] = null; }
            RxRender(null);
            _rows.Clear();
            _running = true;
        }
    }

    public void Stop()
    {
        lock (Sync) { _running = false; }
    }

    private void RxRender(ElementHandler h)
    {
        // Takes no lock itself; callers hold Sync. Every text change bumps _rxVer so TryGetRx
        // pollers see it.
        _liveText = (h != null && !string.IsNullOrEmpty(h.Text)) ? h.Text : "";
        _liveLocked = h != null && h.Locked;
        _rxVer++;
    }

    public void CommitRx(string t)
    {
        if (string.IsNullOrEmpty(t)) return;
        // Line breaks become spaces so the done text stays on one line, and a trailing space
        // separates commits: "CQ" is appended as "CQ ".
        t = t.Replace('\n', ' ').Replace('\r', ' ');
        if (!char.IsWhiteSpace(t[^1])) t += ' ';
        _rxDone.Append(t);
        _rxVer++;
    }

    public void RetireHandler(ElementHandler h)
    {
        if (h == null) return;
        string t = h.Text ?? "";
        // When there is no decoded text, the normalized raw element string is committed instead.
        if (t.Length == 0 && !string.IsNullOrEmpty(h.Raw)) t = Morse.Normalize(h.Raw);
        if (t.Length > 0) CommitRx(t);
    }

    public void OnText(ElementHandler h) => RxRender(h);

    /// <summary>Returns the text if there are changes since version `v` (updating it).</summary>
    public bool TryGetRx(ref int version, out string done, out string live, out bool locked)
    {
        lock (Sync)
        {
            if (version == _rxVer)
            {
                done = live = null;
                locked = false;
                return false;
            }
            version = _rxVer;
            done = _rxDone.ToString();
            live = _liveText;
            locked = _liveLocked;
            return true;
        }
    }

    public void ClearRx()
    {
        lock (Sync)
        {
            _rxDone.Clear();
            foreach (var h in _handlers) h?.ClearText();
            RxRender(null);
        }
    }

    /// <summary>Retires decoders whose text has gone stale.</summary>
    public void Housekeeping()
    {
        lock (Sync)
        {
            long now = Environment.TickCount64;
            foreach (var h in _handlers)
            {
                if (h == null || string.IsNullOrEmpty(h.Text)) continue;
                // Idle time in ms since h.Last: 15 s for locked text, 5 s otherwise.
                if (now - h.Last > (h.Locked ? 15000 : 5000))
                {
                    RetireHandler(h);
                    // Cleared after committing so the same text is never committed twice.
                    h.ClearText();
                    RxRender(null);
                }
            }
        }
    }

    /// <summary>Retires every decoder in the band and re-renders the display from clean.</summary>
    private void ResetDecoders()
    {
        for (int b = 0; b < NB; b++) { RetireHandler(_handlers[b]); _handlers[b] = null; }
        RxRender(null);
    }

    /// <summary>If the operating bin has moved, restarts cleanly.</summary>
    private void OnCenterChange()
    {
        int c = OperatingPoint().c;
        // The comparison uses the clamped bin, so a centre that clamps to the same bin causes no
        // reset.
        if (c != _lastDecodedBin) { _lastDecodedBin = c; ResetDecoders(); }
    }

    // ---------- ANALYSIS ----------
    /// <summary>
    /// Effective operating point: window, analyzed bin, emission segment, squelch.
    /// The old window is kept while the bin remains at least 6 bins inside it, to avoid
    /// shifting every time it crosses the middle; a new window is built only at the edge.
    /// </summary>
    private (int c, int ws, int emS, int emE, int sqv) OperatingPoint()
    {
        int c = Math.Max(0, Math.Min(NB - 1, _center));
        // Hysteresis: with _winS = 52 (window 52..147) the window stays put while c is in 58..141.
        bool comfy = _winS >= 0 && c >= _winS + 6 && c < _winS + WIN - 6;
        if (!comfy) _winS = Math.Max(0, Math.Min(NB - WIN, c - WIN / 2));
        // The emission segment is always the single bin [c, c+1).
        return (c, _winS, c, c + 1, _squelch);
    }

    // ---------- quiet auto-tracking (on the analyzed bin) ----------
    private void TrkReset() { _trkCand = -1; _trkCnt = 0; }

    private void AutoTrackStep()
    {
        if (!_autoTrack || !_running) return;
        int c0 = OperatingPoint().c;
        // Range in bins, at least 1. For example 500 Hz / 93.75 Hz gives 5 bins.
        int range = Math.Max(1, (int)Math.Round(_trackRangeHz / (_fs / (double)NFFT)));
        // Candidates are kept at least 2 bins away from DC and from the top edge.
        int lo = Math.Max(2, c0 - range), hi = Math.Min(NB - 3, c0 + range);

        // strongest peak in the tracking range, compared against the current bin
        int pk = c0;
        float best = _trkPk[c0];
        for (int b = lo; b <= hi; b++) if (_trkPk[b] > best) { best = _trkPk[b]; pk = b; }
        int sq = _squelch;
        // Minimum level is 4 × noise. Squelch 12 dB gives about 3.98 × noise, so 4× wins; 20 dB
        // gives 10×.
        double thr = Math.Max(_noise * 4, sq > 0 ? _noise * Math.Pow(10, sq / 20.0) : 0);

        // The candidate must also beat the current bin by 1.3× (about 2.3 dB).
        if (pk != c0 && best > thr && best > 1.3 * _trkPk[c0])
        {
            if (pk == _trkCand) _trkCnt++; else { _trkCand = pk; _trkCnt = 1; }
            // the same candidate must win 6 consecutive steps before the centre moves
            if (_trkCnt >= 6) { MoveCenter(pk); TrkReset(); }
        }
        else TrkReset();
    }
    private void MoveCenter(int nc)
    {
        int o = OperatingPoint().c;
        _center = nc;
        // The handler follows the signal to the new bin instead of being reset. Setting
        // _lastDecodedBin keeps a later OnCenterChange from retiring it.
        var h = _handlers[o]; _handlers[o] = null;
        if (h != null) { h.Bin = nc; _handlers[nc] = h; }
        _lastDecodedBin = nc;
    }

    private void Fft()
    {
        // Iterative radix-2 transform in place. Its input must already be in bit-reversed order,
        // which Spectrum provides.
        for (int len = 2; len <= NFFT; len <<= 1)
        {
            // Twiddle stride: 256 at len=2, 1 at len=512.
            int half = len >> 1, tstep = NFFT / len;
            for (int i = 0; i < NFFT; i += len)
            {
                for (int j = 0, k = 0; j < half; j++, k += tstep)
                {
                    int e = i + j, o = e + half;
                    float tr = _re[o] * _cosT[k] - _im[o] * _sinT[k];
                    float ti = _re[o] * _sinT[k] + _im[o] * _cosT[k];
                    _re[o] = _re[e] - tr; _im[o] = _im[e] - ti;
                    _re[e] += tr; _im[e] += ti;
                }
            }
        }
    }

    private void Spectrum()
    {
        for (int n = 0; n < NFFT; n++)
        {
            // Reads from _rp, the oldest sample, so the frame is in time order. The Hann window is
            // applied, and each value is stored at its bit-reversed slot.
            _re[_rev[n]] = _ring[(_rp + n) % NFFT] * _hann[n];
            _im[n] = 0;
        }
        Fft();

        for (int p = 0; p < NB; p++)
        {
            // Dividing by NFFT means an on-bin sine of amplitude 1 reads about 0.25 after the Hann
            // window.
            _mag[p] = (float)(Math.Sqrt(_re[p] * _re[p] + _im[p] * _im[p]) / NFFT);
            // One-pole smoothing with 0.15, a time constant of about 6.7 spectra (about 13 ms).
            _smoothMag[p] += 0.15f * (_mag[p] - _smoothMag[p]);
        }
        // robust floor estimate: median, updated every 50 spectra
        if (++_specCount % 50 == 1)
        {
            var srt = new float[NB - 1];
            Array.Copy(_mag, 1, srt, 0, srt.Length);
            Array.Sort(srt);
            _noise = 0.9 * _noise + 0.1 * Math.Max(srt[srt.Length >> 1], 1e-7f);
        }

        // tracking peak memory (decay 0.997/spectrum)
        for (int b = 0; b < NB; b++)
            _trkPk[b] = Math.Max(_mag[b], _trkPk[b] * 0.997f);
        if (_specCount % 25 == 0) AutoTrackStep();

        // ONLY the operating bin gets a decoder
        var (c, ws, emS, emE, sq) = OperatingPoint();
        // 0 disables squelch. Otherwise the handler is flagged when its Agc is below noise ×
        // 10^(sq/20).
        double floor = sq > 0 ? _noise * Math.Pow(10, sq / 20.0) : 0;
        for (int e = emS; e < emE; e++)
        {
            var h = _handlers[e];
            // A handler is created lazily on the first spectrum that reaches its bin.
            if (h == null) { h = _handlers[e] = new ElementHandler(this) { Bin = e }; }
            h.Process(_mag[e], floor > 0 && h.Agc < floor);
        }

        // waterfall row every 8 spectra, window around the analyzed bin
        if (_specCount % 8 == 0) WaterRow(ws);
    }

    /// <summary>
    /// The 1e-9 offset avoids log of zero, which caps the bottom at -180 dB.
    /// </summary>
    private static double Db(double v) => 20 * Math.Log10(v + 1e-9);

    private void WaterRow(int start)
    {
        double mn = 1e9;
        var row = new float[WIN];
        for (int j = 0; j < WIN; j++)
        {
            // start + j stays below NB because OperatingPoint() limits ws to NB - WIN.
            row[j] = (float)Db(_mag[start + j]);
            mn = Math.Min(mn, row[j]);
        }
        _dbMin = 0.98 * _dbMin + 0.02 * mn;
        // Holds at most 401 rows, about 6.4 s of waterfall if nobody drains it.
        if (_rows.Count > 400) _rows.Dequeue();
        _rows.Enqueue(new WfRow { S = start, Db = row, DbMin = _dbMin });
    }

    // ---------- public entry point (capture thread) ----------
    public void Feed(float[] x, int n)
    {
        lock (Sync)
        {
            if (!_running) return;
            for (int i = 0; i < n; i++)
            {
                _ring[_rp] = x[i]; _rp = (_rp + 1) % NFFT;
                // A spectrum is taken after the write pointer advances, so _rp already marks the
                // oldest sample.
                if (++_acc >= _hop) { _acc -= _hop; Spectrum(); }
            }
        }
    }

    public void Snapshot(float[] smoothDest, out double dbMin, out int start,
                         out int em0, out int em1, out int fs)
    {
        lock (Sync)
        {
            // smoothDest must hold at least NB values.
            Array.Copy(_smoothMag, smoothDest, NB);
            dbMin = _dbMin;
            var p = OperatingPoint(); start = p.ws; em0 = p.emS; em1 = p.emE; fs = _fs;
        }
    }

    public void DequeueRows(List<WfRow> dest)
    {
        lock (Sync) { while (_rows.Count > 0) dest.Add(_rows.Dequeue()); }
    }
}
