/* Stand-in for user32.dll on Linux: the calls in src/Native.cs, for Mono's WinForms on X11.
   Not Windows. stubs/ForgeDeskFree.exe.config maps user32.dll to this library (built by ForgeDeskFree.csproj).
   A hotkey is a key grab on the X root window; a window message travels as the ClientMessage that Mono's
   WinForms reads as one of its own posted messages (atom _SWF_PostMessageAtom); a registered message is an X atom,
   so every process on the display gets the same number for the same name. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>

#define WM_HOTKEY 0x0312
#define HWND_BROADCAST 0xFFFF

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { Window hwnd; int id; KeyCode code; unsigned mods; } keys[16];
static int count, failed;

static void post(Window to, intptr_t hwnd, int msg, intptr_t w, intptr_t l)
{
    XEvent e = { 0 };
    e.xclient.type = ClientMessage;
    e.xclient.window = to;
    e.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = hwnd;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = w;
    e.xclient.data.l[3] = l;
    XSendEvent(dpy, to, False, NoEventMask, &e);
    XFlush(dpy);
}

/* Reads the key presses that the grabs bring and hands each on as WM_HOTKEY to the window that registered it */
static void *listen(void *unused)
{
    XEvent e;
    for (;;)
    {
        XNextEvent(dpy, &e);
        if (e.type != KeyPress) continue;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < count; i++)
            if (keys[i].code == e.xkey.keycode && keys[i].mods == (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask)))
                post(keys[i].hwnd, keys[i].hwnd, WM_HOTKEY, keys[i].id, 0);
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static Display *display(void)
{
    if (!dpy)
    {
        pthread_t t;
        XInitThreads();
        if (!(dpy = XOpenDisplay(NULL))) return NULL;
        pthread_create(&t, NULL, listen, NULL);
    }
    return dpy;
}

static int (*before)(Display *, XErrorEvent *);
static int refused(Display *d, XErrorEvent *e)
{
    if (d != dpy) return before(d, e);
    failed = 1;
    return 0;
}

int RegisterWindowMessageW(const uint16_t *name)
{
    char s[256];
    int n = 0;
    while (name[n] && n < 255) { s[n] = (char)name[n]; n++; }
    s[n] = 0;
    return display() ? 0xC000 | (int)(XInternAtom(dpy, s, False) & 0x3FFF) : 0;
}

int UnregisterHotKey(Window hwnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
        if (keys[i].hwnd == hwnd && keys[i].id == id)
        {
            XUngrabKey(dpy, keys[i].code, keys[i].mods, DefaultRootWindow(dpy));
            XFlush(dpy);
            keys[i] = keys[--count];
            found = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return found;
}

int RegisterHotKey(Window hwnd, int id, unsigned modifiers, unsigned vk)
{
    if (!display() || count == 16) return 0;
    KeySym sym = vk >= 0x70 && vk <= 0x87 ? XK_F1 + (vk - 0x70) : vk;   /* VK_F1..VK_F24; letters, digits and space are their own keysym */
    KeyCode code = XKeysymToKeycode(dpy, sym);
    unsigned mods = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
    if (!code) return 0;
    UnregisterHotKey(hwnd, id);
    pthread_mutex_lock(&lock);
    failed = 0;
    before = XSetErrorHandler(refused);
    XGrabKey(dpy, code, mods, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    XSetErrorHandler(before);
    if (!failed)
    {
        keys[count].hwnd = hwnd; keys[count].id = id; keys[count].code = code; keys[count].mods = mods;
        count++;
    }
    pthread_mutex_unlock(&lock);
    return !failed;
}

intptr_t GetForegroundWindow(void)
{
    Window w = 0;
    int revert;
    if (display()) XGetInputFocus(dpy, &w, &revert);
    return w;
}

/* To HWND_BROADCAST it goes to every top-level window and the windows right inside them, in every process */
int PostMessageW(Window hwnd, int msg, intptr_t w, intptr_t l)
{
    Window root, parent, *top, *inner;
    unsigned ntop, ninner;
    if (!display()) return 0;
    if (hwnd != HWND_BROADCAST) { post(hwnd, hwnd, msg, w, l); return 1; }
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &top, &ntop)) return 0;
    for (unsigned i = 0; i < ntop; i++)
    {
        post(top[i], top[i], msg, w, l);
        if (!XQueryTree(dpy, top[i], &root, &parent, &inner, &ninner)) continue;
        for (unsigned j = 0; j < ninner; j++) post(inner[j], inner[j], msg, w, l);
        if (inner) XFree(inner);
    }
    if (top) XFree(top);
    return 1;
}

int AllowSetForegroundWindow(int pid) { return 1; }
int SetProcessDPIAware(void) { return 1; }
