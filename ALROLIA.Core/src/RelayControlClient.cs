/*
 * Keeps one long-lived control connection to a relay server alive on a background loop. The loop
 * dials, registers, then reads control lines until the connection drops, and waits with a growing
 * backoff before trying again. Registration sends the device id and public key, signs the nonce
 * the relay returns, and expects an OK line carrying the registered id. Each INCOMING line makes a
 * second, separate connection that sends its token and is then handed to OnIncomingSession. Lines
 * are written as UTF-8 ending in a newline and read back byte by byte, and all writes share one
 * semaphore.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ALROLIA.Core
{
    /// Host side of the relay model: keeps a control connection open to the company server,
    /// registers this device's permanent id with proof of key ownership, and answers "INCOMING"
    /// by opening a fresh connection that is then handled as the host of a session, exactly as
    /// in direct mode.
    ///
    /// The control connection carries no desktop traffic and, with no session active, no data at
    /// all. When the relay is absent the whole object is inert: the host keeps working in direct
    /// mode exactly as before.
    public sealed class RelayControlClient : IDisposable
    {
        /// <summary>
        /// Offline covers both the backoff wait and the final stopped state. Online is entered only
        /// after the relay answers OK.
        /// </summary>
        public enum State { Offline, Connecting, Online }

        /// Raised with the TLS stream that carries the accepted session. The owner drives the
        /// session with the same code it uses for direct connections.
        public event Action<TcpClient, Stream> OnIncomingSession;

        /// <summary>
        /// Carries the new state with a human-readable status line. SetState swallows handler
        /// exceptions.
        /// </summary>
        public event Action<State, string> OnStateChanged;
        public event Action<string> OnLog;

        public State CurrentState { get; private set; } = State.Offline;
        /// <summary>
        /// Set from the text after OK| on each successful registration. It keeps its last value
        /// while reconnecting.
        /// </summary>
        public string RegisteredId { get; private set; }

        private readonly string _serverHost;
        private readonly int _serverPort;
        /// <summary>
        /// _client and _stream hold only the current control connection; session connections are
        /// handed out and not kept here.
        /// </summary>
        private TcpClient _client;
        private Stream _stream;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Volatile, so the background loop sees the flag set by Dispose without locking.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Allows one write at a time on the control stream, because the heartbeat timer thread and
        /// the registration path both write through WriteLineAsync.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        private const int MIN_BACKOFF_SECONDS = 2;
        private const int MAX_BACKOFF_SECONDS = 30;
        /// <summary>
        /// Pings go every 25 seconds, the first one 25 seconds after pumping starts.
        /// </summary>
        private const int HEARTBEAT_INTERVAL_SECS = 25;

        public RelayControlClient(string serverHost, int serverPort)
        {
            _serverHost = serverHost;
            _serverPort = serverPort;
        }

        /// <summary>
        /// Returns at once while the loop runs on the thread pool. Dispose cancels the token
        /// created here, which ends the loop.
        /// </summary>
        public void Start()
        {
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => RunAsync(_cts.Token));
        }

        private async Task RunAsync(CancellationToken ct)
        {
            int backoffSeconds = MIN_BACKOFF_SECONDS;
            while (!ct.IsCancellationRequested && !_disposed)
            {
                try
                {
                    SetState(State.Connecting, "Connecting…");
                    if (await RegisterOnceAsync(ct).ConfigureAwait(false))
                    {
                        // A successful registration resets the backoff, so a drop after a long
                        // time online retries after 2 seconds.
                        backoffSeconds = MIN_BACKOFF_SECONDS;
                        await PumpControlAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log("Control connection error: " + ex.Message); }

                // Runs after every attempt, so the next dial starts without a stale stream.
                CloseSocket();
                if (ct.IsCancellationRequested || _disposed) break;

                SetState(State.Offline, "Reconnecting in " + backoffSeconds + "s…");
                try { await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), ct).ConfigureAwait(false); }
                catch { break; }
                // Doubling is capped at 30, so the waits go 2, 4, 8, 16, 30, 30 … seconds.
                backoffSeconds = Math.Min(MAX_BACKOFF_SECONDS, backoffSeconds * 2);
            }
            SetState(State.Offline, "Offline");
        }

        /// Connects, proves key ownership and registers. Returns true once the relay has accepted
        /// this device, false otherwise, so the outer loop can back off.
        private async Task<bool> RegisterOnceAsync(CancellationToken ct)
        {
            (_client, _stream) = await DialAsync(_serverHost, _serverPort, ct).ConfigureAwait(false);

            // The id and base64 public key share one line separated by |, so neither may contain |
            // or a newline.
            await WriteLineAsync("HOST|" + DeviceIdentity.NumericId + "|" + DeviceIdentity.PublicKeyBase64, ct)
                .ConfigureAwait(false);

            string challenge = await ReadLineAsync(ct).ConfigureAwait(false);
            if (challenge == null || !challenge.StartsWith("CHALLENGE|", StringComparison.Ordinal))
            {
                Log("Relay did not challenge us: " + (challenge ?? "<disconnected>"));
                return false;
            }

            // The text after the prefix must be valid base64. If it is not, FromBase64String
            // throws, and RunAsync logs the error and backs off.
            byte[] nonce = Convert.FromBase64String(challenge.Substring("CHALLENGE|".Length));
            byte[] proof = DeviceIdentity.Sign(nonce);
            await WriteLineAsync("PROOF|" + Convert.ToBase64String(proof), ct).ConfigureAwait(false);

            string result = await ReadLineAsync(ct).ConfigureAwait(false);
            if (result != null && result.StartsWith("OK|", StringComparison.Ordinal))
            {
                // Substring(3) drops the three-character OK| prefix.
                RegisteredId = result.Substring(3);
                SetState(State.Online, "Ready to connect");
                Log("Registered with relay as " + RegisteredId + ".");
                return true;
            }

            Log("Registration refused: " + DescribeError(result));
            return false; // back off and retry, same as on connect failure
        }

        /// <summary>
        /// Reads control lines until the relay closes, the token is cancelled or a read throws.
        /// Returning or throwing sends control back to RunAsync, which closes the socket and
        /// reconnects. Disposing the timer on exit stops pings for this connection.
        /// </summary>
        private async Task PumpControlAsync(CancellationToken ct)
        {
            using var pingTimer = new Timer(_ => { _ = SafePingAsync(); }, null,
                TimeSpan.FromSeconds(HEARTBEAT_INTERVAL_SECS), TimeSpan.FromSeconds(HEARTBEAT_INTERVAL_SECS));

            while (!ct.IsCancellationRequested)
            {
                string line = await ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                {
                    Log("Relay closed the control connection.");
                    return;
                }

                if (line.StartsWith("INCOMING|", StringComparison.Ordinal))
                {
                    string token = line.Substring("INCOMING|".Length);
                    Log("Incoming session request from the relay.");
                    // Not awaited, so the pump keeps reading while the session connection is
                    // dialled. Its errors are logged inside OpenSessionConnectionAsync.
                    _ = OpenSessionConnectionAsync(token, ct);
                }
                else if (line == "PONG")
                {
                    // heartbeat reply
                }
                else
                {
                    Log("Relay control: " + line);
                }
            }
        }

        /// <summary>
        /// Dials a new connection with the same TLS settings, sends SESSION| plus the token as its
        /// first line, and then raises OnIncomingSession with the client and stream.
        /// </summary>
        private async Task OpenSessionConnectionAsync(string token, CancellationToken ct)
        {
            try
            {
                var (sessionClient, sessionStream) =
                    await DialAsync(_serverHost, _serverPort, ct).ConfigureAwait(false);

                byte[] header = Encoding.UTF8.GetBytes("SESSION|" + token + "\n");
                // Written directly, because WriteLineAsync only targets the control stream.
                await sessionStream.WriteAsync(header, 0, header.Length, ct).ConfigureAwait(false);
                await sessionStream.FlushAsync(ct).ConfigureAwait(false);

                Log("Session connection established.");
                OnIncomingSession?.Invoke(sessionClient, sessionStream);
            }
            catch (Exception ex)
            {
                Log("Could not open the session connection: " + ex.Message);
            }
        }

        private async Task SafePingAsync()
        {
            // Exceptions are swallowed because the timer callback has no caller to observe them.
            try { await WriteLineAsync("PING", CancellationToken.None).ConfigureAwait(false); }
            catch { /* dead socket; the pump notices separately */ }
        }

        /// TLS when the config asks for it; the server certificate is checked by ValidateCert.
        internal static async Task<(TcpClient, Stream)> DialAsync(string host, int port, CancellationToken ct)
        {
            // The client is created outside the try, so the catch can close it on any connect or
            // TLS failure before rethrowing. On success the caller receives both objects.
            TcpClient client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port, ct);
                Stream stream = client.GetStream();

                // Config is read on every dial.
                var config = ClientConfig.Current;
                if (config.UseTls)
                {
                    // With leaveInnerStreamOpen set to false, disposing the SslStream also
                    // disposes the network stream beneath it.
                    var ssl = new SslStream(stream, false, ValidateCert);
                    // When no thumbprint is pinned, the certificate's name is checked against this
                    // host string, and a mismatch shows up in SslPolicyErrors.
                    await ssl.AuthenticateAsClientAsync(host);
                    stream = ssl;
                }
                return (client, stream);
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        /// <summary>
        /// With a pinned thumbprint configured, only a certificate with that exact thumbprint
        /// passes, whatever chain or name errors are reported. Without one, standard validation
        /// must report no errors.
        /// </summary>
        private static bool ValidateCert(object s, X509Certificate cert, X509Chain chain,
                                         SslPolicyErrors errors)
        {
            var cfg = ClientConfig.Current;
            if (cert == null) return false;
            if (!string.IsNullOrWhiteSpace(cfg.PinnedCertThumbprint))
            {
                var cert2 = new X509Certificate2(cert);
                // The compare ignores case, so the pin may be written in upper- or lower-case hex.
                return cert2.Thumbprint.Equals(cfg.PinnedCertThumbprint, StringComparison.OrdinalIgnoreCase);
            }
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Maps known refusal codes to readable text. Null means the connection ended, and unknown
        /// lines pass through unchanged.
        /// </summary>
        private static string DescribeError(string line) => line switch
        {
            "ERR|id-taken" => "another machine is already online with this id",
            "ERR|bad-proof" => "the relay rejected our identity proof",
            "ERR|id-key-mismatch" => "this device's id does not match its key (reinstall may be needed)",
            null => "the relay disconnected",
            _ => line
        };

        private async Task WriteLineAsync(string text, CancellationToken ct)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\n");
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                Stream s = _stream;
                // A null stream means the socket was closed, so the write is dropped without an
                // error.
                if (s == null) return;
                await s.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
                await s.FlushAsync(ct).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }

        /// <summary>
        /// Reads one byte at a time until \n, drops \r, and returns null when the stream is gone or
        /// the peer closes. Each byte is cast to a char, so bytes above 127 become single Latin-1
        /// characters and only ASCII text comes through unchanged. A line longer than 8192
        /// characters is returned cut at that length, and the rest is read as the next line.
        /// </summary>
        private async Task<string> ReadLineAsync(CancellationToken ct)
        {
            var sb = new StringBuilder();
            var one = new byte[1];
            while (sb.Length < 8192)
            {
                Stream s = _stream;
                if (s == null) return null;
                int n = await s.ReadAsync(one, 0, 1, ct).ConfigureAwait(false);
                if (n == 0) return null; // disconnected
                if (one[0] == '\n') break;
                if (one[0] != '\r') sb.Append((char)one[0]);
            }
            return sb.ToString();
        }

        private void SetState(State s, string text)
        {
            CurrentState = s;
            try { OnStateChanged?.Invoke(s, text); } catch { /* UI gone */ }
        }

        private void Log(string m) { try { OnLog?.Invoke(m); } catch { } }

        /// <summary>
        /// Nulling the fields makes later ReadLineAsync calls return null and WriteLineAsync calls
        /// do nothing.
        /// </summary>
        private void CloseSocket()
        {
            try { _stream?.Dispose(); } catch { }
            try { _client?.Close(); } catch { }
            _stream = null;
            _client = null;
        }

        /// <summary>
        /// The flag is set and the token cancelled before CloseSocket breaks the current read, so
        /// the loop exits instead of reconnecting.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            try { _cts?.Cancel(); } catch { }
            CloseSocket();
            try { _cts?.Dispose(); } catch { }
        }
    }
}
