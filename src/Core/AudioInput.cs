using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace CwDecoder.Core
{
    /// <summary>
    /// Captura áudio de um dispositivo de entrada (interface de áudio do rádio / VB-Cable) via WaveIn.
    /// Pedimos 48 kHz mono 16 bits, convertemos para float e fornecemos as amostras ao SpectrumEngine em blocos.
    /// </summary>
    public class AudioInput : IDisposable
    {
        public const int SampleRate = 48000;

        private WaveInEvent? _wave;
        private readonly SpectrumEngine _engine;
        private float[] _tmp = new float[4096];
        /// <summary>Ganho multiplicador aplicado às amostras antes do analisador.</summary>
        public volatile float Gain = 4f;

        public AudioInput(SpectrumEngine engine) { _engine = engine; }

        public bool Active => _wave != null;

        /* ---------- Dispositivos de Entrada ---------- */
        public static List<(int index, string name)> ListDevices()
        {
            var l = new List<(int, string)>();
            for (int i = 0; i < WaveInEvent.DeviceCount; i++) l.Add((i, WaveInEvent.GetCapabilities(i).ProductName));
            return l;
        }

        public void Start(int deviceNumber)
        {
            // Stopping first lets Start switch devices without leaving the previous recorder
            // running.
            Stop();
            _engine.Start(SampleRate);
            _wave = new WaveInEvent
            {
                DeviceNumber = deviceNumber,
                WaveFormat = new WaveFormat(SampleRate, 16, 1),
                BufferMilliseconds = 20, NumberOfBuffers = 4
            };
            _wave.DataAvailable += OnData;
            _wave.StartRecording();
        }

        private void OnData(object? sender, WaveInEventArgs e)
        {
            // Each sample is two bytes of 16-bit mono PCM, so a 20 ms buffer of 1920 bytes gives
            // 960 samples; an empty callback is ignored.
            int n = e.BytesRecorded / 2; if (n <= 0) return;
            // The buffer only grows and is reused between callbacks; only the first n entries hold
            // this block.
            if (_tmp.Length < n) _tmp = new float[n];
            // Dividing by 32768 scales full-scale PCM to ±1 before gain; with Gain 4 a sample of
            // 16384 becomes 2.0.
            float g = Gain / 32768f;
            for (int i = 0; i < n; i++) _tmp[i] = BitConverter.ToInt16(e.Buffer, i * 2) * g;
            _engine.Feed(_tmp, n);
        }

        public void Stop()
        {
            // Unsubscribing first keeps late buffers from reaching the engine; StopRecording
            // errors are ignored so disposal and engine stop still run.
            if (_wave != null) { _wave.DataAvailable -= OnData; try { _wave.StopRecording(); } catch { } _wave.Dispose(); _wave = null; }
            _engine.Stop();
        }

        public void Dispose() => Stop();
    }
}
