/*
 * Stand-in for the Windows desktop DLLs (user32, kernel32, uxtheme, wtsapi32,
 * xinput1_4) over X11, so the programs run under Mono on Linux.
 *
 * Windows are the X display's top-level windows. Low-level keyboard and mouse
 * hooks are fed from the RECORD extension, so they see input made anywhere on
 * the display. Functions that take strings use UTF-16 and carry the W names
 * Mono looks up for CharSet.Unicode imports.
 */
#define _GNU_SOURCE
#include <X11/Xlibint.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XResproto.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t (*HookProc)(int code, intptr_t message, intptr_t data);
typedef int (*EnumProc)(intptr_t window, intptr_t data);

/* ---- UTF-16 / UTF-8 ---------------------------------------------------- */

/* Converts a NUL-terminated UTF-16 string to a new UTF-8 string. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, i, o = 0;
    char *r;
    if (!s) return NULL;
    while (s[n]) n++;
    if (!(r = malloc(n * 3 + 1))) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) r[o++] = c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | ((c >> 12) & 0x3F); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Decodes UTF-8 into at most cap UTF-16 units of out (out may be NULL) and
 * returns the number of units the whole text needs. Bad bytes become U+FFFD. */
static size_t to_utf16(const char *text, uint16_t *out, size_t cap)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 && c < 0xF8 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && !more) c = 0xFFFD;
        else if (more) {
            c &= 0x3F >> more;
            while (more-- > 0) {
                if ((*s & 0xC0) != 0x80) { c = 0xFFFD; break; }
                c = c << 6 | (*s++ & 0x3F);
            }
            if (c > 0x10FFFF || (c >= 0xD800 && c < 0xE000)) c = 0xFFFD;
        }
        if (c >= 0x10000) {
            if (out && n < cap) out[n] = 0xD800 + ((c - 0x10000) >> 10);
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (out && n < cap) out[n] = c;
        n++;
    }
    return n;
}

/* A new NUL-terminated UTF-16 copy of a UTF-8 string; *bytes gets its size. */
static uint16_t *new_utf16(const char *text, int *bytes)
{
    size_t n = to_utf16(text, NULL, 0);
    uint16_t *r = malloc((n + 1) * 2);
    if (!r) return NULL;
    to_utf16(text, r, n);
    r[n] = 0;
    if (bytes) *bytes = (int)(n + 1) * 2;
    return r;
}

static int valid_utf8(const unsigned char *s, size_t n)
{
    size_t i = 0;
    while (i < n) {
        int more = s[i] < 0x80 ? 0 : s[i] >= 0xC2 && s[i] < 0xE0 ? 1 : s[i] >= 0xE0 && s[i] < 0xF0 ? 2 : s[i] >= 0xF0 && s[i] < 0xF5 ? 3 : -1;
        if (more < 0 || (more && i + more >= n)) return 0;
        for (i++; more > 0; more--, i++)
            if ((s[i] & 0xC0) != 0x80) return 0;
    }
    return 1;
}

/* ---- X connection and window helpers ---------------------------------- */

/* One connection for queries, used only while holding lock. The recording
 * thread has its own two connections. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *qd, *rec_ctl, *rec_data;
static XErrorHandler next_handler;
static Atom a_utf8, a_net_name, a_pid, a_wm_state;
static int xres_opcode = -1;

/* Errors on this library's connections (e.g. a window that just closed) are
 * ignored; errors on other connections go to the handler that was there. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == qd || d == rec_ctl || d == rec_data) return 0;
    return next_handler ? next_handler(d, e) : 0;
}

static void own_errors(void)
{
    XErrorHandler was = XSetErrorHandler(on_x_error);
    if (was != on_x_error) next_handler = was;
}

/* The query connection (lock held), or NULL without a display. */
static Display *display(void)
{
    if (!qd && (qd = XOpenDisplay(NULL))) {
        a_utf8 = XInternAtom(qd, "UTF8_STRING", False);
        a_net_name = XInternAtom(qd, "_NET_WM_NAME", False);
        a_pid = XInternAtom(qd, "_NET_WM_PID", False);
        a_wm_state = XInternAtom(qd, "WM_STATE", False);
    }
    if (qd) own_errors();
    return qd;
}

static Window parent_of(Display *d, Window w)
{
    Window root, parent, *kids = NULL;
    unsigned n;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return None;
    if (kids) XFree(kids);
    return parent;
}

/* The child of the root that holds w (w itself for a top-level). */
static Window toplevel_of(Display *d, Window w)
{
    Window root = DefaultRootWindow(d), p;
    while (w != None && w != root) {
        if ((p = parent_of(d, w)) == root) return w;
        w = p;
    }
    return None;
}

static int has_property(Display *d, Window w, Atom a)
{
    Atom type = None;
    int format;
    unsigned long n, after;
    unsigned char *v = NULL;
    if (XGetWindowProperty(d, w, a, 0, 0, False, AnyPropertyType, &type, &format, &n, &after, &v) != Success) return 0;
    if (v) XFree(v);
    return type != None;
}

/* Under a window manager the top-level is a frame; the program's own window
 * is the one inside carrying WM_STATE. */
static Window client_of(Display *d, Window w, int depth)
{
    Window root, parent, *kids = NULL, found = None;
    unsigned n;
    if (has_property(d, w, a_wm_state)) return w;
    if (depth == 0 || !XQueryTree(d, w, &root, &parent, &kids, &n)) return None;
    while (n-- > 0 && !found) found = client_of(d, kids[n], depth - 1);
    if (kids) XFree(kids);
    return found;
}

/* The handle that stands for a top-level window. A Mono form's window holds
 * exactly one child, which Mono hands out as Form.Handle; for such windows
 * that child is the handle, otherwise the program's window itself. */
static Window handle_of(Display *d, Window top)
{
    Window root, parent, *kids = NULL, w = client_of(d, top, 3), r;
    unsigned n = 0;
    XWindowAttributes wa;
    if (w == None) w = top;
    r = w;
    if (XQueryTree(d, w, &root, &parent, &kids, &n) && n == 1 &&
        XGetWindowAttributes(d, kids[0], &wa) && wa.class == InputOutput)
        r = kids[0];
    if (kids) XFree(kids);
    return r;
}

/* The window that ShowWindow acts on: the program's top-level window that
 * holds the handle. */
static Window shown_window_of(Display *d, Window w)
{
    Window top = toplevel_of(d, w), c;
    if (top == None) return None;
    c = client_of(d, top, 3);
    return c != None ? c : top;
}

static int viewable(Display *d, Window w)
{
    XWindowAttributes wa;
    return XGetWindowAttributes(d, w, &wa) && wa.map_state == IsViewable;
}

static char *copy_bytes(const unsigned char *v, size_t n)
{
    char *r = malloc(n + 1);
    if (r) { memcpy(r, v, n); r[n] = 0; }
    return r;
}

/* The title of one window as new UTF-8 text, or NULL when it has none. Mono
 * stores UTF-8 in WM_NAME typed STRING, so STRING that is valid UTF-8 is read
 * as UTF-8, other STRING as Latin-1. */
static char *title_of(Display *d, Window w)
{
    Atom type = None;
    int format, count;
    unsigned long n, after, i;
    unsigned char *v = NULL;
    char *r = NULL, **list = NULL;
    XTextProperty tp;
    if (XGetWindowProperty(d, w, a_net_name, 0, 4096, False, a_utf8, &type, &format, &n, &after, &v) == Success &&
        type == a_utf8 && format == 8 && n > 0)
        r = copy_bytes(v, n);
    if (v) XFree(v);
    if (r || !XGetWMName(d, w, &tp)) return r;
    if (tp.value && tp.nitems > 0 && tp.format == 8) {
        if (tp.encoding == a_utf8 || (tp.encoding == XA_STRING && valid_utf8(tp.value, tp.nitems)))
            r = copy_bytes(tp.value, tp.nitems);
        else if (tp.encoding == XA_STRING && (r = malloc(tp.nitems * 2 + 1))) {
            char *o = r;
            for (i = 0; i < tp.nitems; i++) {
                unsigned char c = tp.value[i];
                if (c < 0x80) *o++ = c;
                else { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
            }
            *o = 0;
        } else if (Xutf8TextPropertyToTextList(d, &tp, &list, &count) >= Success && list && count > 0)
            r = strdup(list[0]);
        if (list) XFreeStringList(list);
    }
    if (tp.value) XFree(tp.value);
    if (r && !*r) { free(r); r = NULL; }
    return r;
}

static unsigned long cardinal_of(Display *d, Window w, Atom a)
{
    Atom type = None;
    int format;
    unsigned long n, after, r = 0;
    unsigned char *v = NULL;
    if (XGetWindowProperty(d, w, a, 0, 1, False, XA_CARDINAL, &type, &format, &n, &after, &v) == Success &&
        type == XA_CARDINAL && format == 32 && n == 1)
        r = *(unsigned long *)v;
    if (v) XFree(v);
    return r;
}

/* The process id of the client that created w, from the X-Resource
 * extension (Mono does not set _NET_WM_PID on its windows). */
static unsigned long client_pid(Display *d, Window w)
{
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    xXResClientIdSpec spec;
    unsigned char *buf, *p;
    unsigned long pid = 0, len, i;
    int event, error;
    if (xres_opcode == -1 && !XQueryExtension(d, XRES_NAME, &xres_opcode, &event, &error)) xres_opcode = 0;
    if (xres_opcode <= 0) return 0;
    LockDisplay(d);
    req = (xXResQueryClientIdsReq *)_XGetRequest(d, X_XResQueryClientIds, sz_xXResQueryClientIdsReq);
    req->reqType = xres_opcode;
    req->XResReqType = X_XResQueryClientIds;
    req->numSpecs = 1;
    req->length += sz_xXResClientIdSpec >> 2;
    spec.client = w;
    spec.mask = 1 << 1; /* the client's process id */
    Data(d, (char *)&spec, sz_xXResClientIdSpec);
    if (_XReply(d, (xReply *)&rep, 0, xFalse)) {
        len = (unsigned long)rep.length * 4;
        if ((buf = malloc(len ? len : 1))) {
            _XRead(d, (char *)buf, len);
            for (i = 0, p = buf; i < rep.numIds && p + 12 <= buf + len; i++) {
                CARD32 head[3];
                memcpy(head, p, 12);
                if ((head[1] & 2) && head[2] >= 4 && p + 16 <= buf + len) {
                    CARD32 v;
                    memcpy(&v, p + 12, 4);
                    pid = v;
                }
                p += 12 + ((head[2] + 3) & ~3u);
            }
            free(buf);
        } else
            _XEatData(d, len);
    }
    UnlockDisplay(d);
    if (d->synchandler) d->synchandler(d);
    return pid;
}

/* ---- Windows virtual-key codes ---------------------------------------- */

static int vk_of(KeySym k)
{
    if (k >= XK_a && k <= XK_z) return 'A' + (int)(k - XK_a);
    if (k >= XK_A && k <= XK_Z) return 'A' + (int)(k - XK_A);
    if (k >= XK_0 && k <= XK_9) return '0' + (int)(k - XK_0);
    if (k >= XK_F1 && k <= XK_F24) return 0x70 + (int)(k - XK_F1);
    if (k >= XK_KP_0 && k <= XK_KP_9) return 0x60 + (int)(k - XK_KP_0);
    switch (k) {
    case XK_BackSpace: return 0x08;
    case XK_Tab: case XK_ISO_Left_Tab: return 0x09;
    case XK_Clear: case XK_KP_Begin: return 0x0C;
    case XK_Return: case XK_KP_Enter: return 0x0D;
    case XK_Pause: return 0x13;
    case XK_Caps_Lock: return 0x14;
    case XK_Escape: return 0x1B;
    case XK_space: return 0x20;
    case XK_Prior: case XK_KP_Prior: return 0x21;
    case XK_Next: case XK_KP_Next: return 0x22;
    case XK_End: case XK_KP_End: return 0x23;
    case XK_Home: case XK_KP_Home: return 0x24;
    case XK_Left: case XK_KP_Left: return 0x25;
    case XK_Up: case XK_KP_Up: return 0x26;
    case XK_Right: case XK_KP_Right: return 0x27;
    case XK_Down: case XK_KP_Down: return 0x28;
    case XK_Print: return 0x2C;
    case XK_Insert: case XK_KP_Insert: return 0x2D;
    case XK_Delete: case XK_KP_Delete: return 0x2E;
    case XK_Super_L: return 0x5B;
    case XK_Super_R: return 0x5C;
    case XK_Menu: return 0x5D;
    case XK_KP_Multiply: return 0x6A;
    case XK_KP_Add: return 0x6B;
    case XK_KP_Separator: return 0x6C;
    case XK_KP_Subtract: return 0x6D;
    case XK_KP_Decimal: return 0x6E;
    case XK_KP_Divide: return 0x6F;
    case XK_Num_Lock: return 0x90;
    case XK_Scroll_Lock: return 0x91;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: case XK_Meta_L: return 0xA4;
    case XK_Alt_R: case XK_Meta_R: case XK_ISO_Level3_Shift: return 0xA5;
    case XF86XK_Back: return 0xA6;
    case XF86XK_Forward: return 0xA7;
    case XF86XK_Refresh: return 0xA8;
    case XF86XK_Stop: return 0xA9;
    case XF86XK_Search: return 0xAA;
    case XF86XK_Favorites: return 0xAB;
    case XF86XK_HomePage: return 0xAC;
    case XF86XK_AudioMute: return 0xAD;
    case XF86XK_AudioLowerVolume: return 0xAE;
    case XF86XK_AudioRaiseVolume: return 0xAF;
    case XF86XK_AudioNext: return 0xB0;
    case XF86XK_AudioPrev: return 0xB1;
    case XF86XK_AudioStop: return 0xB2;
    case XF86XK_AudioPlay: case XF86XK_AudioPause: return 0xB3;
    case XK_semicolon: return 0xBA;
    case XK_equal: return 0xBB;
    case XK_comma: return 0xBC;
    case XK_minus: return 0xBD;
    case XK_period: return 0xBE;
    case XK_slash: return 0xBF;
    case XK_grave: return 0xC0;
    case XK_bracketleft: return 0xDB;
    case XK_backslash: return 0xDC;
    case XK_bracketright: return 0xDD;
    case XK_apostrophe: return 0xDE;
    case XK_less: return 0xE2;
    }
    return 0;
}

/* Keys Windows marks as extended in the hook's flags. */
static int extended(KeySym k)
{
    switch (k) {
    case XK_Control_R: case XK_Alt_R: case XK_ISO_Level3_Shift: case XK_Insert: case XK_Delete:
    case XK_Home: case XK_End: case XK_Prior: case XK_Next: case XK_Left: case XK_Up: case XK_Right:
    case XK_Down: case XK_Num_Lock: case XK_KP_Divide: case XK_KP_Enter: case XK_Super_L:
    case XK_Super_R: case XK_Menu: case XK_Print:
        return 1;
    }
    return (k & 0xFFFFFF00) == 0x1008FF00;
}

/* The PC scan code of an X key code (the Linux key code plus 8); extended
 * keys carry the code Windows pairs with the extended flag. */
static uint32_t scan_code(int keycode)
{
    static const unsigned char high[32] = {
        0x1C, 0x1D, 0x35, 0x37, 0x38, 0, 0x47, 0x48, 0x49, 0x4B, 0x4D, 0x4F, 0x50, 0x51, 0x52, 0x53,
        0, 0x20, 0x2E, 0x30, 0x5E, 0x59, 0, 0x45, 0, 0x7E, 0, 0, 0x7D, 0x5B, 0x5C, 0x5D };
    int code = keycode - 8;
    if (code > 0 && code <= 0x58) return code;
    return code >= 96 && code < 128 ? high[code - 96] : 0;
}

static int numlock_on(Display *d)
{
    Window root, child;
    int x, y, wx, wy;
    unsigned mask = 0;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask);
    return (mask & Mod2Mask) != 0;
}

/* Keypad digit keys give their digit only while Num Lock is on. */
static int keypad_digit(const KeySym *syms, int per)
{
    return per > 1 && ((syms[1] >= XK_KP_0 && syms[1] <= XK_KP_9) || syms[1] == XK_KP_Decimal);
}

/* The unshifted keysym of a key. */
static KeySym key_sym(const KeySym *syms, int per, int numlock)
{
    return numlock && keypad_digit(syms, per) ? syms[1] : syms[0];
}

/* ---- hooks ------------------------------------------------------------- */

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KeyInfo;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MouseInfo;
typedef struct { intptr_t id; int type; HookProc proc; } Hook;

#define MAX_HOOKS 64
static Hook hooks[MAX_HOOKS];
static int hook_count;
static intptr_t last_hook_id = 0x1000;
static int alt_keys; /* bit 0: left Alt held, bit 1: right Alt held */
static enum { REC_OFF, REC_STARTING, REC_ON } rec_state;
static pthread_cond_t rec_changed = PTHREAD_COND_INITIALIZER;

/* The hooks of one type, newest first (as Windows calls them), each callback
 * once even when it is installed twice. Lock held. */
static int hooks_of(int type, HookProc *out)
{
    int i, j, n = 0;
    for (i = hook_count - 1; i >= 0; i--) {
        if (hooks[i].type != type) continue;
        for (j = 0; j < n && out[j] != hooks[i].proc; j++) ;
        if (j == n) out[n++] = hooks[i].proc;
    }
    return n;
}

/* One event for the hooks. */
typedef struct {
    HookProc *procs;
    int count, message;
    const void *info;
    size_t size;
} Delivery;

static void *call_hooks(void *arg)
{
    Delivery *e = arg;
    union { KeyInfo key; MouseInfo mouse; } copy;
    int i;
    for (i = 0; i < e->count; i++) {
        memcpy(&copy, e->info, e->size);
        e->procs[i](0, e->message, (intptr_t)&copy);
    }
    return NULL;
}

/* Calls the hooks outside the lock, on a thread made for this event and
 * waited for, so events arrive in order and no thread that ran the
 * program's callbacks lives on (the runtime waits for such threads at exit,
 * and the recording thread never ends). */
static void deliver(HookProc *procs, int count, int message, const void *info, size_t size)
{
    Delivery e = { procs, count, message, info, size };
    pthread_t thread;
    if (count == 0) return;
    if (pthread_create(&thread, NULL, call_hooks, &e) == 0) pthread_join(thread, NULL);
    else call_hooks(&e);
}

static void key_event(int down, int keycode, uint32_t time)
{
    HookProc procs[MAX_HOOKS];
    KeySym *syms, sym = NoSymbol;
    KeyInfo info;
    int n, per, vk, message;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display()) && (syms = XGetKeyboardMapping(d, keycode, 1, &per))) {
        sym = key_sym(syms, per, keypad_digit(syms, per) && numlock_on(d));
        XFree(syms);
    }
    vk = vk_of(sym);
    if (vk == 0xA4 || vk == 0xA5) {
        int bit = vk == 0xA4 ? 1 : 2;
        alt_keys = down ? alt_keys | bit : alt_keys & ~bit;
    }
    message = (alt_keys ? 0x0104 : 0x0100) + (down ? 0 : 1);
    memset(&info, 0, sizeof info);
    info.vk = vk;
    info.scan = scan_code(keycode);
    info.flags = (extended(sym) ? 0x01 : 0) | (alt_keys ? 0x20 : 0) | (down ? 0 : 0x80);
    info.time = time;
    n = vk ? hooks_of(13, procs) : 0;
    pthread_mutex_unlock(&lock);
    deliver(procs, n, message, &info, sizeof info);
}

static void button_event(int down, int button, int x, int y, uint32_t time)
{
    HookProc procs[MAX_HOOKS];
    MouseInfo info;
    int n, message;
    if (button == 2) message = down ? 0x0207 : 0x0208;
    else if (button == 8 || button == 9) message = down ? 0x020B : 0x020C;
    else return;
    memset(&info, 0, sizeof info);
    info.x = x;
    info.y = y;
    info.data = button == 8 ? 1u << 16 : button == 9 ? 2u << 16 : 0;
    info.time = time;
    pthread_mutex_lock(&lock);
    n = hooks_of(14, procs);
    pthread_mutex_unlock(&lock);
    deliver(procs, n, message, &info, sizeof info);
}

static void on_record(XPointer closure, XRecordInterceptData *data)
{
    (void)closure;
    if (data->category == XRecordStartOfData) {
        pthread_mutex_lock(&lock);
        rec_state = REC_ON;
        pthread_cond_broadcast(&rec_changed);
        pthread_mutex_unlock(&lock);
    } else if (data->category == XRecordFromServer && data->data && data->data_len * 4 >= sizeof(xEvent)) {
        xEvent *e = (xEvent *)data->data;
        int type = e->u.u.type & 0x7F;
        if (type == KeyPress || type == KeyRelease)
            key_event(type == KeyPress, e->u.u.detail, e->u.keyButtonPointer.time);
        else if (type == ButtonPress || type == ButtonRelease)
            button_event(type == ButtonPress, e->u.u.detail, e->u.keyButtonPointer.rootX,
                         e->u.keyButtonPointer.rootY, e->u.keyButtonPointer.time);
    }
    XRecordFreeData(data);
}

static XRecordContext rec_context;

static void *record_thread(void *arg)
{
    (void)arg;
    XRecordEnableContext(rec_data, rec_context, on_record, NULL);
    pthread_mutex_lock(&lock);
    rec_state = REC_OFF;
    pthread_cond_broadcast(&rec_changed);
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Starts recording all clients' key and button events once. Lock held. */
static int start_recording(void)
{
    XRecordRange *range;
    XRecordClientSpec clients = XRecordAllClients;
    pthread_t thread;
    struct timespec until;
    int major, minor;
    if (rec_state == REC_ON) return 1;
    if (rec_state == REC_OFF) {
        if (!rec_ctl && !(rec_ctl = XOpenDisplay(NULL))) return 0;
        if (!rec_data && !(rec_data = XOpenDisplay(NULL))) return 0;
        own_errors();
        if (!XRecordQueryVersion(rec_ctl, &major, &minor) || !(range = XRecordAllocRange())) return 0;
        range->device_events.first = KeyPress;
        range->device_events.last = ButtonRelease;
        if (rec_context) XRecordFreeContext(rec_ctl, rec_context);
        rec_context = XRecordCreateContext(rec_ctl, 0, &clients, 1, &range, 1);
        XFree(range);
        XSync(rec_ctl, False);
        if (!rec_context || pthread_create(&thread, NULL, record_thread, NULL)) return 0;
        pthread_detach(thread);
        rec_state = REC_STARTING;
    }
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 3;
    while (rec_state == REC_STARTING)
        if (pthread_cond_timedwait(&rec_changed, &lock, &until)) break;
    return rec_state == REC_ON;
}

EXPORT intptr_t SetWindowsHookEx(int type, HookProc callback, intptr_t module, uint32_t thread)
{
    intptr_t id = 0;
    (void)module; (void)thread;
    if ((type != 13 && type != 14) || !callback) { errno = EINVAL; return 0; }
    pthread_mutex_lock(&lock);
    if (hook_count == MAX_HOOKS) errno = ENOMEM;
    else if (!start_recording()) errno = ENXIO;
    else {
        id = ++last_hook_id;
        hooks[hook_count].id = id;
        hooks[hook_count].type = type;
        hooks[hook_count++].proc = callback;
    }
    pthread_mutex_unlock(&lock);
    if (!id && !errno) errno = ENXIO;
    return id;
}

EXPORT int UnhookWindowsHookEx(intptr_t hook)
{
    int i, found = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < hook_count; i++)
        if (hooks[i].id == hook) { found = 1; break; }
    if (found) {
        memmove(hooks + i, hooks + i + 1, (hook_count - i - 1) * sizeof *hooks);
        hook_count--;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

EXPORT intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t message, intptr_t data)
{
    (void)hook; (void)code; (void)message; (void)data;
    return 0;
}

/* ---- windows ------------------------------------------------------------ */

EXPORT intptr_t GetForegroundWindow(void)
{
    Window root, focus = None, top = None, child = None, r;
    int revert, x, y, wx, wy;
    unsigned mask;
    intptr_t result = 0;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display())) {
        root = DefaultRootWindow(d);
        XGetInputFocus(d, &focus, &revert);
        /* Without a window manager the focus follows the pointer. */
        if (focus == None || focus == PointerRoot || focus == root) {
            if (XQueryPointer(d, root, &r, &child, &x, &y, &wx, &wy, &mask)) top = child;
        } else
            top = toplevel_of(d, focus);
        if (top != None) result = handle_of(d, top);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT uint32_t GetDpiForWindow(intptr_t window)
{
    (void)window;
    return 96;
}

EXPORT int ShowWindow(intptr_t window, int command)
{
    int was = 0;
    Window w;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display()) && (w = shown_window_of(d, window)) != None) {
        was = viewable(d, w);
        switch (command) {
        case 0: XWithdrawWindow(d, w, DefaultScreen(d)); break;
        case 2: case 6: case 7: case 11: XIconifyWindow(d, w, DefaultScreen(d)); break;
        default: XMapRaised(d, w); break;
        }
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
    return was;
}

EXPORT int IsWindowVisible(intptr_t window)
{
    int r = 0;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display()) && window) r = viewable(d, window);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *pid)
{
    unsigned long p = 0;
    uint32_t thread = 0;
    Window w = window, root;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display()) && window && parent_of(d, window) != None) {
        root = DefaultRootWindow(d);
        for (; w != None && w != root && !p; w = parent_of(d, w)) p = cardinal_of(d, w, a_pid);
        if (!p) p = client_pid(d, window);
        thread = p ? (uint32_t)p : 1;
    }
    pthread_mutex_unlock(&lock);
    if (pid) *pid = (uint32_t)p;
    return thread;
}

EXPORT int EnumWindows(EnumProc callback, intptr_t data)
{
    Window root, parent, *kids = NULL;
    intptr_t *list = NULL;
    unsigned n = 0, i;
    int ok = 0;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display()) && XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) {
        ok = 1;
        /* Top of the stacking order first, as Windows lists them. */
        if (n && (list = malloc(n * sizeof *list)))
            for (i = 0; i < n; i++) list[i] = handle_of(d, kids[n - 1 - i]);
        if (!list) n = 0;
    }
    if (kids) XFree(kids);
    pthread_mutex_unlock(&lock);
    for (i = 0; ok && i < n; i++)
        if (!callback(list[i], data)) ok = 0;
    free(list);
    return ok;
}

/* The window's title, or that of the nearest ancestor with one (a Mono form's
 * handle is an untitled child of the titled top-level). */
EXPORT int GetWindowTextW(intptr_t window, uint16_t *text, int length)
{
    Window w = window, root;
    char *title = NULL;
    size_t n = 0;
    Display *d;
    if (!text || length <= 0) return 0;
    pthread_mutex_lock(&lock);
    if ((d = display()) && window) {
        root = DefaultRootWindow(d);
        for (; w != None && w != root && !title; w = parent_of(d, w)) title = title_of(d, w);
    }
    pthread_mutex_unlock(&lock);
    if (title) {
        n = to_utf16(title, text, length - 1);
        if (n > (size_t)length - 1) n = length - 1;
        free(title);
    }
    text[n] = 0;
    return (int)n;
}

/* Stable across processes: a hash of the case-folded name in 0xC000-0xFFFF. */
EXPORT uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (!name || !*name) { errno = EINVAL; return 0; }
    for (; *name; name++) {
        uint16_t c = *name >= 'a' && *name <= 'z' ? *name - 32 : *name;
        h = (h ^ c) * 16777619u;
    }
    return 0xC000 | (h & 0x3FFF);
}

EXPORT int ChangeWindowMessageFilter(uint32_t message, uint32_t flag)
{
    (void)message; (void)flag;
    return 1;
}

EXPORT int AllowSetForegroundWindow(int process)
{
    (void)process;
    return 1;
}

/* No X window takes Windows control messages. */
EXPORT intptr_t SendMessageW(intptr_t window, int message, intptr_t wparam, const uint16_t *lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

static const int vk_sides[][3] = { { 0x10, 0xA0, 0xA1 }, { 0x11, 0xA2, 0xA3 }, { 0x12, 0xA4, 0xA5 } };

EXPORT short GetAsyncKeyState(int key)
{
    char keys[32];
    KeySym *syms = NULL;
    int min, max, per, code, vk, i, numlock, down = 0;
    Display *d;
    pthread_mutex_lock(&lock);
    if ((d = display())) {
        XDisplayKeycodes(d, &min, &max);
        XQueryKeymap(d, keys);
        for (i = 0; i < 32 && !keys[i]; i++) ;
        numlock = i < 32 && numlock_on(d);
        if (i < 32 && (syms = XGetKeyboardMapping(d, min, max - min + 1, &per))) {
            for (code = min; code <= max && !down; code++) {
                if (!(keys[code >> 3] & (1 << (code & 7)))) continue;
                vk = vk_of(key_sym(syms + (code - min) * per, per, numlock));
                down = vk && vk == key;
                for (i = 0; i < 3 && !down; i++)
                    down = key == vk_sides[i][0] && (vk == vk_sides[i][1] || vk == vk_sides[i][2]);
            }
            XFree(syms);
        }
    }
    pthread_mutex_unlock(&lock);
    return down ? (short)0x8000 : 0;
}

/* ---- uxtheme ------------------------------------------------------------ */

EXPORT int SetWindowTheme(intptr_t window, const uint16_t *application, const uint16_t *ids)
{
    (void)window; (void)application; (void)ids;
    return 0;
}

/* ---- kernel32 ----------------------------------------------------------- */

EXPORT intptr_t GetModuleHandleW(const uint16_t *name)
{
    (void)name;
    return (intptr_t)dlopen(NULL, RTLD_LAZY);
}

/* Linux can remove a file that is in use, so a delete meant for the next
 * restart (no destination, MOVEFILE_DELAY_UNTIL_REBOOT) happens at once. */
EXPORT int MoveFileExW(const uint16_t *source, const uint16_t *destination, int flags)
{
    char *from = to_utf8(source), *to = to_utf8(destination);
    struct stat st;
    int ok = 0, err = EINVAL;
    if (from && !to && (flags & 4)) {
        ok = remove(from) == 0;
        err = errno;
    } else if (from && to) {
        if (!(flags & 1) && lstat(to, &st) == 0) err = EEXIST;
        else {
            ok = rename(from, to) == 0;
            err = errno;
        }
    }
    free(from);
    free(to);
    if (!ok) errno = err ? err : EINVAL;
    return ok;
}

/* The full real path without a trailing separator. */
EXPORT int GetLongPathNameW(const uint16_t *path, uint16_t *buffer, int length)
{
    char *p = to_utf8(path), *full = p ? realpath(p, NULL) : NULL;
    size_t n, len;
    int err = errno;
    free(p);
    if (!full) { errno = err; return 0; }
    len = strlen(full);
    while (len > 1 && full[len - 1] == '/') full[--len] = 0;
    n = to_utf16(full, NULL, 0);
    if (!buffer || length <= 0 || n >= (size_t)length) { free(full); return (int)n + 1; }
    to_utf16(full, buffer, n);
    buffer[n] = 0;
    free(full);
    return (int)n;
}

/* ---- wtsapi32 ----------------------------------------------------------- */

EXPORT int WTSQuerySessionInformationW(intptr_t server, int session, int info, uint16_t **buffer, int *bytes)
{
    struct passwd *pw;
    const char *name = NULL;
    (void)server; (void)session;
    if (buffer) *buffer = NULL;
    if (bytes) *bytes = 0;
    if (info == 5) {
        if ((pw = getpwuid(getuid()))) name = pw->pw_name;
        else name = getenv("USER");
    }
    if (!name || !buffer || !(*buffer = new_utf16(name, bytes))) { errno = EINVAL; return 0; }
    return 1;
}

EXPORT void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* ---- xinput1_4 ---------------------------------------------------------- */

/* Controller 0 is a state file, "xinput-pad0" in the local application data
 * folder, holding one line "BUTTONS LEFTTRIGGER RIGHTTRIGGER". */
typedef struct {
    uint32_t packet;
    uint16_t buttons;
    uint8_t left_trigger, right_trigger;
    int16_t left_x, left_y, right_x, right_y;
} PadState;

static pthread_mutex_t pad_lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t pad_packet, pad_last = 0xFFFFFFFF;

EXPORT uint32_t XInputGetState(uint32_t index, PadState *state)
{
    const char *base = getenv("XDG_DATA_HOME"), *home;
    char path[4096], line[256], *p;
    long v[3] = { 0, 0, 0 };
    uint32_t now;
    struct passwd *pw;
    FILE *f;
    int i;
    if (index != 0 || !state) return 1167;
    if (base && *base) snprintf(path, sizeof path, "%s/xinput-pad0", base);
    else {
        home = getenv("HOME");
        if ((!home || !*home) && (pw = getpwuid(getuid()))) home = pw->pw_dir;
        snprintf(path, sizeof path, "%s/.local/share/xinput-pad0", home ? home : "");
    }
    if (!(f = fopen(path, "r"))) return 1167;
    if (!fgets(line, sizeof line, f)) line[0] = 0;
    fclose(f);
    for (i = 0, p = line; i < 3; i++) v[i] = strtol(p, &p, 0);
    if (v[1] < 0) v[1] = 0;
    if (v[1] > 255) v[1] = 255;
    if (v[2] < 0) v[2] = 0;
    if (v[2] > 255) v[2] = 255;
    now = (uint32_t)(v[0] & 0xFFFF) | (uint32_t)v[1] << 16 | (uint32_t)v[2] << 24;
    memset(state, 0, sizeof *state);
    pthread_mutex_lock(&pad_lock);
    if (now != pad_last) { pad_last = now; pad_packet++; }
    state->packet = pad_packet;
    pthread_mutex_unlock(&pad_lock);
    state->buttons = (uint16_t)v[0];
    state->left_trigger = (uint8_t)v[1];
    state->right_trigger = (uint8_t)v[2];
    return 0;
}
