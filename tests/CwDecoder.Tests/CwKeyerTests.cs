using System.Diagnostics;
using CwDecoder.Core;
using Xunit;

namespace CwDecoder.Tests;

public class CwKeyerTests
{
    [Fact]
    public void SendsTheTextsMorseWithStandardTiming()
    {
        var clock = Stopwatch.StartNew();
        var edges = new List<(bool Down, long Ms)>();
        var keyer = new CwKeyer(d => { lock (edges) edges.Add((d, clock.ElapsedMilliseconds)); });
        var ended = new ManualResetEventSlim();
        keyer.Ended += ended.Set;
        keyer.Send("pa# ris", 20);   // dit 60 ms; '#' is not in the table and is skipped
        Assert.True(keyer.Busy);
        Assert.True(ended.Wait(10000));
        Assert.False(keyer.Busy);

        // Pair each down with its up: marks, and the spaces between them.
        var downs = edges.Where((e, i) => e.Down && i + 1 < edges.Count && !edges[i + 1].Down).Select(e => edges.IndexOf(e)).ToList();
        var marks = downs.Select(i => edges[i + 1].Ms - edges[i].Ms).ToList();
        var spaces = downs.Skip(1).Select((i, k) => edges[i].Ms - edges[downs[k] + 1].Ms).ToList();
        Assert.False(edges[^1].Down);

        double dit = marks.Min();
        string sent = string.Concat(marks.Select(m => m > 2 * dit ? '-' : '.'));
        Assert.Equal(".--..-.-......", sent);   // P A R I S
        Assert.InRange(marks.Max() / dit, 2.4, 3.6);
        var gaps = spaces.Select(s => s / dit).ToList();
        // P has 3 element gaps, then a character gap; "PA" ends with a word gap before R.
        Assert.InRange(gaps[0], 0.6, 1.5);
        Assert.InRange(gaps[3], 2.4, 3.6);
        Assert.InRange(gaps[4], 0.6, 1.5);
        Assert.InRange(gaps[5], 5.6, 8.4);
    }

    [Fact]
    public void StopEndsTheSendingAtOnceWithTheKeyUp()
    {
        bool down = false;
        int ends = 0;
        var keyer = new CwKeyer(d => down = d);
        keyer.Ended += () => ends++;
        keyer.Send("TTTTTTTTTT", 10);
        Thread.Sleep(150);
        Assert.True(down);
        var t = Stopwatch.StartNew();
        keyer.Stop();
        Assert.True(t.ElapsedMilliseconds < 100);
        Assert.False(down);
        Assert.False(keyer.Busy);
        Assert.Equal(1, ends);
    }
}
