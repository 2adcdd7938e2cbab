/* Stand-in for Windows' user32 on Linux, built with gcc into libuser32.so (see README).
   It plays the host program's window: FindWindow gives a handle for any class name that is
   not empty, and SendMessage with WM_COPYDATA prints each message it receives on one line of
   standard output (line breaks in the text shown as \n and \r). */
#include <stdint.h>
#include <stdio.h>

#define WM_COPYDATA 0x004A

typedef struct {
	uintptr_t dwData;
	uint32_t cbData;
	const char *lpData;
} COPYDATASTRUCT;

int FindWindow(const char *className, const char *windowName)
{
	unsigned int handle = 0;
	if (className == NULL || *className == '\0')
		return 0;
	for (; *className; className++)
		handle = handle * 31 + (unsigned char)*className;
	return (int)(handle & 0x7fffffff) | 1;
}

intptr_t SendMessage(intptr_t hwnd, unsigned int msg, intptr_t wParam, COPYDATASTRUCT *cds)
{
	uint32_t i;
	if (msg != WM_COPYDATA || cds == NULL)
		return 0;
	printf("WM_COPYDATA hwnd=%ld dwData=%lu wParam=%ld: ", (long)hwnd, (unsigned long)cds->dwData, (long)wParam);
	for (i = 0; cds->lpData != NULL && i < cds->cbData && cds->lpData[i] != '\0'; i++) {
		if (cds->lpData[i] == '\n')
			fputs("\\n", stdout);
		else if (cds->lpData[i] == '\r')
			fputs("\\r", stdout);
		else
			putchar(cds->lpData[i]);
	}
	putchar('\n');
	fflush(stdout);
	return 1;
}
