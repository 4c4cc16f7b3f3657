/*
 * Tests the spectrum engine's tracking and click snapping fed through Tone, the phone processor's
 * compressor and equaliser measured on the endless Sine source, the keyed tone's soft edges, radio
 * model lookup by name, and the trial check. _t and _rnd live in each test instance, so successive
 * Tone calls continue one signal and the noise repeats from seed 1. TrialGuardTests points the
 * config and data folder variables at a temporary folder per test and deletes it in Dispose.
 */
using CwDecoder.Core;
using NAudio.Wave;
using Xunit;

namespace CwDecoder.Tests;

public class CoreTests
{
    private long _t;
    private readonly Random _rnd = new(1);

    /// <summary>A steady tone on one bin (93.75 Hz a bin at 48 kHz) in some noise, for the given seconds.</summary>
    private void Tone(SpectrumEngine eng, int bin, double seconds)
    {
        // 960 samples is 20 ms at 48 kHz, so 5 seconds feeds 250 blocks. The amplitude is 0.3,
        // with noise of at most ±0.005.
        var buf = new float[960];
        for (int p = 0; p < seconds * 48000; p += 960)
        {
            // The phase runs on from call to call, so no call starts with a click.
            for (int i = 0; i < 960; i++, _t++) buf[i] = (float)(0.3 * Math.Sin(2 * Math.PI * bin * 93.75 * _t / 48000) + 0.01 * (_rnd.NextDouble() - 0.5));
            eng.Feed(buf, 960);
        }
    }

    [Fact]
    public void AutoTrackFollowsAStrongerSignalOnlyWithinItsRange()
    {
        // Tracking starts off, and the center is placed by hand on bin 30, 4 bins below the tone
        // on 34.
        var eng = new SpectrumEngine { AutoTrack = false, TrackRangeHz = 200 };
        eng.Start(48000);
        eng.SetCenter(30);
        // The tone's onset splashes over the band; the peak memory lets that die away first.
        Tone(eng, 34, 5);
        eng.AutoTrack = true;
        Tone(eng, 34, 1);           // 4 bins, 375 Hz: outside 200 Hz
        Assert.Equal(30, eng.Center);
        eng.TrackRangeHz = 500;
        Tone(eng, 34, 1);
        // With a 500 Hz range the 375 Hz move is allowed, so the center follows onto the tone.
        Assert.Equal(34, eng.Center);
    }

    [Fact]
    public void ClickSnapsToTheStrongestBinWithinTwoWhileTracking()
    {
        // The 50 Hz range is less than one 93.75 Hz bin, yet the click still snaps 2 bins.
        // AutoTrack is left at its default, which the first assert needs to be on.
        var eng = new SpectrumEngine { TrackRangeHz = 50 };
        eng.Start(48000);
        eng.SetCenter(60);
        Tone(eng, 12, 0.5);
        eng.SelectCenterFromClick(10);
        Assert.Equal(12, eng.Center);
        eng.AutoTrack = false;
        // With tracking off, the clicked bin is taken exactly.
        eng.SelectCenterFromClick(10);
        Assert.Equal(10, eng.Center);
    }

    private sealed class Sine(double hz, float amp) : ISampleProvider
    {
        /// <summary>
        /// A running sample index, so successive reads continue the sine. Read always fills the
        /// whole request.
        /// </summary>
        private long _n;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);
        public int Read(float[] b, int o, int c)
        {
            for (int i = 0; i < c; i++, _n++) b[o + i] = amp * (float)Math.Sin(2 * Math.PI * hz * _n / 48000);
            return c;
        }
    }

    private static float Peak(ISampleProvider p, int skip = 48000)
    {
        // Skips one second in 4800-sample reads so the envelopes settle, then returns the peak of
        // the next 0.1 s. A skip of 0 measures the very first 0.1 s.
        var b = new float[4800];
        for (int n = 0; n < skip; n += b.Length) p.Read(b, 0, b.Length);
        p.Read(b, 0, b.Length);
        return b.Max(Math.Abs);
    }

    private static double Db(double v) => 20 * Math.Log10(v);

    [Fact]
    public void CompressorReducesByTheRatioAboveTheThresholdOnly()
    {
        var loud = new VoxProcessor(new Sine(1000, 0.5f), 48000);
        loud.SetEqEnabled(false);
        loud.SetCompressor(true, -24, 4, 1, 100, 0);
        double outDb = Db(Peak(loud));
        float gr = loud.GainReductionDb;
        // The envelope sits near the -6 dB peak: 18 dB over, 3/4 of it taken away.
        Assert.InRange(gr, 12, 14);
        Assert.InRange(outDb, Db(0.5) - gr - 1, Db(0.5) - gr + 1);

        var soft = new VoxProcessor(new Sine(1000, 0.01f), 48000);
        soft.SetEqEnabled(false);
        soft.SetCompressor(true, -24, 4, 1, 100, 6);
        // 0.01 is -40 dB, below the -24 dB threshold, so there is no reduction; the last
        // argument's 6 shows as a 6 dB rise.
        Assert.InRange(Db(Peak(soft)), Db(0.01) + 5.5, Db(0.01) + 6.5);
        Assert.Equal(0, soft.GainReductionDb);

        soft.SetOutput(1, true);
        // After SetOutput(1, true) the output is silent from the very first read.
        Assert.Equal(0, Peak(soft, 0));
    }

    [Fact]
    public void EqBandChangesItsOwnFrequencyOnly()
    {
        VoxProcessor P(double hz)
        {
            var p = new VoxProcessor(new Sine(hz, 0.05f), 48000);
            // With the compressor off, any level change comes from the equaliser alone. Band 3 is
            // set to +12 dB at 1000 Hz.
            p.SetCompressor(false, 0, 1, 1, 100, 0);
            p.SetEq(3, 1000, 1, 12);
            return p;
        }
        // At 1000 Hz the peak rises about 12 dB. A decade below, at 100 Hz, it stays within half a
        // dB of the input.
        Assert.InRange(Db(Peak(P(1000)) / 0.05), 11, 13);
        Assert.InRange(Db(Peak(P(100)) / 0.05), -0.5, 0.5);
    }

    [Fact]
    public void ToneRisesAndFallsWithSoftEdges()
    {
        var tone = new ToneProvider(48000) { Keyed = true };
        var b = new float[48];          // 1 ms
        tone.Read(b, 0, b.Length);
        // Keyed from silence, the first millisecond stays under 0.15. After 40 ms more, the last 2
        // ms are between 0.48 and 0.5.
        Assert.InRange(b.Max(Math.Abs), 0.001, 0.15);
        var rest = new float[48 * 40];
        tone.Read(rest, 0, rest.Length);
        Assert.InRange(rest.Skip(rest.Length - 96).Max(Math.Abs), 0.48, 0.5);

        tone.Keyed = false;
        tone.Read(b, 0, b.Length);
        // On unkeying the level falls gradually: the first millisecond still reaches 0.3, and 40
        // ms later it is below 0.01.
        Assert.InRange(b.Max(Math.Abs), 0.3, 0.5);
        tone.Read(rest, 0, rest.Length);
        Assert.True(rest.Skip(rest.Length - 96).Max(Math.Abs) < 0.01);
    }

    [Theory]
    [InlineData("IC-7300", 0)]
    [InlineData("  kenwood TS-890S ", 33)]
    [InlineData("FT-9999", -1)]
    [InlineData("  ", -1)]
    public void RadioModelIsFoundByName(string name, int index)
    {
        // Lookup ignores surrounding spaces and letter case. Blank or unknown names give -1.
        Assert.Equal(index, RadioCatalog.IndexOf(name));
    }
}

/// <summary>TrialGuard writes under the user's config and data folders: here they are temporary ones.</summary>
public class TrialGuardTests : IDisposable
{
    /// <summary>
    /// Created per test instance, so each test starts with no trial data.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cwtrial").FullName;

    public TrialGuardTests()
    {
        foreach (var v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
        {
            var d = Directory.CreateDirectory(Path.Combine(_dir, v)).FullName;
            Environment.SetEnvironmentVariable(v, d);
        }
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void FirstRunHasSevenDaysAndAlteredCopiesBlockIt()
    {
        var t = TrialGuard.Check();
        Assert.Equal(TrialGuard.TrialStatus.Ok, t.Status);
        Assert.InRange(t.DaysLeft, 6.99, 7);
        // A second check on the same data is still Ok.
        Assert.Equal(TrialGuard.TrialStatus.Ok, TrialGuard.Check().Status);

        var copies = Directory.GetFiles(_dir, "*", SearchOption.AllDirectories);
        // The check leaves exactly two files under the temporary folders.
        Assert.Equal(2, copies.Length);
        foreach (var f in copies)
        {
            var b = File.ReadAllBytes(f);
            // One bit is flipped in both files, so neither is intact, and the check reports
            // tampering.
            b[20] ^= 1;
            File.WriteAllBytes(f, b);
        }
        Assert.Equal(TrialGuard.TrialStatus.DataTampered, TrialGuard.Check().Status);
    }
}
