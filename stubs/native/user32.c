/* Stand-in for Windows' user32.dll, for running the pane under Mono (loaded as libuser32.so).
   It keeps window bookkeeping for the handles it is told of: the parent that SetParent records
   and the style that SetWindowLong sets. Everything else answers as a desktop that holds no
   such window. */
#include <stdint.h>
#include <unistd.h>

typedef int (*EnumChildProc)(intptr_t child, intptr_t data);
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;

#define MAX_WINDOWS 1024
static struct { intptr_t hwnd, parent; int style; } windows[MAX_WINDOWS];
static int window_count;

static int find_window(intptr_t hwnd, int add)
{
    for (int i = 0; i < window_count; i++)
        if (windows[i].hwnd == hwnd) return i;
    if (!add || window_count == MAX_WINDOWS) return -1;
    windows[window_count].hwnd = hwnd;
    windows[window_count].parent = 0;
    windows[window_count].style = 0;
    return window_count++;
}

intptr_t SetParent(intptr_t child, intptr_t parent)
{
    int i = find_window(child, 1);
    if (i < 0) return 0;
    intptr_t previous = windows[i].parent;
    windows[i].parent = parent;
    return previous;
}

intptr_t GetParent(intptr_t hwnd)
{
    int i = find_window(hwnd, 0);
    return i < 0 ? 0 : windows[i].parent;
}

/* GA_ROOT (2) follows the recorded parents to the top; GA_PARENT (1) is the parent. */
intptr_t GetAncestor(intptr_t hwnd, unsigned int flags)
{
    if (flags == 1) return GetParent(hwnd);
    for (int depth = 0; depth < MAX_WINDOWS && GetParent(hwnd) != 0; depth++) hwnd = GetParent(hwnd);
    return hwnd;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    int i = find_window(hwnd, 0);
    return i < 0 || index != -16 ? 0 : windows[i].style;
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    int i = find_window(hwnd, 1);
    if (i < 0 || index != -16) return 0;
    int previous = windows[i].style;
    windows[i].style = value;
    return previous;
}

int EnumChildWindows(intptr_t parent, EnumChildProc callback, intptr_t data)
{
    for (int i = 0; i < window_count; i++)
        if (windows[i].parent == parent && !callback(windows[i].hwnd, data)) break;
    return 1;
}

unsigned int GetWindowThreadProcessId(intptr_t hwnd, unsigned int *process)
{
    if (process) *process = (unsigned int)getpid();
    return (unsigned int)getpid();
}

int GetClassName(intptr_t hwnd, uint16_t *name, int max)
{
    if (name && max > 0) name[0] = 0;
    return 0;
}

int SetForegroundWindow(intptr_t hwnd) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t hwnd, int message, intptr_t wparam, intptr_t lparam) { return 0; }
int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int width, int height, unsigned int flags) { return 0; }
int ScreenToClient(intptr_t hwnd, POINT *point) { return 0; }
int IsWindowVisible(intptr_t hwnd) { return 0; }
int GetWindowRect(intptr_t hwnd, RECT *rect) { return 0; }
int DestroyIcon(intptr_t icon) { return 1; }
