/*
 * Decoding tests. Feed builds keyed CW with exact PARIS timing, adds triangular noise and passes
 * it to the engine in 20 ms blocks; Rx reads the whole receive text. The cases cover 5 to 50 wpm
 * with no setting, long text moved to the committed log exactly once, noise under squelch, and a
 * retired element handler committing its raw elements.
 */
using CwDecoder.Core;
using Xunit;

namespace CwDecoder.Tests;

public class DecoderTests
{
    /// <summary>Keyed sine at 48 kHz with PARIS timing plus white noise, in AudioInput's 20 ms blocks.</summary>
    internal static void Feed(SpectrumEngine eng, string text, int wpm, double amp, double noise, double hz = 750, int seed = 1)
    {
        var rnd = new Random(seed);
        var keyed = new List<bool>();
        // Samples per dit, in integer steps: at 20 wpm, 48000*1200/20/1000 gives 2880 samples,
        // which is 60 ms.
        int dit = 48000 * 1200 / wpm / 1000;
        void Put(bool on, int dits) { for (int i = 0; i < dits * dit; i++) keyed.Add(on); }
        // 20 dits of silence before and after. Each element is 1 or 3 dits on then 1 off; 2 more
        // off follow a letter and 4 a word, giving gaps of 3 and 7.
        Put(false, 20);
        // An empty text still splits into one empty word, so Feed with "" gives 44 dits of noise
        // only.
        foreach (var word in text.Split(' '))
        {
            foreach (var ch in word)
            {
                foreach (var e in Codes[ch]) { Put(true, e == '-' ? 3 : 1); Put(false, 1); }
                Put(false, 2);
            }
            Put(false, 4);
        }
        Put(false, 20);
        var buf = new float[960];
        for (int p = 0; p < keyed.Count; p += 960)
        {
            // The last block may be short, so only n samples are fed.
            int n = Math.Min(960, keyed.Count - p);
            for (int i = 0; i < n; i++)
            {
                // The sum of two uniforms gives triangular noise in -2..2, scaled by noise.
                double g = rnd.NextDouble() * 2 - 1 + rnd.NextDouble() * 2 - 1;
                // The phase comes from the absolute sample index, so the tone runs on across
                // blocks. 750 Hz is bin 8 at 93.75 Hz a bin, matching SetCenter(8).
                buf[i] = (float)((keyed[p + i] ? amp * Math.Sin(2 * Math.PI * hz * (p + i) / 48000) : 0) + noise * g);
            }
            eng.Feed(buf, n);
        }
    }

    private static readonly Dictionary<char, string> Codes = new()
    {
        ['C'] = "-.-.", ['Q'] = "--.-", ['D'] = "-..", ['E'] = ".", ['I'] = "..", ['K'] = "-.-",
        ['A'] = ".-", ['B'] = "-...", ['P'] = ".--.", ['R'] = ".-.", ['S'] = "...", ['2'] = "..---",
        ['5'] = ".....", ['9'] = "----.", ['T'] = "-", ['0'] = "-----", ['M'] = "--", ['O'] = "---",
    };

    internal static string Rx(SpectrumEngine eng)
    {
        int v = -1;
        Assert.True(eng.TryGetRx(ref v, out var done, out var live, out _));
        return done + live;
    }

    [Theory]
    [InlineData(20)]
    [InlineData(5)]
    [InlineData(50)]
    public void DecodesCwAtAnySpeedWithNoSetting(int wpm)
    {
        var eng = new SpectrumEngine();
        eng.Start(48000);
        eng.SetCenter(8);
        Feed(eng, "CQ CQ DE IK2ABC IK2ABC", wpm, 0.3, 0.05);
        int v = -1;
        Assert.True(eng.TryGetRx(ref v, out var done, out var live, out bool locked));
        // Only the text from the second CQ on is required, so the first word may be lost while the
        // decoder settles.
        Assert.Contains("CQ DE IK2ABC", done + live);
        Assert.True(locked);   // the speed held steady
    }

    [Fact]
    public void LongLinesAndSilenceMoveTheTextToTheRxLogOnce()
    {
        var eng = new SpectrumEngine();
        eng.Start(48000);
        eng.SetCenter(8);
        Feed(eng, "CQ CQ CQ DE IK2ABC IK2ABC IK2ABC IK2ABC PSE K", 30, 0.3, 0.05);
        // Each empty Feed at 30 wpm is 44 dits of 40 ms, about 1.8 s, so roughly 5 s of silence in
        // all.
        for (int i = 0; i < 3; i++) Feed(eng, "", 30, 0, 0.05);   // a long silence
        eng.Housekeeping();
        int v = -1;
        eng.TryGetRx(ref v, out var done, out var live, out _);
        Assert.Equal("", live);
        Assert.Contains("CQ DE IK2ABC IK2ABC IK2ABC IK2ABC PSE K", done);
        // Splitting on the call gives one more piece than its count. A count of 4 means nothing
        // was committed twice.
        Assert.Equal(4, done.Split("IK2ABC").Length - 1);
    }

    [Fact]
    public void NoiseAloneWithTheSquelchOnDecodesNothing()
    {
        var eng = new SpectrumEngine { Squelch = 12 };
        eng.Start(48000);
        eng.SetCenter(8);
        // The engine's noise estimate settles over its first seconds; what is decoded after that counts.
        Feed(eng, "", 20, 0, 0.2);
        // Text from the settling period is discarded; only the two later feeds, with new seeds,
        // are checked.
        eng.ClearRx();
        Feed(eng, "", 20, 0, 0.2, seed: 2);
        Feed(eng, "", 20, 0, 0.2, seed: 3);
        Assert.Equal("", Rx(eng).Trim());
    }

    [Fact]
    public void RetiredHandlerWithNoTextCommitsNormalizedRawOnce()
    {
        var eng = new SpectrumEngine();
        var h = new ElementHandler(eng);
        // Nine dits and no character gap yet: a group not in the table, left as received.
        for (int e = 0; e < 9; e++)
        {
            // Each dit is 30 samples at 0.1 then 30 at zero, with no longer gap, so no character
            // ever closes.
            for (int i = 0; i < 30; i++) h.Process(0.1f, false);
            for (int i = 0; i < 30; i++) h.Process(0f, false);
        }
        Assert.Equal("", h.Text);
        Assert.Equal(".........", h.Raw);
        eng.RetireHandler(h);
        eng.Housekeeping();
        // Retiring the handler and then calling Housekeeping commits the raw group once, followed
        // by a space.
        Assert.Equal("......... ", Rx(eng));
    }
}
