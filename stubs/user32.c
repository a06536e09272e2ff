/* Stand-in for the two user32.dll functions that the library calls, for Mono on X11, where a
 * control's handle is its X window id. Built into libuser32.so beside each net48 program. */
#include <X11/Xlib.h>
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

static Display *display;

/* Moves a point from the window's client coordinates to the screen's. */
int ClientToScreen(Window window, POINT *point)
{
    Window child;
    int x, y;
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    if (!XTranslateCoordinates(display, window, DefaultRootWindow(display), point->x, point->y, &x, &y, &child))
        return 0;
    point->x = x;
    point->y = y;
    return 1;
}

/* X gives no pen or touch signature, so every click counts as a mouse's. */
intptr_t GetMessageExtraInfo(void)
{
    return 0;
}
