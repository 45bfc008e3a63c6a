/* Stand-in for the two User32 functions that SkyBrowser declares, built to stubs/bin/User32.DLL. No window
 * manager moves a window here: SendMessage only writes its arguments to standard error. */
#include <stdio.h>

int ReleaseCapture(void) { return 1; }

int SendMessage(void *hWnd, unsigned msg, int wParam, int lParam) {
    fprintf(stderr, "SendMessage(%p, %u, %d, %d)\n", hWnd, msg, wParam, lParam);
    return 0;
}
