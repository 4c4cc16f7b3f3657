namespace CwDecoder.Core;

/// <summary>
/// Decodes the CW on one spectrum bin. Process is called once per spectrum (SpectrumEngine.SPS
/// a second), so every length here is counted in spectra. Dits and dahs are told apart by an
/// adaptive dit length, so any speed from about 5 to 50 WPM decodes with no setting.
/// </summary>
public class ElementHandler
{
    private readonly IRxSink _sink;

    public int Bin;
    /// <summary>Signal level: peak follower with quick rise and slow fall, in the units of mag.</summary>
    public float Agc { get; private set; }
    public string Text { get; private set; } = "";
    /// <summary>The '.' and '-' of the character being received.</summary>
    public string Raw { get; private set; } = "";
    public bool Locked { get; private set; }
    /// <summary>Environment.TickCount64 of the last change of Text.</summary>
    public long Last { get; private set; } = Environment.TickCount64;

    // 60 ms at 500 spectra a second is 20 WPM; 12..130 spans 50 down to about 5 WPM.
    private const double DitMin = 12, DitMax = 130;
    /// <summary>A key change must hold this many spectra, so noise spikes make no element.</summary>
    private const int Debounce = 3;
    /// <summary>A Text line this long is committed to the RX log at the next word gap.</summary>
    private const int LineMax = 40;

    private float _lvl, _floor = -1;
    private bool _down, _pendingFor;
    private int _pending, _len, _steady;
    private double _dit = 30;
    private bool _charDone = true, _wordDone = true;

    public ElementHandler(IRxSink sink) { _sink = sink; }

    public void ClearText()
    {
        Text = ""; Raw = "";
        _steady = 0; Locked = false;
        _charDone = _wordDone = true;
    }

    public void Process(float mag, bool squelched)
    {
        // Light smoothing takes the jitter off the raw bin; the floor falls fast and rises slowly,
        // the Agc the other way round, so the threshold sits between noise and signal.
        _lvl += 0.35f * (mag - _lvl);
        if (_floor < 0) _floor = _lvl;
        _floor += (_lvl < _floor ? 0.1f : 0.0005f) * (_lvl - _floor);
        Agc = _lvl > Agc ? Agc + 0.2f * (_lvl - Agc) : Agc * 0.999f;

        float span = Agc - _floor;
        // Hysteresis: on above half the span, off below a third.
        bool key = !squelched && span > 0 && _lvl > _floor + span * (_down ? 0.35f : 0.5f);

        if (key != _down)
        {
            if (_pendingFor != key) { _pendingFor = key; _pending = 0; }
            if (++_pending >= Debounce)
            {
                // The change is dated back to where it began, so both edges are delayed alike.
                int len = _len - (Debounce - 1);
                if (_down) Mark(len); else if (len > 0) Space(len);
                _down = key;
                _len = Debounce - 1;
            }
        }
        else _pending = 0;

        _len++;
        if (!_down) Gap(_len);
    }

    private void Mark(int len)
    {
        // A much shorter mark means a faster sender and a much longer one a slower one: jump there
        // at once; otherwise follow the estimate gently.
        if (len < _dit * 0.5) _dit = len;
        else if (len > _dit * 5) _dit = len / 3.0;
        bool dah = len >= _dit * 2;
        double implied = dah ? len / 3.0 : len;
        _steady = Math.Abs(implied - _dit) < _dit * 0.4 ? Math.Min(_steady + 1, 10) : Math.Max(_steady - 3, 0);
        Locked = _steady >= 6;
        _dit = Math.Clamp(_dit + 0.3 * (implied - _dit), DitMin, DitMax);
        Raw += dah ? "-" : ".";
        _charDone = _wordDone = false;
    }

    private void Space(int len)
    {
        // Element gaps of about one dit refine the estimate too.
        if (len < _dit * 2) _dit = Math.Clamp(_dit + 0.1 * (len - _dit), DitMin, DitMax);
    }

    /// <summary>Called every key-up spectrum: the gap so far ends a character, a word, a transmission.</summary>
    private void Gap(int len)
    {
        if (!_charDone && len >= _dit * 2)
        {
            _charDone = true;
            SetText(Text + Morse.Normalize(Raw));
            Raw = "";
        }
        else if (_charDone && !_wordDone && len >= _dit * 5)
        {
            _wordDone = true;
            if (Text.Length >= LineMax) { _sink.CommitRx(Text); SetText(""); }
            else SetText(Text + " ");
        }
        else if (_wordDone && Text.Length > 0 && len >= _dit * 100)
        {
            // After a long silence the text goes to the RX log and the timing starts afresh.
            _sink.RetireHandler(this);
            ClearText();
            SetText("");
        }
    }

    private void SetText(string t)
    {
        Text = t;
        Last = Environment.TickCount64;
        _sink.OnText(this);
    }
}
