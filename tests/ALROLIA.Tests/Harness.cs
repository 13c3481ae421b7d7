using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using ALROLIA.Client;
using ALROLIA.Core;
using ALROLIA.RelayStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALROLIA.Tests;

/// <summary>
/// One relay stand-in and one UI thread for the whole run; ClientConfig points at the relay
/// through the client-config.json in application data, as a user's would.
/// </summary>
internal static class Harness
{
    public static readonly Relay Relay = new Relay(0);
    public static readonly string AppData =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA");
    private static Control _ui;

    static Harness()
    {
        Relay.Start();
        Directory.CreateDirectory(AppData);
        File.WriteAllText(Path.Combine(AppData, "client-config.json"),
            $"{{\"ServerHost\":\"127.0.0.1\",\"ServerPort\":{Relay.Port},\"UseTls\":false}}");
        ClientConfig.Reload();

        // The thread must not touch this class's statics while this constructor waits for it.
        var ready = new ManualResetEventSlim();
        Control ui = null;
        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            ToastNotification.InitUiThread();
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        _ui = ui;
    }

    public static T Ui<T>(Func<T> f) => (T)_ui.Invoke(f);
    public static void Ui(Action a) => _ui.Invoke(a);

    /// <summary>Starts work on the UI thread without waiting, for work that can open a modal dialog.</summary>
    public static IAsyncResult UiLater(Action a) => _ui.BeginInvoke(a);

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 30000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }

    }

    public static T WaitForForm<T>(Func<T, bool>? match = null) where T : Form
    {
        T found = null;
        WaitUntil(() => (found = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => match?.Invoke(f) ?? true))) != null,
            "a " + typeof(T).Name);
        return found;
    }

    public static bool IsOpen<T>() where T : Form => Ui(() => Application.OpenForms.OfType<T>().Any());

    /// <summary>Closes the message box that the UI is showing, once it shows one.</summary>
    public static void DismissMessageBox()
    {
        var box = WaitForForm<Form>(f => f.GetType().Name.Contains("MessageBox"));
        Ui(() => box.Close());
    }

    public static string Xdotool(string args, bool allowFailure = false)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = System.Diagnostics.Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        if (p.ExitCode != 0 && !allowFailure) throw new InvalidOperationException("xdotool " + args + " failed");
        return output;
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    public static void SetField(object o, string name, object value) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

    public static Button FindButton(Control root, string text) =>
        (Button)All(root).First(c => c is Button && c.Text == text);

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }
}

/// <summary>
/// The viewer's end of the wire, with a device key of its own: what MainForm sends, scripted
/// packet by packet.
/// </summary>
internal sealed class FakeViewer : IDisposable
{
    public readonly ECDsa Key;
    public readonly string PublicKey;
    public readonly string DeviceId;
    public readonly NetworkManager Net = new NetworkManager();
    private readonly BlockingCollection<Packet> _inbox = new BlockingCollection<Packet>();

    /// <summary>A new device, or the device of <paramref name="sameDevice"/> on a new connection.</summary>
    public FakeViewer(FakeViewer sameDevice = null)
    {
        Key = sameDevice?.Key ?? ECDsa.Create();
        PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
        DeviceId = DeviceIdentity.IdFromPublicKey(PublicKey);
        Net.OnPacketReceived += p => _inbox.Add(p);
    }

    /// <summary>Connects through the relay to this process's host and sends ConnectionRequest.</summary>
    public FakeViewer Connect(string name = "Tester")
    {
        Net.ConnectToHostAsync("127.0.0.1", Harness.Relay.Port, DeviceIdentity.NumericId).Wait();
        Assert.True(Net.WaitForHandshakeAsync().Result);
        Send(PacketType.ConnectionRequest, $"{DeviceId}|{name}|{PublicKey}");
        return this;
    }

    public void Send(PacketType type, string text) => Send(type, Encoding.UTF8.GetBytes(text));
    public void Send(PacketType type, byte[] data) => Assert.True(Net.SendPacketAsync(new Packet(type, data)).Result);

    /// <summary>The next packet of this type; others before it are passed over.</summary>
    public Packet Expect(PacketType type, int timeoutMs = 30000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (_inbox.TryTake(out var p, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (p.Type == type) return p;
        throw new TimeoutException("No " + type);
    }

    public string ExpectText(PacketType type) => Encoding.UTF8.GetString(Expect(type).Data);

    public void Dispose() => Net.Close();
}
