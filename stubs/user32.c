/* Stand-in for the Windows user32 calls that WindowHelper declares, over the X server named in
 * DISPLAY (Xvfb here). Built by stubs/run into stubs/bin/libuser32.dll.so, which .NET loads for
 * DllImport("user32.dll"). A window handle is the X window id; the top-level windows are the root
 * window's children. With no DISPLAY there are no windows. Not the real Windows library. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*WNDENUMPROC)(intptr_t hWnd, intptr_t lParam);

static Display *display;

static int ignore_errors(Display *d, XErrorEvent *e)
{
    return 0; /* a window that closed between two calls is simply skipped */
}

static Display *get_display(void)
{
    if (!display && getenv("DISPLAY"))
    {
        XSetErrorHandler(ignore_errors);
        display = XOpenDisplay(NULL);
    }
    return display;
}

int EnumWindows(WNDENUMPROC lpEnumFunc, intptr_t lParam)
{
    Display *d = get_display();
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 1;
    for (i = 0; i < count; i++)
    {
        if (!lpEnumFunc((intptr_t)children[i], lParam)) break;
    }
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(intptr_t hWnd)
{
    XWindowAttributes attrs;
    Display *d = get_display();
    return d && XGetWindowAttributes(d, (Window)hWnd, &attrs) && attrs.map_state == IsViewable;
}

/* Reads a window property; the caller frees the result with XFree. */
static unsigned char *get_property(Window w, const char *name, Atom type, unsigned long *length)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    Display *d = get_display();
    *length = 0;
    if (!d || XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 65536, False, type,
                                 &actual, &format, length, &after, &data) != Success) return NULL;
    if (data && actual == None) { XFree(data); return NULL; }
    return data;
}

/* The title, _NET_WM_NAME (UTF-8) or else WM_NAME converted from its encoding to UTF-8, as
 * UTF-16 into out (when it is not NULL, at most max units); returns the number of UTF-16 units. */
static int window_title(intptr_t hWnd, uint16_t *out, int max)
{
    unsigned long length, i;
    int units = 0, count = 0;
    char **list = NULL;
    XTextProperty prop;
    unsigned char *s;
    Display *d = get_display();
    if (!d) return 0;
    s = get_property((Window)hWnd, "_NET_WM_NAME", XInternAtom(d, "UTF8_STRING", False), &length);
    if (!s && XGetWMName(d, (Window)hWnd, &prop))
    {
        if (Xutf8TextPropertyToTextList(d, &prop, &list, &count) >= Success && count > 0) s = (unsigned char *)list[0];
        XFree(prop.value);
    }
    if (!s) return 0;
    length = strlen((char *)s);
    for (i = 0; i < length; )
    {
        unsigned long c = s[i++];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (; extra > 0 && i < length; extra--) c = (c << 6) | (s[i++] & 0x3F);
        if (c >= 0x10000)
        {
            if (out && units + 2 > max) break;
            if (out) { out[units] = 0xD800 | ((c - 0x10000) >> 10); out[units + 1] = 0xDC00 | (c & 0x3FF); }
            units += 2;
        }
        else
        {
            if (out && units + 1 > max) break;
            if (out) out[units] = (uint16_t)c;
            units++;
        }
    }
    if (list) XFreeStringList(list);
    else XFree(s);
    return units;
}

int GetWindowTextLength(intptr_t hWnd)
{
    return window_title(hWnd, NULL, 0);
}

/* Copies at most nMaxCount - 1 units and a terminating zero; returns the units copied. */
int GetWindowText(intptr_t hWnd, uint16_t *lpString, int nMaxCount)
{
    int units;
    if (nMaxCount <= 0) return 0;
    units = window_title(hWnd, lpString, nMaxCount - 1);
    lpString[units] = 0;
    return units;
}

unsigned GetWindowThreadProcessId(intptr_t hWnd, unsigned *lpdwProcessId)
{
    unsigned long length;
    unsigned char *data = get_property((Window)hWnd, "_NET_WM_PID", XA_CARDINAL, &length);
    *lpdwProcessId = data && length > 0 ? (unsigned)*(unsigned long *)data : 0;
    if (data) XFree(data);
    return 0;
}
