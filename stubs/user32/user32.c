/*
 * A stand-in for the two user32.dll calls that FlashHelper makes, for Mono on a machine without
 * Windows: it is not user32. It keeps a table of windows (handle, parent, class name) and a queue
 * of posted messages. FindWindowEx and PostMessage work on them as FlashHelper calls them;
 * CreateWindowEx and PeekMessage, in a shortened form, do the host's part, the windows that
 * Internet Explorer and the Flash player make on Windows and the messages they take, for a test.
 * Built as libuser32.dll.so, the name under which Mono looks for user32.dll.
 */
#include <stdlib.h>
#include <string.h>

typedef struct window
{
    struct window *next;
    void *parent;
    char *className;
} window;

typedef struct message
{
    struct message *next;
    void *hWnd;
    unsigned int msg;
    int wParam;
    int lParam;
} message;

/* The message as PeekMessage hands it out. */
typedef struct
{
    void *hWnd;
    unsigned int msg;
    int wParam;
    int lParam;
} MSG;

static window *windows;
static message *messages;

/* Adds a window of a class under a parent; its handle is the table entry's address. */
void *CreateWindowEx(void *parent, const char *className)
{
    window *created = calloc(1, sizeof(window));
    window **last = &windows;
    created->parent = parent;
    created->className = strdup(className);
    while (*last)
        last = &(*last)->next;
    *last = created;
    return created;
}

/* The first child of parent with that class after childAfter, or 0. */
void *FindWindowEx(void *parent, void *childAfter, const char *className, void *windowTitle)
{
    window *w = childAfter ? ((window *)childAfter)->next : windows;
    for (; w; w = w->next)
        if (w->parent == parent && strcmp(w->className, className) == 0)
            return w;
    return 0;
}

int PostMessage(void *hWnd, unsigned int msg, int wParam, int lParam)
{
    message *posted = calloc(1, sizeof(message));
    message **last = &messages;
    posted->hWnd = hWnd;
    posted->msg = msg;
    posted->wParam = wParam;
    posted->lParam = lParam;
    while (*last)
        last = &(*last)->next;
    *last = posted;
    return 1;
}

/* Takes the oldest message posted to hWnd, or to any window when hWnd is 0, into out; 0 when
   there is none. */
int PeekMessage(MSG *out, void *hWnd)
{
    message **m = &messages;
    message *taken;
    while (*m && hWnd && (*m)->hWnd != hWnd)
        m = &(*m)->next;
    if (!*m)
        return 0;
    taken = *m;
    *m = taken->next;
    out->hWnd = taken->hWnd;
    out->msg = taken->msg;
    out->wParam = taken->wParam;
    out->lParam = taken->lParam;
    free(taken);
    return 1;
}
