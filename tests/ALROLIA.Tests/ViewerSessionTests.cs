using System.Collections.Concurrent;
using System.Text;
using ALROLIA.Client;
using ALROLIA.Core;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>
/// The host's end of the wire, registered with the relay under this device's id: what the
/// viewer's MainForm is sent, scripted packet by packet.
/// </summary>
public sealed class FakeHost : IDisposable
{
    private readonly RelayControlClient _relay;
    private readonly BlockingCollection<Packet> _inbox = new BlockingCollection<Packet>();
    public NetworkManager Net;

    public FakeHost()
    {
        int port = Harness.Relay.Port;
        _relay = new RelayControlClient(ClientConfig.Current.ServerHost, port);
        _relay.OnIncomingSession += (client, stream) =>
        {
            var nm = new NetworkManager();
            nm.OnPacketReceived += p => _inbox.Add(p);
            nm.StartHostListening(client, stream);
            Net = nm;
        };
        _relay.Start();
        Harness.WaitUntil(() => _relay.CurrentState == RelayControlClient.State.Online, "the fake host's registration");
    }

    public Packet Expect(PacketType type)
    {
        while (_inbox.TryTake(out var p, 30000))
            if (p.Type == type) return p;
        throw new TimeoutException("No " + type);
    }

    public void Send(PacketType type, byte[] data) => Assert.True(Net.SendPacketAsync(new Packet(type, data)).Result);
    public void Send(PacketType type, string text) => Send(type, Encoding.UTF8.GetBytes(text));

    public void Dispose()
    {
        Net?.Close();
        _relay.Dispose();
    }
}

/// <summary>The viewer's session window, created as LoginForm.OpenSession creates it.</summary>
public class ViewerSessionTests : IClassFixture<FakeHost>
{
    private readonly FakeHost _host;

    public ViewerSessionTests(FakeHost host) => _host = host;

    private static MainForm OpenViewer(string partnerId, string password)
    {
        var settings = new AppSettings { LastUsedDisplayName = "Support Desk" };
        var f = Harness.Ui(() => new MainForm(isHost: false, hostNm: null, settings, partnerId, partnerId, partnerId, password));
        // Shown connects at once, and a quick refusal opens its message box before Show returns.
        Harness.UiLater(f.Show);
        return f;
    }

    private static byte[] Jpeg(int w, int h, Color color)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        using var enc = new JpegVideoEncoder { Quality = 95 };
        return enc.EncodeFrame(bmp);
    }

    [Fact]
    public void Viewer_ProvesItsKeyAndAuthenticates_DrawsFramesAndTiles_SendsInput_AndKeepsTheSessionInHistory()
    {
        string id = DeviceIdentity.NumericId;
        var form = OpenViewer(id, "PASS42");

        string[] request = Encoding.UTF8.GetString(_host.Expect(PacketType.ConnectionRequest).Data).Split('|');
        Assert.Equal(DeviceIdentity.DeviceId, request[0]);
        Assert.Equal("Support Desk", request[1]);
        Assert.Equal(request[0], DeviceIdentity.IdFromPublicKey(request[2]));

        byte[] challenge = DeviceIdentity.NewChallenge();
        _host.Send(PacketType.TrustChallenge, challenge);
        Assert.True(DeviceIdentity.Verify(request[2], challenge, _host.Expect(PacketType.TrustProof).Data));
        _host.Send(PacketType.ConsentGranted, "");
        Assert.Equal("PASS42", Encoding.UTF8.GetString(_host.Expect(PacketType.AuthenticationResponse).Data));
        _host.Send(PacketType.AccessGranted, "HOSTPC (anna)");
        Harness.WaitForForm<HostToolbarForm>();

        // A whole 400×200 frame, then the tile at index 5 (row 1, column 1).
        _host.Send(PacketType.VideoCodecInfo, "JPEG|400|200");
        _host.Send(PacketType.ScreenData, Jpeg(400, 200, Color.Blue));
        _host.Send(PacketType.ScreenChunk, new byte[] { 5 }.Concat(Jpeg(100, 50, Color.Red)).ToArray());
        Bitmap Canvas() => Harness.Field<Bitmap>(form, "_canvas");
        Harness.WaitUntil(() => Harness.Ui(() => Canvas()?.GetPixel(150, 75).R > 200), "the tile");
        Harness.Ui(() =>
        {
            Assert.Equal(new Size(400, 200), Canvas().Size);
            Assert.True(Canvas().GetPixel(99, 75).B > 200 && Canvas().GetPixel(200, 75).B > 200);
        });

        // The pointer over the view, as the user moves it.
        var view = Harness.Ui(() => form.Controls.OfType<Control>().Single(c => c.GetType().Name == "ScreenView"));
        var (screenPoint, expected) = Harness.Ui(() =>
        {
            var local = new Point(view.Width / 2, view.Height / 2);
            return (view.PointToScreen(local), MainForm.ToRemote(local, view.ClientSize, new Size(400, 200)));
        });
        Harness.Xdotool($"mousemove {screenPoint.X} {screenPoint.Y}");
        Packet move;
        do move = _host.Expect(PacketType.MouseInput);
        while (Encoding.UTF8.GetString(move.Data) != $"MOVE|{expected.X}|{expected.Y}|");

        _host.Send(PacketType.Disconnect, "");
        Harness.WaitUntil(() => Harness.Ui(() => form.IsDisposed) && !Harness.IsOpen<HostToolbarForm>(), "the session to end");
        var record = SessionHistory.LoadAll().First();
        Assert.Equal(("Viewer", id, "HOSTPC (anna)"), (record.Role, record.PartnerId, record.PartnerName));
    }

    [Fact]
    public void Viewer_EndsWithAMessage_WhenLockedOut_DeniedOrTheIdIsOffline()
    {
        foreach (var (type, reason) in new[] { (PacketType.ConsentDenied, "LOCKED|30"), (PacketType.AccessDenied, "DENIED|3") })
        {
            var form = OpenViewer(DeviceIdentity.NumericId, "WRONG1");
            _host.Expect(PacketType.ConnectionRequest);
            _host.Send(type, reason);
            Harness.DismissMessageBox();
            Harness.WaitUntil(() => Harness.Ui(() => form.IsDisposed), "the window to close");
        }

        var offline = OpenViewer("999999999", "ABCDEF");
        Harness.DismissMessageBox();
        Harness.WaitUntil(() => Harness.Ui(() => offline.IsDisposed), "the window to close");
    }
}

/// <summary>The session window's rules that the screen, input and files rest on.</summary>
public class SessionRulesTests
{
    [Fact]
    public void Tiles_AreDrawnWhereScreenCapturerCutThem()
    {
        var frame = new Size(1366, 768);
        Assert.Equal(new Point(0, 0), MainForm.TileOrigin(0, frame));
        Assert.Equal(new Point(341, 192), MainForm.TileOrigin(5, frame));
        Assert.Equal(new Point(1023, 576), MainForm.TileOrigin(15, frame));
    }

    [Fact]
    public void ViewPoints_MapToRemotePixels_InsideTheLetterboxedFrame()
    {
        // 1280×800 shown in 1024×700: scale 0.8, 20 px bands above and below.
        var view = new Size(1024, 700);
        var remote = new Size(1280, 800);
        Assert.Equal(new Rectangle(0, 30, 1024, 640), MainForm.FitRect(view, remote));
        Assert.Equal(new Point(640, 400), MainForm.ToRemote(new Point(512, 350), view, remote));
        Assert.Equal(new Point(0, 0), MainForm.ToRemote(new Point(0, 5), view, remote));
        Assert.Equal(new Point(1279, 799), MainForm.ToRemote(new Point(2000, 699), view, remote));
    }

    [Fact]
    public void MouseInput_MapsToMouseEventFlags()
    {
        Assert.Equal((0x02u, 0), MainForm.MouseEventFor("DOWN", "Left"));
        Assert.Equal((0x10u, 0), MainForm.MouseEventFor("UP", "Right"));
        Assert.Equal((0x0800u, -240), MainForm.MouseEventFor("WHEEL", "-240"));
        Assert.Equal((0u, 0), MainForm.MouseEventFor("MOVE", ""));
    }

    [Fact]
    public void Refusals_SayWhich()
    {
        Assert.Contains("locked out for 30 minute", MainForm.DescribeRefusal("LOCKED|30"));
        Assert.Contains("Wrong password. 2 attempt", MainForm.DescribeRefusal("DENIED|2"));
        Assert.Equal("The partner refused the connection.", MainForm.DescribeRefusal(""));
    }

    [Fact]
    public void ReceivedNames_LoseTheirFolders_AndATakenNameGetsASuffix()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Assert.Equal(Path.Combine(dir, "notes.txt"), MainForm.UniqueDownloadPath(dir, @"C:\Users\x\notes.txt"));
        Assert.Equal(Path.Combine(dir, "notes.txt"), MainForm.UniqueDownloadPath(dir, "../../notes.txt"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        File.WriteAllText(Path.Combine(dir, "notes (1).txt"), "");
        Assert.Equal(Path.Combine(dir, "notes (2).txt"), MainForm.UniqueDownloadPath(dir, "notes.txt"));
        Assert.Equal(Path.Combine(dir, "file"), MainForm.UniqueDownloadPath(dir, "../"));
    }
}
