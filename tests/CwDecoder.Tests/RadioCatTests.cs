/*
 * Exercises RadioCat against a RadioStandIn for each catalog model: open the link, wait for it to
 * come online, then check frequency, PTT, the meter and CW sending from both sides. Since the
 * link's state changes after Open returns, the tests poll with WaitFor before asserting.
 */
using CwDecoder.Core;
using CwDecoder.Stubs;
using Xunit;

namespace CwDecoder.Tests;

public class RadioCatTests
{
    private static void WaitFor(Func<bool> cond)
    {
        // Polls up to 60 times at 50 ms, about 3 s, and returns silently on timeout, leaving the
        // following assertions to fail.
        for (int i = 0; i < 60 && !cond(); i++) Thread.Sleep(50);
    }

    /// <summary>Each protocol, with the radio's own S9 value.</summary>
    [Theory]
    [InlineData("IC-7300", 120)]
    [InlineData("FTDX-10", 127)]
    [InlineData("FT-2000", 127)]
    [InlineData("TS-590S/SG", 15)]
    [InlineData("FT-817", 9)]
    public void ControlsTheRadioOverCat(string name, int s9)
    {
        var model = RadioCatalog.All[RadioCatalog.IndexOf(name)];
        var radio = new RadioStandIn(model) { FreqHz = 7_012_340, SMeter = s9 };
        using var cat = new RadioCat();
        cat.Open(radio, model);
        WaitFor(() => cat.State == RadioState.Online && cat.FreqHz > 0);
        Assert.Equal(RadioState.Online, cat.State);
        Assert.Equal(7_012_340, cat.FreqHz);
        // Each model reports S9 in its own units (120, 127, 15, 9), yet Meter lands near 120 for
        // all, so readings are scaled to one common range.
        Assert.InRange(cat.Meter, 119, 121);

        cat.SetFreq(14_030_050);
        Assert.Equal(14_030_050, radio.FreqHz);
        Assert.Equal(14_030_050, cat.FreqHz);

        cat.SetPtt(true);
        Assert.True(radio.Ptt);
        Assert.True(cat.Tx);
        cat.SetPtt(false);
        Assert.False(radio.Ptt);
        Assert.False(cat.Tx);

        Assert.Equal(model.CwViaCat, cat.SendCw("cq de ik2abc"));
        // Text goes out upper-cased; models without CAT keying return false and must receive
        // nothing.
        Assert.Equal(model.CwViaCat ? "CQ DE IK2ABC" : "", radio.CwText.ToString());
    }

    [Fact]
    public void IcomMeterReadsRfPowerWhileTransmitting()
    {
        var model = RadioCatalog.Default;
        var radio = new RadioStandIn(model) { SMeter = 60, Power = 213 };
        using var cat = new RadioCat();
        cat.Open(radio, model);
        WaitFor(() => cat.State == RadioState.Online);
        cat.SetPtt(true);
        // While transmitting, Meter follows Power (213) instead of the S-meter (60).
        WaitFor(() => cat.Meter == 213);
        Assert.Equal(213, cat.Meter);
    }

    [Fact]
    public void LongCwIsSentInFramesTheRadioTakes()
    {
        var model = RadioCatalog.Default;
        var radio = new RadioStandIn(model);
        using var cat = new RadioCat();
        cat.Open(radio, model);
        // Five 15-character repeats make 75 characters, which must arrive whole and in order.
        string text = string.Concat(Enumerable.Repeat("CQ TEST IK2ABC ", 5));
        Assert.True(cat.SendCw(text));
        Assert.Equal(text, radio.CwText.ToString());
    }

    [Fact]
    public void RadioThatNeverAnswersLeavesTheLinkInNoData()
    {
        var model = RadioCatalog.Default;
        using var cat = new RadioCat();
        Assert.Equal(RadioState.Off, cat.State);
        cat.Open(new RadioStandIn(model) { Silent = true }, model);
        // Gives a radio that never replies time to be marked NoData.
        Thread.Sleep(1500);
        Assert.Equal(RadioState.NoData, cat.State);
        cat.Close();
        Assert.Equal(RadioState.Off, cat.State);
    }
}
