// Stand-in for the sound card, which these machines lack: NAudio's Windows devices (WASAPI
// loopback capture, WinMM wave in and out), with only the members AudioCapturer, AudioPlayer,
// VoiceCapturer and VoicePlayer call. Its input and output are WAV files in the folder that
// ALROLIA_SOUND_DIR names: loopback.wav is what this machine plays, read in its own format;
// microphone.wav is the microphone, read in the format asked for; each output appends what it
// plays to speaker-<rate>Hz-<channels>ch.wav. Both go at the pace of real time. Past the end of
// an input, and with no folder, capture gives silence and playback is discarded. See README (stubs).
using System.Diagnostics;
using System.Text;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    internal static class SoundCard
    {
        public const string FolderVariable = "ALROLIA_SOUND_DIR";

        private static string PathOf(string name)
        {
            string dir = Environment.GetEnvironmentVariable(FolderVariable);
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, name);
        }

        /// <summary>The input file of that name, or null when there is none.</summary>
        public static WaveFileReader OpenInput(string name)
        {
            string path = PathOf(name);
            return path != null && File.Exists(path) ? new WaveFileReader(path) : null;
        }

        /// <summary>The output file for this format, or null when there is no folder.</summary>
        public static SoundCardRecording OpenOutput(WaveFormat format)
        {
            string path = PathOf($"speaker-{format.SampleRate}Hz-{format.Channels}ch.wav");
            return path == null ? null : new SoundCardRecording(path, format);
        }

        /// <summary>Whole sample frames of this many milliseconds, at least one.</summary>
        public static byte[] NewBuffer(WaveFormat format, int milliseconds)
        {
            int bytes = format.AverageBytesPerSecond / 1000 * Math.Max(1, milliseconds);
            return new byte[Math.Max(format.BlockAlign, bytes - bytes % format.BlockAlign)];
        }

        /// <summary>Sleeps until <paramref name="bytes"/> of this format have taken their real time.</summary>
        public static void Pace(Stopwatch clock, long bytes, WaveFormat format)
        {
            long dueMs = bytes * 1000 / format.AverageBytesPerSecond;
            int wait = (int)(dueMs - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    /// <summary>A WAV file that played sound is appended to; its sizes are kept right after each write.</summary>
    internal sealed class SoundCardRecording : IDisposable
    {
        private readonly FileStream _file;
        private readonly BinaryWriter _writer;
        private readonly int _headerBytes;

        public SoundCardRecording(string path, WaveFormat format)
        {
            _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            _writer = new BinaryWriter(_file);
            // RIFF and WAVE, the fmt chunk as WaveFormat writes it, then the data chunk's head.
            _headerBytes = 16 + 22 + format.ExtraSize + 8;
            if (_file.Length >= _headerBytes) return;
            _file.SetLength(0);
            _writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            _writer.Write(0);
            _writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            format.Serialize(_writer);
            _writer.Write(Encoding.ASCII.GetBytes("data"));
            _writer.Write(0);
        }

        public void Append(byte[] data)
        {
            _file.Seek(0, SeekOrigin.End);
            _writer.Write(data);
            _file.Seek(4, SeekOrigin.Begin);
            _writer.Write((int)(_file.Length - 8));
            _file.Seek(_headerBytes - 4, SeekOrigin.Begin);
            _writer.Write((int)(_file.Length - _headerBytes));
            _writer.Flush();
        }

        public void Dispose() => _writer.Dispose();
    }

    /// <summary>What both inputs do: hand out their source in the device's format, paced as recorded.</summary>
    public abstract class SoundCardInput : IDisposable
    {
        private Thread _thread;
        private volatile bool _recording;
        protected WaveFileReader InputFile;

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public WaveFormat WaveFormat { get; set; }
        public int BufferMilliseconds { get; set; } = 100;

        /// <summary>The sound to record in WaveFormat, or null for silence.</summary>
        protected abstract IWaveProvider OpenSource();

        public void StartRecording()
        {
            if (_recording) return;
            _recording = true;
            _thread = new Thread(RecordLoop) { IsBackground = true, Name = "SoundCardInput" };
            _thread.Start();
        }

        public void StopRecording()
        {
            _recording = false;
            _thread?.Join();
            _thread = null;
        }

        public void Dispose()
        {
            StopRecording();
            InputFile?.Dispose();
            InputFile = null;
        }

        private void RecordLoop()
        {
            var source = OpenSource();
            var buffer = SoundCard.NewBuffer(WaveFormat, BufferMilliseconds);
            var clock = Stopwatch.StartNew();
            long recorded = 0;
            while (_recording)
            {
                int read = source?.Read(buffer, 0, buffer.Length) ?? 0;
                Array.Clear(buffer, read, buffer.Length - read);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                recorded += buffer.Length;
                SoundCard.Pace(clock, recorded, WaveFormat);
            }
        }
    }

    /// <summary>What this machine plays: loopback.wav, in the file's own format.</summary>
    public class WasapiLoopbackCapture : SoundCardInput
    {
        public WasapiLoopbackCapture()
        {
            InputFile = SoundCard.OpenInput("loopback.wav");
            // With nothing playing, the 48 kHz stereo float mix that a Windows device commonly has.
            WaveFormat = InputFile?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            BufferMilliseconds = 10;
        }

        protected override IWaveProvider OpenSource() => InputFile;
    }

    /// <summary>The microphone: microphone.wav, converted to the 16-bit format asked for.</summary>
    public class WaveInEvent : SoundCardInput
    {
        public WaveInEvent() => WaveFormat = new WaveFormat(8000, 16, 1);

        protected override IWaveProvider OpenSource()
        {
            InputFile = SoundCard.OpenInput("microphone.wav");
            if (InputFile == null) return null;
            ISampleProvider sound = InputFile.ToSampleProvider();
            if (sound.WaveFormat.Channels > WaveFormat.Channels) sound = new StereoToMonoSampleProvider(sound);
            else if (sound.WaveFormat.Channels < WaveFormat.Channels) sound = new MonoToStereoSampleProvider(sound);
            if (sound.WaveFormat.SampleRate != WaveFormat.SampleRate) sound = new WdlResamplingSampleProvider(sound, WaveFormat.SampleRate);
            return new SampleToWaveProvider16(sound);
        }
    }

    /// <summary>A speaker: pulls its provider at the pace of playback into its output file.</summary>
    public class WaveOutEvent : IDisposable
    {
        private IWaveProvider _source;
        private Thread _thread;
        private volatile bool _playing;

        public int DesiredLatency { get; set; } = 300;
        public int NumberOfBuffers { get; set; } = 2;

        public void Init(IWaveProvider waveProvider) => _source = waveProvider;

        public void Play()
        {
            if (_playing) return;
            _playing = true;
            _thread = new Thread(PlayLoop) { IsBackground = true, Name = "SoundCardOutput" };
            _thread.Start();
        }

        public void Stop()
        {
            _playing = false;
            _thread?.Join();
            _thread = null;
        }

        public void Dispose() => Stop();

        private void PlayLoop()
        {
            var format = _source.WaveFormat;
            using var output = SoundCard.OpenOutput(format);
            var buffer = SoundCard.NewBuffer(format, DesiredLatency / NumberOfBuffers);
            var clock = Stopwatch.StartNew();
            long played = 0;
            while (_playing)
            {
                // A short read plays as silence for the rest of the buffer, as a device does.
                int read = _source.Read(buffer, 0, buffer.Length);
                Array.Clear(buffer, read, buffer.Length - read);
                output?.Append(buffer);
                played += buffer.Length;
                SoundCard.Pace(clock, played, format);
            }
        }
    }
}
