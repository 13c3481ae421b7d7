/*
 * Shows a topmost prompt asking the local user whether a remote viewer, identified by a display
 * name and device ID, may take control of this computer. Each of the three buttons, and the
 * 30-second countdown, stores a ConsentResult in Result and then closes the form. Closing it any
 * other way leaves the default Deny. The form sets no DialogResult, so Result is the outcome to
 * read once it has closed.
 */
namespace ALROLIA.Client;

public class ConsentDialog : Form
{
    public enum ConsentResult
    {
        Allow,
        AllowAndTrust,
        Deny
    }

    /// <summary>
    /// Starts as Deny so that the close box, Alt+F4 or any other close not made by a button reports
    /// a refusal.
    /// </summary>
    public ConsentResult Result { get; private set; } = ConsentResult.Deny;

    public string ViewerDeviceId { get; }
    public string ViewerDisplayName { get; }

    private System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// Counts down once per timer tick. The caption first shows 29 after one second, and the 30th
    /// tick reaches 0 and denies.
    /// </summary>
    private int _secondsRemaining = 30;

    public ConsentDialog(string viewerDeviceId, string viewerDisplayName)
    {
        ViewerDeviceId = viewerDeviceId;
        ViewerDisplayName = viewerDisplayName;

        Text = "Incoming Connection Request";
        Icon = Program.LoadAppIcon();
        Size = new Size(480, 340);
        StartPosition = FormStartPosition.CenterScreen;
        // A fixed size and border keep the absolute pixel positions used by every control below
        // inside the visible area.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        BackColor = Color.White;

        // Logo
        var logo = new PictureBox
        {
            Parent = this,
            Image = Program.LoadAppLogo(40),
            Size = new Size(40, 40),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Top = 16,
            Left = 415
        };

        // Bring to front when shown (force user attention)
        Shown += (s, e) =>
        {
            // Activate pulls focus to the dialog once it is visible. The sound has its own try so
            // that a failure to play it cannot stop the prompt.
            Activate();
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        };

        var title = new Label
        {
            Parent = this,
            Text = "⚠️  Connection Request",
            Top = 20,
            Left = 25,
            AutoSize = true,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.DarkOrange
        };

        var sub = new Label
        {
            Parent = this,
            Text = "Someone wants to remotely control your computer.",
            Top = 60,
            Left = 25,
            AutoSize = true,
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.DimGray
        };

        // The name and device ID are shown exactly as the caller passed them, so the user can
        // compare them before choosing.
        var nickLbl = new Label
        {
            Parent = this,
            Text = "Name:    " + viewerDisplayName,
            Top = 95,
            Left = 25,
            AutoSize = true,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };

        var devLbl = new Label
        {
            Parent = this,
            Text = "Device:  " + viewerDeviceId,
            Top = 120,
            Left = 25,
            AutoSize = true,
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.Gray
        };

        var warnLbl = new Label
        {
            Parent = this,
            Text = "If you don't recognize this person, click DENY.",
            Top = 155,
            Left = 25,
            AutoSize = true,
            Font = new Font("Segoe UI", 9, FontStyle.Italic),
            ForeColor = Color.Firebrick
        };

        var denyBtn = new Button
        {
            Parent = this,
            Text = "Deny",
            Top = 200,
            Left = 25,
            Width = 130,
            Height = 40,
            BackColor = Color.Firebrick,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        // Each button records its choice and closes. OnFormClosing then stops the countdown, so a
        // later tick cannot overwrite the choice with Deny.
        denyBtn.Click += (s, e) => { Result = ConsentResult.Deny; Close(); };

        var allowOnceBtn = new Button
        {
            Parent = this,
            Text = "Allow Once",
            Top = 200,
            Left = 165,
            Width = 130,
            Height = 40,
            BackColor = Color.SeaGreen,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        allowOnceBtn.Click += (s, e) => { Result = ConsentResult.Allow; Close(); };

        var trustBtn = new Button
        {
            Parent = this,
            Text = "Allow + Trust",
            Top = 200,
            Left = 305,
            Width = 140,
            Height = 40,
            BackColor = ColorTranslator.FromHtml("#448EE4"),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        // AllowAndTrust differs from Allow only in the value returned; what trusting a device does
        // is up to whoever reads Result.
        trustBtn.Click += (s, e) => { Result = ConsentResult.AllowAndTrust; Close(); };

        var hint = new Label
        {
            Parent = this,
            Text = "“Allow + Trust” lets this device connect without asking next time.\nSession banner will still be visible.",
            Top = 250,
            Left = 25,
            AutoSize = true,
            Font = new Font("Segoe UI", 8),
            ForeColor = Color.Gray
        };

        // Auto-deny after 30 seconds
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (s, e) =>
        {
            _secondsRemaining--;
            Text = $"Connection Request — Auto-deny in {_secondsRemaining}s";
            if (_secondsRemaining <= 0)
            {
                // The timer is stopped before Close so that no further tick runs while the form is
                // closing.
                _timer.Stop();
                Result = ConsentResult.Deny;
                Close();
            }
        };
        _timer.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // This runs on every kind of close, so the countdown never outlives the dialog.
        _timer?.Stop();
        _timer?.Dispose();
        base.OnFormClosing(e);
    }
}
