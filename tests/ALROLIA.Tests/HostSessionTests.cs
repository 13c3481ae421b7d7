using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using ALROLIA.Client;
using ALROLIA.Core;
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

    private static void End(FakeViewer viewer)
    {
        viewer.Send(PacketType.Disconnect, "");
        Harness.WaitUntil(() => !Harness.IsOpen<MainForm>() && !Harness.IsOpen<HostToolbarForm>(), "the session to end");
        viewer.Dispose();
    }

    private static Bitmap Decode(Packet p) => new JpegVideoDecoder().DecodeFrame(p.Data);

    [Fact]
    public void Host_SendsTheCodecAndAWholeFrame_ThenChangedTilesWhereTheyChanged_AndPlaysTheViewersInput()
    {
        var (viewer, _) = OpenSession();
        var primary = Screen.PrimaryScreen.Bounds;
        Assert.Equal($"JPEG|{primary.Width}|{primary.Height}", viewer.ExpectText(PacketType.VideoCodecInfo));
        using (var frame = Decode(viewer.Expect(PacketType.ScreenData)))
            Assert.Equal(primary.Size, frame.Size);

        // A window with a button appears in the top-left tile of the host's screen.
        int clicks = 0;
        var target = Harness.Ui(() =>
        {
            var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(20, 20, 200, 120), BackColor = Color.Red };
            var b = new Button { Parent = f, Bounds = new Rectangle(20, 20, 120, 40), Text = "Target" };
            var t = new TextBox { Parent = f, Bounds = new Rectangle(20, 70, 120, 30) };
            b.Click += (s, e) => { clicks++; t.Focus(); };
            f.Show();
            return f;
        });
        try
        {
            Packet tile;
            do tile = viewer.Expect(PacketType.ScreenChunk); while (tile.Data[0] != 0);
            using (var jpeg = new JpegVideoDecoder().DecodeFrame(tile.Data.Skip(1).ToArray()))
            {
                Assert.Equal(new Size(primary.Width / 4, primary.Height / 4), jpeg.Size);
                Assert.True(jpeg.GetPixel(100, 30).R > 200 && jpeg.GetPixel(100, 30).G < 60);
            }

            viewer.Send(PacketType.MouseInput, "MOVE|80|60|");
            Harness.WaitUntil(() => Harness.Ui(() => Cursor.Position) == new Point(80, 60), "the pointer to move");
            viewer.Send(PacketType.MouseInput, "DOWN|80|60|Left");
            viewer.Send(PacketType.MouseInput, "UP|80|60|Left");
            Harness.WaitUntil(() => Harness.Ui(() => clicks) == 1, "the click");

            var box = Harness.Ui(() => target.Controls.OfType<TextBox>().Single());
            // Keys go to the window that has the X focus, as a window manager would give it on the click.
            Harness.Xdotool($"windowfocus --sync {Harness.Ui(() => target.Handle)}");
            Harness.Ui(() => box.Focus());
            viewer.Send(PacketType.KeyInput, $"DOWN|{(int)Keys.H}");
            viewer.Send(PacketType.KeyInput, $"UP|{(int)Keys.H}");
            viewer.Send(PacketType.KeyInput, $"DOWN|{(int)Keys.I}");
            viewer.Send(PacketType.KeyInput, $"UP|{(int)Keys.I}");
            Harness.WaitUntil(() => Harness.Ui(() => box.Text) == "hi", "the keys");
        }
        finally
        {
            Harness.Ui(() => target.Close());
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
        Assert.True(monitors.Count > 1, "the test display has two monitors");
        viewer.Expect(PacketType.ScreenData).Data.ToString();

        var second = Screen.AllScreens[1].Bounds;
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
        var chat = Harness.Ui(() => Harness.Field<ListBox>(toolbar, "_chat"));
        Harness.WaitUntil(() => Harness.Ui(() => chat.Items.Contains("Tester: hello host")), "the line");

        Harness.Ui(() =>
        {
            Harness.Field<TextBox>(toolbar, "_input").Text = "hello viewer";
            Harness.FindButton(toolbar, "Send").PerformClick();
        });
        Assert.Equal("hello viewer", viewer.ExpectText(PacketType.ChatMessage));
        End(viewer);
    }

    [Fact]
    public void Files_ArriveWholeInDownloadsUnderAFreeName_BothWays_AndACancelledOneIsDeleted()
    {
        var (viewer, session) = OpenSession();
        string downloads = MainForm.DownloadsFolder();
        byte[] content = new byte[300_000];
        new Random(7).NextBytes(content);
        string name = "report-" + Guid.NewGuid().ToString("N") + ".bin";

        void SendFile(string sentName)
        {
            viewer.Send(PacketType.FileMetadata, $"{content.Length}|{sentName}");
            for (int at = 0; at < content.Length; at += 64 * 1024)
                viewer.Send(PacketType.FileChunk, CompressionHelper.Compress(content.Skip(at).Take(64 * 1024).ToArray()));
            viewer.Send(PacketType.FileTransferComplete, "");
            viewer.Expect(PacketType.FileTransferAck);
        }
        SendFile(name);
        SendFile("../" + name);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(downloads, name)));
        string second = Path.Combine(downloads, Path.GetFileNameWithoutExtension(name) + " (1).bin");
        Assert.Equal(content, File.ReadAllBytes(second));

        // Host to viewer.
        string source = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllBytes(source, content);
        Harness.Ui(() => { _ = session.SendFileAsync(source); });
        Assert.Equal($"{content.Length}|{name}", viewer.ExpectText(PacketType.FileMetadata));
        var received = new List<byte>();
        while (received.Count < content.Length)
            received.AddRange(CompressionHelper.Decompress(viewer.Expect(PacketType.FileChunk).Data));
        Assert.Equal(content, received.ToArray());
        viewer.Expect(PacketType.FileTransferComplete);
        viewer.Send(PacketType.FileTransferAck, "");
        var status = Harness.Ui(() => Harness.Field<Label>(Toolbar(), "_fileStatus"));
        Harness.WaitUntil(() => Harness.Ui(() => status.Text) == "Sent " + name, "the sent status");

        string partial = "partial-" + Guid.NewGuid().ToString("N") + ".txt";
        viewer.Send(PacketType.FileMetadata, $"1000|{partial}");
        viewer.Send(PacketType.FileChunk, CompressionHelper.Compress(new byte[10]));
        Harness.WaitUntil(() => File.Exists(Path.Combine(downloads, partial)), "the partial file");
        viewer.Send(PacketType.FileTransferCancel, "");
        Harness.WaitUntil(() => !File.Exists(Path.Combine(downloads, partial)), "the partial file to go");
        End(viewer);
    }

    [Fact]
    public void ClipboardText_FromThePartner_LandsOnTheClipboard()
    {
        var (viewer, _) = OpenSession();
        viewer.Send(PacketType.ClipboardText, "copied over there");
        Harness.WaitUntil(() => Harness.Ui(() => Clipboard.GetText()) == "copied over there", "the clipboard");
        End(viewer);
    }

    [Fact]
    public void WithoutAudioDevices_SoundAndVoiceFailToStart_AndTheSessionGoesOn()
    {
        var (viewer, _) = OpenSession();
        var toolbar = Toolbar();
        Harness.Ui(() => Harness.FindButton(toolbar, "🎤  Voice: Off").PerformClick());
        var status = Harness.Ui(() => Harness.Field<Label>(toolbar, "_fileStatus"));
        Harness.WaitUntil(() => Harness.Ui(() => status.Text) == "No microphone could be opened.", "the voice status");
        viewer.Send(PacketType.VoiceFrame, new byte[] { 1, 2, 3 });
        viewer.Send(PacketType.AudioFrame, new byte[] { 1, 2, 3 });

        viewer.Send(PacketType.ChatMessage, "still here?");
        var chat = Harness.Ui(() => Harness.Field<ListBox>(toolbar, "_chat"));
        Harness.WaitUntil(() => Harness.Ui(() => chat.Items.Contains("Tester: still here?")), "the chat");
        viewer.Expect(PacketType.ScreenData);
        End(viewer);
    }

    [Fact]
    public void ClosingTheToolbar_EndsTheSessionOnce_TellsThePartner_AndShowsTheMainWindow()
    {
        var (viewer, _) = OpenSession();
        int before = SessionHistory.LoadAll().Count;
        var toolbar = Toolbar();
        Harness.Ui(() => toolbar.Close());
        Assert.False(Harness.IsOpen<HostToolbarForm>());
        Assert.True(Harness.Ui(() => toolbar.IsDisposed));
        viewer.Expect(PacketType.Disconnect);
        Harness.WaitUntil(() => !Harness.IsOpen<MainForm>(), "the session window to close");
        Harness.WaitUntil(() => Harness.Ui(() => _host.Form.Visible), "the main window");
        Assert.Equal(before + 1, SessionHistory.LoadAll().Count);
        viewer.Dispose();
    }
}
