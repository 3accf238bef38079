/*
 * Shared by the two stand-ins of this folder: the user32 stand-in (user32.c) and the Skype
 * client stand-in (skype.c), built together into libuser32.so.
 */
#ifndef STUBS_H
#define STUBS_H

#include <stdint.h>

/* SendMessage's broadcast handle. */
#define HWND_BROADCAST 0xFFFF
/* The client stand-in's window: above every X window id, which has its top three bits clear. */
#define SKYPE_HWND 0x7FFF5C1E
#define WM_COPYDATA 0x4A

int RegisterWindowMessage(const char *name);
/* Posts a message to an X window as Mono's Windows Forms takes it; returns 0 if it could not. */
int post_message(intptr_t hwnd, int msg, intptr_t wp, intptr_t lp);
/* The client stand-in's window procedure. */
intptr_t skype_window_proc(int msg, intptr_t wp, intptr_t lp);

#endif
