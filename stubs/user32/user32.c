/* Stands in for Windows' user32.dll MessageBox under Mono on Linux (built as libuser32.so, which Mono
   finds for DllImport("user32.dll")). There is no Windows window system here: the host program that
   owns the window (the example browser, a test) shows the box through the handler it registers with
   User32.MessageBoxes.SetHandler. With no handler the box cannot be shown, and like MessageBox on
   failure it returns 0. */
typedef int (*message_box_handler)(int hWnd, const char *text, const char *caption, int type);

static message_box_handler handler;

void SetMessageBoxHandler(message_box_handler h)
{
    handler = h;
}

int MessageBox(int hWnd, const char *text, const char *caption, int type)
{
    return handler ? handler(hWnd, text, caption, type) : 0;
}

/* SetWindowRgn: the window system takes the region (a gdi32 region handle) as the window's shape.
   The windows here are drawn by Mono's Windows Forms, which shapes none of them, so the stand-in
   keeps each window's region, as Windows owns it after the call; nonzero means success. */
#define MAX_WINDOW_REGIONS 256

static struct { int hWnd; int hRgn; } window_regions[MAX_WINDOW_REGIONS];

int SetWindowRgn(int hWnd, int hRgn, int bRedraw)
{
    int i, free_slot = -1;
    if (hWnd == 0)
        return 0;
    for (i = 0; i < MAX_WINDOW_REGIONS; i++) {
        if (window_regions[i].hWnd == hWnd) {
            window_regions[i].hRgn = hRgn;
            return 1;
        }
        if (free_slot < 0 && window_regions[i].hWnd == 0)
            free_slot = i;
    }
    if (free_slot < 0)
        return 0;
    window_regions[free_slot].hWnd = hWnd;
    window_regions[free_slot].hRgn = hRgn;
    return 1;
}

/* GetForegroundWindow: the window that has the focus, as the window system knows it: Mono's Windows
   Forms draw in the X server of DISPLAY, whose input focus is that window. None when there is no
   display, or the focus is on no window (None, PointerRoot) or on the root. libX11 is opened when
   first needed, as Mono's Windows Forms open it. */
#include <dlfcn.h>

typedef void *(*x_open_display)(const char *name);
typedef unsigned long (*x_default_root_window)(void *display);
typedef int (*x_get_input_focus)(void *display, unsigned long *focus, int *revert_to);
typedef int (*x_close_display)(void *display);

long GetForegroundWindow(void)
{
    static void *x11;
    unsigned long focus = 0, root;
    int revert_to;
    void *display;
    if (!x11 && !(x11 = dlopen("libX11.so.6", RTLD_LAZY)))
        return 0;
    display = ((x_open_display)dlsym(x11, "XOpenDisplay"))(0);
    if (!display)
        return 0;
    root = ((x_default_root_window)dlsym(x11, "XDefaultRootWindow"))(display);
    ((x_get_input_focus)dlsym(x11, "XGetInputFocus"))(display, &focus, &revert_to);
    ((x_close_display)dlsym(x11, "XCloseDisplay"))(display);
    return focus > 1 && focus != root ? (long)focus : 0;
}
