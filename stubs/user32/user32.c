/* Stands in for Windows' user32.dll: SetForegroundWindow, which AppCommon.Windows_SetForegroundWindow calls. */
#include <stdio.h>

int SetForegroundWindow(void *hwnd)
{
	if (!hwnd)
		return 0;
	fprintf(stderr, "user32: window %p brought to the foreground\n", hwnd);
	return 1;
}
