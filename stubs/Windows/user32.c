/* Stand-in for the user32.dll and kernel32.dll entry points the desktop program calls
 * (Runtime.cs, QuickLaunchHotkey.cs, CameraForm.cs, StableUi.cs), for Mono on Linux, where
 * Windows has no such libraries. The build compiles it with gcc into libuser32stub.so beside the
 * program, and the <dllmap> in TorpedoControl.exe.config and Protocol.dll.config sends the calls
 * here. It keeps the state Windows would keep and answers as Windows does; no key reaches it,
 * so no hotkey message or hook call is ever delivered. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef void *HWND;
typedef intptr_t (*HOOKPROC)(int code, intptr_t message, intptr_t data);

#define SLOTS 64
static struct { HWND window; int id; unsigned modifiers, key; int used; } hotkeys[SLOTS];
static struct { int id; HOOKPROC proc; unsigned thread; int used; } hooks[SLOTS];
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

/* A hotkey is kept per window and id; registering the same window and id again replaces it. */
int RegisterHotKey(HWND window, int id, unsigned modifiers, unsigned key)
{
    int free = -1, done = 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < SLOTS && !done; i++)
        if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i].modifiers = modifiers; hotkeys[i].key = key; done = 1; }
        else if (!hotkeys[i].used && free < 0) free = i;
    if (!done && free >= 0) { hotkeys[free].window = window; hotkeys[free].id = id; hotkeys[free].modifiers = modifiers; hotkeys[free].key = key; hotkeys[free].used = done = 1; }
    pthread_mutex_unlock(&gate);
    return done;
}

/* Fails, as on Windows, when that window and id hold no hotkey. */
int UnregisterHotKey(HWND window, int id)
{
    int done = 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < SLOTS && !done; i++)
        if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) hotkeys[i].used = 0, done = 1;
    pthread_mutex_unlock(&gate);
    return done;
}

/* The stand-in can't see which X11 window has the focus. It lives only in this program, and no
 * other program's keys come through it, so it answers as Windows does while this program is in
 * front: with a handle that stands for this program's active window (GetWindowThreadProcessId
 * gives this process for it). */
#define OWN_ACTIVE_WINDOW ((HWND)(intptr_t)1)
HWND GetForegroundWindow(void) { return OWN_ACTIVE_WINDOW; }

/* Every window handle the program holds is one of its own windows, made by this process. */
unsigned GetWindowThreadProcessId(HWND window, unsigned *process)
{
    if (window == 0) { if (process) *process = 0; return 0; }
    if (process) *process = (unsigned)getpid();
    return (unsigned)syscall(SYS_gettid);
}

/* The hook is remembered and its slot number + 1 is the handle; it is never called, since no
 * keyboard input passes through here. */
intptr_t SetWindowsHookEx(int id, HOOKPROC proc, void *module, unsigned thread)
{
    intptr_t handle = 0;
    if (!proc) return 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < SLOTS && !handle; i++)
        if (!hooks[i].used) { hooks[i].id = id; hooks[i].proc = proc; hooks[i].thread = thread; hooks[i].used = 1; handle = i + 1; }
    pthread_mutex_unlock(&gate);
    return handle;
}

int UnhookWindowsHookEx(intptr_t hook)
{
    int done = 0;
    pthread_mutex_lock(&gate);
    if (hook > 0 && hook <= SLOTS && hooks[hook - 1].used) hooks[hook - 1].used = 0, done = 1;
    pthread_mutex_unlock(&gate);
    return done;
}

/* No other hook is installed after the program's, so the chain ends here. */
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t message, intptr_t data) { return 0; }

/* The program asks only for its own module (name NULL): the handle of the running program. */
void *GetModuleHandle(const void *name) { return name ? 0 : dlopen(0, RTLD_LAZY | RTLD_NOLOAD); }

/* Mono's X11 windows get their messages from Mono, not from here: the redraw switch (11) and
 * the caption drag (0xA1) have nothing to reach, so they do nothing and answer 0, quietly
 * (unmapped, Mono's own libMonoSupportW prints each SendMessage on stdout). */
intptr_t SendMessage(HWND window, int message, intptr_t wParam, intptr_t lParam) { return 0; }

int ReleaseCapture(void) { return 1; }
