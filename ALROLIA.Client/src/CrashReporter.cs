using Sentry;
using System.Reflection;

namespace ALROLIA.Client;

/// <summary>
/// Sentry crash reporting — active only if the user opted in and a DSN is set.
///
/// PRIVACY: Sentry.SendDefaultPii = false (no IP, no user account, nothing personal)
/// </summary>
internal static class CrashReporter
{
    /// <summary>
    /// When this is empty, Init keeps reporting off whatever the user chose.
    /// </summary>
    private const string SentryDsn = "";

    private static bool _active = false;

    /// <summary>
    /// Initialize Sentry if user has opted in.
    ///
    /// Crash data sent: exception type, stack trace, Windows version, .NET version.
    /// </summary>
    public static void Init(bool userOptedIn)
    {
        // Reporting needs both the opt-in and a DSN; otherwise the SDK is never initialised.
        _active = userOptedIn && !string.IsNullOrWhiteSpace(SentryDsn);

        if (!_active) return;

        try
        {
            // Falls back to 1.0.0 when the assembly has no version, so that Release is always set.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            SentrySdk.Init(o =>
            {
                o.Dsn = SentryDsn;
                o.SendDefaultPii = false;       // critical — no personal info
                o.AutoSessionTracking = true;
                o.Release = "alrolia@" + version;
            });
        }
        catch
        {
            // If the SDK fails to start, Capture becomes a no-op, so callers do not need their own
            // checks.
            _active = false;  // fail silently — never crash because crash reporter fails
        }
    }

    /// <summary>
    /// Manually report a caught exception.
    /// Safe to call even if Sentry is inactive (checks _active first).
    /// </summary>
    public static void Capture(Exception ex, string source)
    {
        // Returns quietly when reporting is off or ex is null, so call sites need no guard.
        if (!_active || ex is null) return;
        try
        {
            SentrySdk.CaptureException(ex, scope =>
            {
                // The source tag tells reports from different call sites apart.
                scope.SetTag("source", source);
            });
        }
        catch { }
    }
}
