/*
 * Stand-in for the Skype desktop client, reached only through the user32 stand-in (user32.c).
 * Its window procedure answers the library's discover message with an attach, and the commands
 * that come as WM_COPYDATA with replies; it keeps the calls and the mute state they act on.
 * What it tells a window is posted to it as WM_COPYDATA: UTF-8 text with its zero byte counted,
 * in a buffer below 2 GiB that stays valid until the window has read it.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#include "stubs.h"

#define VERSION "1.2.3"
#define HIGHEST_PROTOCOL 8
#define MAX_CALLS 1024
#define RING_ADDRESS ((void *)0x10000000)
#define RING_SIZE (1 << 20)

typedef struct {
    intptr_t dwData;
    int cbData;
    char *lpData;
} COPYDATASTRUCT;

static pthread_mutex_t client_lock = PTHREAD_MUTEX_INITIALIZER;
static int discover_message, attach_message;
static const char *calls[MAX_CALLS];
static int call_count;
static int mute;
static char *ring;
static size_t ring_used;

/* A place below 2 GiB for what is posted; it is used again once the ring comes round. */
static void *low_alloc(size_t size)
{
    void *p;

    if (ring == NULL) {
        p = mmap(RING_ADDRESS, RING_SIZE, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS,
                 -1, 0);
        if (p == MAP_FAILED || (uintptr_t)p + RING_SIZE > 0x80000000u) {
            return NULL;
        }
        ring = p;
    }
    size = (size + 15) & ~(size_t)15;
    if (ring_used + size > RING_SIZE) {
        ring_used = 0;
    }
    p = ring + ring_used;
    ring_used += size;
    return p;
}

/* Posts text to a window as WM_COPYDATA. */
static void tell(intptr_t hwnd, const char *text)
{
    size_t len = strlen(text) + 1;
    COPYDATASTRUCT *cds = low_alloc(sizeof *cds + len);

    if (cds != NULL) {
        cds->dwData = 0;
        cds->cbData = (int)len;
        cds->lpData = (char *)(cds + 1);
        memcpy(cds->lpData, text, len);
        post_message(hwnd, WM_COPYDATA, SKYPE_HWND, (intptr_t)cds);
    }
}

/* Sets a call's status; replies with it after prefix, then notifies it. */
static void set_call_status(intptr_t hwnd, const char *prefix, int id, const char *status)
{
    char text[64];

    calls[id] = status;
    snprintf(text, sizeof text, "CALL %d STATUS %s", id, status);
    if (prefix != NULL) {
        char reply[160];
        snprintf(reply, sizeof reply, "%s%s", prefix, text);
        tell(hwnd, reply);
    }
    tell(hwnd, text);
}

/* The call statuses that a command may set, or NULL. */
static const char *settable_status(const char *value)
{
    static const char *const statuses[] = { "INPROGRESS", "ONHOLD", "FINISHED" };
    size_t i;

    for (i = 0; i < sizeof statuses / sizeof statuses[0]; i++) {
        if (strcmp(value, statuses[i]) == 0) {
            return statuses[i];
        }
    }
    return NULL;
}

/* Acts on one command; writes its reply, or leaves it empty where set_call_status replied. */
static void command(intptr_t hwnd, const char *prefix, const char *cmd, char *reply, size_t size)
{
    char word[16], value[16], extra;
    const char *status;
    char *end;
    int id;
    long n;

    if (strcmp(cmd, "FOCUS") == 0 || strcmp(cmd, "MINIMIZE") == 0
        || strcmp(cmd, "HOOK ON") == 0 || strcmp(cmd, "HOOK OFF") == 0
        || (strncmp(cmd, "BTN_RELEASED ", 13) == 0 && cmd[13] != '\0')) {
        snprintf(reply, size, "%s", cmd);
    } else if (strcmp(cmd, "GET SKYPEVERSION") == 0) {
        snprintf(reply, size, "SKYPEVERSION %s", VERSION);
    } else if (strncmp(cmd, "CALL ", 5) == 0) {
        if (cmd[5] == '\0') {
            snprintf(reply, size, "ERROR 2 No contact given");
        } else if (call_count + 1 >= MAX_CALLS) {
            snprintf(reply, size, "ERROR 3 Too many calls");
        } else {
            id = ++call_count;
            set_call_status(hwnd, prefix, id, "ROUTING");
            set_call_status(hwnd, NULL, id, "RINGING");
        }
    } else if (sscanf(cmd, "SET CALL %d %15s %15s %c", &id, word, value, &extra) == 3) {
        if (id < 1 || id > call_count || strcmp(calls[id], "FINISHED") == 0) {
            snprintf(reply, size, "ERROR 4 No such call %d", id);
        } else if (strcmp(word, "STATUS") == 0 && (status = settable_status(value)) != NULL) {
            set_call_status(hwnd, prefix, id, status);
        } else if (strcmp(word, "DTMF") == 0 && strcmp(calls[id], "INPROGRESS") == 0
                   && strlen(value) == 1 && strchr("0123456789*#", value[0]) != NULL) {
            snprintf(reply, size, "CALL %d DTMF %s", id, value);
        } else {
            snprintf(reply, size, "ERROR 5 Cannot set %s %s on call %d", word, value, id);
        }
    } else if (strcmp(cmd, "GET MUTE") == 0) {
        snprintf(reply, size, "MUTE %s", mute ? "ON" : "OFF");
    } else if (strcmp(cmd, "SET MUTE ON") == 0 || strcmp(cmd, "SET MUTE OFF") == 0) {
        mute = strcmp(cmd, "SET MUTE ON") == 0;
        snprintf(reply, size, "%s", cmd + 4);
    } else if (strncmp(cmd, "PROTOCOL ", 9) == 0 && isdigit((unsigned char)cmd[9])
               && (n = strtol(cmd + 9, &end, 10)) > 0 && *end == '\0') {
        snprintf(reply, size, "PROTOCOL %ld", n < HIGHEST_PROTOCOL ? n : HIGHEST_PROTOCOL);
    } else {
        snprintf(reply, size, "ERROR 1 Unknown command");
    }
}

/* Reads the command of a WM_COPYDATA from hwnd and tells hwnd the reply. */
static void on_copydata(intptr_t hwnd, const COPYDATASTRUCT *cds)
{
    char *text = calloc(1, cds->cbData + 1);
    char *cmd = text;
    char prefix[32] = "";
    char reply[160] = "";
    char *space;

    memcpy(text, cds->lpData, cds->cbData);
    /* A leading "#<id> " is put before the reply. */
    if (text[0] == '#' && (space = strchr(text, ' ')) != NULL
        && (size_t)(space - text) < sizeof prefix - 1) {
        cmd = space + 1;
        memcpy(prefix, text, cmd - text);
        prefix[cmd - text] = '\0';
    }
    command(hwnd, prefix, cmd, reply, sizeof reply);
    if (reply[0] != '\0') {
        char line[200];
        snprintf(line, sizeof line, "%s%s", prefix, reply);
        tell(hwnd, line);
    }
    free(text);
}

intptr_t skype_window_proc(int msg, intptr_t wp, intptr_t lp)
{
    intptr_t result = 0;

    pthread_mutex_lock(&client_lock);
    if (discover_message == 0) {
        discover_message = RegisterWindowMessage("SkypeControlAPIDiscover");
        attach_message = RegisterWindowMessage("SkypeControlAPIAttach");
    }
    if (msg == WM_COPYDATA) {
        on_copydata(wp, (const COPYDATASTRUCT *)lp);
        result = 1;
    } else if (msg == discover_message) {
        /* lParam 0: the attach succeeded; wParam: this window. */
        post_message(wp, attach_message, SKYPE_HWND, 0);
        tell(wp, "CONNSTATUS ONLINE");
        tell(wp, "USERSTATUS ONLINE");
        result = 1;
    }
    pthread_mutex_unlock(&client_lock);
    return result;
}
