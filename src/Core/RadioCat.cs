using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace CwDecoder.Core;

/// <summary>
/// CAT link to the radio over a serial line, for the four protocols of <see cref="RadioProtocol"/>.
/// A background thread polls frequency and meter a few times a second; the UI reads FreqHz, Meter,
/// Tx and State. One command and its answer at a time: every exchange holds _io.
/// </summary>
public class RadioCat : IDisposable
{
    private readonly object _io = new();
    private SerialPort? _port;
    private Stream? _s;
    private RadioModel _model = RadioCatalog.Default;
    private Thread? _thread;
    private volatile bool _run;
    private long _lastAnswer;

    private volatile RadioState _state = RadioState.Off;
    public RadioState State => _state;
    private long _freq;
    public long FreqHz => Interlocked.Read(ref _freq);
    /// <summary>Meter on the 0..241 count (S9 = 120); while transmitting, Icom's RF power 0..213.</summary>
    public double Meter { get; private set; }
    private volatile bool _tx;
    public bool Tx { get => _tx; private set => _tx = value; }

    /// <summary>8 data bits, no parity, the model's stop bits.</summary>
    public void Open(string port, RadioModel model, int baud)
    {
        Close();
        var p = new SerialPort(port, baud, Parity.None, 8, model.Stop) { ReadTimeout = 300, WriteTimeout = 500 };
        p.Open();
        _port = p;
        Open(p.BaseStream, model);
    }

    public void Open(Stream stream, RadioModel model)
    {
        if (_port == null || _port.BaseStream != stream) Close();
        if (stream.CanTimeout) stream.ReadTimeout = 300;
        _s = stream; _model = model;
        _lastAnswer = 0; Tx = false; Meter = 0;
        _state = RadioState.NoData;
        _run = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "CAT" };
        _thread.Start();
    }

    public void Close()
    {
        _run = false;
        _thread?.Join(2000);
        _thread = null;
        lock (_io)
        {
            try { _s?.Dispose(); } catch { }
            try { _port?.Dispose(); } catch { }
            _s = null; _port = null;
        }
        Tx = false;
        _state = RadioState.Off;
    }

    public void Dispose() => Close();

    private void Loop()
    {
        while (_run)
        {
            bool ok = false;
            try { ok = PollFreq() | PollMeter(); } catch { }
            if (ok) _lastAnswer = Environment.TickCount64;
            // Two seconds without an answer: the radio is off, or the baud or address is wrong.
            if (_run) _state = _lastAnswer != 0 && Environment.TickCount64 - _lastAnswer < 2000 ? RadioState.Online : RadioState.NoData;
            Thread.Sleep(200);
        }
    }

    // ---------------------------------------------------------------- commands

    public void SetFreq(long hz)
    {
        if (hz <= 0) return;
        bool ok = _model.Protocol switch
        {
            RadioProtocol.Icom => IcomCmd(0x05, Bcd(hz, 5, false)) != null,
            RadioProtocol.YaesuLegacy => Legacy(Bcd(hz / 10, 4, true), 0x01, 0) != null,
            _ => Ascii("FA" + hz.ToString(CultureInfo.InvariantCulture).PadLeft(_model.FreqDigits, '0') + ";", null) != null,
        };
        // Shown at once, so the VFO does not jump back until the next poll.
        if (ok) Interlocked.Exchange(ref _freq, hz);
    }

    public void SetPtt(bool on)
    {
        bool ok = _model.Protocol switch
        {
            RadioProtocol.Icom => IcomCmd(0x1C, new byte[] { 0x00, (byte)(on ? 1 : 0) }) != null,
            RadioProtocol.YaesuLegacy => Legacy(new byte[4], (byte)(on ? 0x08 : 0x88), 0) != null,
            RadioProtocol.Kenwood => Ascii(on ? "TX;" : "RX;", null) != null,
            _ => Ascii(on ? "TX1;" : "TX0;", null) != null,
        };
        if (ok) Tx = on;
    }

    /// <summary>Makes the radio send <paramref name="text"/> as CW; false where the model has no CW via CAT.</summary>
    public bool SendCw(string text)
    {
        if (!_model.CwViaCat || _s == null || string.IsNullOrEmpty(text)) return false;
        text = text.ToUpperInvariant();
        bool ok = true;
        switch (_model.Protocol)
        {
            case RadioProtocol.Icom:
                foreach (var part in Chunks(text, 30)) ok &= IcomCmd(0x17, Encoding.ASCII.GetBytes(part)) != null;
                break;
            case RadioProtocol.Kenwood:
                foreach (var part in Chunks(text, 24)) ok &= Ascii("KY " + part.PadRight(24) + ";", null) != null;
                break;
            case RadioProtocol.YaesuAscii:
                // Into keyer memory 1, then played.
                foreach (var part in Chunks(text, 50)) ok &= Ascii("KM1" + part + ";", null) != null && Ascii("KY1;", null) != null;
                break;
            default: return false;
        }
        return ok;
    }

    private static IEnumerable<string> Chunks(string s, int n)
    {
        for (int i = 0; i < s.Length; i += n) yield return s.Substring(i, Math.Min(n, s.Length - i));
    }

    // ---------------------------------------------------------------- polling

    private bool PollFreq()
    {
        long hz = -1;
        switch (_model.Protocol)
        {
            case RadioProtocol.Icom:
                var a = IcomCmd(0x03, Array.Empty<byte>(), true);
                if (a != null && a.Length >= 6) hz = FromBcd(a, 1, 5, false);
                break;
            case RadioProtocol.YaesuLegacy:
                var b = Legacy(new byte[4], 0x03, 5);
                if (b != null) hz = FromBcd(b, 0, 4, true) * 10;
                break;
            default:
                var r = Ascii("FA;", "FA");
                if (r != null && long.TryParse(r.AsSpan(2, r.Length - 3), NumberStyles.None, CultureInfo.InvariantCulture, out long v)) hz = v;
                break;
        }
        if (hz < 0) return false;
        Interlocked.Exchange(ref _freq, hz);
        return true;
    }

    private bool PollMeter()
    {
        double m = -1;
        switch (_model.Protocol)
        {
            case RadioProtocol.Icom:
                // The same count on both: S-meter 0..241 receiving, RF power 0..213 transmitting.
                var a = IcomCmd(0x15, new byte[] { (byte)(Tx ? 0x11 : 0x02) }, true);
                if (a != null && a.Length >= 4) m = FromBcd(a, 2, 2, true);
                break;
            case RadioProtocol.YaesuLegacy:
                var b = Legacy(new byte[4], 0xE7, 1);
                if (b != null) m = SCount(b[0] & 0x0F, 9, 15);
                break;
            default:
                var y = Ascii("SM0;", "SM0");
                if (y != null && int.TryParse(y.AsSpan(3, y.Length - 4), NumberStyles.None, CultureInfo.InvariantCulture, out int yv))
                    m = _model.Protocol == RadioProtocol.Kenwood ? SCount(yv, 15, 30) : SCount(yv, 127, 255);
                break;
        }
        if (m < 0) return false;
        Meter = m;
        return true;
    }

    /// <summary>A radio's own S-meter scale onto the 0..241 count: S9 at 120, full scale at 241.</summary>
    private static double SCount(int raw, int s9, int full) =>
        raw <= s9 ? raw * 120.0 / s9 : Math.Min(241, 120 + (raw - s9) * 121.0 / (full - s9));

    // ---------------------------------------------------------------- framing

    /// <summary>Writes one ASCII command; with an answer prefix, reads up to ';' and returns the
    /// answer when it starts with it. Null when nothing (or something else) came back.</summary>
    private string? Ascii(string cmd, string? answer)
    {
        lock (_io)
        {
            if (_s == null) return null;
            try
            {
                var b = Encoding.ASCII.GetBytes(cmd);
                _s.Write(b, 0, b.Length); _s.Flush();
                if (answer == null) return cmd;
                var sb = new StringBuilder();
                for (int c; (c = _s.ReadByte()) >= 0;)
                {
                    sb.Append((char)c);
                    if (c == ';') break;
                }
                string r = sb.ToString();
                return r.StartsWith(answer, StringComparison.Ordinal) && r.EndsWith(';') && r.Length > answer.Length + 1 ? r : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// CI-V frame FE FE addr E0 cmd data FD. Returns the answer's body (from its command byte),
    /// an empty array for OK (FB) where no data is wanted, null for NG or no answer. The bus echoes
    /// our own frames: frames not addressed to E0 are skipped.
    /// </summary>
    private byte[]? IcomCmd(byte cmd, byte[] data, bool wantData = false)
    {
        lock (_io)
        {
            if (_s == null) return null;
            try
            {
                var f = new List<byte> { 0xFE, 0xFE, _model.CivAddress, 0xE0, cmd };
                f.AddRange(data); f.Add(0xFD);
                _s.Write(f.ToArray(), 0, f.Count); _s.Flush();
                while (true)
                {
                    var fr = ReadIcomFrame();
                    if (fr == null) return null;
                    if (fr.Count < 5 || fr[2] != 0xE0 || fr[3] != _model.CivAddress) continue;
                    var body = fr.GetRange(4, fr.Count - 5).ToArray();
                    if (body.Length > 0 && body[0] == 0xFA) return null;
                    if (!wantData) return body.Length > 0 && body[0] == 0xFB ? Array.Empty<byte>() : null;
                    if (body.Length > 0 && body[0] == cmd) return body;
                }
            }
            catch { return null; }
        }
    }

    private List<byte>? ReadIcomFrame()
    {
        var fr = new List<byte>();
        for (int c; (c = _s!.ReadByte()) >= 0;)
        {
            if (fr.Count < 2 && c != 0xFE) { fr.Clear(); continue; }
            fr.Add((byte)c);
            if (c == 0xFD) return fr;
        }
        return null;
    }

    /// <summary>Five-byte command P1 P2 P3 P4 CMD; reads <paramref name="answerLen"/> bytes back.</summary>
    private byte[]? Legacy(byte[] p, byte cmd, int answerLen)
    {
        lock (_io)
        {
            if (_s == null) return null;
            try
            {
                _s.Write(new[] { p[0], p[1], p[2], p[3], cmd }, 0, 5); _s.Flush();
                var a = new byte[answerLen];
                for (int i = 0; i < answerLen; i++)
                {
                    int c = _s.ReadByte();
                    if (c < 0) return null;
                    a[i] = (byte)c;
                }
                return a;
            }
            catch { return null; }
        }
    }

    /// <summary>Packed BCD, two digits a byte; Icom puts the least significant byte first.</summary>
    private static byte[] Bcd(long v, int bytes, bool msbFirst)
    {
        var b = new byte[bytes];
        for (int i = 0; i < bytes; i++)
        {
            int lo = (int)(v % 10); v /= 10;
            int hi = (int)(v % 10); v /= 10;
            b[msbFirst ? bytes - 1 - i : i] = (byte)(hi << 4 | lo);
        }
        return b;
    }

    private static long FromBcd(byte[] b, int start, int bytes, bool msbFirst)
    {
        long v = 0;
        for (int i = 0; i < bytes; i++)
        {
            byte x = b[start + (msbFirst ? i : bytes - 1 - i)];
            v = v * 100 + (x >> 4) * 10 + (x & 0x0F);
        }
        return v;
    }
}
