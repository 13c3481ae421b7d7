using ALROLIA.Core;

namespace ALROLIA.Client;

/// <summary>
/// Unattended access, consent and crash-report choices, trusted devices and session history.
/// AppSettings are saved on OK only; Remove and Clear act on their own stores at once.
/// </summary>
public class SettingsForm : Form
{
    private readonly AppSettings _settings;

    internal readonly CheckBox chkUnattended, chkConsentForTrusted, chkCrashReports;
    internal readonly TextBox txtNewPassword, txtConfirmPassword;
    internal readonly Label lblRevealed;
    internal readonly ListView lstTrusted;
    internal readonly Button btnReveal, btnRemoveTrusted, btnClearHistory, btnOk;

    public SettingsForm()
    {
        _settings = AppSettings.Load() ?? new AppSettings();

        Text = "Deskbird — Settings";
        Icon = Program.LoadAppIcon();
        ClientSize = new Size(460, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);

        Heading("Unattended access", 12);
        chkUnattended = Check("Allow connections with a permanent password", 36, _settings.UnattendedAccessEnabled);
        Caption("New password", 66);
        txtNewPassword = new TextBox { Parent = this, Left = 150, Top = 63, Width = 280, PasswordChar = '●' };
        Caption("Confirm password", 96);
        txtConfirmPassword = new TextBox { Parent = this, Left = 150, Top = 93, Width = 280, PasswordChar = '●' };
        btnReveal = new Button { Parent = this, Text = "Reveal", Left = 20, Top = 124, Width = 90, FlatStyle = FlatStyle.Flat };
        btnReveal.Click += (s, e) => Reveal();
        lblRevealed = new Label { Parent = this, Left = 120, Top = 129, Width = 310, Font = new Font("Consolas", 10F) };

        Heading("Privacy", 162);
        chkConsentForTrusted = Check("Ask before every connection, even from trusted devices", 186,
            _settings.RequireConsentEvenForTrusted);
        chkCrashReports = Check("Send anonymous crash reports (from the next start)", 210,
            _settings.CrashReportingEnabled == true);

        Heading("Trusted devices", 244);
        lstTrusted = new ListView
        {
            Parent = this, Left = 20, Top = 268, Width = 410, Height = 130,
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false
        };
        lstTrusted.Columns.Add("Name", 150);
        lstTrusted.Columns.Add("Device id", 140);
        lstTrusted.Columns.Add("Last used", 110);
        LoadTrusted();
        btnRemoveTrusted = new Button { Parent = this, Text = "Remove", Left = 20, Top = 404, Width = 90, FlatStyle = FlatStyle.Flat };
        btnRemoveTrusted.Click += (s, e) =>
        {
            if (lstTrusted.SelectedItems.Count == 0) return;
            TrustedDevices.Remove((string)lstTrusted.SelectedItems[0].Tag);
            LoadTrusted();
        };

        btnClearHistory = new Button { Parent = this, Text = "Clear session history", Left = 20, Top = 446, Width = 170, FlatStyle = FlatStyle.Flat };
        btnClearHistory.Click += (s, e) =>
        {
            SessionHistory.Clear();
            btnClearHistory.Text = "History cleared";
        };

        btnOk = new Button
        {
            Parent = this, Text = "OK", Left = 264, Top = 476, Width = 80, Height = 30,
            BackColor = ColorTranslator.FromHtml("#448EE4"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
        };
        btnOk.Click += (s, e) => { if (Apply()) { DialogResult = DialogResult.OK; Close(); } };
        var btnCancel = new Button { Parent = this, Text = "Cancel", Left = 350, Top = 476, Width = 80, Height = 30, FlatStyle = FlatStyle.Flat };
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }

    /// <summary>
    /// Copies the dialog into the settings and saves them; false, with the reason shown and
    /// nothing saved, when a new password is refused.
    /// </summary>
    internal bool Apply()
    {
        string pwd = txtNewPassword.Text;
        if (pwd.Length > 0)
        {
            string? problem = PasswordHelper.ValidatePasswordStrength(pwd)
                ?? (pwd != txtConfirmPassword.Text ? "The two passwords do not match." : null);
            if (problem != null)
            {
                MessageBox.Show(this, problem, "Deskbird", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            _settings.HashedPassword = PasswordHelper.HashPassword(pwd);
            _settings.StorePlaintextForDisplay(pwd);
        }
        _settings.UnattendedAccessEnabled = chkUnattended.Checked;
        _settings.RequireConsentEvenForTrusted = chkConsentForTrusted.Checked;
        _settings.CrashReportingEnabled = chkCrashReports.Checked;
        _settings.Save();
        return true;
    }

    private void Reveal()
    {
        if (!_settings.IsConfigured)
        {
            MessageBox.Show(this, "No unattended password is set.", "Deskbird", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The prompt itself refuses a wrong password; only a right one comes back OK.
        using var prompt = new PasswordPromptForm(_settings.HashedPassword);
        if (prompt.ShowDialog(this) == DialogResult.OK)
            lblRevealed.Text = _settings.RevealPassword() ?? "(not stored on this computer)";
    }

    private void LoadTrusted()
    {
        lstTrusted.Items.Clear();
        foreach (var d in TrustedDevices.LoadAll())
        {
            var item = new ListViewItem(new[] { d.DisplayName, d.DeviceId, d.LastUsedUtc.ToLocalTime().ToString("g") }) { Tag = d.DeviceId };
            lstTrusted.Items.Add(item);
        }
    }

    private void Heading(string text, int top) => new Label
    {
        Parent = this, Text = text, Left = 18, Top = top, AutoSize = true,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = ColorTranslator.FromHtml("#448EE4")
    };

    private void Caption(string text, int top) => new Label { Parent = this, Text = text, Left = 20, Top = top, AutoSize = true };

    private CheckBox Check(string text, int top, bool value) =>
        new CheckBox { Parent = this, Text = text, Left = 20, Top = top, Width = 420, Checked = value };
}
