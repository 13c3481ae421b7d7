using System;
using System.Threading;
using Concentus.Enums;
using NAudio.Wave;

namespace ALROLIA.Core
{
    /// <summary>
    /// Captures system output through WASAPI loopback and emits one 20 ms Opus frame per pump tick.
    /// </summary>
    public class AudioCapturer : IDisposable
    {
        public const int SampleRate = 48000;
        public const int Channels = 2;
        public const int FrameSamples = 960; // 20ms @ 48k
        /// <summary>
        /// Opus frames are counted per channel, so the interleaved buffer holds 960 × 2 = 1920
        /// samples.
        /// </summary>
        private const int InterleavedSamples = FrameSamples * Channels; // 1920

        private NAudio.Wave.WasapiLoopbackCapture _capture;
        private NAudio.Wave.BufferedWaveProvider _buffered;
        private NAudio.Wave.ISampleProvider _sampleChain;
        private Concentus.IOpusEncoder _encoder;
        private Thread _pumpThread;
        private volatile bool _running;

        /// <summary>Fires on the pump thread with one encoded Opus frame (~20ms).</summary>
        public event Action<byte[]> OnAudioEncoded;
        public event Action<string> OnLog;

        public bool Start()
        {
            if (_running) return true;
            try
            {
                _encoder = Concentus.OpusCodecFactory.CreateEncoder(SampleRate, Channels, Concentus.Enums.OpusApplication.OPUS_APPLICATION_AUDIO);
                _encoder.Bitrate = 64000;

                _capture = new NAudio.Wave.WasapiLoopbackCapture();
                _buffered = new NAudio.Wave.BufferedWaveProvider(_capture.WaveFormat)
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true
                };
                _capture.DataAvailable += (s, e) => _buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);

                NAudio.Wave.ISampleProvider sp = _buffered.ToSampleProvider();
                // The chain converts whatever the device mix format is into the 48 kHz stereo the
                // encoder was created for; a surround mix keeps its front left and right channels.
                if (sp.WaveFormat.Channels == 1) sp = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(sp);
                if (sp.WaveFormat.Channels > 2) sp = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider(new[] { sp }, 2);
                if (sp.WaveFormat.SampleRate != SampleRate) sp = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sp, SampleRate);
                _sampleChain = sp;

                // Set before the pump starts, because the loop exits as soon as it reads false.
                _running = true;
                _capture.StartRecording();
                _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = "AudioCapturePump" };
                _pumpThread.Start();
                OnLog?.Invoke($"Audio capture started ({_capture.WaveFormat.SampleRate} Hz {_capture.WaveFormat.Channels}ch -> 48k stereo Opus).");
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("Audio capture failed: " + ex.Message);
                Stop();
                return false;
            }
        }

        private void PumpLoop()
        {
            var floatBuf = new float[InterleavedSamples];
            var shortBuf = new short[InterleavedSamples];
            var opusOut = new byte[4000];
            const int tickMs = 20;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long nextTickMs = 0;

            while (_running)
            {
                try
                {
                    int read = _sampleChain.Read(floatBuf, 0, InterleavedSamples);
                    // A short read is padded with silence so every frame passed to Opus is a full
                    // 960 samples.
                    if (read < InterleavedSamples) Array.Clear(floatBuf, read, InterleavedSamples - read);

                    for (int i = 0; i < InterleavedSamples; i++)
                    {
                        float s = floatBuf[i];
                        // Float samples can exceed ±1; clamping avoids wraparound in the cast to
                        // short.
                        if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
                        shortBuf[i] = (short)(s * 32767f);
                    }

                    int len = _encoder.Encode(shortBuf.AsSpan(0, InterleavedSamples), FrameSamples, opusOut.AsSpan(), opusOut.Length);
                    if (len > 0)
                    {
                        var frame = new byte[len];
                        Buffer.BlockCopy(opusOut, 0, frame, 0, len);
                        OnAudioEncoded?.Invoke(frame);
                    }
                }
                catch { }
                // Each frame is due 20 ms after the last on a steady clock, so the encode time is
                // taken out of the sleep and the pump keeps up with real time.
                nextTickMs += tickMs;
                int wait = (int)(nextTickMs - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        public void Stop()
        {
            _running = false;
            // Waits at most 200 ms; the pump may still be running briefly after the fields are
            // cleared.
            try { _pumpThread?.Join(200); } catch { }
            _pumpThread = null;
            try { _capture?.StopRecording(); } catch { }
            try { _capture?.Dispose(); } catch { }
            _capture = null;
            _buffered = null;
            _sampleChain = null;
            _encoder = null;
        }

        public void Dispose() => Stop();
    }

}
