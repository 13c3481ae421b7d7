using System.Diagnostics;
using ALROLIA.Core;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>The program's start, run as a user runs it: the exe under mono, driven with xdotool.</summary>
public class StartTests
{
    [Fact]
    public void CrashReportConsent_IsAskedOnceAtStart_AndTheAnswerIsSaved()
    {
        string home = Path.Combine(Path.GetTempPath(), "deskbird-start-" + Guid.NewGuid().ToString("N"));
        string settingsFile = Path.Combine(home, "ALROLIA", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
        // An unattended password is set (IsConfigured) and the question was never answered.
        File.WriteAllText(settingsFile, "{\"HashedPassword\":\"argon2id$placeholder\"}");
        // The test's UI thread holds a display connection first: with only xdotool's brief ones,
        // Xvfb resets as each closes and refuses the client's connection at that moment.
        Harness.Ui(() => { });

        using (var first = StartClient(home))
        {
            string prompt = WaitForWindow("Crash Reporting");
            // Answered with Enter (Yes) once the box can take the focus.
            Harness.WaitUntil(() =>
            {
                Harness.Xdotool($"windowfocus --sync {prompt} key Return", allowFailure: true);
                return Harness.Xdotool("search --name \"Crash Reporting\"", allowFailure: true) == "";
            }, "the answer", 30000);
            WaitForWindow("Remote Desktop");
            first.Kill();
        }
        var saved = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settingsFile));
        Assert.True(saved.CrashReportingEnabled);

        using (var second = StartClient(home))
        {
            WaitForWindow("Remote Desktop");
            Assert.Equal("", Harness.Xdotool("search --name \"Crash Reporting\"", allowFailure: true));
            second.Kill();
        }
    }

    private static Process StartClient(string home)
    {
        var psi = new ProcessStartInfo("mono", "ALROLIA.Client.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false
        };
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
        return Process.Start(psi);
    }

    private static string WaitForWindow(string title)
    {
        string id = "";
        Harness.WaitUntil(() => (id = Harness.Xdotool($"search --name \"{title}\"", allowFailure: true)) != "", title, 30000);
        return id.Split('\n')[0];
    }
}
