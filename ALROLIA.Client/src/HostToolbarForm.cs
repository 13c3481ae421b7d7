/*
 * Builds a small topmost toolbar shown to the local user during a remote session. It shows the
 * partner's name and an elapsed-time clock, and offers chat, file sending, a voice toggle and a
 * disconnect button. User actions only raise events (SendChatRequested, SendFileRequested,
 * MicToggled, DisconnectRequested), and the owner does the work. The owner reports back through
 * AddChat and SetFileStatus, which may be called from any thread and are marshalled onto the UI
 * thread. EndSession stops the clock and closes the form, and the clock is disposed once the form
 * has closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ALROLIA.Client;

public class HostToolbarForm : Form
{
    private ListBox _chat;
    private TextBox _input;
    private Label _lblTimer;
    private Label _fileStatus;
    private Button _btnMic;
    private System.Windows.Forms.Timer _timer;
    /// <summary>
    /// The voice state is kept only here. The button flips it and reports the new value, so the
    /// first click raises MicToggled(true).
    /// </summary>
    private bool _micOn;

    private readonly string _partnerName;

    public event Action<string> SendChatRequested;
    public event Action SendFileRequested;
    public event Action<bool> MicToggled;
    public event Action DisconnectRequested;

    private readonly Color _accent = ColorTranslator.FromHtml("#448EE4");
    /// <summary>
    /// Taken when the form is constructed, so the clock counts from creation, not from when the
    /// form is first shown.
    /// </summary>
    private readonly DateTime _start = DateTime.Now;

    public HostToolbarForm(string partnerName)
    {
        _partnerName = partnerName;

        Text = "ALROLIA — Session";
        Size = new Size(320, 430);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        ShowInTaskbar = true;
        BackColor = Color.White;
        StartPosition = FormStartPosition.Manual;

        // Header bar
        var header = new Panel { Parent = this, Dock = DockStyle.Top, Height = 46, BackColor = _accent };
        new Label
        {
            Parent = header,
            Text = $"🔴  {partnerName}",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Location = new Point(10, 6),
            AutoSize = true
        };
        // Starts at 00:00 and is rewritten by the one-second timer set up below.
        _lblTimer = new Label
        {
            Parent = header,
            Text = "00:00",
            ForeColor = Color.White,
            Font = new Font("Consolas", 9),
            Location = new Point(12, 26),
            AutoSize = true
        };

        // Controls panel
        var ctrlPanel = new Panel { Parent = this, Dock = DockStyle.Top, Height = 42, BackColor = Color.White };

        // MakeBtn places both buttons at y 6 with height 30 inside the 42-pixel panel, leaving 6
        // pixels above and below. With x 8 and 136 and width 120, the gap between them is 8
        // pixels.
        var sendFileBtn = MakeBtn("📁  Send File", 8, ctrlPanel, 120);
        sendFileBtn.Click += (s, e) => SendFileRequested?.Invoke();

        _btnMic = MakeBtn("🎤  Voice: Off", 136, ctrlPanel, 120);
        _btnMic.Click += (s, e) =>
        {
            _micOn = !_micOn;
            _btnMic.Text = _micOn ? "🎙  Voice: On" : "🎤  Voice: Off";
            _btnMic.ForeColor = _micOn ? Color.SeaGreen : Color.Black;
            MicToggled?.Invoke(_micOn);
        };

        // Stays empty until SetFileStatus fills it.
        _fileStatus = new Label
        {
            Parent = this,
            Dock = DockStyle.Top,
            Height = 20,
            ForeColor = Color.DimGray,
            Font = new Font("Segoe UI", 8),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0)
        };

        // Disconnect button
        var discBtn = new Button
        {
            Parent = this,
            Dock = DockStyle.Bottom,
            Height = 38,
            Text = "Disconnect",
            BackColor = Color.Firebrick,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        discBtn.FlatAppearance.BorderSize = 0;
        // Disconnecting needs a Yes in the confirmation box. No leaves the session running and
        // raises nothing.
        discBtn.Click += (s, e) =>
        {
            var result = MessageBox.Show(this,
                $"Are you sure you want to disconnect from {_partnerName}?",
                "ALROLIA",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
                DisconnectRequested?.Invoke();
        };

        // Chat input
        var inputPanel = new Panel { Parent = this, Dock = DockStyle.Bottom, Height = 40, BackColor = Color.White };
        var sendBtn = new Button
        {
            Parent = inputPanel,
            Text = "Send",
            Dock = DockStyle.Right,
            Width = 60,
            FlatStyle = FlatStyle.Flat,
            BackColor = _accent,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        sendBtn.Click += (s, e) => DoSend();

        _input = new TextBox
        {
            Parent = inputPanel,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10),
            Margin = new Padding(4)
        };
        _input.KeyDown += (s, e) =>
        {
            // SuppressKeyPress keeps the Enter key from reaching the text box once the message has
            // been sent.
            if (e.KeyCode == Keys.Enter) { DoSend(); e.SuppressKeyPress = true; }
        };

        // Spacer
        new Label { Parent = this, Dock = DockStyle.Top, Height = 4, BackColor = Color.White };

        // Chat log
        _chat = new ListBox
        {
            Parent = this,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9),
            BackColor = Color.FromArgb(248, 249, 250)
        };
        // The fill docks last only from the front; further back, the panels above cover its first lines.
        _chat.BringToFront();

        // Session timer
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (s, e) =>
        {
            var elapsed = DateTime.Now - _start;
            // TotalMinutes is truncated rather than wrapped into hours. So 75 minutes 5 seconds
            // shows 75:05, and past 99 minutes the minute field grows to three digits.
            _lblTimer.Text = $"{(int)elapsed.TotalMinutes:D2}:{elapsed.Seconds:D2}";
        };
        _timer.Start();
        // The close box ends the toolbar without EndSession, so the timer is released here too.
        FormClosed += (s, e) => _timer.Dispose();

        // Position top-right
        Load += (s, e) =>
        {
            // Placed in Load, when the size is final, against the primary screen's working area,
            // which excludes the taskbar; Manual start position makes the form keep it. With a
            // right edge of 1920 and a width of 320, the left edge is 1584, which is 16 pixels in
            // from the edge and 90 pixels below the top.
            var wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 16, wa.Top + 90);
        };
    }

    private Button MakeBtn(string text, int x, Control parent, int w)
    {
        return new Button
        {
            Parent = parent,
            Text = text,
            Location = new Point(x, 6),
            Size = new Size(w, 30),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9),
            Cursor = Cursors.Hand
        };
    }

    private void DoSend()
    {
        // Whitespace-only input is dropped. Otherwise the line is echoed locally as "Me: ..."
        // before the event fires, and the box is cleared last.
        var msg = _input.Text.Trim();
        if (string.IsNullOrEmpty(msg)) return;
        AddChat("Me: " + msg);
        SendChatRequested?.Invoke(msg);
        _input.Clear();
    }

    public void AddChat(string line)
    {
        // IsDisposed is checked first because BeginInvoke on a disposed form throws. A call from a
        // worker thread posts itself back to the UI thread and returns at once.
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action<string>(AddChat), line); return; }
        _chat.Items.Add(line);
        // Setting TopIndex to the last item scrolls the log so that the newest line is visible.
        _chat.TopIndex = _chat.Items.Count - 1;
    }

    public void SetFileStatus(string text)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action<string>(SetFileStatus), text); return; }
        _fileStatus.Text = text;
    }

    public void EndSession()
    {
        // Stops the clock at once. Close raises FormClosed, which disposes the clock, and any
        // exception from Close is swallowed here.
        _timer?.Stop();
        if (!IsDisposed) try { Close(); } catch { }
    }
}
