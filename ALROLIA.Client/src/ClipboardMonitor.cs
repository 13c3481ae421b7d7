using System.Runtime.InteropServices;

namespace ALROLIA.Client;

/// <summary>
/// Listens for Windows clipboard changes (even ones made by another
/// process) and fires an event.
/// </summary>
public class ClipboardMonitor : NativeWindow, IDisposable
{
    /// <summary>
    /// Message id for WM_CLIPBOARDUPDATE, which Windows posts to windows registered with
    /// AddClipboardFormatListener.
    /// </summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    public event Action? OnClipboardChanged;

    public ClipboardMonitor()
    {
        // A handle must exist before registration; the default CreateParams gives a hidden window
        // that only receives messages. Its caption is empty, not null, for Mono's X11 driver names
        // the window with it.
        CreateHandle(new CreateParams { Caption = "" });
        AddClipboardFormatListener(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CLIPBOARDUPDATE)
        {
            // Handler exceptions are swallowed so a faulty subscriber cannot break the message
            // loop.
            try { OnClipboardChanged?.Invoke(); } catch { }
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Unregister before destroying the handle, while the handle is still valid.
        try { RemoveClipboardFormatListener(Handle); } catch { }
        try { DestroyHandle(); } catch { }
    }
}
