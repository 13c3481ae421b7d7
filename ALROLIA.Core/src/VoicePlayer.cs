using System;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;

namespace ALROLIA.Core
{
    /// <summary>
    /// Plays back incoming voice audio.
    /// Frames arrive as standalone Opus packets (48 kHz, mono);
    /// we decode each one and push the PCM into a buffer feeding a WaveOut device.
    /// </summary>
    public class VoicePlayer : IDisposable
    {
        public const int SampleRate = 48000;
        /// <summary>
        /// Decode output is limited to this many samples, so a packet longer than 20 ms can't be
        /// decoded into pcm.
        /// </summary>
        public const int FrameSamples = 960; // 20 ms @ 48 kHz

        // Jitter-buffer prebuffer: hold the first few frames before starting output so that
        // ordinary network jitter just fills the buffer instead of turning into dropouts.
        private static readonly TimeSpan JitterPrebuffer = TimeSpan.FromMilliseconds(160);

        private readonly object _lock = new object();
        private IOpusDecoder _decoder;
        private WaveOutEvent _waveOut;
        private BufferedWaveProvider _buffer;
        private bool _started;
        private bool _playingStarted; // true once we've crossed the prebuffer and called Play()

        /// <summary>
        /// Initialize the Opus decoder and the speaker output.
        /// Returns false if voice playback cannot be started.
        /// </summary>
        public bool Start()
        {
            // A second Start while running keeps the existing decoder and device.
            if (_started) return true;
            try
            {
                _decoder = OpusCodecFactory.CreateDecoder(SampleRate, 1);
                // Format must match the decoder output: 48 kHz, 16-bit, mono.
                _buffer = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(3),
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };

                _waveOut = new WaveOutEvent { DesiredLatency = 160, NumberOfBuffers = 4 };
                _waveOut.Init(_buffer);
                // Don't call Play() yet — we prebuffer first so the device has
                // a cushion of audio when output starts. See Play(byte[]) below.

                _started = true;
                return true;
            }
            catch
            {
                // Disposes whatever was half-created so a later Start can begin again.
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Decode an incoming Opus packet and feed the PCM to the speaker.
        /// </summary>
        public void Play(byte[] opusFrame)
        {
            if (!_started || opusFrame == null || opusFrame.Length == 0) return;
            try
            {
                var pcm = new short[FrameSamples];
                int decoded;
                // Decode is under the lock so Stop can't clear _decoder mid-call.
                lock (_lock)
                {
                    if (_decoder == null) return;
                    decoded = _decoder.Decode(opusFrame.AsSpan(), pcm.AsSpan(), FrameSamples, false);
                }
                // A non-positive count means nothing usable was decoded, so nothing is queued.
                if (decoded <= 0) return;

                // 16-bit mono PCM bytes, as BufferedWaveProvider needs.
                var samples = new byte[decoded * 2];
                // BlockCopy counts bytes: 960 samples become 1920 bytes.
                System.Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length);
                _buffer?.AddSamples(samples, 0, samples.Length);

                // Start playback once we have JitterPrebuffer worth of audio queued.
                if (!_playingStarted && _buffer != null && _buffer.BufferedDuration >= JitterPrebuffer)
                {
                    _playingStarted = true;
                    try { _waveOut?.Play(); } catch { }
                }
            }
            catch
            {
                // Drop a single bad frame rather than killing the whole voice channel.
            }
        }

        public void Stop()
        {
            // Cleared first so Play calls arriving during teardown return early.
            _started = false;
            _playingStarted = false;
            try { _waveOut?.Stop(); } catch { }
            try { _waveOut?.Dispose(); } catch { }
            _waveOut = null;
            _buffer = null;
            lock (_lock)
            {
                _decoder = null;
            }
        }

        public void Dispose() => Stop();
    }
}
