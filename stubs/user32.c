/*
 * Stand-in for Windows' user32.dll under Mono, built into libuser32.so beside the launcher's exe:
 * the two calls NativeMethods declares. Each writes one line to stderr and returns success; the
 * window manager, not this file, would move the window.
 */
#include <stdint.h>
#include <stdio.h>

int ReleaseCapture(void) {
    fprintf(stderr, "user32: ReleaseCapture\n");
    return 1;
}

intptr_t SendMessage(intptr_t hwnd, int msg, int wparam, int lparam) {
    fprintf(stderr, "user32: SendMessage msg=0x%X wParam=%d lParam=%d\n", msg, wparam, lparam);
    return 0;
}
