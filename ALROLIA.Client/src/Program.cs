/*
 * Starts the client. Once the app is configured, it asks a single time whether crash reports may
 * be sent, saves the answer, and starts CrashReporter with it. It then hooks the UI-thread and
 * app-domain exception handlers and runs LoginForm. Every crash path goes through LogCrash, which
 * forwards to CrashReporter and appends a text entry to crash.log under the roaming AppData
 * folder. The resource loaders return null when a resource is missing or anything fails, and each
 * logo call returns a new bitmap.
 */
using ALROLIA.Core;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ALROLIA.Client;

internal static class Program
{
    /// <summary>
    /// Resolved once when the type is initialised; LogCrash creates the ALROLIA folder when it
    /// first writes.
    /// </summary>
    private static readonly string CrashLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ALROLIA", "crash.log");

    [STAThread]
    static void Main()
    {
        // Ask for crash-reporting consent once the app is configured, then
        // initialise the crash reporter with the stored preference.
        try
        {
            var s = AppSettings.Load();
            if (s != null && s.IsConfigured)
            {
                // A null preference means the user was never asked; once true or false is saved,
                // the prompt does not appear again.
                if (!s.CrashReportingEnabled.HasValue)
                {
                    var ans = MessageBox.Show(
                        "Help improve ALROLIA?\n\n" +
                        "Send anonymous crash reports when something goes wrong?\n" +
                        "No personal data, screen content, or passwords are ever included.",
                        "ALROLIA — Crash Reporting",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    s.CrashReportingEnabled = ans == DialogResult.Yes;
                    s.Save();
                }
            }
            // If settings are missing or the app is not yet configured, the preference stays unset
            // and reporting falls back to disabled.
            CrashReporter.Init(s?.CrashReportingEnabled ?? false);
        }
        catch { /* never let telemetry setup block startup */ }

        // Registered before Application.Run so that exceptions raised in LoginForm and later forms
        // reach a handler; ThreadException covers the UI thread, UnhandledException covers the
        // rest.
        Application.ThreadException += GlobalExceptionHandler;
        AppDomain.CurrentDomain.UnhandledException += GlobalUnhandledExceptionHandler;

        try
        {
            // Must run before any form is created so that the application-wide WinForms defaults
            // apply to LoginForm.
            ApplicationConfiguration.Initialize();
            // Pin the UI thread for ToastNotification.
            ToastNotification.InitUiThread();
            Application.Run(new LoginForm());
        }
        catch (Exception ex)
        {
            // Only exceptions that escape Application.Run land here; the message tells the user
            // where the full log is.
            LogCrash("Main", ex);
            MessageBox.Show($"Startup error:\n\n{ex.GetType().Name}: {ex.Message}\n\nFull log saved to:\n{CrashLogPath}",
                            "ALROLIA — Startup Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Loads the embedded app icon. Returns null if the resource
    /// isn't found.</summary>
    public static Icon? LoadAppIcon()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            const string name = "ALROLIA.Client.obledex.ico";
            using var stream = asm.GetManifestResourceStream(name);
            if (stream is not null) return new Icon(stream);
        }
        catch { /* fall through */ }
        return null;
    }

    /// <summary>Loads the company logo scaled to the given height (aspect
    /// preserved). Returns null if the resource isn't found.</summary>
    public static Image? LoadCompanyLogo(int height)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            const string name = "ALROLIA.Client.keycode-logo.png";
            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null) return null;
            using var src = Image.FromStream(stream);
            // Width is scaled to keep the aspect ratio, e.g. a 400x100 source at height 50 gives
            // 400*0.5 = 200; for a very tall, narrow source that rounds to 0, Math.Max keeps it at
            // 1 pixel.
            int w      = Math.Max(1, (int)Math.Round(src.Width * (height / (double)src.Height)));
            var bmp    = new Bitmap(w, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(src, 0, 0, w, height);
            return bmp;
        }
        catch { return null; }
    }

    // Master bitmap loaded once and reused across every LoadAppLogo call; each
    // returned image is a new bitmap owned by the caller.
    private static readonly object _logoLock = new();
    private static Image? _logoMaster;

    /// <summary>Loads the brand logo PNG and returns a resampled bitmap at the
    /// requested size.</summary>
    public static Image? LoadAppLogo(int size)
    {
        try
        {
            lock (_logoLock)
            {
                // The first successful call decodes and caches the master; a missing resource
                // leaves it null, so later calls try again.
                if (_logoMaster is null)
                {
                    var asm = Assembly.GetExecutingAssembly();
                    const string name = "ALROLIA.Client.obledex-logo.png";
                    // The stream is left open because the cached master image is read from it for
                    // as long as it lives.
                    var stream = asm.GetManifestResourceStream(name);
                    if (stream == null) return null;
                    _logoMaster = Image.FromStream(stream);
                }
            }
            // The output is always square, so a non-square master is stretched to fit.
            var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            // The lock stops two threads from drawing the shared master image at the same time.
            lock (_logoLock) { g.DrawImage(_logoMaster, 0, 0, size, size); }
            return bmp;
        }
        catch
        {
            // Any failure, including a size of zero or less that Bitmap rejects, returns null.
            return null;
        }
    }

    // ── Crash handler ──────────────────────────────────────────────────
    private static void GlobalExceptionHandler(object sender, ThreadExceptionEventArgs e)
    {
        LogCrash("ThreadException", e.Exception);
        MessageBox.Show(
            $"Error: {e.Exception.GetType().Name}\n\n{e.Exception.Message}\n\nLog: {CrashLogPath}",
            "ALROLIA — Unexpected Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static void GlobalUnhandledExceptionHandler(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, so ex can be null; the dialog then shows
        // "Unknown".
        var ex = e.ExceptionObject as Exception;
        LogCrash("UnhandledException", ex);
        MessageBox.Show(
            $"Critical: {ex?.GetType().Name}\n\n{ex?.Message ?? "Unknown"}\n\nLog: {CrashLogPath}",
            "ALROLIA — Critical", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static void LogCrash(string source, Exception? ex)
    {
        CrashReporter.Capture(ex, source);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            string entry =
                $"=== CRASH at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n" +
                $"Source: {source}\n" +
                $"Type:   {ex?.GetType().FullName}\n" +
                $"Msg:    {ex?.Message}\n" +
                $"Stack:\n{ex?.StackTrace}\n";
            // Walks the whole chain of inner exceptions, outermost first, and adds the type,
            // message and stack of each.
            for (var inner = ex?.InnerException; inner != null; inner = inner.InnerException)
                entry += $"\n--- Inner ({inner.GetType().FullName}) ---\n{inner.Message}\n{inner.StackTrace}\n";
            entry += "\n\n";
            // Appends rather than overwrites, so the log collects entries across runs; write
            // errors are swallowed so that logging never throws from inside a crash handler.
            File.AppendAllText(CrashLogPath, entry);
        }
        catch { /* nothing */ }
    }
}
