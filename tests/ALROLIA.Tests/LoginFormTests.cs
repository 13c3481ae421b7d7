/*
 * Drives the host's main window on the UI thread and a FakeViewer that reaches it through the
 * relay. A single HostFixture opens LoginForm once, and every test in the class shares that
 * window. Each test connects a viewer, answers the ConsentDialog by button text and then reads the
 * packets the host sends back. Tests change shared state such as SessionPassword.Current, trusted
 * devices and session history. Some tests set private fields through Harness.SetField to age a
 * timestamp instead of waiting in real time.
 */
using System.Text;
using ALROLIA.Client;
using ALROLIA.Core;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>The main window as Program opens it, registered with the relay stand-in.</summary>
public sealed class HostFixture : IDisposable
{
    public readonly LoginForm Form;

    public HostFixture()
    {
        // The form is built and shown inside the UI-thread delegate and returned from it. The
        // constructor then blocks until the status label reports registration, so no test starts
        // before the host is reachable.
        Form = Harness.Ui(() => { var f = new LoginForm(); f.Show(); return f; });
        Harness.WaitUntil(() => Status().Contains("Ready to connect"), "relay registration");
    }

    /// <summary>
    /// Reads the private lblStatus label by name on the UI thread. Tests poll this text to follow
    /// the relay's state.
    /// </summary>
    public string Status() => Harness.Ui(() => Harness.Field<Label>(Form, "lblStatus").Text);

    /// <summary>
    /// Closing the window after the class's tests have run ends the shared host.
    /// </summary>
    public void Dispose() => Harness.Ui(() => Form.Close());
}

/// <summary>The host's side: main window, relay status and LoginForm's incoming-session flow.</summary>
public class LoginFormTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public LoginFormTests(HostFixture host) => _host = host;

    /// <summary>
    /// Waits for the consent dialog, clicks the button with the given text and returns only once no
    /// ConsentDialog is open. The test's next expected packet therefore follows the answer.
    /// </summary>
    private static void Answer(string button)
    {
        var dialog = Harness.WaitForForm<ConsentDialog>();
        Harness.Ui(() => Harness.FindButton(dialog, button).PerformClick());
        Harness.WaitUntil(() => !Harness.IsOpen<ConsentDialog>(), "the dialog to close");
    }

    /// <summary>
    /// True when any open form has this title. Tests check the host's notification windows by their
    /// title alone.
    /// </summary>
    private static bool ToastShown(string title) =>
        Harness.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == title));

    [Fact]
    public void MainWindow_ShowsIdAndPassword_RegenerateRetiresTheOld_CopyPutsBothOnTheClipboard()
    {
        var form = _host.Form;
        Assert.Equal(DeviceIdentity.NumericIdPretty, Harness.Ui(() => Harness.Field<TextBox>(form, "txtMyID").Text));
        // The displayed password must equal SessionPassword.Current both before and after
        // regenerating, so the label follows the current value.
        string old = Harness.Ui(() => Harness.Field<Label>(form, "lblMyPasswordDisplay").Text);
        Assert.Equal(SessionPassword.Current, old);

        Harness.Ui(() => Harness.Field<Button>(form, "btnRegenPassword").PerformClick());
        string fresh = Harness.Ui(() => Harness.Field<Label>(form, "lblMyPasswordDisplay").Text);
        Assert.NotEqual(old, fresh);
        Assert.Equal(SessionPassword.Current, fresh);

        // The copy button is found by its text. The clipboard must then hold both the pretty id
        // and the new password.
        Harness.Ui(() => Harness.FindButton(form, "Copy ID and password").PerformClick());
        string copied = Harness.Ui(() => Clipboard.GetText());
        Assert.Contains(DeviceIdentity.NumericIdPretty, copied);
        Assert.Contains(fresh, copied);

        // The old password no longer opens a session.
        using var viewer = new FakeViewer().Connect();
        // Consent has to be given before the host will take an AuthenticationResponse at all.
        Answer("Allow Once");
        viewer.Expect(PacketType.ConsentGranted);
        viewer.Send(PacketType.AuthenticationResponse, old);
        // The retired password is refused with DENIED and 4, the same count that a first wrong
        // guess gets in the lockout test.
        Assert.Equal("DENIED|4", viewer.ExpectText(PacketType.AccessDenied));
    }

    [Fact]
    public void RelayStatus_ShowsTheCountdownWhenTheRelayStops_AndRecovers()
    {
        // Stopping the relay must bring up a reconnect countdown. After the restart,
        // re-registration is given up to 30000 ms.
        Harness.Relay.Stop();
        Harness.WaitUntil(() => _host.Status().Contains("Reconnecting in"), "the countdown");
        Harness.Relay.Start();
        Harness.WaitUntil(() => _host.Status().Contains("Ready to connect"), "recovery", 30000);
    }

    [Fact]
    public void Consent_DenyAndThirtySecondsWithoutAnswer_BothRefuse()
    {
        using (var viewer = new FakeViewer().Connect())
        {
            var dialog = Harness.WaitForForm<ConsentDialog>();
            // The dialog must name the device id that this viewer sent.
            Assert.Equal(viewer.DeviceId, dialog.ViewerDeviceId);
            Answer("Deny");
            // A plain refusal carries an empty payload, unlike the LOCKED reply in the lockout
            // test.
            Assert.Empty(viewer.Expect(PacketType.ConsentDenied).Data);
        }
        using (var viewer = new FakeViewer().Connect())
        {
            var dialog = Harness.WaitForForm<ConsentDialog>();
            // The last second of the countdown.
            Harness.Ui(() => Harness.SetField(dialog, "_secondsRemaining", 1));
            Harness.WaitUntil(() => !Harness.IsOpen<ConsentDialog>(), "the auto-deny", 5000);
            Assert.Empty(viewer.Expect(PacketType.ConsentDenied).Data);
        }
    }

    [Fact]
    public void ASecondConnectionWhileTheFirstAwaitsConsent_ClosesTheFirst_WhoseDialogAnswersNoOneElse()
    {
        // The disconnect handler is attached before Connect, so the drop of the first connection
        // cannot be missed.
        using var first = new FakeViewer();
        var dropped = new ManualResetEventSlim();
        first.Net.OnDisconnected += () => dropped.Set();
        first.Connect();
        var firstDialog = Harness.WaitForForm<ConsentDialog>();
        using var second = new FakeViewer().Connect();
        // The second dialog is picked by device id, since the first dialog is still open.
        var secondDialog = Harness.WaitForForm<ConsentDialog>(d => d.ViewerDeviceId == second.DeviceId);
        Assert.True(dropped.Wait(5000), "the first connection is closed");

        Harness.Ui(() => Harness.FindButton(secondDialog, "Deny").PerformClick());
        second.Expect(PacketType.ConsentDenied);
        // Allowing in the first connection's dialog must not grant consent to the second. The 2000
        // ms wait for ConsentGranted must therefore time out.
        Harness.Ui(() => Harness.FindButton(firstDialog, "Allow Once").PerformClick());
        Harness.WaitUntil(() => !Harness.IsOpen<ConsentDialog>(), "the dialogs to close");
        Assert.Throws<TimeoutException>(() => second.Expect(PacketType.ConsentGranted, 2000));
    }

    [Fact]
    public void AllowThenTheRightPassword_OpensTheSession_AndItsEndReturnsToTheMainWindow()
    {
        // The name passed to Connect is the partner name that session history records later.
        using var viewer = new FakeViewer().Connect("Helpdesk");
        Answer("Allow Once");
        viewer.Expect(PacketType.ConsentGranted);
        // The password is sent lower-cased and must still be accepted.
        viewer.Send(PacketType.AuthenticationResponse, SessionPassword.Current.ToLowerInvariant());
        // AccessGranted carries the host's machine and user name in the form "MACHINE (user)".
        Assert.Equal(Environment.MachineName + " (" + Environment.UserName + ")", viewer.ExpectText(PacketType.AccessGranted));

        var session = Harness.WaitForForm<MainForm>();
        // The main window stays hidden while the session window is open. A Disconnect packet
        // closes the session and brings the main window back.
        Assert.False(Harness.Ui(() => _host.Form.Visible));
        viewer.Send(PacketType.Disconnect, "");
        Harness.WaitUntil(() => !Harness.IsOpen<MainForm>(), "the session to end");
        Harness.WaitUntil(() => Harness.Ui(() => _host.Form.Visible), "the main window");
        // The first record LoadAll returns must be this session, with the Host role and this
        // viewer's id and name.
        var record = SessionHistory.LoadAll().First();
        Assert.Equal(("Host", viewer.DeviceId, "Helpdesk"), (record.Role, record.PartnerId, record.PartnerName));
    }

    [Fact]
    public void WrongPasswords_AreCountedDown_AndTheFifthLocksTheDeviceBeforeAnyDialog()
    {
        using (var viewer = new FakeViewer().Connect())
        {
            Answer("Allow Once");
            viewer.Expect(PacketType.ConsentGranted);
            // Each wrong guess reports the attempts still left, from 4 down to 0, which makes five
            // guesses in all.
            for (int left = 4; left >= 0; left--)
            {
                viewer.Send(PacketType.AuthenticationResponse, "WRONG1");
                Assert.Equal($"DENIED|{left}", viewer.ExpectText(PacketType.AccessDenied));
            }
            Harness.WaitUntil(() => ToastShown("Failed Authentication"), "the toast");

            // The same device again: refused at once.
            using var retry = new FakeViewer(viewer).Connect();
            // The locked device gets ConsentDenied carrying LOCKED and a number that must be 29 or
            // 30, and no dialog opens.
            Assert.Matches("^LOCKED\\|(29|30)$", retry.ExpectText(PacketType.ConsentDenied));
            Assert.False(Harness.IsOpen<ConsentDialog>());
        }
    }

    [Fact]
    public void AllowAndTrust_LetsTheSignedNextConnectionInWithoutADialog_ButABadOrLateProofGetsTheDialog()
    {
        var trusted = new FakeViewer();
        using (trusted.Connect("Laptop"))
        {
            Answer("Allow + Trust");
            trusted.Expect(PacketType.ConsentGranted);
        }
        // Allow + Trust stores the viewer's public key under its device id.
        Assert.Equal(trusted.PublicKey, TrustedDevices.GetPublicKey(trusted.DeviceId));

        using (var again = new FakeViewer(trusted).Connect("Laptop"))
        {
            // A trusted device receives a TrustChallenge instead of a dialog. Signing it with the
            // device's key using SHA-256 earns ConsentGranted, but the password is still needed
            // for AccessGranted.
            byte[] challenge = again.Expect(PacketType.TrustChallenge).Data;
            again.Send(PacketType.TrustProof, trusted.Key.SignData(challenge, System.Security.Cryptography.HashAlgorithmName.SHA256));
            again.Expect(PacketType.ConsentGranted);
            Assert.False(Harness.IsOpen<ConsentDialog>());
            again.Send(PacketType.AuthenticationResponse, SessionPassword.Current);
            again.Expect(PacketType.AccessGranted);
            Harness.WaitForForm<MainForm>();
            again.Send(PacketType.Disconnect, "");
            Harness.WaitUntil(() => !Harness.IsOpen<MainForm>(), "the session to end");
        }

        using (var forger = new FakeViewer(trusted).Connect("Laptop"))
        {
            forger.Expect(PacketType.TrustChallenge);
            // A proof that was not made with the device's key fails, and the host falls back to
            // the consent dialog.
            forger.Send(PacketType.TrustProof, new byte[64]);
            Answer("Deny");
            forger.Expect(PacketType.ConsentDenied);
        }

        using (var late = new FakeViewer(trusted).Connect("Laptop"))
        {
            byte[] challenge = late.Expect(PacketType.TrustChallenge).Data;
            // Backdating the private challenge time by 31 seconds makes a correct signature arrive
            // too late, so the dialog appears again.
            Harness.SetField(_host.Form, "_trustChallengeSentUtc", DateTime.UtcNow.AddSeconds(-31));
            late.Send(PacketType.TrustProof, trusted.Key.SignData(challenge, System.Security.Cryptography.HashAlgorithmName.SHA256));
            Answer("Deny");
            late.Expect(PacketType.ConsentDenied);
        }
        // The device is removed from the trusted list so that later tests do not find it trusted.
        TrustedDevices.Remove(trusted.DeviceId);
    }

    [Fact]
    public void APasswordAfterStaleOrMissingConsent_IsRefused()
    {
        using var viewer = new FakeViewer().Connect();
        Answer("Allow Once");
        viewer.Expect(PacketType.ConsentGranted);
        // Backdating the grant by three minutes makes the password arrive after consent has gone
        // stale. The host answers with an empty ConsentDenied and a Connection Blocked
        // notification instead of accepting the password.
        Harness.SetField(_host.Form, "_consentGrantedAtUtc", DateTime.UtcNow.AddMinutes(-3));
        viewer.Send(PacketType.AuthenticationResponse, SessionPassword.Current);
        Assert.Empty(viewer.Expect(PacketType.ConsentDenied).Data);
        Harness.WaitUntil(() => ToastShown("Connection Blocked"), "the toast");
    }
}
