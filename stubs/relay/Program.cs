// Stand-in for the company relay server (ClientConfig.ServerHost:ServerPort), which is not
// here: it serves the line protocol that RelayControlClient and NetworkManager speak, on
// 127.0.0.1, in plain TCP (client-config.json sets UseTls false). See README (stubs).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ALROLIA.Core;

namespace ALROLIA.RelayStub;

public sealed class Relay
{
    private static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(10);

    private TcpListener _listener;
    private int _port;
    private readonly ConcurrentDictionary<string, Stream> _hosts = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(TcpClient, Stream)>> _pending = new();

    public event Action<string> OnLog;

    /// <summary>The port given, or the one the system chose for 0; kept across Stop and Start.</summary>
    public int Port => _port;

    public Relay(int port) => _port = port;

    public static void Main(string[] args)
    {
        var relay = new Relay(args.Length > 0 ? int.Parse(args[0]) : 9000);
        relay.OnLog += m => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {m}");
        relay.Start();
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Log($"Listening on 127.0.0.1:{Port}");
        _ = AcceptLoopAsync();
    }

    public void Stop()
    {
        _listener.Stop();
        foreach (var h in _hosts.Values) try { h.Close(); } catch { }
        _hosts.Clear();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        var stream = client.GetStream();
        try
        {
            string line = await ReadLineAsync(stream);
            string[] parts = line?.Split('|') ?? new string[0];
            switch (parts.FirstOrDefault())
            {
                case "HOST" when parts.Length == 3:
                    await ServeHostAsync(client, stream, parts[1], parts[2]);
                    return;
                case "CONNECT" when parts.Length == 2:
                    await ServeViewerAsync(client, stream, parts[1]);
                    return;
                case "SESSION" when parts.Length == 2:
                    // The viewer's task owns this connection from here and pipes it.
                    if (_pending.TryRemove(parts[1], out var waiting))
                    {
                        Log("Host opened the session connection.");
                        waiting.TrySetResult((client, stream));
                        return;
                    }
                    Log("SESSION with an unknown token.");
                    break;
                default:
                    Log("Unknown first line: " + line);
                    break;
            }
        }
        catch (Exception ex) { Log("Connection error: " + ex.Message); }
        client.Close();
    }

    private async Task ServeHostAsync(TcpClient client, Stream stream, string numericId, string spkiBase64)
    {
        byte[] nonce = DeviceIdentity.NewChallenge();
        await WriteLineAsync(stream, "CHALLENGE|" + Convert.ToBase64String(nonce));
        string proof = await ReadLineAsync(stream);
        byte[] signature = null;
        try { if (proof != null && proof.StartsWith("PROOF|")) signature = Convert.FromBase64String(proof.Substring(6)); }
        catch (FormatException) { }

        string refusal =
            !DeviceIdentity.Verify(spkiBase64, nonce, signature) ? "ERR|bad-proof" :
            DeviceIdentity.DeriveNumericId(Convert.FromBase64String(spkiBase64)) != numericId ? "ERR|id-key-mismatch" :
            !_hosts.TryAdd(numericId, stream) ? "ERR|id-taken" : null;
        if (refusal != null)
        {
            Log($"Host {numericId} refused: {refusal}");
            await WriteLineAsync(stream, refusal);
            client.Close();
            return;
        }

        Log($"Host {numericId} registered.");
        await WriteLineAsync(stream, "OK|" + numericId);
        try
        {
            string line;
            while ((line = await ReadLineAsync(stream)) != null)
                if (line == "PING") await WriteLineAsync(stream, "PONG");
        }
        catch { }
        // Only this registration: after a restart the id may already belong to a new one.
        ((ICollection<KeyValuePair<string, Stream>>)_hosts).Remove(new KeyValuePair<string, Stream>(numericId, stream));
        Log($"Host {numericId} went offline.");
        client.Close();
    }

    private async Task ServeViewerAsync(TcpClient client, Stream stream, string numericId)
    {
        if (!_hosts.TryGetValue(numericId, out var control))
        {
            Log($"CONNECT to {numericId}: offline.");
            await WriteLineAsync(stream, "ERR|offline");
            client.Close();
            return;
        }

        string token = Guid.NewGuid().ToString("N");
        var waiting = new TaskCompletionSource<(TcpClient, Stream)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[token] = waiting;
        Log($"CONNECT to {numericId}: sending INCOMING.");
        await WriteLineAsync(control, "INCOMING|" + token);

        if (await Task.WhenAny(waiting.Task, Task.Delay(HostTimeout)) != waiting.Task)
        {
            _pending.TryRemove(token, out _);
            Log($"CONNECT to {numericId}: host timed out.");
            await WriteLineAsync(stream, "ERR|host-timeout");
            client.Close();
            return;
        }

        var (hostClient, hostStream) = waiting.Task.Result;
        await WriteLineAsync(stream, "OK");
        Log($"Session with {numericId} started; piping.");
        // Either side closing ends both.
        await Task.WhenAny(stream.CopyToAsync(hostStream), hostStream.CopyToAsync(stream));
        client.Close();
        hostClient.Close();
        Log($"Session with {numericId} ended.");
    }

    // Per control connection, lines are written from one task at a time except INCOMING, which
    // is a single write.
    private static async Task WriteLineAsync(Stream s, string line)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        await s.WriteAsync(bytes, 0, bytes.Length);
    }

    // Byte at a time, so nothing past the newline is taken from what gets piped.
    private static async Task<string> ReadLineAsync(Stream s)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (sb.Length < 8192)
        {
            if (await s.ReadAsync(one, 0, 1) == 0) return null;
            if (one[0] == '\n') break;
            if (one[0] != '\r') sb.Append((char)one[0]);
        }
        return sb.ToString();
    }

    private void Log(string m) => OnLog?.Invoke(m);
}
