/* Stands in for Windows' user32.dll under Mono on Linux (issue 7, part 3): the low-level
 * keyboard hook, fed by wc_pump from the X keyboard, the window pick (the whole screen is the
 * one top-level window) and WordExportDialog's ReleaseCapture/SendMessage (doing nothing). */
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define LLKHF_UP 0x80

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* Layout of WinApi.KBDLLHOOKSTRUCT. */
typedef struct {
    uint32_t vkCode;
    uint32_t scanCode;
    uint32_t flags;
    uint32_t time;
    intptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef intptr_t (*HookProc)(int nCode, intptr_t wParam, intptr_t lParam);

static HookProc hook;
static Display *dpy;
static char keys[32];

static Display *display(void)
{
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        if (dpy) XQueryKeymap(dpy, keys);
    }
    return dpy;
}

void *SetWindowsHookEx(int idHook, HookProc lpfn, void *hMod, uint32_t dwThreadId)
{
    if (idHook != WH_KEYBOARD_LL) return NULL;
    hook = lpfn;
    display();
    return (void *)&hook;
}

int UnhookWindowsHookEx(void *hhk)
{
    if (hhk != (void *)&hook) return 0;
    hook = NULL;
    return 1;
}

intptr_t CallNextHookEx(void *hhk, int nCode, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* Windows virtual-key code for an X keysym; 0 for keys left out. */
static uint32_t vk_of(KeySym ks)
{
    switch (ks) {
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: return 0xA5;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    }
    if (ks >= XK_F1 && ks <= XK_F12) return 0x70 + (ks - XK_F1);
    if (ks >= XK_a && ks <= XK_z) return 'A' + (ks - XK_a);
    if (ks >= XK_0 && ks <= XK_9) return '0' + (ks - XK_0);
    return 0;
}

/* Called every 15 ms on the UI thread by WindowsHost: hands each key that went down or up
 * since the last call to the stored hook. */
void wc_pump(void)
{
    char now[32];
    struct timespec ts;
    int kc;

    if (!hook || !display()) return;
    XQueryKeymap(dpy, now);
    for (kc = 8; kc < 256; kc++) {
        int bit = 1 << (kc & 7);
        int down = (now[kc >> 3] & bit) != 0;
        KBDLLHOOKSTRUCT kb;
        uint32_t vk;
        int alt;

        if (down == ((keys[kc >> 3] & bit) != 0)) continue;
        /* Recorded before the call, so a pump run from inside the hook does not repeat it. */
        keys[kc >> 3] ^= bit;
        vk = vk_of(XkbKeycodeToKeysym(dpy, kc, 0, 0));
        if (!vk || !hook) continue;
        clock_gettime(CLOCK_MONOTONIC, &ts);
        memset(&kb, 0, sizeof kb);
        kb.vkCode = vk;
        kb.scanCode = kc - 8;
        kb.flags = down ? 0 : LLKHF_UP;
        kb.time = (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
        alt = vk == 0xA4 || vk == 0xA5;
        hook(0, alt ? (down ? WM_SYSKEYDOWN : WM_SYSKEYUP) : (down ? WM_KEYDOWN : WM_KEYUP),
             (intptr_t)&kb);
    }
}

/* The root window stands for the one top-level window, covering the whole screen. */
void *WindowFromPoint(POINT pt)
{
    return display() ? (void *)DefaultRootWindow(dpy) : NULL;
}

void *GetAncestor(void *hwnd, unsigned int gaFlags)
{
    return hwnd;
}

int GetWindowRect(void *hwnd, RECT *rect)
{
    if (!display()) return 0;
    rect->left = 0;
    rect->top = 0;
    rect->right = DisplayWidth(dpy, DefaultScreen(dpy));
    rect->bottom = DisplayHeight(dpy, DefaultScreen(dpy));
    return 1;
}

int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    return 0;
}
