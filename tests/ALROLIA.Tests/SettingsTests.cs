/*
 * Drives the Settings dialog from the shared host window's header button and checks that saved
 * choices take effect for the next incoming viewer. OpenSettings clicks the button through UiLater
 * because that click returns only after the dialog closes. The returned IAsyncResult is kept so
 * that Ok can wait for the click to complete. Every OpenSettings must therefore be followed by an
 * Ok.
 */
using ALROLIA.Client;
using ALROLIA.Core;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>The Settings dialog as LoginForm's header button opens it.</summary>
public class SettingsTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public SettingsTests(HostFixture host) => _host = host;

    // The Settings button's click: it reloads settings and the Recent list after the dialog closes.
    private IAsyncResult _settingsClick;

    private SettingsForm OpenSettings()
    {
        // The button is found by its exact text, gear sign and two spaces included.
        _settingsClick = Harness.UiLater(() => Harness.FindButton(_host.Form, "⚙  Settings").PerformClick());
        return Harness.WaitForForm<SettingsForm>();
    }

    private void Ok(SettingsForm dialog)
    {
        // OK opens a message box when it refuses a password.
        Harness.UiLater(() => dialog.btnOk.PerformClick());
        Harness.WaitUntil(() => _settingsClick.IsCompleted, "the Settings click to finish");
    }

    /// <summary>
    /// Clicks the named button without waiting for the dialog to close. The caller's next Expect
    /// waits for the reply instead.
    /// </summary>
    private static void Allow(string button = "Allow Once")
    {
        var dialog = Harness.WaitForForm<ConsentDialog>();
        Harness.Ui(() => Harness.FindButton(dialog, button).PerformClick());
    }

    [Fact]
    public void UnattendedPassword_WeakIsRefused_StrongAuthenticatesViewers_AndRevealNeedsIt()
    {
        var dialog = OpenSettings();
        Harness.Ui(() =>
        {
            dialog.chkUnattended.Checked = true;
            dialog.txtNewPassword.Text = dialog.txtConfirmPassword.Text = "password";
        });
        // A common word is refused: a message box appears, the dialog stays open and nothing is
        // saved as configured.
        Harness.UiLater(() => dialog.btnOk.PerformClick());
        Harness.DismissMessageBox();
        Assert.True(Harness.IsOpen<SettingsForm>());
        // Load can return null when nothing has been saved yet, hence the default object.
        Assert.False((AppSettings.Load() ?? new AppSettings()).IsConfigured);

        Harness.Ui(() => dialog.txtNewPassword.Text = dialog.txtConfirmPassword.Text = "Blue!Harbor42");
        Ok(dialog);
        var saved = AppSettings.Load();
        Assert.True(saved.UnattendedAccessEnabled);
        // The stored value is a hash, so it is checked with VerifyPassword rather than compared as
        // text.
        Assert.True(PasswordHelper.VerifyPassword("Blue!Harbor42", saved.HashedPassword));

        // Taken at once: a viewer authenticates with it instead of the one-time password.
        using (var viewer = new FakeViewer().Connect())
        {
            Allow();
            viewer.Expect(PacketType.ConsentGranted);
            viewer.Send(PacketType.AuthenticationResponse, "Blue!Harbor42");
            viewer.Expect(PacketType.AccessGranted);
            Harness.WaitForForm<MainForm>();
            viewer.Send(PacketType.Disconnect, "");
            Harness.WaitUntil(() => Harness.Ui(() => _host.Form.Visible), "the main window");
        }

        dialog = OpenSettings();
        // Reveal asks for the password first. A wrong entry shows a message box and leaves the
        // label empty, while the right one shows the saved password.
        Harness.UiLater(() => dialog.btnReveal.PerformClick());
        var prompt = Harness.WaitForForm<PasswordPromptForm>();
        Harness.Ui(() => Harness.Field<TextBox>(prompt, "txtPwd").Text = "Wrong!Guess1");
        Harness.UiLater(() => Harness.FindButton(prompt, "OK").PerformClick());
        Harness.DismissMessageBox();
        Assert.Equal("", Harness.Ui(() => dialog.lblRevealed.Text));
        Harness.Ui(() => Harness.Field<TextBox>(prompt, "txtPwd").Text = "Blue!Harbor42");
        Harness.UiLater(() => Harness.FindButton(prompt, "OK").PerformClick());
        Harness.WaitUntil(() => Harness.Ui(() => dialog.lblRevealed.Text) == "Blue!Harbor42", "the revealed password");
        // Unticking the box and saving turns unattended access off again on the shared host.
        Harness.Ui(() => dialog.chkUnattended.Checked = false);
        Ok(dialog);
    }

    [Fact]
    public void TrustedDevices_AskEvenForTrustedAndRemove_BothBringTheDialogBack()
    {
        var device = new FakeViewer();
        // The device is trusted directly, without any earlier Allow + Trust.
        TrustedDevices.Add(device.DeviceId, "Workstation", device.PublicKey);

        var dialog = OpenSettings();
        // With consent required even for trusted devices, this trusted viewer still gets the
        // dialog.
        Harness.Ui(() => dialog.chkConsentForTrusted.Checked = true);
        Ok(dialog);
        using (var viewer = new FakeViewer(device).Connect())
        {
            Allow("Deny");
            viewer.Expect(PacketType.ConsentDenied);
        }

        dialog = OpenSettings();
        Harness.Ui(() =>
        {
            dialog.chkConsentForTrusted.Checked = false;
            // Each trusted row carries the device id in Tag and the device name as its text.
            var row = dialog.lstTrusted.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == device.DeviceId);
            Assert.Equal("Workstation", row.Text);
            row.Selected = true;
            dialog.btnRemoveTrusted.PerformClick();
        });
        Ok(dialog);
        Assert.False(TrustedDevices.IsTrusted(device.DeviceId));
        // Once removed, the device is unknown again and gets the dialog.
        using (var viewer = new FakeViewer(device).Connect())
        {
            Allow("Deny");
            viewer.Expect(PacketType.ConsentDenied);
        }
    }

    [Fact]
    public void ClearingHistory_EmptiesTheRecentList()
    {
        SessionHistory.Add(new SessionRecord { PartnerId = "123456789", PartnerName = "Old PC", Role = "Viewer", StartUtc = DateTime.UtcNow });
        var dialog = OpenSettings();
        Ok(dialog);
        // _recentList is the main window's private panel. After Ok, its controls' texts must
        // include the partner name.
        var recent = Harness.Ui(() => Harness.Field<Panel>(_host.Form, "_recentList"));
        Assert.Contains("Old PC", Harness.Ui(() => Harness.All(recent).Select(c => c.Text).ToList()));

        dialog = OpenSettings();
        Harness.Ui(() => dialog.btnClearHistory.PerformClick());
        Ok(dialog);
        // After the history is cleared, the panel holds a single control showing the empty-list
        // text.
        Assert.Equal("   No recent connections yet", Harness.Ui(() => recent.Controls.Cast<Control>().Single().Text));
    }
}
