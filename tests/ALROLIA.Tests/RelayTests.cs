/*
 * Exercises NetworkManager and RelayControlClient against the test relay with no UI involved. The
 * host registers, a viewer connects by the registered id, both ends finish ECDH and one encrypted
 * packet is delivered. The OnIncomingSession handler gives the first session to the host
 * NetworkManager and holds any later session unanswered. That held session shows that a reconnect
 * waits for its own handshake. The other tests check the relay's offline reply and that
 * NetworkManager raises OnDisconnected when its peer closes the socket.
 */
using System.Net.Sockets;
using System.Text;
using ALROLIA.Core;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>
/// The relay path end to end through the first commit's classes: registration, CONNECT by id,
/// the host's session connection, ECDH and an encrypted packet.
/// </summary>
public class RelayTests
{
    [Fact]
    public void HostRegisters_ViewerConnectsById_BothFinishEcdh_AndAnEncryptedPacketCrosses()
    {
        var host = new NetworkManager();
        var hostGot = new TaskCompletionSource<string>();
        // Each packet is flattened to "Type:text" so that a single string comparison checks both
        // parts.
        host.OnPacketReceived += p => hostGot.TrySetResult(p.Type + ":" + Encoding.UTF8.GetString(p.Data));
        var sessionOpened = new TaskCompletionSource<bool>();
        var silentSession = new TaskCompletionSource<TcpClient>();

        int port = Harness.Relay.Port;
        var cfg = ClientConfig.Current;
        // ClientConfig must already point at the test relay's port.
        Assert.Equal(port, cfg.ServerPort);
        using var relay = new RelayControlClient(cfg.ServerHost, cfg.ServerPort);
        relay.OnIncomingSession += (client, stream) =>
        {
            // The second session reaches a host that never answers the key exchange.
            if (sessionOpened.Task.IsCompleted) { silentSession.TrySetResult(client); return; }
            host.StartHostListening(client, stream);
            sessionOpened.TrySetResult(true);
        };
        relay.Start();
        // The relay state is polled until Online. The registered id must then equal this device's
        // numeric id.
        Harness.WaitUntil(() => relay.CurrentState == RelayControlClient.State.Online, "registration");
        Assert.Equal(DeviceIdentity.NumericId, relay.RegisteredId);

        var viewer = new NetworkManager();
        try
        {
            // Wait(15000) only bounds the connect. The assertions after it confirm that the
            // session actually reached the host.
            viewer.ConnectToHostAsync(cfg.ServerHost, cfg.ServerPort, relay.RegisteredId).Wait(15000);
            Assert.True(sessionOpened.Task.Wait(5000));
            // Both sides must report a finished handshake before any packet is sent.
            Assert.True(viewer.WaitForHandshakeAsync().Result);
            Assert.True(host.WaitForHandshakeAsync().Result);

            Assert.True(viewer.SendPacketAsync(new Packet(PacketType.ChatMessage, Encoding.UTF8.GetBytes("hello"))).Result);
            Assert.True(hostGot.Task.Wait(5000));
            Assert.Equal("ChatMessage:hello", hostGot.Task.Result);

            // A second connection on the same manager waits for its own handshake.
            viewer.Close();
            viewer.ConnectToHostAsync(cfg.ServerHost, cfg.ServerPort, relay.RegisteredId).Wait(15000);
            Assert.True(silentSession.Task.Wait(5000));
            // The 1000 ms limit must run out with false, because the held session's host never
            // replies.
            Assert.False(viewer.WaitForHandshakeAsync(1000).Result);
        }
        finally
        {
            viewer.Close();
            host.Close();
            // The held session's socket belongs to the test, so the test closes it here.
            if (silentSession.Task.IsCompleted) silentSession.Task.Result.Close();
        }
    }

    [Fact]
    public void ConnectToAnIdThatIsNotOnline_FailsWithTheOfflineMessage()
    {
        var viewer = new NetworkManager();
        var ex = Assert.ThrowsAny<Exception>(() =>
            viewer.ConnectToHostAsync("127.0.0.1", Harness.Relay.Port, "999999999").GetAwaiter().GetResult());
        Assert.Equal("That ID is not online right now.", ex.Message);
    }

    [Fact]
    public void NetworkManager_ReportsAPartnerThatGoesAway()
    {
        // Port 0 lets the operating system choose a free loopback port. The listener is stopped
        // once its one connection is accepted.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
        var accepted = listener.AcceptTcpClient();
        listener.Stop();

        var nm = new NetworkManager();
        var dropped = new ManualResetEventSlim();
        nm.OnDisconnected += () => dropped.Set();
        nm.StartHostListening(client, client.GetStream());
        // Closing the far end must raise OnDisconnected within 5000 ms.
        accepted.Close();
        Assert.True(dropped.Wait(5000));
    }
}
