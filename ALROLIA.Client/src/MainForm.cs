using ALROLIA.Core;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ALROLIA.Client;

/// <summary>
/// One session over a NetworkManager, for both roles. The viewer connects, authenticates and
/// shows the remote screen in this window; the host has no window of its own, only the
/// HostToolbarForm, which both roles use for chat, files, voice and disconnect.
/// </summary>
public class MainForm : Form
{
    // ScreenCapturer's grid: 4×4 tiles in row-major order, the last row and column taking the
    // remainder.
    private const int TileGrid = 4;
    private const int FileChunkSize = 64 * 1024;

    private readonly bool _isHost;
    private readonly AppSettings _settings;
    private readonly string _partnerDeviceId;
    private readonly string _partnerId;
    private readonly string _password;
    private string _partnerName;

    private NetworkManager _nm;
    private HostToolbarForm? _toolbar;
    private bool _sessionStarted;
    private bool _ended;
    private DateTime _startUtc;

    // Viewer: the remote screen, drawn scaled into _view.
    private readonly ScreenView? _view;
    private readonly Label? _lblStatus;
    private readonly ComboBox? _monitorPicker;
    private List<MonitorInfo> _monitors = new();
    private readonly object _canvasLock = new();
    private Bitmap? _canvas;
    private IVideoDecoder? _decoder;

    // Host: capture, pacing and input.
    private IScreenCapturer? _capturer;
    private readonly object _captureLock = new();
    private readonly AdaptiveBitrateController _bitrate = new();

    // Sound, voice and clipboard (both roles).
    private AudioCapturer? _audioCapturer;
    private AudioPlayer? _audioPlayer;
    private readonly VoiceCapturer _voice = new();
    private VoicePlayer? _voicePlayer;
    private ClipboardMonitor? _clipboard;
    private string? _lastRemoteClipboard;

    // Files: one outgoing and one incoming transfer at a time.
    private string? _outgoingName;
    private FileStream? _incoming;
    private string? _incomingPath;
    private long _incomingSize, _incomingDone;

    public MainForm(bool isHost, NetworkManager? hostNm, AppSettings settings, string partnerDisplayName,
                    string partnerDeviceId, string partnerId, string password)
    {
        _isHost = isHost;
        _settings = settings;
        _partnerName = partnerDisplayName;
        _partnerDeviceId = partnerDeviceId;
        _partnerId = partnerId;
        _password = password;
        _nm = hostNm ?? new NetworkManager();
        _nm.OnLogMessage += Log;
        _nm.OnPacketReceived += OnPacket;
        _nm.OnVideoFrameReceived += OnFullFrame;
        _nm.OnDisconnected += () => UiInvoke(() => EndSession(notifyPartner: false));
        _voice.OnLog += Log;
        _voice.OnVoiceEncoded += frame => Send(PacketType.VoiceFrame, frame);

        Icon = Program.LoadAppIcon();
        if (isHost)
        {
            // The toolbar is the host's whole face; this form only owns the session, out of sight.
            Text = "Deskbird — Host session";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(-32000, -32000, 1, 1);
            Load += (s, e) => StartHostSession();
        }
        else
        {
            Text = "Deskbird — " + partnerDisplayName;
            ClientSize = new Size(1024, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black;

            var strip = new Panel { Parent = this, Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(248, 249, 251) };
            _lblStatus = new Label
            {
                Parent = strip, AutoSize = true, Location = new Point(10, 7),
                Text = "Connecting to " + partnerDisplayName + "…", ForeColor = Color.DimGray
            };
            _monitorPicker = new ComboBox
            {
                Parent = strip, DropDownStyle = ComboBoxStyle.DropDownList, Width = 220,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = false
            };
            _monitorPicker.Location = new Point(strip.Width - _monitorPicker.Width - 8, 4);
            _monitorPicker.SelectionChangeCommitted += (s, e) =>
            {
                Send(PacketType.MonitorSelect, Encoding.UTF8.GetBytes(_monitors[_monitorPicker.SelectedIndex].Index.ToString()));
                _view!.Focus();
            };

            _view = new ScreenView { Parent = this, Dock = DockStyle.Fill };
            _view.BringToFront();
            _view.Paint += PaintView;
            _view.MouseMove += (s, e) => SendMouse("MOVE", e.Location, "");
            _view.MouseDown += (s, e) => { _view.Focus(); SendMouse("DOWN", e.Location, e.Button.ToString()); };
            _view.MouseUp += (s, e) => SendMouse("UP", e.Location, e.Button.ToString());
            _view.MouseWheel += (s, e) => SendMouse("WHEEL", e.Location, e.Delta.ToString());
            _view.KeyDown += (s, e) => { SendKey("DOWN", e.KeyCode); e.Handled = true; };
            _view.KeyUp += (s, e) => { SendKey("UP", e.KeyCode); e.Handled = true; };
            Shown += async (s, e) => await ConnectAsViewerAsync();
        }

        FormClosing += (s, e) => EndSession(notifyPartner: true);
    }

    // ---------------- start ----------------

    private async Task ConnectAsViewerAsync()
    {
        var cfg = ClientConfig.Current;
        try
        {
            await _nm.ConnectToHostAsync(cfg.ServerHost, cfg.ServerPort, _partnerId);
        }
        catch (Exception ex)
        {
            Fail("Could not connect: " + ex.Message);
            return;
        }
        if (!await _nm.WaitForHandshakeAsync())
        {
            Fail("The partner did not complete the secure handshake.");
            return;
        }

        // LoginForm on the host binds the key to this id, so it is the full DeviceId.
        SetStatus("Waiting for the partner to accept…");
        Send(PacketType.ConnectionRequest, Encoding.UTF8.GetBytes(
            DeviceIdentity.DeviceId + "|" + _settings.LastUsedDisplayName + "|" + DeviceIdentity.PublicKeyBase64));
    }

    private void StartHostSession()
    {
        lock (_captureLock) { _capturer = ScreenCapturerFactory.Create(Log); }
        StartSessionCommon();
        _nm.StartPingTimer();

        Send(PacketType.MonitorList, Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(Monitors.All(), new JsonSerializerOptions { IncludeFields = true })));
        AnnounceCodec();

        _audioCapturer = new AudioCapturer();
        _audioCapturer.OnLog += Log;
        _audioCapturer.OnAudioEncoded += frame => Send(PacketType.AudioFrame, frame);
        _audioCapturer.Start();

        _ = Task.Run(CaptureLoopAsync);
    }

    private void StartViewerSession(string hostMachineName)
    {
        _partnerName = hostMachineName;
        Text = "Deskbird — " + hostMachineName;
        SetStatus("Connected to " + hostMachineName);
        StartSessionCommon();
        _audioPlayer = new AudioPlayer();
        _audioPlayer.OnLog += Log;
        _audioPlayer.Start();
    }

    /// <summary>What both roles start once access is granted: the toolbar and the clipboard.</summary>
    private void StartSessionCommon()
    {
        _sessionStarted = true;
        _startUtc = DateTime.UtcNow;

        _toolbar = new HostToolbarForm(_partnerName);
        _toolbar.SendChatRequested += text => Send(PacketType.ChatMessage, Encoding.UTF8.GetBytes(text));
        _toolbar.SendFileRequested += PickAndSendFile;
        _toolbar.MicToggled += on =>
        {
            if (!on) _voice.Stop();
            else if (!_voice.Start()) _toolbar.SetFileStatus("No microphone could be opened.");
        };
        _toolbar.DisconnectRequested += () => EndSession(notifyPartner: true);
        _toolbar.FormClosed += (s, e) => EndSession(notifyPartner: true);
        _toolbar.Show();

        try
        {
            _clipboard = new ClipboardMonitor();
            _clipboard.OnClipboardChanged += OnLocalClipboardChanged;
        }
        catch (Exception ex)
        {
            // No clipboard listener on this system: text from the partner still lands here.
            Log("Clipboard monitor unavailable: " + ex.Message);
        }
    }

    private void AnnounceCodec()
    {
        Rectangle bounds;
        lock (_captureLock) { bounds = _capturer?.CaptureBounds ?? Rectangle.Empty; }
        // ScreenCapturer's frames and tiles are JPEG.
        Send(PacketType.VideoCodecInfo, Encoding.UTF8.GetBytes($"JPEG|{bounds.Width}|{bounds.Height}"));
    }

    // ---------------- host: capture ----------------

    private async Task CaptureLoopAsync()
    {
        while (!_ended)
        {
            try
            {
                _bitrate.Adjust(_nm.Stats);
                byte[]? frame = null;
                List<byte[]>? tiles;
                lock (_captureLock)
                {
                    if (_capturer == null) return;
                    _capturer.CompressionQuality = _bitrate.CurrentQuality;
                    // Null means no reference frame (first tick, new monitor, new size): send a
                    // whole one.
                    tiles = _capturer.GetChangedChunks();
                    if (tiles == null) frame = _capturer.GetScreenBytes();
                }
                if (frame != null) await _nm.SendVideoPacketAsync(frame);
                foreach (var tile in tiles ?? new List<byte[]>())
                    await _nm.SendPacketAsync(new Packet(PacketType.ScreenChunk, tile));
            }
            catch (Exception ex) { Log("Capture failed: " + ex.Message); }
            await Task.Delay(1000 / Math.Max(1, _bitrate.CurrentFps));
        }
    }

    // ---------------- packets ----------------

    /// <summary>Runs on the receive loop, one packet at a time in arrival order.</summary>
    private void OnPacket(Packet packet)
    {
        try
        {
            string text() => Encoding.UTF8.GetString(packet.Data);
            switch (packet.Type)
            {
                // Viewer: the host's side of the flow in LoginForm.
                case PacketType.TrustChallenge:
                    Send(PacketType.TrustProof, DeviceIdentity.Sign(packet.Data));
                    break;
                case PacketType.ConsentGranted:
                    SetStatus("Accepted — checking the password…");
                    Send(PacketType.AuthenticationResponse, Encoding.UTF8.GetBytes(_password));
                    break;
                case PacketType.ConsentDenied:
                case PacketType.AccessDenied:
                    string reason = text();
                    UiInvoke(() => Fail(DescribeRefusal(reason)));
                    break;
                case PacketType.AccessGranted:
                    string machine = text();
                    UiInvoke(() => StartViewerSession(machine));
                    break;
                case PacketType.VideoCodecInfo:
                    string[] codec = text().Split('|');
                    var decoder = VideoEncoderFactory.CreateDecoder(codec[0], int.Parse(codec[1]), int.Parse(codec[2]), Log);
                    Interlocked.Exchange(ref _decoder, decoder)?.Dispose();
                    break;
                case PacketType.ScreenData:
                    OnFullFrame(packet.Data);
                    break;
                case PacketType.ScreenChunk:
                    OnTile(packet.Data);
                    break;
                case PacketType.MonitorList:
                    var monitors = JsonSerializer.Deserialize<List<MonitorInfo>>(text(), new JsonSerializerOptions { IncludeFields = true });
                    UiInvoke(() => ShowMonitorChoice(monitors));
                    break;
                case PacketType.AudioFrame:
                    _audioPlayer?.Play(packet.Data);
                    break;

                // Host: the viewer's input and choices.
                case PacketType.MouseInput:
                    ApplyMouse(text());
                    break;
                case PacketType.KeyInput:
                    ApplyKey(text());
                    break;
                case PacketType.MonitorSelect:
                    lock (_captureLock) { _capturer?.SetMonitor(int.Parse(text())); }
                    AnnounceCodec();
                    break;

                // Both.
                case PacketType.ChatMessage:
                    _toolbar?.AddChat(_partnerName + ": " + text());
                    break;
                case PacketType.ClipboardText:
                    string clip = text();
                    UiInvoke(() => { _lastRemoteClipboard = clip; Clipboard.SetText(clip); });
                    break;
                case PacketType.VoiceFrame:
                    if (_voicePlayer == null)
                    {
                        _voicePlayer = new VoicePlayer();
                        if (!_voicePlayer.Start()) Log("Voice playback unavailable.");
                    }
                    _voicePlayer.Play(packet.Data);
                    break;
                case PacketType.FileMetadata:
                case PacketType.FileChunk:
                case PacketType.FileTransferComplete:
                case PacketType.FileTransferCancel:
                case PacketType.FileTransferAck:
                    OnFilePacket(packet);
                    break;
                case PacketType.Disconnect:
                    UiInvoke(() => EndSession(notifyPartner: false));
                    break;
            }
        }
        catch (Exception ex) { Log($"Bad {packet.Type} packet: {ex.Message}"); }
    }

    internal static string DescribeRefusal(string reason)
    {
        string[] p = reason.Split('|');
        return p[0] switch
        {
            "LOCKED" => $"Too many failed attempts. This computer is locked out for {p[1]} minute(s).",
            "DENIED" => $"Wrong password. {p[1]} attempt(s) left.",
            _ => "The partner refused the connection.",
        };
    }

    // ---------------- viewer: screen ----------------

    private void OnFullFrame(byte[] data)
    {
        var bmp = _decoder?.DecodeFrame(data);
        if (bmp == null) return;
        lock (_canvasLock)
        {
            _canvas?.Dispose();
            _canvas = bmp;
        }
        UiInvoke(() => _view?.Invalidate());
    }

    private void OnTile(byte[] data)
    {
        if (data.Length < 2) return;
        using var tile = _decoder?.DecodeFrame(data.Skip(1).ToArray());
        if (tile == null) return;
        lock (_canvasLock)
        {
            if (_canvas == null) return;
            var at = TileOrigin(data[0], _canvas.Size);
            using var g = Graphics.FromImage(_canvas);
            g.DrawImage(tile, at.X, at.Y, tile.Width, tile.Height);
        }
        UiInvoke(() => _view?.Invalidate());
    }

    /// <summary>Where ScreenCapturer cut tile <paramref name="index"/> from a frame of this size.</summary>
    internal static Point TileOrigin(int index, Size frame) =>
        new Point(index % TileGrid * (frame.Width / TileGrid), index / TileGrid * (frame.Height / TileGrid));

    /// <summary>The remote frame scaled to fit the view, aspect kept, centred.</summary>
    internal static Rectangle FitRect(Size view, Size remote)
    {
        if (remote.Width <= 0 || remote.Height <= 0) return Rectangle.Empty;
        double scale = Math.Min(view.Width / (double)remote.Width, view.Height / (double)remote.Height);
        int w = (int)(remote.Width * scale), h = (int)(remote.Height * scale);
        return new Rectangle((view.Width - w) / 2, (view.Height - h) / 2, w, h);
    }

    /// <summary>A point in the view as a pixel of the remote frame, kept inside it.</summary>
    internal static Point ToRemote(Point local, Size view, Size remote)
    {
        var fit = FitRect(view, remote);
        if (fit.Width == 0 || fit.Height == 0) return Point.Empty;
        int x = (int)((local.X - fit.X) * (double)remote.Width / fit.Width);
        int y = (int)((local.Y - fit.Y) * (double)remote.Height / fit.Height);
        return new Point(Math.Max(0, Math.Min(remote.Width - 1, x)), Math.Max(0, Math.Min(remote.Height - 1, y)));
    }

    private void PaintView(object? sender, PaintEventArgs e)
    {
        lock (_canvasLock)
        {
            if (_canvas == null)
            {
                TextRenderer.DrawText(e.Graphics, _sessionStarted ? "Waiting for the partner's screen…" : "",
                    Font, _view!.ClientRectangle, Color.Gray);
                return;
            }
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            e.Graphics.DrawImage(_canvas, FitRect(_view!.ClientSize, _canvas.Size));
        }
    }

    private void ShowMonitorChoice(List<MonitorInfo> monitors)
    {
        if (_monitorPicker == null || monitors.Count < 2) return;
        _monitors = monitors;
        _monitorPicker.Items.Clear();
        foreach (var m in monitors)
            _monitorPicker.Items.Add($"Monitor {m.Index + 1}: {m.Width}×{m.Height}{(m.IsPrimary ? " (primary)" : "")}");
        _monitorPicker.SelectedIndex = Math.Max(0, monitors.FindIndex(m => m.IsPrimary));
        _monitorPicker.Visible = true;
    }

    // ---------------- input ----------------

    private void SendMouse(string kind, Point local, string arg)
    {
        Size remote;
        lock (_canvasLock)
        {
            if (!_sessionStarted || _canvas == null) return;
            remote = _canvas.Size;
        }
        var p = ToRemote(local, _view!.ClientSize, remote);
        Send(PacketType.MouseInput, Encoding.UTF8.GetBytes($"{kind}|{p.X}|{p.Y}|{arg}"));
    }

    private void SendKey(string kind, Keys key)
    {
        if (_sessionStarted) Send(PacketType.KeyInput, Encoding.UTF8.GetBytes($"{kind}|{(int)key}"));
    }

    private const uint MOUSEEVENTF_LEFTDOWN = 0x02, MOUSEEVENTF_LEFTUP = 0x04;
    private const uint MOUSEEVENTF_RIGHTDOWN = 0x08, MOUSEEVENTF_RIGHTUP = 0x10;
    private const uint MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint KEYEVENTF_KEYUP = 0x02;

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);
    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>
    /// The mouse_event flags and data for one MouseInput; zero flags for a plain move.
    /// </summary>
    internal static (uint Flags, int Data) MouseEventFor(string kind, string arg) => (kind, arg) switch
    {
        ("DOWN", "Left") => (MOUSEEVENTF_LEFTDOWN, 0),
        ("UP", "Left") => (MOUSEEVENTF_LEFTUP, 0),
        ("DOWN", "Right") => (MOUSEEVENTF_RIGHTDOWN, 0),
        ("UP", "Right") => (MOUSEEVENTF_RIGHTUP, 0),
        ("DOWN", "Middle") => (MOUSEEVENTF_MIDDLEDOWN, 0),
        ("UP", "Middle") => (MOUSEEVENTF_MIDDLEUP, 0),
        ("WHEEL", _) => (MOUSEEVENTF_WHEEL, int.Parse(arg)),
        _ => (0u, 0),
    };

    private void ApplyMouse(string input)
    {
        string[] p = input.Split('|');
        Rectangle bounds;
        lock (_captureLock) { bounds = _capturer?.CaptureBounds ?? Rectangle.Empty; }
        // Positions are pixels of the captured monitor; the desktop places that monitor here.
        SetCursorPos(bounds.X + int.Parse(p[1]), bounds.Y + int.Parse(p[2]));
        var (flags, data) = MouseEventFor(p[0], p[3]);
        if (flags != 0) mouse_event(flags, 0, 0, data, UIntPtr.Zero);
    }

    private static void ApplyKey(string input)
    {
        string[] p = input.Split('|');
        keybd_event((byte)int.Parse(p[1]), 0, p[0] == "UP" ? KEYEVENTF_KEYUP : 0, UIntPtr.Zero);
    }

    // ---------------- clipboard ----------------

    private void OnLocalClipboardChanged()
    {
        if (!Clipboard.ContainsText()) return;
        string text = Clipboard.GetText();
        // Text we just put there for the partner is not sent back.
        if (text == _lastRemoteClipboard) return;
        Send(PacketType.ClipboardText, Encoding.UTF8.GetBytes(text));
    }

    // ---------------- files ----------------

    private async void PickAndSendFile()
    {
        if (_outgoingName != null)
        {
            _toolbar?.SetFileStatus("Wait until " + _outgoingName + " has been sent.");
            return;
        }
        using var dlg = new OpenFileDialog { Title = "Send a file to " + _partnerName };
        if (dlg.ShowDialog(_toolbar) != DialogResult.OK) return;
        await SendFileAsync(dlg.FileName);
    }

    /// <summary>
    /// FileMetadata ("size|name"), the content as gzip-compressed FileChunks, then
    /// FileTransferComplete; the partner's FileTransferAck marks it sent.
    /// </summary>
    internal async Task SendFileAsync(string path)
    {
        string name = Path.GetFileName(path);
        _outgoingName = name;
        try
        {
            using var fs = File.OpenRead(path);
            long size = fs.Length, done = 0;
            if (!await _nm.SendPacketAsync(new Packet(PacketType.FileMetadata, Encoding.UTF8.GetBytes($"{size}|{name}"))))
                throw new IOException("the connection is closed");
            var buffer = new byte[FileChunkSize];
            int n;
            while ((n = await fs.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                // A session that ended meanwhile has already told the partner to drop the file.
                if (_ended) return;
                byte[] chunk = CompressionHelper.Compress(buffer.Take(n).ToArray());
                if (!await _nm.SendPacketAsync(new Packet(PacketType.FileChunk, chunk)))
                    throw new IOException("the connection is closed");
                done += n;
                _toolbar?.SetFileStatus($"Sending {name}: {Percent(done, size)}%");
            }
            await _nm.SendPacketAsync(new Packet(PacketType.FileTransferComplete, Array.Empty<byte>()));
            _toolbar?.SetFileStatus($"Sending {name}: waiting for {_partnerName}…");
        }
        catch (Exception ex)
        {
            _outgoingName = null;
            _toolbar?.SetFileStatus($"Could not send {name}: {ex.Message}");
            Send(PacketType.FileTransferCancel, Array.Empty<byte>());
        }
    }

    private void OnFilePacket(Packet packet)
    {
        switch (packet.Type)
        {
            case PacketType.FileMetadata:
                string[] meta = Encoding.UTF8.GetString(packet.Data).Split(new[] { '|' }, 2);
                DropIncoming();
                _incomingSize = long.Parse(meta[0]);
                _incomingDone = 0;
                _incomingPath = UniqueDownloadPath(DownloadsFolder(), meta[1]);
                _incoming = new FileStream(_incomingPath, FileMode.CreateNew);
                _toolbar?.SetFileStatus("Receiving " + Path.GetFileName(_incomingPath) + "…");
                break;
            case PacketType.FileChunk when _incoming != null:
                byte[] data = CompressionHelper.Decompress(packet.Data);
                _incoming.Write(data, 0, data.Length);
                _incomingDone += data.Length;
                _toolbar?.SetFileStatus($"Receiving {Path.GetFileName(_incomingPath)}: {Percent(_incomingDone, _incomingSize)}%");
                break;
            case PacketType.FileTransferComplete when _incoming != null:
                _incoming.Dispose();
                _incoming = null;
                string received = Path.GetFileName(_incomingPath);
                Send(PacketType.FileTransferAck, Array.Empty<byte>());
                _toolbar?.SetFileStatus("Received " + received + " (Downloads)");
                ToastNotification.Show("File received", received + " was saved in Downloads.",
                    ToastNotification.ToastType.Success, 5000);
                break;
            case PacketType.FileTransferCancel:
                if (_incoming != null) _toolbar?.SetFileStatus("The partner cancelled the file.");
                DropIncoming();
                break;
            case PacketType.FileTransferAck:
                _toolbar?.SetFileStatus("Sent " + _outgoingName);
                _outgoingName = null;
                break;
        }
    }

    /// <summary>Closes and deletes a file that did not arrive whole.</summary>
    private void DropIncoming()
    {
        if (_incoming == null) return;
        try { _incoming.Dispose(); File.Delete(_incomingPath!); } catch { }
        _incoming = null;
    }

    private static int Percent(long done, long size) => size <= 0 ? 100 : (int)(done * 100 / size);

    internal static string DownloadsFolder()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The sent name without any folder part, in <paramref name="dir"/>; a name that is taken
    /// gets " (n)" before its extension.
    /// </summary>
    internal static string UniqueDownloadPath(string dir, string sentName)
    {
        string name = Path.GetFileName(sentName.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(name)) name = "file";
        string path = Path.Combine(dir, name);
        for (int i = 1; File.Exists(path); i++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }

    // ---------------- end ----------------

    /// <summary>
    /// Ends the session once, whichever way it ends: the toolbar, this window, the partner's
    /// Disconnect or a dropped connection.
    /// </summary>
    private void EndSession(bool notifyPartner)
    {
        if (_ended) return;
        _ended = true;

        _voice.Stop();
        _audioCapturer?.Stop();
        _audioPlayer?.Stop();
        _voicePlayer?.Stop();
        try { _clipboard?.Dispose(); } catch { }

        // The partner is told before the connection closes, off the UI thread: a send begun on
        // this thread may need it to finish.
        var nm = _nm;
        bool cancelFile = notifyPartner && _outgoingName != null;
        _ = Task.Run(async () =>
        {
            if (cancelFile) await nm.SendPacketAsync(new Packet(PacketType.FileTransferCancel, Array.Empty<byte>()));
            if (notifyPartner) await nm.SendPacketAsync(new Packet(PacketType.Disconnect, Array.Empty<byte>()));
            nm.Close();
        });
        DropIncoming();
        lock (_captureLock) { _capturer?.Dispose(); _capturer = null; }
        _toolbar?.EndSession();

        if (_sessionStarted)
        {
            SessionHistory.Add(new SessionRecord
            {
                Role = _isHost ? "Host" : "Viewer",
                PartnerId = _isHost ? _partnerDeviceId : _partnerId,
                PartnerName = _partnerName,
                StartUtc = _startUtc,
                DurationSeconds = (DateTime.UtcNow - _startUtc).TotalSeconds
            });
        }
        if (!IsDisposed) BeginInvoke(new MethodInvoker(Close));
    }

    private void Fail(string message)
    {
        if (_ended) return;
        MessageBox.Show(this, message, "Deskbird", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        EndSession(notifyPartner: false);
    }

    // ---------------- helpers ----------------

    private void Send(PacketType type, byte[] data) => _ = _nm.SendPacketAsync(new Packet(type, data));

    private void SetStatus(string text) => UiInvoke(() => { if (_lblStatus != null) _lblStatus.Text = text; });

    private void UiInvoke(Action a)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }
        catch { }
    }

    private static void Log(string m) => LoginForm.LogLine("[session] " + m);

    /// <summary>The remote screen: double-buffered, and takes every key, arrows and Tab too.</summary>
    private sealed class ScreenView : Control
    {
        public ScreenView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.Black;
            TabStop = true;
        }

        protected override bool IsInputKey(Keys keyData) => true;
    }
}
