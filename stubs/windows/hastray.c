/* Stands in for Windows (issue 7, part 4): the start script asks it whether the display has a
 * notification area (exit 0 when the system tray selection has an owner). */
#include <stdio.h>
#include <X11/Xlib.h>

int main(void)
{
    char name[32];
    Display *dpy = XOpenDisplay(NULL);

    if (!dpy) return 2;
    snprintf(name, sizeof name, "_NET_SYSTEM_TRAY_S%d", DefaultScreen(dpy));
    return XGetSelectionOwner(dpy, XInternAtom(dpy, name, False)) != None ? 0 : 1;
}
