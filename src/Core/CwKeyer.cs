namespace CwDecoder.Core;

/// <summary>
/// Plays text as Morse through a key action (the main window gives it ToneOutput.Key), off the UI
/// thread, with standard timing: dit = 1200 / wpm ms, dah 3 dits, 1 dit between elements, 3
/// between characters, 7 between words.
/// </summary>
public class CwKeyer
{
    private readonly Action<bool> _key;
    private CancellationTokenSource? _cts;
    private Thread? _thread;

    public CwKeyer(Action<bool> key) { _key = key; }

    private volatile bool _busy;
    public bool Busy => _busy;

    /// <summary>Raised on the keyer's thread when the sending ends, finished or stopped.</summary>
    public event Action? Ended;

    public void Send(string text, int wpm)
    {
        Stop();
        var cts = _cts = new CancellationTokenSource();
        int dit = 1200 / Math.Max(1, wpm);
        _busy = true;
        _thread = new Thread(() => Run(text, dit, cts.Token)) { IsBackground = true, Name = "CW keyer" };
        _thread.Start();
    }

    /// <summary>Ends the sending at once and leaves the key up.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        _thread?.Join();
        _thread = null;
    }

    private void Run(string text, int dit, CancellationToken stop)
    {
        // Waits out the time against a running clock, so the lengths don't drift with the calls.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long at = 0;
        bool Wait(int dits)
        {
            at += dits * dit;
            long left = at - clock.ElapsedMilliseconds;
            return left <= 0 ? !stop.IsCancellationRequested : !stop.WaitHandle.WaitOne((int)left);
        }
        try
        {
            bool first = true;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The gap after each element is already one dit: 2 more end a character, 6 a word.
                if (!first && !Wait(4)) return;
                foreach (char c in word)
                {
                    var code = Morse.Code(c);
                    if (code == null) continue;
                    if (!first && !Wait(2)) return;
                    first = false;
                    foreach (char e in code)
                    {
                        _key(true);
                        bool go = Wait(e == '-' ? 3 : 1);
                        _key(false);
                        if (!go || !Wait(1)) return;
                    }
                }
            }
        }
        finally
        {
            _key(false);
            _busy = false;
            Ended?.Invoke();
        }
    }
}
