// STAND-IN: the radio transceiver at the far end of the CAT serial line. No radio can be had
// here, so this plays the radio's side for the tests: RadioCat writes its commands to this Stream
// and reads the answers from it. It understands only what RadioCat sends, for the model's
// protocol, and answers from its own state (frequency, PTT, CW text; meter levels set by a test).
using System.Globalization;
using System.Text;
using CwDecoder.Core;

namespace CwDecoder.Stubs;

public class RadioStandIn : Stream
{
    private readonly RadioModel _model;
    private readonly Queue<byte> _out = new();
    private readonly List<byte> _in = new();

    public long FreqHz = 14_025_000;
    public bool Ptt;
    public readonly StringBuilder CwText = new();
    /// <summary>S-meter in the radio's own units (Icom 0..241, Yaesu 0..255, Kenwood 0..30, legacy 0..15).</summary>
    public int SMeter;
    /// <summary>Icom RF power 0..213 while transmitting.</summary>
    public int Power;
    /// <summary>A radio that is off: it hears the commands and answers nothing.</summary>
    public bool Silent;

    public RadioStandIn(RadioModel model) { _model = model; }

    public override int ReadTimeout { get; set; } = 300;
    public override bool CanTimeout => true;
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;

    /// <summary>Waits up to ReadTimeout for an answer, then throws as a serial port does.</summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (_out)
        {
            long end = Environment.TickCount64 + ReadTimeout;
            while (_out.Count == 0)
            {
                long left = end - Environment.TickCount64;
                if (left <= 0) throw new TimeoutException();
                Monitor.Wait(_out, (int)left);
            }
            int n = 0;
            while (n < count && _out.Count > 0) buffer[offset + n++] = _out.Dequeue();
            return n;
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        lock (_out)
        {
            for (int i = 0; i < count; i++) { _in.Add(buffer[offset + i]); Take(); }
            Monitor.PulseAll(_out);
        }
    }

    /// <summary>Acts on the bytes received so far once they make a whole command.</summary>
    private void Take()
    {
        switch (_model.Protocol)
        {
            case RadioProtocol.Icom:
                if (_in[^1] != 0xFD) return;
                // The bus echoes every frame back to its sender.
                foreach (var b in _in) _out.Enqueue(b);
                Icom(_in.ToArray());
                break;
            case RadioProtocol.YaesuLegacy:
                if (_in.Count < 5) return;
                Legacy(_in.ToArray());
                break;
            default:
                if (_in[^1] != ';') return;
                Ascii(Encoding.ASCII.GetString(_in.ToArray()));
                break;
        }
        _in.Clear();
    }

    private void Answer(byte[] b) { if (!Silent) foreach (var x in b) _out.Enqueue(x); }
    private void Answer(string s) => Answer(Encoding.ASCII.GetBytes(s));

    private void Icom(byte[] f)
    {
        if (f.Length < 6 || f[2] != _model.CivAddress) return;
        byte cmd = f[4];
        var data = f[5..^1];
        byte[]? body = null;
        switch (cmd)
        {
            case 0x03:
                body = new byte[6]; body[0] = 0x03;
                long v = FreqHz;
                for (int i = 1; i <= 5; i++) { body[i] = (byte)((v / 10 % 10) << 4 | v % 10); v /= 100; }
                break;
            case 0x05:
                long hz = 0;
                for (int i = 4; i >= 0; i--) hz = hz * 100 + (data[i] >> 4) * 10 + (data[i] & 0x0F);
                FreqHz = hz; body = new byte[] { 0xFB };
                break;
            case 0x15:
                int m = data[0] == 0x11 ? Power : SMeter;
                body = new byte[] { 0x15, data[0], (byte)(m / 1000 << 4 | m / 100 % 10), (byte)(m / 10 % 10 << 4 | m % 10) };
                break;
            case 0x1C: Ptt = data[1] == 1; body = new byte[] { 0xFB }; break;
            case 0x17:
                if (_model.CwViaCat) { CwText.Append(Encoding.ASCII.GetString(data)); body = new byte[] { 0xFB }; }
                else body = new byte[] { 0xFA };
                break;
        }
        if (body != null) Answer(new byte[] { 0xFE, 0xFE, 0xE0, _model.CivAddress }.Concat(body).Append((byte)0xFD).ToArray());
    }

    private void Ascii(string c)
    {
        string digits = FreqHz.ToString(CultureInfo.InvariantCulture).PadLeft(_model.FreqDigits, '0');
        if (c == "FA;") Answer("FA" + digits + ";");
        else if (c.StartsWith("FA")) FreqHz = long.Parse(c[2..^1], CultureInfo.InvariantCulture);
        else if (c == "SM0;") Answer("SM0" + SMeter.ToString(_model.Protocol == RadioProtocol.Kenwood ? "0000" : "000", CultureInfo.InvariantCulture) + ";");
        else if (c is "TX1;" or "TX;") Ptt = true;
        else if (c is "TX0;" or "RX;") Ptt = false;
        else if (c.StartsWith("KY ")) CwText.Append(c[3..^1].TrimEnd());
        else if (c.StartsWith("KM1")) _memory = c[3..^1];
        else if (c == "KY1;") CwText.Append(_memory);
    }
    private string _memory = "";

    private void Legacy(byte[] c)
    {
        switch (c[4])
        {
            case 0x03:
                long v = FreqHz / 10;
                var a = new byte[5];
                for (int i = 3; i >= 0; i--) { a[i] = (byte)((v / 10 % 10) << 4 | v % 10); v /= 100; }
                a[4] = 0x03;   // mode CW
                Answer(a);
                break;
            case 0x01:
                long hz = 0;
                for (int i = 0; i < 4; i++) hz = hz * 100 + (c[i] >> 4) * 10 + (c[i] & 0x0F);
                FreqHz = hz * 10;
                break;
            case 0x08: Ptt = true; break;
            case 0x88: Ptt = false; break;
            case 0xE7: Answer(new[] { (byte)(SMeter & 0x0F) }); break;
        }
    }

    public override void Flush() { }
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
