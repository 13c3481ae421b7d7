using System.Drawing.Drawing2D;

namespace ALROLIA.Client;

internal static class UiHelpers
{
    public static void DrawHLine(Graphics g, Color color, int x1, int y, int x2)
    {
        using var pen = new Pen(color);
        g.DrawLine(pen, x1, y, x2, y);
    }

    /// <summary>Clips the control to a rounded rectangle of its current size.</summary>
    public static void ApplyRoundedRegion(Control c, int radius)
    {
        if (c.Width <= 0 || c.Height <= 0) return;
        int d = Math.Min(radius * 2, Math.Min(c.Width, c.Height));
        using var path = new GraphicsPath();
        path.AddArc(0, 0, d, d, 180, 90);
        path.AddArc(c.Width - d, 0, d, d, 270, 90);
        path.AddArc(c.Width - d, c.Height - d, d, d, 0, 90);
        path.AddArc(0, c.Height - d, d, d, 90, 90);
        path.CloseFigure();
        var old = c.Region;
        c.Region = new Region(path);
        old?.Dispose();
    }

    /// <summary>
    /// Runs the action on the control's UI thread; the task completes once it has run, or
    /// carries what it threw.
    /// </summary>
    public static Task InvokeAsync(this Control c, Action action)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.BeginInvoke(new MethodInvoker(() =>
        {
            try { action(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        return done.Task;
    }
}
