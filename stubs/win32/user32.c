/*
 * Stand-in for user32.dll (Mono loads it as libuser32.so): the window, input, hotkey and
 * layered-window calls Valroria makes, answered through the X server. A top-level window is a
 * child of the root; a Mono control's Handle is its X window id, so the program's own windows
 * are seen too; a window's process is its _NET_WM_PID, else the X-Resource extension's pid of
 * the client that made it. Hotkeys are key grabs on the root, watched on a connection of their
 * own and posted to the registering window as WM_HOTKEY. Calls with nothing to do on X answer as
 * Windows would.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

typedef struct { uint32_t cbSize, flags; HICON hCursor; POINT pt; } CURSORINFO;
typedef struct { uint8_t op, flags, alpha, format; } BLENDFUNCTION;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

static Display *dpy, *hk;
static Window root;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int (*prev_handler)(Display *, XErrorEvent *);
static int hk_error;

/* Errors on our own connections (a window gone meanwhile, a key grabbed elsewhere) are ours. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == hk) hk_error = e->error_code;
    if (d == dpy || d == hk) return 0;
    return prev_handler ? prev_handler(d, e) : 0;
}

static void open_display(void)
{
    if (!(dpy = XOpenDisplay(NULL))) return;
    root = DefaultRootWindow(dpy);
    prev_handler = XSetErrorHandler(on_error);
}

static Display *X(void) { pthread_once(&once, open_display); return dpy; }

/** The child of the root that holds w (w itself for a top-level window). */
static Window toplevel(Window w)
{
    Window r, parent, *kids;
    unsigned n;
    while (w && XQueryTree(dpy, w, &r, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (!parent || parent == root) return w == root ? 0 : w;
        w = parent;
    }
    return 0;
}

static unsigned char *prop(Window w, const char *name, Atom *type, unsigned long *n)
{
    int fmt;
    unsigned long after;
    unsigned char *v = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1 << 16, False, AnyPropertyType,
                           type, &fmt, n, &after, &v) == Success && v && *n) return v;
    if (v) XFree(v);
    return NULL;
}

/** A property of a top-level window: on itself, or on the client inside a window manager's frame. */
static unsigned char *find_prop(Window w, const char *name, Atom *type, unsigned long *n, int depth)
{
    Window r, parent, *kids;
    unsigned k;
    unsigned char *v = prop(w, name, type, n);
    if (v || !depth || !XQueryTree(dpy, w, &r, &parent, &kids, &k)) return v;
    for (unsigned i = 0; i < k && !v; i++) v = find_prop(kids[i], name, type, n, depth - 1);
    if (kids) XFree(kids);
    return v;
}

static long *top_prop(HWND hwnd, const char *name, unsigned long *n)
{
    Atom type;
    Window top = X() && hwnd ? toplevel(hwnd) : 0;
    return top ? (long *)find_prop(top, name, &type, n, 2) : NULL;
}

static BOOL has_state(HWND hwnd, const char *state)
{
    unsigned long n;
    long *v = top_prop(hwnd, "_NET_WM_STATE", &n);
    BOOL found = 0;
    for (unsigned long i = 0; v && i < n; i++) found |= v[i] == (long)XInternAtom(dpy, state, False);
    if (v) XFree(v);
    return found;
}

/* ---- windows ---- */

/** A mapped window of the kind a user activates: not a menu, tooltip, dock or tool window. */
static BOOL activatable(Window w)
{
    XWindowAttributes a;
    Atom type;
    unsigned long n;
    if (!XGetWindowAttributes(dpy, w, &a) || a.map_state != IsViewable || a.class != InputOutput || a.override_redirect)
        return 0;
    long *kind = (long *)prop(w, "_NET_WM_WINDOW_TYPE", &type, &n);
    BOOL normal = !kind || kind[0] == (long)XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_NORMAL", False)
                  || kind[0] == (long)XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DIALOG", False);
    if (kind) XFree(kind);
    return normal;
}

/**
 * The window manager's active window; else the one holding the input focus; else, with the focus
 * on the root or following the pointer (no window manager), the topmost window a user activates.
 */
HWND GetForegroundWindow(void)
{
    Window f, r, parent, *kids;
    int rev;
    unsigned n;
    Atom type;
    unsigned long len;
    if (!X()) return 0;
    long *active = (long *)prop(root, "_NET_ACTIVE_WINDOW", &type, &len);
    f = active ? active[0] : 0;
    if (active) XFree(active);
    if (f) return f;
    XGetInputFocus(dpy, &f, &rev);
    if (f != None && f != PointerRoot && f != root) return toplevel(f);
    if (!XQueryTree(dpy, root, &r, &parent, &kids, &n)) return 0;
    for (f = 0; n-- > 0 && !f;)
        if (activatable(kids[n])) f = kids[n];
    if (kids) XFree(kids);
    return f;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    XWindowAttributes a;
    Window top = X() && hwnd ? toplevel(hwnd) : 0;
    if (!top || !XGetWindowAttributes(dpy, hwnd, &a) || a.map_state != IsViewable) return 0;
    XRaiseWindow(dpy, top);
    XSetInputFocus(dpy, hwnd, RevertToParent, CurrentTime);
    XFlush(dpy);
    return 1;
}

/** Mapped top-level windows, topmost first. */
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    Window r, parent, *kids;
    unsigned n, k = 0;
    XWindowAttributes a;
    if (!X() || !XQueryTree(dpy, root, &r, &parent, &kids, &n)) return 0;
    Window *list = malloc(sizeof(Window) * (n + 1));
    for (unsigned i = n; i-- > 0;)   /* XQueryTree lists bottom to top */
        if (XGetWindowAttributes(dpy, kids[i], &a) && a.map_state == IsViewable && a.class == InputOutput)
            list[k++] = kids[i];
    if (kids) XFree(kids);
    for (unsigned i = 0; i < k && proc(list[i], lparam); i++) { }
    free(list);
    return 1;
}

/** The window's rectangle on the screen, as much of it as its parents let show. */
BOOL GetWindowRect(HWND hwnd, RECT *out)
{
    Window w = hwnd, r, parent, *kids, child;
    int x, y;
    unsigned ww, hh, bw, depth, n;
    if (!X() || !w || !XGetGeometry(dpy, w, &r, &x, &y, &ww, &hh, &bw, &depth)) return 0;
    XTranslateCoordinates(dpy, w, root, 0, 0, &x, &y, &child);
    RECT rc = { x, y, x + (int)ww, y + (int)hh };
    while (XQueryTree(dpy, w, &r, &parent, &kids, &n) && parent && parent != root)
    {
        if (kids) XFree(kids);
        w = parent;
        if (!XGetGeometry(dpy, w, &r, &x, &y, &ww, &hh, &bw, &depth)) break;
        XTranslateCoordinates(dpy, w, root, 0, 0, &x, &y, &child);
        if (rc.left < x) rc.left = x;
        if (rc.top < y) rc.top = y;
        if (rc.right > x + (int)ww) rc.right = x + (int)ww;
        if (rc.bottom > y + (int)hh) rc.bottom = y + (int)hh;
    }
    if (rc.right < rc.left) rc.right = rc.left;
    if (rc.bottom < rc.top) rc.bottom = rc.top;
    *out = rc;
    return 1;
}

/** The title (_NET_WM_NAME in UTF-8, else WM_NAME in Latin-1) as UTF-16. */
int GetWindowTextW(HWND hwnd, uint16_t *buf, int max)
{
    Atom type;
    unsigned long len;
    int n = 0;
    Window top = max > 0 && X() && hwnd ? toplevel(hwnd) : 0;
    unsigned char *v = top ? find_prop(top, "_NET_WM_NAME", &type, &len, 2) : NULL;
    if (top && !v) v = find_prop(top, "WM_NAME", &type, &len, 2);
    int latin1 = v && type == XA_STRING;
    for (unsigned char *s = v, *end = v + len; s && s < end && n < max - 1;)
    {
        unsigned c = *s++, extra = latin1 ? 0 : c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (; extra && s < end && (*s & 0xC0) == 0x80; extra--) c = c << 6 | (*s++ & 0x3F);
        if (c < 0x10000) buf[n++] = c;
        else if (n < max - 2)
        {
            buf[n++] = 0xD800 + ((c - 0x10000) >> 10);
            buf[n++] = 0xDC00 + (c & 0x3FF);
        }
        else break;
    }
    if (v) XFree(v);
    if (max > 0) buf[n] = 0;
    return n;
}

/**
 * The owner's _NET_WM_PID, else (Mono sets none) the pid of the client that made the window, as
 * X-Resource tells it; a Linux process's main thread id equals its pid.
 */
uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    unsigned long n;
    long k = 0;
    XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long *v = top_prop(hwnd, "_NET_WM_PID", &n);
    uint32_t id = v ? (uint32_t)v[0] : 0;
    if (v) XFree(v);
    if (!id && dpy && hwnd && XResQueryClientIds(dpy, 1, &spec, &k, &ids) == Success)
    {
        for (long i = 0; i < k; i++)
            if (!id && XResGetClientPid(&ids[i]) > 0) id = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(k, ids);
    }
    if (pid) *pid = id;
    return id;
}

BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes a;
    return X() && hwnd && XGetWindowAttributes(dpy, hwnd, &a) && a.map_state == IsViewable;
}

BOOL IsIconic(HWND hwnd)
{
    unsigned long n;
    long *v = top_prop(hwnd, "WM_STATE", &n);
    BOOL iconic = v && v[0] == IconicState;
    if (v) XFree(v);
    return iconic || has_state(hwnd, "_NET_WM_STATE_HIDDEN");
}

BOOL IsZoomed(HWND hwnd)
{
    return has_state(hwnd, "_NET_WM_STATE_MAXIMIZED_VERT") && has_state(hwnd, "_NET_WM_STATE_MAXIMIZED_HORZ");
}

/** The deepest window under a screen point. */
HWND WindowFromPoint(POINT pt)
{
    Window w = 0, child;
    int x, y;
    if (!X()) return 0;
    for (Window in = root; XTranslateCoordinates(dpy, root, in, pt.x, pt.y, &x, &y, &child) && child; in = child)
        w = child;
    return w;
}

/** Every flag answers with the top-level window (GA_ROOT is the one called). */
HWND GetAncestor(HWND hwnd, unsigned flags)
{
    return X() && hwnd ? toplevel(hwnd) : 0;
}

/* ---- input ---- */

static const struct { uint8_t vk; KeySym sym; } vk_table[] = {
    { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L }, { 0x11, XK_Control_L },
    { 0x12, XK_Alt_L }, { 0x13, XK_Pause }, { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior },
    { 0x22, XK_Next }, { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
    { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete },
    { 0x5B, XK_Super_L }, { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add }, { 0x6D, XK_KP_Subtract },
    { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide }, { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R },
    { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R }, { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R },
    { 0xBA, XK_semicolon }, { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period },
    { 0xBF, XK_slash }, { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash },
    { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
};

/** The X key code of a Windows virtual-key code (0 when the keyboard has none). */
static KeyCode keycode(Display *d, unsigned vk)
{
    KeySym s = NoSymbol;
    if (vk >= 'A' && vk <= 'Z') s = XK_a + vk - 'A';
    else if (vk >= '0' && vk <= '9') s = XK_0 + vk - '0';
    else if (vk >= 0x60 && vk <= 0x69) s = XK_KP_0 + vk - 0x60;
    else if (vk >= 0x70 && vk <= 0x87) s = XK_F1 + vk - 0x70;
    else
        for (unsigned i = 0; i < sizeof vk_table / sizeof vk_table[0]; i++)
            if (vk_table[i].vk == vk) s = vk_table[i].sym;
    return s == NoSymbol ? 0 : XKeysymToKeycode(d, s);
}

int16_t GetAsyncKeyState(int vk)
{
    char keys[32];
    KeyCode k = X() ? keycode(dpy, vk) : 0;
    if (!k) return 0;
    XQueryKeymap(dpy, keys);
    return keys[k >> 3] >> (k & 7) & 1 ? (int16_t)0x8000 : 0;
}

BOOL GetCursorInfo(CURSORINFO *ci)
{
    Window r, child;
    int x, y, wx, wy;
    unsigned mask;
    if (!X() || !XQueryPointer(dpy, root, &r, &child, &x, &y, &wx, &wy, &mask)) return 0;
    ci->flags = 1;   /* CURSOR_SHOWING */
    ci->hCursor = NULL;
    ci->pt.x = x;
    ci->pt.y = y;
    return 1;
}

/** Only MOUSEEVENTF_WHEEL: each 120 of data is one click of button 4 (away) or 5 (towards). */
void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    if (!(flags & 0x800) || !X()) return;
    for (int i = 0; i < abs(data) / 120 || (i == 0 && data); i++)
    {
        XTestFakeButtonEvent(dpy, data > 0 ? 4 : 5, True, CurrentTime);
        XTestFakeButtonEvent(dpy, data > 0 ? 4 : 5, False, CurrentTime);
    }
    XFlush(dpy);
}

/* ---- hotkeys ---- */

typedef struct { HWND hwnd; int id; unsigned mods, vk, xmods; KeyCode kc; } Hotkey;
static Hotkey hotkeys[64];
static int nhot;
static pthread_mutex_t hk_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t hk_once = PTHREAD_ONCE_INIT;
static const unsigned lock_mods[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* Caps and Num Lock */

/** Posts WM_HOTKEY (wParam = id, lParam = vk << 16 | modifiers) the way Mono's PostMessage does. */
static void post_hotkey(Hotkey *h)
{
    XEvent m;
    memset(&m, 0, sizeof m);
    m.xclient.type = ClientMessage;
    m.xclient.window = h->hwnd;
    m.xclient.message_type = XInternAtom(hk, "_SWF_PostMessageAtom", False);
    m.xclient.format = 32;
    m.xclient.data.l[0] = h->hwnd;
    m.xclient.data.l[1] = 0x0312;
    m.xclient.data.l[2] = h->id;
    m.xclient.data.l[3] = (long)(h->vk << 16 | (h->mods & 0xF));
    XSendEvent(hk, h->hwnd, False, NoEventMask, &m);
}

static void *watch_keys(void *arg)
{
    struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
    for (;;)
    {
        pthread_mutex_lock(&hk_lock);
        while (XPending(hk))
        {
            XEvent e;
            XNextEvent(hk, &e);
            unsigned st = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; e.type == KeyPress && i < nhot; i++)
                if (hotkeys[i].kc == e.xkey.keycode && hotkeys[i].xmods == st) post_hotkey(&hotkeys[i]);
        }
        XFlush(hk);
        pthread_mutex_unlock(&hk_lock);
        poll(&p, 1, 100);
    }
    return arg;
}

static void open_hotkeys(void)
{
    pthread_t t;
    if (!X() || !(hk = XOpenDisplay(NULL))) return;
    pthread_create(&t, NULL, watch_keys, NULL);
    pthread_detach(t);
}

static void grab(Hotkey *h, BOOL on)
{
    for (int j = 0; j < 4; j++)
        if (on) XGrabKey(hk, h->kc, h->xmods | lock_mods[j], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hk, h->kc, h->xmods | lock_mods[j], DefaultRootWindow(hk));
}

/** Fails when the combination is already registered here, or grabbed by another X client. */
BOOL RegisterHotKey(HWND hwnd, int id, unsigned mods, unsigned vk)
{
    pthread_once(&hk_once, open_hotkeys);
    if (!hk) return 0;
    pthread_mutex_lock(&hk_lock);
    Hotkey h = { hwnd, id, mods, vk, 0, keycode(hk, vk) };
    h.xmods = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    BOOL ok = h.kc && nhot < 64;
    for (int i = 0; i < nhot; i++)
        if ((hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) || (hotkeys[i].kc == h.kc && hotkeys[i].xmods == h.xmods)) ok = 0;
    if (ok)
    {
        hk_error = 0;
        grab(&h, 1);
        XSync(hk, False);
        if (hk_error) grab(&h, 0);
        else hotkeys[nhot++] = h;
        ok = !hk_error;
        XFlush(hk);
    }
    pthread_mutex_unlock(&hk_lock);
    return ok;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    BOOL found = 0;
    if (!hk) return 0;
    pthread_mutex_lock(&hk_lock);
    for (int i = 0; i < nhot && !found; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
        {
            grab(&hotkeys[i], 0);
            hotkeys[i] = hotkeys[--nhot];
            found = 1;
        }
    XFlush(hk);
    pthread_mutex_unlock(&hk_lock);
    return found;
}

/* ---- layered windows ---- */

HDC GetDC(HWND hwnd)
{
    Dc *dc = calloc(1, sizeof(Dc));
    dc->magic = DC_MAGIC;
    dc->hwnd = hwnd;
    return dc;
}

int ReleaseDC(HWND hwnd, HDC hdc)
{
    Dc *dc = hdc;
    if (!dc || dc->magic != DC_MAGIC) return 0;
    dc->magic = 0;
    free(dc);
    return 1;
}

static Window shaped;
static unsigned char *shape_mask;
static size_t shape_len;
static int shape_x, shape_y;

/**
 * Puts the source DC's bitmap on the window at dst. Without a compositor X has no translucency,
 * so the window keeps only the pixels at least half opaque (with ULW_ALPHA, the pixel's alpha
 * times the constant alpha); the rest is cut out with the Shape extension to show what is behind.
 */
BOOL UpdateLayeredWindow(HWND hwnd, HDC hdcDst, POINT *dst, SIZE *size, HDC hdcSrc, POINT *src,
                         uint32_t key, BLENDFUNCTION *blend, uint32_t flags)
{
    Dc *dc = hdcSrc;
    Dib *b = dc ? dc->sel : NULL;
    XWindowAttributes a;
    Window child, top;
    int ox, oy, tx, ty;
    if (!X() || !b || b->magic != DIB_MAGIC || !size || !XGetWindowAttributes(dpy, hwnd, &a) || !(top = toplevel(hwnd)))
        return 0;
    int sx = src ? src->x : 0, sy = src ? src->y : 0, w = size->cx, h = size->cy;
    if (w > b->w - sx) w = b->w - sx;
    if (h > b->h - sy) h = b->h - sy;
    if (w <= 0 || h <= 0) return 0;
    XTranslateCoordinates(dpy, hwnd, root, 0, 0, &ox, &oy, &child);
    XTranslateCoordinates(dpy, top, root, 0, 0, &tx, &ty, &child);
    int dx = dst ? dst->x : ox, dy = dst ? dst->y : oy;
    unsigned char *p = b->bits + sy * b->stride + sx * 4;

    XImage *im = XCreateImage(dpy, a.visual, a.depth, ZPixmap, 0, (char *)p, w, h, 32, b->stride);
    GC gc = XCreateGC(dpy, hwnd, 0, NULL);
    XPutImage(dpy, hwnd, gc, im, 0, 0, dx - ox, dy - oy, w, h);
    XFreeGC(dpy, gc);
    im->data = NULL;
    XDestroyImage(im);

    int alpha = flags & 2 ? (blend ? blend->alpha : 255) : -1, bpl = (w + 7) / 8;
    size_t len = (size_t)bpl * h;
    unsigned char *m = calloc(len, 1);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            if (alpha < 0 || p[y * b->stride + x * 4 + 3] * alpha >= 128 * 255) m[y * bpl + x / 8] |= 1 << (x & 7);
    if (top != shaped || dx - tx != shape_x || dy - ty != shape_y || len != shape_len || memcmp(m, shape_mask, len))
    {
        Pixmap pm = XCreateBitmapFromData(dpy, top, (char *)m, w, h);
        XShapeCombineMask(dpy, top, ShapeBounding, dx - tx, dy - ty, pm, ShapeSet);
        XFreePixmap(dpy, pm);
        free(shape_mask);
        shape_mask = m;
        shape_len = len;
        shaped = top;
        shape_x = dx - tx;
        shape_y = dy - ty;
    }
    else free(m);
    XFlush(dpy);
    return 1;
}

/* ---- nothing to do on X: the answers Windows gives ---- */

/** Nothing on X keeps a window out of another client's screen copy; the call succeeds. */
BOOL SetWindowDisplayAffinity(HWND hwnd, uint32_t affinity) { return 1; }
BOOL DestroyIcon(HICON icon) { return 1; }
/** There is no cursor image to hand out, so no cursor is drawn. */
BOOL GetIconInfo(HICON icon, void *info) { return 0; }
BOOL DrawIconEx(HDC hdc, int x, int y, HICON icon, int cx, int cy, unsigned step, void *brush, unsigned flags) { return 0; }
/** X cannot render a window into another DC; the caller falls back to a screen copy. */
BOOL PrintWindow(HWND hwnd, HDC hdc, unsigned flags) { return 0; }
unsigned GetDpiForWindow(HWND hwnd) { return 96; }
/** One monitor: the X screen (MONITOR_DEFAULTTONULL gives none for a point off it). */
HMONITOR MonitorFromPoint(POINT pt, uint32_t flags)
{
    BOOL on = X() && pt.x >= 0 && pt.y >= 0 && pt.x < DisplayWidth(dpy, 0) && pt.y < DisplayHeight(dpy, 0);
    return on || flags ? (HMONITOR)1 : NULL;
}
/** No message reaches a native edit box or the system move loop; 0 as for an unhandled message. */
intptr_t SendMessage(HWND hwnd, int msg, intptr_t wp, intptr_t lp) { return 0; }
intptr_t SendMessageW(HWND hwnd, int msg, intptr_t wp, intptr_t lp) { return 0; }
BOOL ReleaseCapture(void) { return 1; }
