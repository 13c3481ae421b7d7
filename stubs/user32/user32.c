/*
 * Stand-in for the user32.dll entry points that the client calls, for Linux, where there is no
 * user32: the three that MainForm plays remote input through (SetCursorPos, mouse_event,
 * keybd_event), each played into the X display in $DISPLAY with XTest, and the two that
 * ClipboardMonitor listens with (AddClipboardFormatListener, RemoveClipboardFormatListener),
 * which watch the X CLIPBOARD selection with XFixes. Mono maps user32.dll here through the
 * client's App.config (dllmap). See README (stubs).
 *
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst -lXfixes
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <stdint.h>
#include <pthread.h>

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Opened once, on first use; every call holds the lock, so Xlib sees one thread at a time. */
static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d) { XTestFakeMotionEvent(d, -1, x, y, CurrentTime); XFlush(d); }
    pthread_mutex_unlock(&lock);
    return d != NULL;
}

#define MOUSEEVENTF_LEFTDOWN   0x0002
#define MOUSEEVENTF_LEFTUP     0x0004
#define MOUSEEVENTF_RIGHTDOWN  0x0008
#define MOUSEEVENTF_RIGHTUP    0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP   0x0040
#define MOUSEEVENTF_WHEEL      0x0800

static void button(Display *d, unsigned int b, int press)
{
    XTestFakeButtonEvent(d, b, press, CurrentTime);
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    (void)dx; (void)dy; (void)extra;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d)
    {
        if (flags & MOUSEEVENTF_LEFTDOWN) button(d, 1, True);
        if (flags & MOUSEEVENTF_LEFTUP) button(d, 1, False);
        if (flags & MOUSEEVENTF_MIDDLEDOWN) button(d, 2, True);
        if (flags & MOUSEEVENTF_MIDDLEUP) button(d, 2, False);
        if (flags & MOUSEEVENTF_RIGHTDOWN) button(d, 3, True);
        if (flags & MOUSEEVENTF_RIGHTUP) button(d, 3, False);
        if (flags & MOUSEEVENTF_WHEEL)
        {
            /* One X click (button 4 up, 5 down) per 120 units of wheel delta, at least one. */
            unsigned int b = data > 0 ? 4 : 5;
            int clicks = (data < 0 ? -data : data) / 120;
            if (clicks < 1) clicks = 1;
            for (int i = 0; i < clicks; i++) { button(d, b, True); button(d, b, False); }
        }
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
}

/* Windows virtual-key code to X keysym, for the keys a keyboard has. */
static KeySym keysym_for(uint8_t vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk)
    {
    case 0x08: return XK_BackSpace;  case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;     case 0x1B: return XK_Escape;
    case 0x20: return XK_space;      case 0x21: return XK_Prior;
    case 0x22: return XK_Next;       case 0x23: return XK_End;
    case 0x24: return XK_Home;       case 0x25: return XK_Left;
    case 0x26: return XK_Up;         case 0x27: return XK_Right;
    case 0x28: return XK_Down;       case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;     case 0x14: return XK_Caps_Lock;
    case 0x10: case 0xA0: return XK_Shift_L;   case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;     case 0xA5: return XK_Alt_R;
    case 0x5B: return XK_Super_L;    case 0x5C: return XK_Super_R;
    case 0x6A: return XK_KP_Multiply; case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract; case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0xBA: return XK_semicolon;  case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;      case 0xBD: return XK_minus;
    case 0xBE: return XK_period;     case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;      case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;  case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    default: return NoSymbol;
    }
}

#define KEYEVENTF_KEYUP 0x0002

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    (void)scan; (void)extra;
    pthread_mutex_lock(&lock);
    Display *d = display();
    KeySym sym = keysym_for(vk);
    if (d && sym != NoSymbol)
    {
        KeyCode code = XKeysymToKeycode(d, sym);
        if (code) { XTestFakeKeyEvent(d, code, !(flags & KEYEVENTF_KEYUP), CurrentTime); XFlush(d); }
    }
    pthread_mutex_unlock(&lock);
}

#define WM_CLIPBOARDUPDATE 0x031D
#define MAX_LISTENERS 64

/* The windows registered with AddClipboardFormatListener, and the thread that tells them. */
static Window listeners[MAX_LISTENERS];
static int listener_count;
static int watching;
static pthread_mutex_t listeners_lock = PTHREAD_MUTEX_INITIALIZER;

/*
 * On a display connection of its own, posts WM_CLIPBOARDUPDATE to every listener at each change
 * of the CLIPBOARD selection's owner, as the ClientMessage that Mono's X11 driver turns into a
 * message for the window's WndProc (type _SWF_PostMessageAtom: handle, message, wParam, lParam).
 */
static void *watch_clipboard(void *arg)
{
    Display *d = arg;
    int event_base, error_base;
    XFixesQueryExtension(d, &event_base, &error_base);
    Atom post = XInternAtom(d, "_SWF_PostMessageAtom", False);
    XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False),
                               XFixesSetSelectionOwnerNotifyMask);
    for (;;)
    {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type != event_base + XFixesSelectionNotify) continue;
        pthread_mutex_lock(&listeners_lock);
        for (int i = 0; i < listener_count; i++)
        {
            XEvent m = { 0 };
            m.xclient.type = ClientMessage;
            m.xclient.window = listeners[i];
            m.xclient.message_type = post;
            m.xclient.format = 32;
            m.xclient.data.l[0] = (long)listeners[i];
            m.xclient.data.l[1] = WM_CLIPBOARDUPDATE;
            XSendEvent(d, listeners[i], False, 0, &m);
        }
        /* Done with the server before the lock goes, so a removed window is never sent to. */
        XSync(d, False);
        pthread_mutex_unlock(&listeners_lock);
    }
    return NULL;
}

int AddClipboardFormatListener(uintptr_t hwnd)
{
    pthread_mutex_lock(&listeners_lock);
    if (!watching)
    {
        Display *d = XOpenDisplay(NULL);
        int event_base, error_base;
        pthread_t thread;
        if (d && XFixesQueryExtension(d, &event_base, &error_base) &&
            pthread_create(&thread, NULL, watch_clipboard, d) == 0)
            watching = 1;
    }
    int ok = watching && listener_count < MAX_LISTENERS;
    if (ok) listeners[listener_count++] = (Window)hwnd;
    pthread_mutex_unlock(&listeners_lock);
    return ok;
}

int RemoveClipboardFormatListener(uintptr_t hwnd)
{
    int found = 0;
    pthread_mutex_lock(&listeners_lock);
    for (int i = 0; i < listener_count && !found; i++)
        if (listeners[i] == (Window)hwnd) { listeners[i] = listeners[--listener_count]; found = 1; }
    pthread_mutex_unlock(&listeners_lock);
    return found;
}
