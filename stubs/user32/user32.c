/*
 * STAND-IN for the few Windows user32.dll calls MxScout makes itself - for running it under Mono
 * on Linux. Not the real thing. Entry points (every [DllImport("user32.dll")] in src/):
 *
 *   GetLastInputInfo  (UI/MainForm.cs; the idle lock): dwTime = now - the X server's idle time,
 *                     read with the MIT-SCREEN-SAVER extension (XScreenSaverQueryInfo) on
 *                     $DISPLAY. "now" is in the clock of Mono's Environment.TickCount
 *                     (Mono 6.8 reads CLOCK_MONOTONIC_COARSE, in ms, cut to 32 bits), so the
 *                     program's (uint)Environment.TickCount - dwTime is the idle time.
 *                     Returns FALSE (the program then reads 0 minutes idle) when cbSize is not
 *                     8, or no X display or extension is there.
 *   SendMessage(W/A)  (UI/MainForm.Navigator.cs, UI/CameraSettingsForm.cs; EM_SETCUEBANNER
 *                     hints on text boxes): does nothing, returns 0.
 *
 * Mono's own System.Windows.Forms uses user32 only in its Windows driver (XplatUIWin32) and in
 * TextRenderer's Windows path, neither of which runs on Linux, so this library does not meet it.
 *
 * Build: gcc -shared -fPIC -o stubs/lib/libuser32.so stubs/user32/user32.c -lXss -lX11 -lpthread
 * Mono finds it for [DllImport("user32.dll")] when stubs/lib is on LD_LIBRARY_PATH.
 */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <stdint.h>
#include <time.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;          /* our own connection, used under mu only */
static int tried, have_ext;

static uint32_t tick_count(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &t);
    return (uint32_t)((uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

int GetLastInputInfo(LASTINPUTINFO *p)
{
    if (!p || p->cbSize != sizeof(LASTINPUTINFO)) return 0;
    int ok = 0;
    unsigned long idle = 0;
    pthread_mutex_lock(&mu);
    if (!tried) {
        tried = 1;
        dpy = XOpenDisplay(NULL);
        int ev, er;
        have_ext = dpy && XScreenSaverQueryExtension(dpy, &ev, &er);
    }
    if (have_ext) {
        XScreenSaverInfo *info = XScreenSaverAllocInfo();
        if (info && XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), info)) {
            idle = info->idle;
            ok = 1;
        }
        if (info) XFree(info);
    }
    pthread_mutex_unlock(&mu);
    if (ok) p->dwTime = tick_count() - (uint32_t)idle;
    return ok;
}

intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    return SendMessage(hwnd, msg, wParam, lParam);
}
intptr_t SendMessageA(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    return SendMessage(hwnd, msg, wParam, lParam);
}
