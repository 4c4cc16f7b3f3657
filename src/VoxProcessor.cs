/*
 * Processes the mono float transmit signal: pulls samples from a source, runs the active EQ bands
 * in series, optionally copies the post-EQ signal into a ring buffer for a spectrum view, then
 * applies a compressor with makeup gain, the output volume and a hard clip to ±1. Every setter and
 * the tap reader take the same lock as Read, so a parameter change takes effect between blocks.
 * Mute outputs silence and writes zeros into the tap. Peak and gain reduction are volatile fields
 * published after each block and read without the lock.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace CwDecoder;

/// <summary>TX processor: 10-band parametric EQ + compressor + output volume/mute.</summary>
public sealed class VoxProcessor : ISampleProvider
{
    public const int Bands = 10;
    private readonly ISampleProvider _src;
    private readonly int _fs;
    private readonly object _lock = new();
    /// <summary>
    /// Each band starts as a 1 kHz, 0 dB peaking filter and stays bypassed until SetEq gives it
    /// some gain.
    /// </summary>
    private readonly BiQuadFilter[] _eq = new BiQuadFilter[Bands];
    private readonly bool[] _eqOn = new bool[Bands];
    private bool _eqEnabled = true, _compEnabled = true;
    private float _thrDb = -24f, _ratio = 4f, _makeupDb = 6f;
    private float _attCoef, _relCoef;   // per-sample coefficients (exponential)
    private float _env;                  // envelope (linear)
    private float _volume = 1f;
    private bool _mute;
    private volatile float _peak;
    private volatile float _grDb;

    public WaveFormat WaveFormat { get; }

    public const int FftSize = 4096;
    private readonly float[] _tap = new float[FftSize];   // post-EQ, pre-compressor — for spectrum display
    private int _tapPos;
    private volatile bool _tapOn;

    public void SetTap(bool on) { _tapOn = on; }

    /// <summary>Copy the oldest→newest signal (FftSize samples) from the circular buffer into <paramref name="dst"/> — called from the GUI thread.</summary>
    public void GetTap(float[] dst)
    {
        // _tapPos is the next slot to write, so it holds the oldest sample. With _tapPos = 100,
        // dst[0] = _tap[100] and dst[3996] = _tap[0].
        lock (_lock)
            for (int i = 0; i < FftSize; i++) dst[i] = _tap[(_tapPos + i) % FftSize];
    }

    public VoxProcessor(ISampleProvider src, int fs)
    {
        _src = src;
        _fs = fs;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(fs, 1);
        for (int i = 0; i < Bands; i++)
            _eq[i] = BiQuadFilter.PeakingEQ(fs, 1000f, 1f, 0f);
        // Default compressor: on, -24 dB threshold, 4:1, 8 ms attack, 180 ms release, 6 dB makeup.
        SetCompressor(true, -24f, 4f, 8f, 180f, 6f);
    }

    public void SetEq(int i, float hz, float q, float gainDb)
    {
        lock (_lock)
        {
            // Frequency is clamped to 20 Hz through 0.45·fs and Q to at least 0.1.
            _eq[i].SetPeakingEq(_fs, Math.Clamp(hz, 20f, _fs * 0.45f), Math.Max(0.1f, q), gainDb);
            // A band with less than 0.05 dB of gain is skipped in Read.
            _eqOn[i] = Math.Abs(gainDb) >= 0.05f;
        }
    }

    public void SetEqEnabled(bool on) { lock (_lock) _eqEnabled = on; }

    public void SetCompressor(bool on, float thrDb, float ratio, float attMs, float relMs, float makeupDb)
    {
        lock (_lock)
        {
            _compEnabled = on;
            _thrDb = thrDb;
            // A ratio below 1 becomes 1, which gives zero gain reduction.
            _ratio = Math.Max(1f, ratio);
            _makeupDb = makeupDb;
            // One-pole smoothing coefficient exp(-1/samples). For 8 ms at 48 kHz that is 384
            // samples, giving about 0.9974.
            _attCoef = (float)Math.Exp(-1.0 / (Math.Max(0.1f, attMs) * 0.001 * _fs));
            _relCoef = (float)Math.Exp(-1.0 / (Math.Max(1f, relMs) * 0.001 * _fs));
        }
    }

    public void SetOutput(float volume, bool mute)
    {
        lock (_lock) { _volume = volume; _mute = mute; }
    }

    /// <summary>Peak since the last time read (for VU).</summary>
    public float TakePeak() { float p = _peak; _peak = 0f; return p; }

    /// <summary>Current gain reduction (dB) from the compressor, to display on the "TX CMP" VU.</summary>
    public float GainReductionDb => _grDb;

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _src.Read(buffer, offset, count);
        // A short source read is padded with zeros and the full count is returned.
        for (int i = n; i < count; i++) buffer[offset + i] = 0f;

        float peak = 0f, grMax = 0f;
        lock (_lock)
        {
            for (int i = 0; i < count; i++)
            {
                float x = buffer[offset + i];
                float y;
                if (_mute)
                {
                    y = 0f;
                    if (_tapOn) { _tap[_tapPos] = 0f; _tapPos = (_tapPos + 1) % FftSize; }
                }
                else
                {
                    y = x;
                    if (_eqEnabled)
                    {
                        for (int b = 0; b < Bands; b++)
                            if (_eqOn[b]) y = _eq[b].Transform(y);
                    }
                    if (_tapOn) { _tap[_tapPos] = y; _tapPos = (_tapPos + 1) % FftSize; }
                    if (_compEnabled)
                    {
                        float ax = Math.Abs(y);
                        // Attack/release envelope; clamp to a floor so log10 does not break
                        _env = ax > _env ? _attCoef * _env + (1f - _attCoef) * ax : _relCoef * _env + (1f - _relCoef) * ax;
                        float envDb = 20f * (float)Math.Log10(Math.Max(_env, 1e-6f));
                        float over = envDb - _thrDb;
                        // Example: envelope -12 dB, threshold -24 dB, ratio 4 gives over = 12 and
                        // 9 dB reduction, so with 6 dB makeup the net gain is -3 dB.
                        float grDb = over > 0 ? over * (1f - 1f / _ratio) : 0f;   // gain reduction, dB (level = threshold + over/ratio)
                        if (grDb > grMax) grMax = grDb;
                        y *= (float)Math.Pow(10.0, (_makeupDb - grDb) / 20.0);
                    }
                    y *= _volume;
                }
                if (y > 1f) y = 1f; else if (y < -1f) y = -1f;
                float abs = Math.Abs(y);
                if (abs > peak) peak = abs;
                buffer[offset + i] = y;
            }
        }
        // The peak keeps the largest value until TakePeak clears it, while gain reduction is
        // overwritten with this block's maximum.
        if (peak > _peak) _peak = peak;
        _grDb = grMax;
        return count;
    }
}
