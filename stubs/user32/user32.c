/* Stand-in for the user32.dll and shell32.dll calls of Inklet under Mono (not Windows).
 * Built into libinkletuser32.so beside Inklet.exe and mapped by src/App.config.
 * Window properties live in a table of this process keyed by window and name; no other
 * process can be reached, so SendMessageTimeout fails and EnumWindows sees only this process. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*enum_proc)(void *window, void *argument);

struct prop { void *window; wchar16 *name; void *value; struct prop *next; };
static struct prop *props;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s[n]) n++; return n; }
static int wsame(const wchar16 *a, const wchar16 *b) { while (*a && *a == *b) { a++; b++; } return *a == *b; }
static struct prop **find(void *window, const wchar16 *name) {
    struct prop **p = &props;
    while (*p && !((*p)->window == window && wsame((*p)->name, name))) p = &(*p)->next;
    return p;
}

unsigned int GetDpiForSystem(void) { return 96; }

void *GetProp(void *window, const wchar16 *name) {
    pthread_mutex_lock(&lock);
    struct prop *p = *find(window, name);
    void *value = p ? p->value : NULL;
    pthread_mutex_unlock(&lock);
    return value;
}

int SetProp(void *window, const wchar16 *name, void *value) {
    pthread_mutex_lock(&lock);
    struct prop **slot = find(window, name);
    if (!*slot) {
        struct prop *p = calloc(1, sizeof *p);
        size_t bytes = (wlen(name) + 1) * sizeof(wchar16);
        p->window = window; p->name = malloc(bytes); memcpy(p->name, name, bytes);
        *slot = p;
    }
    (*slot)->value = value;
    pthread_mutex_unlock(&lock);
    return 1;
}

void *RemoveProp(void *window, const wchar16 *name) {
    pthread_mutex_lock(&lock);
    struct prop **slot = find(window, name), *p = *slot;
    void *value = NULL;
    if (p) { value = p->value; *slot = p->next; free(p->name); free(p); }
    pthread_mutex_unlock(&lock);
    return value;
}

/* Walks each window holding a property once, until the callback returns 0. */
int EnumWindows(enum_proc callback, void *argument) {
    void *seen[256]; int count = 0;
    pthread_mutex_lock(&lock);
    for (struct prop *p = props; p && count < 256; p = p->next) {
        int known = 0;
        for (int i = 0; i < count; i++) if (seen[i] == p->window) known = 1;
        if (!known) seen[count++] = p->window;
    }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++) if (!callback(seen[i], argument)) break;
    return 1;
}

intptr_t SendMessageTimeout(void *window, unsigned int message, void *sender, void *data,
    unsigned int flags, unsigned int timeout, intptr_t *result) { if (result) *result = 0; return 0; }
int SetForegroundWindow(void *window) { return 1; }
int AllowSetForegroundWindow(unsigned int process) { return 1; }
int IsIconic(void *window) { return 0; }
int ShowWindow(void *window, int command) { return 1; }
unsigned int GetWindowThreadProcessId(void *window, unsigned int *process) {
    if (process) *process = (unsigned int)getpid();
    return (unsigned int)getpid();
}
void SHChangeNotify(unsigned int event, unsigned int flags, void *first, void *second) { }
/* CharSet.Unicode imports may be looked up under their W names. */
void *GetPropW(void *, const wchar16 *) __attribute__((alias("GetProp")));
int SetPropW(void *, const wchar16 *, void *) __attribute__((alias("SetProp")));
void *RemovePropW(void *, const wchar16 *) __attribute__((alias("RemoveProp")));
intptr_t SendMessageTimeoutW(void *, unsigned int, void *, void *, unsigned int, unsigned int, intptr_t *)
    __attribute__((alias("SendMessageTimeout")));
