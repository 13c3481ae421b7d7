using System;
using Concentus.Enums;

namespace ALROLIA.Core
{
    /// <summary>
    /// Decodes incoming Opus frames into a 2 s bounded buffer feeding a 120 ms-latency output
    /// device.
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        public const int SampleRate = 48000;
        public const int Channels = 2;
        public const int FrameSamples = 960; // 20ms @ 48k

        private Concentus.IOpusDecoder _decoder;
        private readonly System.Object _lock = new System.Object();
        private NAudio.Wave.WaveOutEvent _waveOut;
        private NAudio.Wave.BufferedWaveProvider _buffer;
        private bool _started;

        public event Action<string> OnLog;

        public bool Start()
        {
            if (_started) return true;
            try
            {
                _decoder = Concentus.OpusCodecFactory.CreateDecoder(SampleRate, Channels);
                _buffer = new NAudio.Wave.BufferedWaveProvider(new NAudio.Wave.WaveFormat(SampleRate, 16, Channels))
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true
                };
                _waveOut = new NAudio.Wave.WaveOutEvent { DesiredLatency = 120 };
                _waveOut.Init(_buffer);
                _waveOut.Play();
                _started = true;
                OnLog?.Invoke("Audio playback started (48k stereo).");
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("Audio playback failed: " + ex.Message);
                Stop();
                return false;
            }
        }

        public void Play(byte[] opusFrame)
        {
            if (!_started || opusFrame == null || opusFrame.Length == 0) return;
            try
            {
                // Sized for one 20 ms frame at 48 kHz stereo, which is the only frame size this
                // buffer fits.
                var pcm = new short[FrameSamples * Channels];
                int samples;
                lock (_lock)
                {
                    // The lock with Stop means the decoder is never used after being cleared; Stop
                    // may null it between the flag check and here.
                    if (_decoder == null) return;
                    samples = _decoder.Decode(opusFrame.AsSpan(), pcm.AsSpan(), FrameSamples);
                }

                if (samples <= 0) return;

                // Decode returns samples per channel, so bytes = samples × 2 channels × 2 bytes,
                // e.g. 960 → 3840.
                var bytes = new byte[samples * Channels * 2];
                Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                _buffer?.AddSamples(bytes, 0, bytes.Length);
            }
            catch { }
        }

        public void Stop()
        {
            _started = false;
            try { _waveOut?.Stop(); } catch { }
            try { _waveOut?.Dispose(); } catch { }
            _waveOut = null;
            _buffer = null;
            lock (_lock) { _decoder = null; }
        }

        public void Dispose() => Stop();
    }

}
