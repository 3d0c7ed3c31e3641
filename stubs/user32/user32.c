/*
 * Stand-in for the two user32.dll functions the launcher calls (ReleaseCapture, SendMessage),
 * for Mono on Linux, where there is no user32. Built by src/SysaZa.csproj into libuser32.so
 * beside SysaZa.exe. It does the borderless window's caption drag with Xlib: under Mono a
 * form's Handle is an X window id.
 */
#include <stdint.h>
#include <unistd.h>
#include <X11/Xlib.h>

#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2

int ReleaseCapture(void)
{
    return 1;
}

/* The top-level window that holds window: the ancestor whose parent is the root. */
static Window TopLevel(Display *display, Window window)
{
    Window root, parent, *children;
    unsigned int count;
    while (XQueryTree(display, window, &root, &parent, &children, &count))
    {
        if (children)
        {
            XFree(children);
        }
        if (parent == root)
        {
            break;
        }
        window = parent;
    }
    return window;
}

/*
 * WM_NCLBUTTONDOWN with HTCAPTION: while button 1 stays held, move the top-level window by the
 * pointer's offset from where the press began, and return once it is released, as Windows' move
 * loop does. The pointer is polled, not grabbed, because Mono holds the press's implicit grab.
 * Any other message does nothing.
 */
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)lparam;
    if (msg != WM_NCLBUTTONDOWN || wparam != HTCAPTION)
    {
        return 0;
    }
    Display *display = XOpenDisplay(NULL);
    if (!display)
    {
        return 0;
    }
    Window top = TopLevel(display, (Window)hwnd);
    XWindowAttributes attributes;
    XGetWindowAttributes(display, top, &attributes);
    Window root, child;
    int startX, startY, x, y, windowX, windowY;
    unsigned int mask;
    XQueryPointer(display, top, &root, &child, &startX, &startY, &windowX, &windowY, &mask);
    int lastX = startX, lastY = startY;
    while (XQueryPointer(display, top, &root, &child, &x, &y, &windowX, &windowY, &mask))
    {
        if (x != lastX || y != lastY)
        {
            XMoveWindow(display, top, attributes.x + x - startX, attributes.y + y - startY);
            XFlush(display);
            lastX = x;
            lastY = y;
        }
        if (!(mask & Button1Mask))
        {
            break;
        }
        usleep(10000);
    }
    XCloseDisplay(display);
    return 0;
}
