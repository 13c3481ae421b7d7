/*
 * Shows a dialog in which the user types a password that is checked against a stored hash with
 * PasswordHelper.VerifyPassword. Only a matching entry is stored in EnteredPassword and closes the
 * dialog with DialogResult.OK. A mismatch shows a warning and leaves the dialog open. Cancel or
 * Escape closes it with DialogResult.Cancel and leaves EnteredPassword null.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ALROLIA.Core;

namespace ALROLIA.Client;

/// <summary>
/// A password dialog that verifies the entry against a stored hash before
/// accepting it.
/// </summary>
public class PasswordPromptForm : Form
{
    private readonly TextBox        txtPwd;
    /// <summary>
    /// Hash supplied by the caller; each OK click compares the typed text against it, and nothing
    /// in the form changes it.
    /// </summary>
    private readonly string         _hashedExpected;
    /// <summary>
    /// Set only after a successful check, so callers should read it only when the dialog returned
    /// OK.
    /// </summary>
    public  string? EnteredPassword { get; private set; }

    public PasswordPromptForm(string hashedExpected)
    {
        _hashedExpected = hashedExpected;
        Text            = "Confirm Identity";
        Size            = new Size(380, 180);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = MinimizeBox = false;
        BackColor       = Color.White;

        Controls.Add(new Label
        {
            Text = "Enter your password to reveal:", Top = 20, Left = 20,
            AutoSize = true, Font = new Font("Segoe UI", 10F)
        });
        txtPwd = new TextBox
        {
            Top = 50, Left = 20, Width = 320,
            Font = new Font("Segoe UI", 11F), PasswordChar = '●'
        };
        Controls.Add(txtPwd);

        var btnOk = new Button
        {
            Text = "OK", Top = 95, Left = 180, Width = 75, Height = 32,
            BackColor = ColorTranslator.FromHtml("#448EE4"), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        // On a mismatch the typed text stays in the box so the user can retry, and nothing limits
        // the number of attempts.
        btnOk.Click += (_, _) =>
        {
            if (PasswordHelper.VerifyPassword(txtPwd.Text, _hashedExpected))
            {
                EnteredPassword = txtPwd.Text;
                DialogResult    = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show("Incorrect password.", "ALROLIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        // With AcceptButton set, pressing Enter in the text box runs the same verification as
        // clicking OK.
        AcceptButton = btnOk;
        Controls.Add(btnOk);

        var btnCancel = new Button
        {
            Text = "Cancel", Top = 95, Left = 265, Width = 75, Height = 32,
            FlatStyle = FlatStyle.Flat
        };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        CancelButton = btnCancel;
        Controls.Add(btnCancel);
    }
}
