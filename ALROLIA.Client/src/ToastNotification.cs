namespace ALROLIA.Client;

/// <summary>
/// Small top-most notices at the bottom right of the primary screen that close themselves.
/// Show may be called from any thread; the notice is built on the UI thread pinned by
/// InitUiThread.
/// </summary>
internal static class ToastNotification
{
    public enum ToastType { Info, Success, Warning }

    private static Control? _ui;
    private static readonly List<Form> _open = new();

    /// <summary>Call on the UI thread before Application.Run.</summary>
    public static void InitUiThread()
    {
        _ui = new Control();
        _ui.CreateControl();
    }

    public static void Show(string title, string message, ToastType type, int milliseconds)
    {
        if (_ui == null || _ui.IsDisposed) return;
        if (_ui.InvokeRequired)
        {
            try { _ui.BeginInvoke(new MethodInvoker(() => Show(title, message, type, milliseconds))); } catch { }
            return;
        }

        var accent = type switch
        {
            ToastType.Success => Color.SeaGreen,
            ToastType.Warning => Color.DarkOrange,
            _ => ColorTranslator.FromHtml("#448EE4"),
        };
        var toast = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.Manual,
            Size = new Size(320, 76),
            BackColor = Color.White,
            Text = title
        };
        new Panel { Parent = toast, Dock = DockStyle.Left, Width = 6, BackColor = accent };
        new Label
        {
            Parent = toast, Text = title, AutoSize = true, Location = new Point(16, 10),
            Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = accent
        };
        new Label
        {
            Parent = toast, Text = message, Location = new Point(16, 34), Size = new Size(296, 38),
            Font = new Font("Segoe UI", 9), ForeColor = Color.DimGray, AutoEllipsis = true
        };

        // Each open toast stacks above the ones before it.
        var wa = Screen.PrimaryScreen.WorkingArea;
        toast.Location = new Point(wa.Right - toast.Width - 12, wa.Bottom - (toast.Height + 8) * (_open.Count + 1));
        _open.Add(toast);

        var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, milliseconds) };
        timer.Tick += (s, e) => { timer.Stop(); toast.Close(); };
        toast.FormClosed += (s, e) => { timer.Dispose(); _open.Remove(toast); };
        toast.Show();
        timer.Start();
    }
}
