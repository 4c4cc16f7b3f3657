/*
 * Generates a keyed CW sidetone: ToneProvider produces a mono float sine whose gain glides toward
 * 0.5 while keyed and toward zero otherwise, and ToneOutput plays it on a chosen output device.
 * Key and SetFrequency only set volatile fields, so they can be called from another thread while
 * the audio thread pulls samples through Read.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace CwDecoder.Core;

/// <summary>Sine oscillator keyed by CW with 4 ms soft edges.</summary>
public class ToneProvider : ISampleProvider
{
    private readonly WaveFormat _fmt;
    private double _phase;
    private float _gain;
    private volatile bool _keyed;
    public bool Keyed { get => _keyed; set => _keyed = value; }
    private readonly float _coef;
    private volatile int _freq = 700;
    /// <summary>
    /// Out-of-range values are clamped, so 2000 becomes 1500 and 100 becomes 300.
    /// </summary>
    public int Frequency { get => _freq; set => _freq = Math.Clamp(value, 300, 1500); }

    public ToneProvider(int sampleRate = 48000)
    {
        _fmt = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        // One-pole smoothing coefficient with a 4 ms time constant: at 48000 Hz that is 192
        // samples, giving about 0.0052, so each sample closes roughly 0.5% of the gap to the
        // target gain.
        _coef = (float)(1.0 - Math.Exp(-1.0 / (0.004 * sampleRate)));
    }

    public WaveFormat WaveFormat => _fmt;

    public int Read(float[] buffer, int offset, int count)
    {
        // The frequency is read once per buffer, so a change takes effect on the next Read.
        double w = 2 * Math.PI * _freq / _fmt.SampleRate;
        float tgt = _keyed ? 0.5f : 0f;
        for (int i = 0; i < count; i++)
        {
            _gain += _coef * (tgt - _gain);
            buffer[offset + i] = (float)Math.Sin(_phase) * _gain;
            _phase += w;
            // Wrapping keeps the phase small, so the double keeps its precision over long runs.
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
        }
        return count;
    }
}

public class ToneOutput : IDisposable
{
    private WaveOutEvent _out;
    private readonly ToneProvider _tone = new(48000);
    public bool Active => _out != null;

    public static List<(int devNum, string name)> ListDevices()
    {
        var r = new List<(int, string)> { (-1, "Uscita predefinita") };   // -1: default device
        for (int i = 0; i < WaveOut.DeviceCount; i++)
            r.Add((i, WaveOut.GetCapabilities(i).ProductName));
        return r;
    }

    public void Start(int deviceNumber, int hz)
    {
        // Stopping first means repeated Start calls never leave two outputs playing.
        Stop();
        _tone.Frequency = hz;
        _tone.Keyed = false;
        // the provider itself already does 4 ms envelope: latency is kept low
        _out = new WaveOutEvent { DeviceNumber = deviceNumber, DesiredLatency = 60 };
        _out.Init(_tone.ToWaveProvider());
        _out.Play();
    }

    public void SetFrequency(int hz) => _tone.Frequency = hz;
    public void Key(bool down) => _tone.Keyed = down;

    public void Stop()
    {
        if (_out == null) return;
        _tone.Keyed = false;
        try { _out.Stop(); } catch { }
        _out.Dispose();
        _out = null;
    }

    public void Dispose() => Stop();
}
