/*
 * Carries one remote-desktop session between two peers: length-prefixed packets over a TLS-wrapped
 * TCP stream, plus an optional UDP path that carries only video. Each entry point
 * (StartServerAsync, ConnectToHostAsync, ConnectViaRelay, StartHostListening) stores a client and
 * stream and then starts ReceiveLoop in the background. The connecting side then sends its ECDH
 * public key, and HandleHandshakePacketIfApplicable derives the session key on both sides.
 * SendPacketAsync, SendVideoPacketAsync and both receive paths use that key through CryptoHelper,
 * and they refuse every type listed in ShouldEncrypt until it exists. Close() tears everything
 * down, wipes the key and resets the handshake signal, and ReceiveLoop also calls it when its
 * connection ends.
 */
using ALROLIA.Core;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ALROLIA.Core
{
    /// <summary>
    /// Holds at most one live connection; the two dialing methods call Close() first, so fields
    /// left from an earlier session are reset before new ones are stored.
    /// </summary>
    public class NetworkManager
    {
        private TcpListener? _listener;
        private TcpClient? _client;
        /// <summary>
        /// Every packet read and write goes through _stream; the server and relay paths assign it
        /// only after TLS authentication has finished.
        /// </summary>
        private Stream? _stream;
        private UdpClient? _udpSocket;
        /// <summary>
        /// Destination for UDP video, set by StartP2P.
        /// </summary>
        private IPEndPoint? _partnerUdpEndPoint;

        // ECDH session state.
        private KeyExchange? _localKex;
        /// <summary>
        /// Comes from ECDH and is zeroed in Close(); only a non-null key together with
        /// _handshakeComplete lets encrypted traffic flow.
        /// </summary>
        private byte[]? _sessionKey;
        private bool _handshakeComplete;
        // Fires (once per connection) when the ECDH handshake completes.  Lets the UI wait for
        // authentication WITHOUT polling/sleeping.  Close() replaces it for the next connection.
        private System.Threading.Tasks.TaskCompletionSource<bool> _handshakeTcs =
            new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Keeps ReceiveLoop running and gates the ping timer; Close() clears it.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Only the most recent ping id is matched, so a reply to an earlier ping that arrives
        /// after the next one is sent records no RTT.
        /// </summary>
        private long _outstandingPingId;
        private DateTime _outstandingPingSentAt;
        private System.Timers.Timer? _pingTimer;             // periodic heartbeat (nullable — see Close())

        public FrameStats Stats { get; private set; } = new FrameStats();

        /// <summary>
        /// Set by StartP2P or by receiving a PUNCH datagram, and cleared when a UDP send throws;
        /// together with _handshakeComplete it decides whether video goes over UDP or TCP.
        /// </summary>
        public bool IsP2PConnected { get; private set; }

        public event Action<Packet>? OnPacketReceived;
        public event Action<byte[]>? OnVideoFrameReceived;
        public event Action<string>? OnLogMessage;
        public event Action? OnDisconnected;
        public event Action? OnHandshakeComplete;
        /// <summary>
        /// Serialises writes so one packet's length header and body are never interleaved with
        /// another's, since the ping timer, callers and the receive loop can all send at the same
        /// time.
        /// </summary>
        private System.Threading.SemaphoreSlim _writeLock = new System.Threading.SemaphoreSlim(1, 1);
        // ── TCP ──────────────────────────────────────────────────────────────

        public async Task StartServerAsync(int port, string pfxPath, string pfxPass)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                Log("Server waiting...");
                // Accepts a single client; the listener stays open until Close() stops it.
                _client = await _listener.AcceptTcpClientAsync();
                SetupClient();

                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfxPath, pfxPass);
                var sslStream = new SslStream(_client.GetStream(), false);
                // Server-side TLS 1.2, no client certificate required, revocation checking
                // enabled.
                await sslStream.AuthenticateAsServerAsync(cert, false,
                    System.Security.Authentication.SslProtocols.Tls12, true);
                _stream = sslStream;

                _isRunning = true;
                Log("SSL connection established.");
                // ReceiveLoop runs without being awaited; its own catch and finally handle its
                // end.
                _ = ReceiveLoop();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so the returned task completes normally even
                // when accept or TLS fails.
                Log($"Server error: {ex.Message}");
            }
        }

        public async Task ConnectToHostAsync(string serverIP, int serverPort, string targetID)
        {
            try
            {
                // Close() sets _closing; clearing it right after means a drop on the new
                // connection is reported through OnDisconnected instead of being treated as a
                // local shutdown.
                Close();
                _closing = false;
                Log($"Connecting securely to {serverIP}...");

                (TcpClient tcp, Stream s) =
                    await RelayControlClient.DialAsync(serverIP, serverPort, System.Threading.CancellationToken.None);
                _client = tcp;
                _stream = s;
                SetupClient();

                // Relay control commands are one newline-terminated line, and the reply is read
                // back the same way with ReadControlLineAsync.
                var command = Encoding.UTF8.GetBytes($"CONNECT|{targetID}\n");
                await _stream.WriteAsync(command, 0, command.Length);
                await _stream.FlushAsync();

                // The exact reply OK means the relay paired us with the target; anything else,
                // including null on EOF, becomes a readable error.
                var reply = await ReadControlLineAsync();
                if (reply != "OK")
                    throw new Exception(DescribeConnectError(reply));

                Log("Connected via relay.");
                _isRunning = true;
                // The receive loop must be running before our key goes out, so that the host's
                // answering key is read and the handshake can complete.
                _ = ReceiveLoop();
                await StartEcdhHandshake();
            }
            catch (Exception ex)
            {
                Log($"Connection failed: {ex.Message}");
                // Rethrown after logging so the caller can report the failure.
                throw;
            }
        }


        // Map the relay's CONNECT|… replies to a message the user can act on.
        private static string DescribeConnectError(string? line) => line switch
        {
            "ERR|offline"          => "That ID is not online right now.",
            "ERR|host-timeout"     => "The host did not respond in time.",
            "ERR|host-unreachable" => "The host could not be reached.",
            null                   => "The relay closed the connection.",
            _                      => $"Relay refused the connection: {line}",
        };

        // Read one ASCII line from the secure stream.  Byte-at-a-time, but only
        // during this one-line reply — the cost is negligible for a few bytes and
        // it avoids buffering past the newline into the packet stream.
        private async Task<string?> ReadControlLineAsync()
        {
            // At most 1024 characters are collected; a longer line returns its first 1024
            // characters and leaves the rest unread.
            var sb = new StringBuilder();
            var one = new byte[1];
            while (sb.Length < 1024)
            {
                // Each byte is cast straight to a char, and CR is skipped, so "OK\r\n" and "OK\n"
                // both give "OK".
                if (await _stream!.ReadAsync(one, 0, 1) == 0)
                    return null;                 // peer closed
                byte b = one[0];
                if (b == '\n') break;
                if (b != '\r')
                    sb.Append((char)b);
            }
            return sb.ToString();
        }

        public async Task ConnectViaRelay(string serverIP, int serverPort, string targetID)
        {
            try
            {
                Close();
                _closing = false;
                Log($"Connecting securely to {serverIP}...");

                // The TcpClient is created before connecting so SetupClient's socket options are
                // already in place.
                _client = new TcpClient();
                SetupClient();
                await _client.ConnectAsync(serverIP, serverPort);

                // The relay's certificate is judged by ValidateServerCertificate.
                var sslStream = new SslStream(_client.GetStream(), false,
                    ValidateServerCertificate, null);
                await sslStream.AuthenticateAsClientAsync(serverIP);
                _stream = sslStream;

                var command = Encoding.UTF8.GetBytes($"RELAY_CONNECT|{targetID}");
                await _stream.WriteAsync(command, 0, command.Length);

                var buffer = new byte[1024];
                int read = await _stream.ReadAsync(buffer, 0, buffer.Length);

                // Success is decided from the first read alone, by whether its text starts with
                // OK.
                if (Encoding.UTF8.GetString(buffer, 0, read).StartsWith("OK"))
                {
                    Log("Connected via relay.");
                    _isRunning = true;
                    _ = ReceiveLoop();
                    await StartEcdhHandshake();
                }
                else throw new Exception("Target ID not found/offline.");
            }
            catch (Exception ex)
            {
                Log($"Connection failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Takes a client and stream that are already connected and secured, and does not start
        /// ECDH; the host answers the viewer's key inside HandleHandshakePacketIfApplicable.
        /// </summary>
        public void StartHostListening(TcpClient client, System.IO.Stream secureStream)
        {
            try
            {
                _client = client;
                SetupClient();
                _stream = secureStream;
                _closing = false;
                _isRunning = true;
                Log("Host session active.");
                _ = ReceiveLoop();
            }
            catch (Exception ex) { Log($"Host error: {ex.Message}"); }
        }

        /// <summary>
        /// Does nothing and completes at once; the host's half of the key exchange happens inside
        /// the receive loop.
        /// </summary>
        public Task EstablishHostSessionAsync() => Task.CompletedTask;

        /// <summary>
        /// Wait until the ECDH handshake has completed on this connection.
        /// Event-driven (no polling, no busy-wait): resolves the instant
        /// ECDH finishes, or returns false if it doesn't within the
        /// timeout — so there is zero latency and no wasted CPU.
        /// </summary>
        public async Task<bool> WaitForHandshakeAsync(int timeoutMs = 10000)
        {
            // Already done (handshake can finish before the caller asks).
            if (_handshakeComplete) return true;
            // The task source is read once; if Close() replaces it during the wait, this call
            // keeps waiting on the old one and returns false after the timeout.
            var winner = await Task.WhenAny(_handshakeTcs.Task,
                                            Task.Delay(timeoutMs));
            return winner == _handshakeTcs.Task;
        }

        private async Task StartEcdhHandshake()
        {
            // Disposes any exchange left from an earlier attempt before a fresh key pair is made.
            _localKex?.Dispose();
            _localKex = new KeyExchange();
            // Sent raw, since no session key exists yet to encrypt with.
            await SendPacketAsyncRaw(new Packet(PacketType.EcdhPublicKey,
                                         _localKex.PublicKeyBytes));
            Log("ECDH: sent viewer public key.");
        }

        // ── UDP P2P + STUN ───────────────────────────────────────────────────

        public int InitializeUdp()
        {
            try
            {
                // Port 0 lets the OS choose a free port; the chosen port is returned, and 0 means
                // setup failed.
                _udpSocket = new UdpClient(0);
                _ = UdpListenLoop();
                return ((IPEndPoint)_udpSocket.Client.LocalEndPoint!).Port;
            }
            catch { return 0; }
        }

        public async Task<string?> DiscoverPublicIP(string vpsIP, int vpsUdpPort)
        {
            try
            {
                // Creates the socket on first use so the discovery request can go out from the
                // same port that P2P will use.
                if (_udpSocket == null) InitializeUdp();
                var req = Encoding.UTF8.GetBytes("WHOAMI");
                // Three requests 100 ms apart; any PUBLIC| reply arrives in UdpListenLoop, which
                // skips it, and the method returns a fixed marker string, not an address.
                for (int i = 0; i < 3; i++)
                {
                    await _udpSocket!.SendAsync(req, req.Length, vpsIP, vpsUdpPort);
                    await Task.Delay(100);
                }
                return "Request Sent";
            }
            catch { return null; }
        }

        public void StartP2P(string partnerIP, int partnerPort)
        {
            try
            {
                // IPAddress.Parse throws on malformed input; the empty catch then leaves
                // IsP2PConnected unchanged.
                _partnerUdpEndPoint = new IPEndPoint(IPAddress.Parse(partnerIP), partnerPort);
                IsP2PConnected = true;

                var punch = Encoding.UTF8.GetBytes("PUNCH");
                // Five PUNCH datagrams are sent to open the NAT mapping toward the partner; the
                // partner's listener sets its own flag when one arrives.
                for (int i = 0; i < 5; i++)
                    _udpSocket!.Send(punch, punch.Length, _partnerUdpEndPoint);
            }
            catch { }
        }

        public async Task SendVideoPacketAsync(byte[] data)
        {
            // Video may only leave the box UDP-encrypted, and only after
            // the ECDH key exchange has finished.  While either condition
            // fails we deliberately route over TCP (SendPacketAsync
            // encrypts TCP video), so a frame can never hit UDP as
            // plaintext in the tiny window before the handshake lands.
            if (IsP2PConnected && _udpSocket != null && _handshakeComplete)
            {
                try
                {
                    // Encrypted with the same session key as TCP, so the receiver's
                    // ProcessVideoData can decrypt it.
                    byte[] encrypted = CryptoHelper.Encrypt(data, _sessionKey!);
                    await _udpSocket.SendAsync(encrypted, encrypted.Length, _partnerUdpEndPoint);
                    Stats.RecordSent(encrypted.Length);
                }
                catch { IsP2PConnected = false; Log("UDP failed. Falling back to TCP."); }
            }
            else
            {
                // Over TCP, ScreenData is encrypted in SendPacketAsync, or not sent at all before
                // the handshake.
                await SendPacketAsync(new Packet(PacketType.ScreenData, data));
            }
        }

        private async Task UdpListenLoop()
        {
            while (true)
            {
                try
                {
                    // The receive is awaited from whatever sender; no check ties datagrams to
                    // _partnerUdpEndPoint, so decryption failure is what rejects foreign data.
                    var result = await _udpSocket!.ReceiveAsync();

                    // Datagrams under 100 bytes are first checked for the text control messages.
                    if (result.Buffer.Length < 100)
                    {
                        string msg = Encoding.UTF8.GetString(result.Buffer);

                        if (msg.StartsWith("PUBLIC|")) continue;
                        if (msg == "PUNCH") { IsP2PConnected = true; continue; }

                        // A short datagram that is neither control message is still treated as
                        // video.
                        ProcessVideoData(result.Buffer);
                        continue;
                    }

                    ProcessVideoData(result.Buffer);
                }
                catch { break; }
            }
        }

        /// <summary>
        /// Every UDP payload except the control messages ends up here.
        /// </summary>
        private void ProcessVideoData(byte[] buffer)
        {
            // Drop ALL UDP video until the ECDH session key exists.
            if (!_handshakeComplete || _sessionKey == null) return;

            // A failed decrypt yields null, so a corrupt or forged video
            // frame is dropped and counted instead of being forwarded
            // to the renderer as noise.
            byte[]? decrypted = CryptoHelper.Decrypt(buffer, _sessionKey);
            // Stats count the plaintext size on receive, while SendVideoPacketAsync counts the
            // ciphertext size on send.
            if (decrypted != null)
            {
                Stats.RecordReceived(decrypted.Length);
                OnVideoFrameReceived?.Invoke(decrypted);
            }
            else
            {
                Stats.RecordDropped();
            }
        }

        // ── Shared ───────────────────────────────────────────────────────────

        private bool ValidateServerCertificate(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
            System.Security.Cryptography.X509Certificates.X509Chain? chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The certificate decision is read from ClientConfig.Current each time a TLS handshake
            // runs.
            var config = ClientConfig.Current;
            if (config.SkipCertValidation)
                return true; // loopback / local dev only — never for production

            if (certificate is null)
                return false;

            // Preferred: pin to the relay's known thumbprint so a
            // fraudulently-issued cert for the same hostname is rejected.
            if (!string.IsNullOrWhiteSpace(config.PinnedCertThumbprint))
            {
                // Wraps the presented certificate to get its thumbprint, compared
                // case-insensitively so upper- and lower-case hex both match.
                var presented = new System.Security.Cryptography.X509Certificates
                    .X509Certificate2(certificate);
                return presented.Thumbprint.Equals(config.PinnedCertThumbprint,
                                                   StringComparison.OrdinalIgnoreCase);
            }

            // Fallback: standard CA chain + name validation.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void SetupClient()
        {
            if (_client != null)
            {
                // Keep-alive lets a dead peer surface as a read error, and NoDelay turns off Nagle
                // so small input packets are not held back.
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                _client.NoDelay = true;
            }
        }

        private bool ShouldEncrypt(PacketType type)
        {
            // Any type not listed, such as the ECDH keys, handshake confirmation, pings and
            // EncryptionKey, travels in the clear; adding a type here makes both sending and
            // receiving it depend on the session key.
            return type switch
            {
                PacketType.ScreenData => true,
                PacketType.ScreenChunk => true,
                PacketType.MouseInput => true,
                PacketType.KeyInput => true,
                PacketType.AuthenticationResponse => true,
                PacketType.AccessGranted => true,
                PacketType.AccessDenied => true,
                PacketType.ConnectionRequest => true,
                PacketType.ChatMessage => true,
                PacketType.ClipboardText => true,
                PacketType.ClipboardRequest => true,
                PacketType.FileMetadata => true,
                PacketType.FileChunk => true,
                PacketType.FileTransferAck => true,
                PacketType.FileTransferResume => true,
                PacketType.FileTransferReject => true,
                PacketType.AudioFrame => true,
                PacketType.SecureDesktopFrame => true,
                PacketType.VoiceFrame => true,
                PacketType.FileTransferComplete => true,
                PacketType.FileTransferCancel => true,
                PacketType.TrustChallenge => true,
                PacketType.TrustProof => true,
                _ => false,
            };
        }

        public async Task<bool> SendPacketAsync(Packet packet)
        {
            // Returns false without sending when there is no connection or no stream.
            if (_client == null || !_client.Connected || _stream == null) return false;

            if (ShouldEncrypt(packet.Type))
            {
                // Packets of these types only ever travel encrypted; until the
                // session key exists they are not sent at all.
                if (!_handshakeComplete || _sessionKey == null) return false;
                // A new Packet is built so the caller's packet keeps its plaintext.
                packet = new Packet(packet.Type,
                                    CryptoHelper.Encrypt(packet.Data, _sessionKey));
            }

            bool ok = await SendPacketAsyncRaw(packet);

            // Screen stats count the encrypted length actually written.
            if (ok &&
                (packet.Type == PacketType.ScreenData || packet.Type == PacketType.ScreenChunk))
                Stats.RecordSent(packet.Data.Length);

            return ok;
        }

        // Unencrypted send — used ONLY for the ECDH public keys, which must travel
        // in the clear so the peer can derive the shared secret.
        private async Task<bool> SendPacketAsyncRaw(Packet packet)
        {
            // Every framed write takes the shared lock; the finally releases it on every path,
            // including the early return.
            await _writeLock.WaitAsync();
            try
            {
                var bytes = packet.ToBytes();
                // The frame header is the body length in machine byte order; a packet with 12 data
                // bytes serialises to 4 + 4 + 12 = 20 bytes, so the header carries 20.
                var lengthBytes = BitConverter.GetBytes(bytes.Length);

                if (!_stream!.CanWrite) return false;

                await _stream.WriteAsync(lengthBytes, 0, lengthBytes.Length);
                await _stream.WriteAsync(bytes, 0, bytes.Length);
                // Success means only that the two writes completed locally; the stream is not
                // flushed here.
                return true;
            }
            catch (Exception ex)
            {
                Log($"Send failed: {ex.Message}");
                return false;
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task SendPing()
        {
            // Each ping gets a new id, and its send time is recorded for the RTT worked out in
            // HandlePingPacket.
            _outstandingPingId++;
            _outstandingPingSentAt = DateTime.UtcNow;
            byte[] idBytes = BitConverter.GetBytes(_outstandingPingId);
            // Ping types are not in ShouldEncrypt, so they are sent without the session key.
            await SendPacketAsyncRaw(new Packet(PacketType.PingRequest, idBytes));
        }

        public void StartPingTimer(int intervalMs = 3000)
        {
            // The previous timer is stopped before a new one replaces it, so only one timer is
            // active.
            _pingTimer?.Stop();
            _pingTimer = new System.Timers.Timer(intervalMs);
            // The handler runs on a thread-pool thread; exceptions are swallowed so one failed
            // ping doesn't stop later ones.
            _pingTimer.Elapsed += async (s, e) =>
            {
                try { if (_isRunning) await SendPing(); } catch { }
            };
            _pingTimer.AutoReset = true;
            _pingTimer.Start();
        }
        private async Task ReceiveLoop()
        {
            byte[] lengthBuffer = new byte[4];
            // Captures this loop's client so the finally block can tell whether its connection is
            // still the current one.
            var client = _client;
            try
            {
                while (_isRunning && _client!.Connected)
                {
                    // ---- Read 4-byte packet-length header (loop until full) ---
                    int headerRead = 0;
                    // ReadAsync may return fewer bytes than asked for, so the header is read in a
                    // loop until all 4 bytes arrive or the peer closes.
                    while (headerRead < 4)
                    {
                        int chunk = await _stream!.ReadAsync(lengthBuffer, headerRead, 4 - headerRead);
                        if (chunk == 0) break;          // peer closed the stream
                        headerRead += chunk;
                    }

                    if (headerRead < 4)
                    {
                        Log("Peer closed the connection (clean EOF).");
                        return;                        // a drop unless we closed → see finally block
                    }

                    // The header covers the type and length fields as well as the data, for
                    // example 20 for 12 data bytes.
                    int dataSize = BitConverter.ToInt32(lengthBuffer, 0);

                    // Sanity-check the frame size (max 15MB for screen data)
                    if (dataSize <= 0 || dataSize > 15 * 1024 * 1024)
                    {
                        // A zero, negative or oversized length ends the session instead of
                        // allocating the buffer.
                        Log($"Bad frame length {dataSize} — dropping connection.");
                        return;
                    }

                    // ---- Read exact packet payload -----------------------------
                    byte[] dataBuffer = new byte[dataSize];
                    // The body is read the same way, looping until exactly dataSize bytes have
                    // arrived.
                    int totalRead = 0;
                    while (totalRead < dataSize)
                    {
                        int chunk = await _stream.ReadAsync(dataBuffer, totalRead, dataSize - totalRead);
                        if (chunk == 0) break;
                        totalRead += chunk;
                    }

                    // A short body means the stream ended mid-frame; the loop exits and the
                    // finally treats it as a drop.
                    if (totalRead < dataSize)
                        break;                       // connection lost mid-frame

                    // ---- Decode + dispatch ------------------------------------
                    var packet = Packet.FromBytes(dataBuffer);

                    // Handshake and ping packets are handled before decryption, since they always
                    // arrive in the clear.
                    if (await HandleHandshakePacketIfApplicable(packet)) continue;
                    if (await HandlePingPacket(packet)) continue;

                    if (ShouldEncrypt(packet.Type))
                    {
                        // An encrypted type that arrives before the key exists is dropped, not
                        // passed on as raw bytes.
                        if (!_handshakeComplete || _sessionKey == null)
                        {
                            Log("⚠️ Packet arrived before session key — discarding.");
                            Stats.RecordDropped();
                            continue;
                        }
                        // A null result means decryption failed, so tampered or corrupt packets
                        // are counted and dropped.
                        byte[]? decrypted = CryptoHelper.Decrypt(packet.Data, _sessionKey);
                        if (decrypted == null)
                        {
                            Log("⚠️ Packet auth failed — discarding.");
                            Stats.RecordDropped();
                            continue;
                        }
                        // Handlers always see plaintext in Data.
                        packet.Data = decrypted;
                    }

                    // On the TCP path, screen stats count the decrypted length.
                    if (packet.Type == PacketType.ScreenData || packet.Type == PacketType.ScreenChunk)
                        Stats.RecordReceived(packet.Data.Length);

                    // Handlers run on the receive loop's thread; an exception thrown by one ends
                    // the loop through the catch below.
                    OnPacketReceived?.Invoke(packet);
                }
            }
            catch (Exception ex)
            {
                // A "closing" race is benign: Close() called by us.
                // Any other exception is a genuine network drop.
                bool benign = _closing
                            || ex.Message.Contains("aborted", StringComparison.OrdinalIgnoreCase)
                            || ex is ObjectDisposedException;

                // Both outcomes are only logged; whether OnDisconnected fires is decided in the
                // finally block.
                Log(benign ? $"Stream closed locally (this side shut the session down): {ex.Message}"
                            : $"Stream dropped by network/peer: {ex.GetType().Name} — {ex.Message}");
            }
            finally
            {
                // Any end that this side did not start (EOF, a bad frame, an exception) is a drop.
                // A loop whose connection was already closed or replaced leaves the new one alone.
                if (client == _client)
                {
                    // OnDisconnected fires only for ends this side did not start, and before
                    // Close() resets _closing.
                    if (!_closing) OnDisconnected?.Invoke();
                    // Close() sets _client to null, so a loop on this same connection that ends
                    // later no longer matches it.
                    Close();
                }
            }
        }

        private async Task<bool> HandleHandshakePacketIfApplicable(Packet packet)
        {
            // Runs on both sides: the viewer already has _localKex from StartEcdhHandshake, while
            // the host creates its own when the first key arrives.
            if (packet.Type == PacketType.EcdhPublicKey)
            {
                Log("ECDH: received peer public key.");
                // If we haven't started our own half yet (host side),
                // generate it now and send ours back in response.
                if (_localKex == null)
                {
                    // Host side: its public key goes back before derivation so the viewer can
                    // derive the same key.
                    _localKex = new KeyExchange();
                    await SendPacketAsyncRaw(new Packet(PacketType.EcdhPublicKey,
                                                 _localKex.PublicKeyBytes));
                    Log("ECDH: host sent its public key in response.");
                }
                try
                {
                    // A malformed peer key throws here; the catch logs it, and the handshake stays
                    // incomplete.
                    _sessionKey = _localKex.DeriveSharedKey(packet.Data);
                    _handshakeComplete = true;
                    // TrySetResult is harmless if the task source was already completed.
                    _handshakeTcs.TrySetResult(true);   // wake WaitForHandshakeAsync — no polling
                    Log("✅ ECDH complete. AES-256-GCM session active.");

                    // Send EcdhHandshakeComplete before invoking OnHandshakeComplete
                    // so the peer sees this side is ready.
                    await SendPacketAsyncRaw(new Packet(PacketType.EcdhHandshakeComplete, Array.Empty<byte>()));

                    // Raised after the confirmation packet is written, so the peer already knows
                    // this side is ready.
                    OnHandshakeComplete?.Invoke();
                }
                catch (Exception ex) { Log($"❌ ECDH derive failed: {ex.Message}"); }

                // Wipe the ephemeral KeyExchange — its private half is
                // already baked into the derived session key, so the
                // object has no further use and must not linger in memory.
                _localKex.Dispose();
                // Cleared so a later public key on the same connection starts a new exchange,
                // generating and sending a fresh key pair.
                _localKex = null;
                return true;
            }

            // Acknowledge peer saw our public key (both sides log it).
            if (packet.Type == PacketType.EcdhHandshakeComplete)
            {
                // Only logged; this side's readiness comes from its own derivation, not from this
                // packet.
                Log("Peer confirmed handshake.");
                return true;
            }

            if (packet.Type == PacketType.EncryptionKey)
            {
                // Legacy path — ignore now.  The ECDH block above handles
                // the session key regardless of whether this arrives.
                return true;
            }

            // False lets ReceiveLoop go on to ping handling and decryption.
            return false;
        }

        private async Task<bool> HandlePingPacket(Packet packet)
        {
            if (packet.Type == PacketType.PingRequest)
            {
                // The request's payload is echoed unchanged so the sender can match the id.
                await SendPacketAsyncRaw(new Packet(PacketType.PingResponse, packet.Data));
                return true;
            }
            else if (packet.Type == PacketType.PingResponse)
            {
                try
                {
                    // Fewer than 8 bytes makes ToInt64 throw, and the empty catch ignores the
                    // packet.
                    if (BitConverter.ToInt64(packet.Data, 0) == _outstandingPingId)
                    {
                        // RTT is the time from the matching SendPing to now.
                        double rtt = (DateTime.UtcNow - _outstandingPingSentAt).TotalMilliseconds;
                        Stats.RecordRtt(rtt);
                    }
                }
                catch { }
                return true;
            }
            return false;
        }

        private void Log(string msg) => OnLogMessage?.Invoke(msg);

        public void Close()
        {
            _closing = true;    // Set FIRST thing — before anything else
            _isRunning = false;
            _handshakeComplete = false;
            // A fresh task source lets WaitForHandshakeAsync on the next connection wait for that
            // connection's handshake.
            _handshakeTcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            // Each teardown step has its own try, so one failing does not skip the rest.
            try { _pingTimer?.Stop(); _pingTimer?.Dispose(); _pingTimer = null; } catch { }
            try { _localKex?.Dispose(); _localKex = null; } catch { }

            // The key bytes are overwritten before the reference is dropped.
            if (_sessionKey != null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                    _sessionKey.AsSpan());
                _sessionKey = null;
            }

            // Closing the stream and client makes any pending ReadAsync in ReceiveLoop fail or
            // end, so the loop exits.
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
            // With _client null, SendPacketAsync returns false until a new connection is set up.
            _client = null;
            try { _listener?.Stop(); } catch { }
            // Closing the socket makes the pending ReceiveAsync in UdpListenLoop throw, which ends
            // that loop.
            try { _udpSocket?.Close(); } catch { }
        }
        // Closed marker/flag so the receive loop can tell benign (local
        // shutdown) from a real network drop.  Set at the top of Close()
        // BEFORE teardown so the read-abort confusion is suppressed.
        private volatile bool _closing;
    }
    // ────────────────────────────────────────────────────────────────────────

    [Serializable]
    public class Packet
    {
        /// <summary>
        /// Type is kept as a plain int on the wire; FromBytes casts the number back without
        /// checking it is a defined value.
        /// </summary>
        public PacketType Type { get; set; }
        /// <summary>
        /// Data holds ciphertext between ShouldEncrypt-driven encryption and the receive loop's
        /// decryption, and plaintext elsewhere.
        /// </summary>
        public byte[] Data { get; set; }

        public Packet(PacketType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public byte[] ToBytes()
        {
            // Format: [type-int32][data-length][data...]
            var list = new System.Collections.Generic.List<byte>();
            // The type and length go out as 4-byte integers in machine byte order; 2 data bytes
            // make a 10-byte result.
            list.AddRange(BitConverter.GetBytes((int)Type));
            list.AddRange(BitConverter.GetBytes(Data.Length));
            list.AddRange(Data);
            return list.ToArray();
        }

        /// <summary>
        /// The inverse of ToBytes, run on each frame body that ReceiveLoop reads.
        /// </summary>
        public static Packet FromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            using (var reader = new BinaryReader(ms))
            {
                // Fewer than 8 bytes makes ReadInt32 throw, which ends ReceiveLoop through its
                // catch.
                int type = reader.ReadInt32();
                int dataLen = reader.ReadInt32();
                // ReadBytes returns fewer bytes than dataLen if the buffer is short, without
                // throwing.
                byte[] data = reader.ReadBytes(dataLen);
                return new Packet((PacketType)type, data);
            }
        }
    }
}
