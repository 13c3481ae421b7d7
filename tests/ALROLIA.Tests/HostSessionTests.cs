/*
 * Drives a host session end to end from the viewer's side. A FakeViewer connects, the test clicks
 * Allow Once on the consent dialog and sends the current session password, and each fact then
 * works the opened MainForm and HostToolbarForm through packets and UI actions on the X display.
 * Every UI access goes through Harness.Ui, and waits use Harness.WaitUntil or Expect timeouts,
 * because the host reacts on its own threads. Each fact ends the session with End or by closing
 * the toolbar, so the next one finds no session window open; HostFixture supplies the host's main
 * form.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using ALROLIA.Client;
using ALROLIA.Core;
using Concentus;
using NAudio.Wave;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>
/// The host's session window as LoginForm opens it after AccessGranted, seen from the viewer's
/// end of the wire.
/// </summary>
public class HostSessionTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public HostSessionTests(HostFixture host) => _host = host;

    /// <summary>
    /// Walks the handshake in the order these facts rely on: consent first, then the password. Only
    /// after AccessGranted is the session window waited for.
    /// </summary>
    private static (FakeViewer, MainForm) OpenSession()
    {
        var viewer = new FakeViewer().Connect();
        var dialog = Harness.WaitForForm<ConsentDialog>();
        Harness.Ui(() => Harness.FindButton(dialog, "Allow Once").PerformClick());
        viewer.Expect(PacketType.ConsentGranted);
        viewer.Send(PacketType.AuthenticationResponse, SessionPassword.Current);
        viewer.Expect(PacketType.AccessGranted);
        return (viewer, Harness.WaitForForm<MainForm>());
    }

    private static HostToolbarForm Toolbar() => Harness.WaitForForm<HostToolbarForm>();

    /// <summary>
    /// Waits for both windows to close, so the next fact starts with no session, and only then
    /// disposes the viewer.
    /// </summary>
    private static void End(FakeViewer viewer)
    {
        viewer.Send(PacketType.Disconnect, "");
        Harness.WaitUntil(() => !Harness.IsOpen<MainForm>() && !Harness.IsOpen<HostToolbarForm>(), "the session to end");
        viewer.Dispose();
    }

    /// <summary>
    /// Full frames are plain JPEG, so a new decoder reads each one.
    /// </summary>
    private static Bitmap Decode(Packet p) => new JpegVideoDecoder().DecodeFrame(p.Data);

    [Fact]
    public void Host_SendsTheCodecAndAWholeFrame_ThenChangedTilesWhereTheyChanged_AndPlaysTheViewersInput()
    {
        var (viewer, _) = OpenSession();
        var primary = Screen.PrimaryScreen.Bounds;
        // The host first announces its codec and the primary screen's size, then sends one whole
        // frame of that size.
        Assert.Equal($"JPEG|{primary.Width}|{primary.Height}", viewer.ExpectText(PacketType.VideoCodecInfo));
        using (var frame = Decode(viewer.Expect(PacketType.ScreenData)))
            Assert.Equal(primary.Size, frame.Size);

        // A window with a button appears in the top-left tile of the host's screen.
        int clicks = 0;
        // Built on the UI thread through Harness.Ui. Clicking the button moves focus to the text
        // box, so typed keys land there.
        var target = Harness.Ui(() =>
        {
            var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(20, 20, 200, 120), BackColor = Color.Red };
            var b = new Button { Parent = f, Bounds = new Rectangle(20, 20, 120, 40), Text = "Target" };
            var t = new TextBox { Parent = f, Bounds = new Rectangle(20, 70, 120, 30) };
            b.Click += (s, e) => { clicks++; t.Focus(); };
            f.Show();
            return f;
        });
        Form plain = null;
        try
        {
            Packet tile;
            // A chunk's first byte is its tile number; this skips chunks until tile 0, the
            // top-left one, arrives.
            do tile = viewer.Expect(PacketType.ScreenChunk); while (tile.Data[0] != 0);
            using (var jpeg = new JpegVideoDecoder().DecodeFrame(tile.Data.Skip(1).ToArray()))
            {
                // Each tile is a quarter of the screen's width and height, so a 1920×1080 screen
                // gives 480×270 tiles.
                Assert.Equal(new Size(primary.Width / 4, primary.Height / 4), jpeg.Size);
                // Point (100, 30) lies inside the red window, which spans 20–220 by 20–140, and
                // above its button, which starts at screen y 40.
                Assert.True(jpeg.GetPixel(100, 30).R > 200 && jpeg.GetPixel(100, 30).G < 60);
            }

            // Coordinates are screen pixels. (80, 60) lands on the button, which spans 40–160 by
            // 40–80 on screen.
            viewer.Send(PacketType.MouseInput, "MOVE|80|60|");
            Harness.WaitUntil(() => Harness.Ui(() => Cursor.Position) == new Point(80, 60), "the pointer to move");
            // A DOWN followed by an UP at the same point makes one click.
            viewer.Send(PacketType.MouseInput, "DOWN|80|60|Left");
            viewer.Send(PacketType.MouseInput, "UP|80|60|Left");
            Harness.WaitUntil(() => Harness.Ui(() => clicks) == 1, "the click");

            var box = Harness.Ui(() => target.Controls.OfType<TextBox>().Single());
            // Keys go to the window that has the X focus, as a window manager would give it on the click.
            Harness.Xdotool($"windowfocus --sync {Harness.Ui(() => target.Handle)}");
            Harness.Ui(() => box.Focus());
            // Key packets carry the Keys value. H then I, each pressed and released with no Shift,
            // must type "hi" in lowercase.
            viewer.Send(PacketType.KeyInput, $"DOWN|{(int)Keys.H}");
            viewer.Send(PacketType.KeyInput, $"UP|{(int)Keys.H}");
            viewer.Send(PacketType.KeyInput, $"DOWN|{(int)Keys.I}");
            viewer.Send(PacketType.KeyInput, $"UP|{(int)Keys.I}");
            Harness.WaitUntil(() => Harness.Ui(() => box.Text) == "hi", "the keys");

            // A plain window in the next tile turns from red to green: only the red and green of
            // its pixels change, and the tile is sent again.
            void ExpectTile1(Func<Color, bool> shows)
            {
                // Tile 1 may be sent several times as the window appears, so this keeps reading
                // until a copy shows the wanted color, giving up after 10 s in all.
                var until = DateTime.UtcNow.AddSeconds(10);
                while (true)
                {
                    var p = viewer.Expect(PacketType.ScreenChunk, 10000);
                    // Point (100, 60) in tile 1 is screen (width/4 + 100, 60), inside the plain
                    // window, which starts at (width/4 + 20, 20) and is 160×100.
                    if (p.Data[0] == 1)
                        using (var jpeg = new JpegVideoDecoder().DecodeFrame(p.Data.Skip(1).ToArray()))
                            if (shows(jpeg.GetPixel(100, 60))) return;
                    if (DateTime.UtcNow > until) throw new TimeoutException("No such tile 1");
                }
            }
            plain = Harness.Ui(() =>
            {
                var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(primary.Width / 4 + 20, 20, 160, 100), BackColor = Color.Red };
                f.Show();
                return f;
            });
            ExpectTile1(c => c.R > 200 && c.G < 60);
            // Lime rather than Green, because Color.Green has a green value of 128 and would fail
            // the G > 200 check.
            Harness.Ui(() => plain.BackColor = Color.Lime);
            ExpectTile1(c => c.G > 200 && c.R < 60);
        }
        finally
        {
            // Closed even when an assertion fails, so these windows do not show up in later facts'
            // frames.
            Harness.Ui(() => { target.Close(); plain?.Close(); });
            End(viewer);
        }
    }

    [Fact]
    public void MonitorSelect_SwitchesTheCaptureToThatMonitor()
    {
        var (viewer, _) = OpenSession();
        var monitors = JsonSerializer.Deserialize<List<MonitorInfo>>(viewer.ExpectText(PacketType.MonitorList),
            new JsonSerializerOptions { IncludeFields = true });
        Assert.Equal(Screen.AllScreens.Length, monitors.Count);
        // The display must have at least two monitors for the switch to mean anything.
        Assert.True(monitors.Count > 1, "the test display has two monitors");
        // The first full frame is drained, so the next ScreenData is the one sent after the
        // switch.
        viewer.Expect(PacketType.ScreenData).Data.ToString();

        var second = Screen.AllScreens[1].Bounds;
        // Index 1 follows Screen.AllScreens order. The host must answer with a new codec line and
        // a whole frame of that monitor's size.
        viewer.Send(PacketType.MonitorSelect, "1");
        Assert.Equal($"JPEG|{second.Width}|{second.Height}", viewer.ExpectText(PacketType.VideoCodecInfo));
        using (var frame = Decode(viewer.Expect(PacketType.ScreenData)))
            Assert.Equal(second.Size, frame.Size);
        End(viewer);
    }

    [Fact]
    public void Chat_CrossesBothWays_WithThePartnersName()
    {
        var (viewer, _) = OpenSession();
        var toolbar = Toolbar();
        viewer.Send(PacketType.ChatMessage, "hello host");
        // The chat list is read from the toolbar's private field by name.
        var chat = Harness.Ui(() => Harness.Field<ListBox>(toolbar, "_chat"));
        // The host shows the viewer's line with the partner's name in front of it.
        Harness.WaitUntil(() => Harness.Ui(() => chat.Items.Contains("Tester: hello host")), "the line");

        Harness.Ui(() =>
        {
            Harness.Field<TextBox>(toolbar, "_input").Text = "hello viewer";
            Harness.FindButton(toolbar, "Send").PerformClick();
        });
        // Text typed on the host reaches the viewer without the name in front.
        Assert.Equal("hello viewer", viewer.ExpectText(PacketType.ChatMessage));
        End(viewer);
    }

    [Fact]
    public void Files_ArriveWholeInDownloadsUnderAFreeName_BothWays_AndACancelledOneIsDeleted()
    {
        var (viewer, session) = OpenSession();
        string downloads = MainForm.DownloadsFolder();
        // A seeded Random gives the same content on every run. 300 000 bytes fill four 64 KiB
        // chunks and a fifth of 37 856 bytes.
        byte[] content = new byte[300_000];
        new Random(7).NextBytes(content);
        string name = "report-" + Guid.NewGuid().ToString("N") + ".bin";

        void SendFile(string sentName)
        {
            // A transfer is metadata "length|name", then compressed chunks, then
            // FileTransferComplete, which the host answers with FileTransferAck.
            viewer.Send(PacketType.FileMetadata, $"{content.Length}|{sentName}");
            for (int at = 0; at < content.Length; at += 64 * 1024)
                viewer.Send(PacketType.FileChunk, CompressionHelper.Compress(content.Skip(at).Take(64 * 1024).ToArray()));
            viewer.Send(PacketType.FileTransferComplete, "");
            viewer.Expect(PacketType.FileTransferAck);
        }
        string first = Path.Combine(downloads, name);
        // The same name a second time must get " (1)" before the extension instead of overwriting
        // the first file.
        string second = Path.Combine(downloads, Path.GetFileNameWithoutExtension(name) + " (1).bin");
        string source = Path.Combine(Path.GetTempPath(), name);
        try
        {
            SendFile(name);
            // The "../" in front is reduced to the bare name, so this file also lands in Downloads
            // and, the name being taken, becomes the " (1)" copy.
            SendFile("../" + name);
            Assert.Equal(content, File.ReadAllBytes(first));
            Assert.Equal(content, File.ReadAllBytes(second));
        }
        finally
        {
            // The user's real Downloads folder keeps nothing of the test.
            foreach (string written in new[] { first, second }) File.Delete(written);
        }

        // Host to viewer.
        File.WriteAllBytes(source, content);
        // Started on the UI thread and not awaited, so the viewer side can read the packets as
        // they come.
        Harness.Ui(() => { _ = session.SendFileAsync(source); });
        Assert.Equal($"{content.Length}|{name}", viewer.ExpectText(PacketType.FileMetadata));
        var received = new List<byte>();
        // Chunks are decompressed and appended until the full announced length has arrived.
        while (received.Count < content.Length)
            received.AddRange(CompressionHelper.Decompress(viewer.Expect(PacketType.FileChunk).Data));
        Assert.Equal(content, received.ToArray());
        viewer.Expect(PacketType.FileTransferComplete);
        // Acknowledged from the viewer's side, after which the toolbar's status must read "Sent"
        // and the file name.
        viewer.Send(PacketType.FileTransferAck, "");
        var status = Harness.Ui(() => Harness.Field<Label>(Toolbar(), "_fileStatus"));
        Harness.WaitUntil(() => Harness.Ui(() => status.Text) == "Sent " + name, "the sent status");
        File.Delete(source);

        string partial = "partial-" + Guid.NewGuid().ToString("N") + ".txt";
        // Announces 1000 bytes but sends only 10, so the transfer stays open until cancelled, and
        // the partial file must then be removed.
        viewer.Send(PacketType.FileMetadata, $"1000|{partial}");
        viewer.Send(PacketType.FileChunk, CompressionHelper.Compress(new byte[10]));
        Harness.WaitUntil(() => File.Exists(Path.Combine(downloads, partial)), "the partial file");
        viewer.Send(PacketType.FileTransferCancel, "");
        Harness.WaitUntil(() => !File.Exists(Path.Combine(downloads, partial)), "the partial file to go");
        End(viewer);
    }

    [Fact]
    public void Clipboard_ALocalCopyReachesThePartner_AndThePartnersTextLandsHereWithoutComingBack()
    {
        var (viewer, _) = OpenSession();
        // Another program copies: xsel owns the X clipboard, as a desktop application would.
        string copied = "copied here " + Guid.NewGuid().ToString("N");
        var psi = new ProcessStartInfo("xsel", "--clipboard --input") { UseShellExecute = false, RedirectStandardInput = true };
        using (var xsel = Process.Start(psi))
        {
            xsel.StandardInput.Write(copied);
            xsel.StandardInput.Close();
            xsel.WaitForExit();
        }
        // The host sees the X clipboard change and sends its text to the viewer.
        Assert.Equal(copied, viewer.ExpectText(PacketType.ClipboardText));

        viewer.Send(PacketType.ClipboardText, "copied over there");
        Harness.WaitUntil(() => Harness.Ui(() => Clipboard.GetText()) == "copied over there", "the clipboard");
        // Text set from the viewer must not be echoed back: no ClipboardText may arrive within two
        // seconds.
        Assert.Throws<TimeoutException>(() => viewer.Expect(PacketType.ClipboardText, 2000));
        End(viewer);
    }

    [Fact]
    public void Sound_ReachesTheViewer_AndVoiceCrossesBothWays_UntilItIsTurnedOff()
    {
        // The sound card stand-in's folder: what the host plays, and one microphone for both ends.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // What the host plays is a 1 kHz tone at 44.1 kHz, and the microphone gives 500 Hz at 48
        // kHz; both last five seconds.
        WriteTone(Path.Combine(dir, "loopback.wav"), 44100, 1000);
        WriteTone(Path.Combine(dir, "microphone.wav"), 48000, 500);
        // Directs the sound code to these files. It is cleared in finally, so later facts read
        // none of it.
        Environment.SetEnvironmentVariable("ALROLIA_SOUND_DIR", dir);
        try
        {
            var (viewer, _) = OpenSession();
            // Opus is decoded at 48 kHz, so the 44.1 kHz source must reach the viewer resampled
            // for the pitch to measure 1 kHz.
            AssertTone(Decode(viewer, PacketType.AudioFrame, AudioPlayer.Channels), AudioPlayer.Channels, 1000);

            // The viewer talks, as its VoiceCapturer sends; the host's speaker plays it.
            using (var talk = new VoiceCapturer())
            {
                // Frames are sent without waiting, because the event is raised on the recording
                // thread.
                talk.OnVoiceEncoded += frame => _ = viewer.Net.SendPacketAsync(new Packet(PacketType.VoiceFrame, frame));
                Assert.True(talk.Start());
                string speaker = Path.Combine(dir, "speaker-48000Hz-1ch.wav");
                // At 48000 samples a second of two bytes each, 48000 × 2 × 2 = 192 000 bytes is
                // two seconds of voice.
                Harness.WaitUntil(() => File.Exists(speaker) && new FileInfo(speaker).Length > 48000 * 2 * 2, "two seconds of voice");
                // ReadWrite sharing lets the file be read while the host still has it open for
                // writing.
                using var file = new FileStream(speaker, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var wav = new WaveFileReader(file);
                var played = new float[wav.SampleCount];
                wav.ToSampleProvider().Read(played, 0, played.Length);
                AssertTone(played, 1, 500);
            }

            // The host talks while its Voice is on.
            var toolbar = Toolbar();
            // The button shows the current state: clicking "Voice: Off" turns voice on, and the
            // same toggle then reads "Voice: On".
            Harness.Ui(() => Harness.FindButton(toolbar, "🎤  Voice: Off").PerformClick());
            AssertTone(Decode(viewer, PacketType.VoiceFrame, 1), 1, 500);
            Harness.Ui(() => Harness.FindButton(toolbar, "🎙  Voice: On").PerformClick());
            Thread.Sleep(300);
            // Frames already in flight when voice is turned off are drained; after that, none may
            // arrive for a second.
            try { while (true) viewer.Expect(PacketType.VoiceFrame, 0); } catch (TimeoutException) { }
            Assert.Throws<TimeoutException>(() => viewer.Expect(PacketType.VoiceFrame, 1000));
            End(viewer);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALROLIA_SOUND_DIR", null);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Sound_FromASurroundMix_IsItsFrontPair_EncodedAtTheRateOfRealTime()
    {
        // Six channels as a surround device mixes them: the front pair plays 1 kHz, the rest 300 Hz.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Channels 0 and 1 carry 1 kHz and channels 2 to 5 carry 300 Hz, interleaved sample by
        // sample for ten seconds.
        using (var wav = new WaveFileWriter(Path.Combine(dir, "loopback.wav"), new WaveFormat(44100, 16, 6)))
            for (int i = 0; i < 44100 * 10; i++)
                for (int channel = 0; channel < 6; channel++)
                    wav.WriteSample(0.5f * (float)Math.Sin(2 * Math.PI * (channel < 2 ? 1000 : 300) * i / 44100));
        Environment.SetEnvironmentVariable("ALROLIA_SOUND_DIR", dir);
        var frames = new BlockingCollection<byte[]>();
        var capturer = new AudioCapturer();
        try
        {
            // The capturer runs on its own, without a session; its frames queue up and are taken
            // in order.
            capturer.OnAudioEncoded += frames.Add;
            Assert.True(capturer.Start());
            // Decoded as stereo, so channel 0 must hold only the front pair's 1 kHz and none of
            // the 300 Hz.
            var decoder = OpusCodecFactory.CreateDecoder(48000, 2);
            var pcm = new short[960 * 2];
            var samples = new List<float>();
            for (int frame = 0; frame < 55; frame++)
            {
                int decoded = decoder.Decode(frames.Take().AsSpan(), pcm.AsSpan(), 960);
                // The first five frames (100 ms) are dropped while the encoder settles; the other
                // fifty make one second.
                if (frame >= 5) samples.AddRange(pcm.Take(decoded * 2).Select(v => v / 32768f));
            }
            AssertTone(samples.ToArray(), 2, 1000);

            // One 20 ms frame for each 20 ms that passes, however long the encoding takes.
            while (frames.TryTake(out _)) { }
            // Started after the queue is drained, so only frames produced from now on are counted.
            var clock = Stopwatch.StartNew();
            int count = 0;
            while (clock.ElapsedMilliseconds < 4000) if (frames.TryTake(out _, 100)) count++;
            // 4000 ms should give about 200 frames, with five either way allowed.
            Assert.InRange(count, clock.ElapsedMilliseconds / 20 - 5, clock.ElapsedMilliseconds / 20 + 5);
        }
        finally
        {
            // Disposed first, so the capturer stops before its source folder is deleted.
            capturer.Dispose();
            Environment.SetEnvironmentVariable("ALROLIA_SOUND_DIR", null);
            Directory.Delete(dir, true);
        }
    }

    private static void WriteTone(string path, int rate, int hz)
    {
        using var wav = new WaveFileWriter(path, new WaveFormat(rate, 16, 1));
        // Five seconds of a sine at amplitude 0.5, written as 16-bit mono.
        for (int i = 0; i < rate * 5; i++) wav.WriteSample(0.5f * (float)Math.Sin(2 * Math.PI * hz * i / rate));
    }

    /// <summary>One second of Opus frames of this type as the receiving end decodes them, after a settling tenth.</summary>
    private static float[] Decode(FakeViewer viewer, PacketType type, int channels)
    {
        var decoder = OpusCodecFactory.CreateDecoder(48000, channels);
        var pcm = new short[960 * channels];
        var samples = new List<float>();
        // Samples come out interleaved, decoded × channels values per frame, and only channel 0 is
        // measured later.
        for (int frame = 0; frame < 55; frame++)
        {
            int decoded = decoder.Decode(viewer.Expect(type).Data.AsSpan(), pcm.AsSpan(), 960);
            if (frame >= 5) samples.AddRange(pcm.Take(decoded * channels).Select(v => v / 32768f));
        }
        return samples.ToArray();
    }

    /// <summary>
    /// A tone of this pitch at about the loudness it was played (0.5): the median distance between
    /// rises of the first channel through zero, each after a dip below -0.1, so silence counts none.
    /// </summary>
    private static void AssertTone(float[] samples, int channels, int hz)
    {
        var rises = new List<int>();
        bool dipped = false;
        for (int i = 0; i < samples.Length; i += channels)
        {
            if (samples[i] < -0.1f) dipped = true;
            else if (dipped && samples[i] >= 0) { rises.Add(i / channels); dipped = false; }
        }
        // For example, a 1 kHz tone at 48 kHz rises every 48 samples, so each gap is 48 and 48000
        // / 48 = 1000 Hz.
        var periods = rises.Zip(rises.Skip(1), (a, b) => b - a).OrderBy(p => p).ToList();
        // One second of tone gives about hz periods, so fewer than hz / 2 means the sound broke up
        // or was missing.
        Assert.True(periods.Count > hz / 2, $"{periods.Count} periods of sound");
        // The median ignores a few odd gaps, and the pitch must fall within 3%, 970–1030 Hz for 1
        // kHz.
        Assert.InRange(48000.0 / periods[periods.Count / 2], hz * 0.97, hz * 1.03);
        // A peak between 0.3 and 0.8 shows that the played level of 0.5 came through coding
        // roughly intact.
        Assert.InRange(samples.Max(), 0.3f, 0.8f);
    }

    [Fact]
    public void ClosingTheToolbar_EndsTheSessionOnce_TellsThePartner_AndShowsTheMainWindow()
    {
        var (viewer, _) = OpenSession();
        // Counted first, so exactly one new history record shows the session ended once.
        int before = SessionHistory.LoadAll().Count;
        var toolbar = Toolbar();
        Harness.Ui(() => toolbar.Close());
        Assert.False(Harness.IsOpen<HostToolbarForm>());
        // Closing must dispose the toolbar, not just hide it.
        Assert.True(Harness.Ui(() => toolbar.IsDisposed));
        viewer.Expect(PacketType.Disconnect);
        Harness.WaitUntil(() => !Harness.IsOpen<MainForm>(), "the session window to close");
        Harness.WaitUntil(() => Harness.Ui(() => _host.Form.Visible), "the main window");
        Assert.Equal(before + 1, SessionHistory.LoadAll().Count);
        viewer.Dispose();
    }
}
