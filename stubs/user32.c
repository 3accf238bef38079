/*
 * Stand-in for Windows' user32, holding only what the library imports: RegisterWindowMessage,
 * SendMessage and SendMessageA. Windows are the X windows of the display named by DISPLAY.
 * A message to the broadcast handle or to the Skype client stand-in's handle goes to the client
 * stand-in's window procedure at once; a message to any other window is posted to it as the
 * _SWF_PostMessageAtom ClientMessage that Mono's Windows Forms hands to that window's WndProc.
 * Nothing here calls back into managed code.
 */
#include <pthread.h>
#include <string.h>
#include <X11/Xlib.h>

#include "stubs.h"

static pthread_mutex_t display_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static Atom post_atom;
static int (*other_error_handler)(Display *, XErrorEvent *);

/* An error on this connection, such as a window closed before a post reached it, is dropped. */
static int on_error(Display *d, XErrorEvent *e)
{
    return d == display ? 0 : other_error_handler(d, e);
}

/* Opens the connection on first use; the caller holds display_lock. */
static int open_display(void)
{
    if (display == NULL && (display = XOpenDisplay(NULL)) != NULL) {
        post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
        other_error_handler = XSetErrorHandler(on_error);
    }
    return display != NULL;
}

/* The same number for the same name in every process on the display. */
int RegisterWindowMessage(const char *name)
{
    int msg = 0;

    pthread_mutex_lock(&display_lock);
    if (open_display()) {
        msg = 0xC000 + (int)XInternAtom(display, name, False);
    }
    pthread_mutex_unlock(&display_lock);
    return msg;
}

int post_message(intptr_t hwnd, int msg, intptr_t wp, intptr_t lp)
{
    XEvent ev;
    int sent = 0;

    if (hwnd == 0) {
        return 0;
    }
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = hwnd;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wp;
    ev.xclient.data.l[3] = lp;

    pthread_mutex_lock(&display_lock);
    if (open_display()) {
        ev.xclient.message_type = post_atom;
        sent = XSendEvent(display, (Window)hwnd, False, NoEventMask, &ev) != 0;
        XFlush(display);
    }
    pthread_mutex_unlock(&display_lock);
    return sent;
}

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wp, intptr_t lp)
{
    if (hwnd == HWND_BROADCAST || hwnd == SKYPE_HWND) {
        return skype_window_proc(msg, wp, lp);
    }
    return post_message(hwnd, msg, wp, lp);
}

intptr_t SendMessageA(intptr_t hwnd, int msg, intptr_t wp, intptr_t lp)
{
    return SendMessage(hwnd, msg, wp, lp);
}
