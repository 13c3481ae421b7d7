/*
 * Records 16-bit mono microphone audio at 48 kHz through NAudio's WaveInEvent and encodes it to
 * Opus with Concentus. Start creates the encoder and the recorder, and every recorded buffer goes
 * to Feed. Feed packs bytes into samples in _pending and encodes a frame each time 960 samples (20
 * ms) have gathered, raising OnVoiceEncoded with a copy of the encoded bytes. Samples left over
 * wait in _pending for the next buffer. Feed and Stop share _lock, so Stop can drop the encoder
 * without racing an encode.
 */
using System;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;

namespace ALROLIA.Core
{
    /// <summary>
    /// Records the microphone (48 kHz, 16-bit mono) and emits one 20 ms Opus frame per event:
    /// the sending side of VoicePlayer.
    /// </summary>
    public class VoiceCapturer : IDisposable
    {
        public const int SampleRate = 48000;
        public const int FrameSamples = 960; // 20 ms @ 48 kHz

        private readonly object _lock = new object();
        private WaveInEvent _waveIn;
        private IOpusEncoder _encoder;
        private readonly short[] _pending = new short[FrameSamples];
        private int _pendingCount;

        /// <summary>Fires on the recording thread with one encoded Opus frame.</summary>
        public event Action<byte[]> OnVoiceEncoded;
        public event Action<string> OnLog;

        public bool Start()
        {
            // Calling Start again while recording does nothing and still reports success.
            if (_waveIn != null) return true;
            try
            {
                _encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                _pendingCount = 0;
                _waveIn = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(SampleRate, 16, 1),
                    BufferMilliseconds = 20
                };
                _waveIn.DataAvailable += (s, e) => Feed(e.Buffer, e.BytesRecorded);
                _waveIn.StartRecording();
                OnLog?.Invoke("Voice capture started (48k mono Opus).");
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("Voice capture failed: " + ex.Message);
                // Stop releases whatever was created before the failure, so a later Start begins
                // from nothing.
                Stop();
                return false;
            }
        }

        /// <summary>Takes 16-bit PCM and encodes each whole 960-sample frame it completes.</summary>
        internal void Feed(byte[] pcm, int byteCount)
        {
            // Each encode may use up to 4000 bytes of output; the frame is copied out before the
            // buffer is reused.
            var opusOut = new byte[4000];
            lock (_lock)
            {
                if (_encoder == null) return;
                // Reads 16-bit samples in pairs of bytes. A full 20 ms buffer holds 48000 × 0.02 ×
                // 2 = 1920 bytes, which is exactly one 960-sample frame.
                for (int i = 0; i + 1 < byteCount; i += 2)
                {
                    _pending[_pendingCount++] = BitConverter.ToInt16(pcm, i);
                    if (_pendingCount < FrameSamples) continue;
                    _pendingCount = 0;
                    int len = _encoder.Encode(_pending.AsSpan(), FrameSamples, opusOut.AsSpan(), opusOut.Length);
                    if (len > 0) OnVoiceEncoded?.Invoke(opusOut.AsSpan(0, len).ToArray());
                }
            }
        }

        public void Stop()
        {
            try { _waveIn?.StopRecording(); } catch { }
            try { _waveIn?.Dispose(); } catch { }
            _waveIn = null;
            // Cleared under the lock, so a Feed already running finishes its frame and later Feeds
            // return at the null check.
            lock (_lock) { _encoder = null; }
        }

        public void Dispose() => Stop();
    }
}
