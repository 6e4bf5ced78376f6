/* Stand-in for the Windows calls the harness makes (kernel32 SetDllDirectory, user32 window
   enumeration), for running it under Mono: NavisClashHarness.exe.config maps kernel32.dll and
   user32.dll here. There is no DLL search path to set and a console host has no windows. */
#include <stdint.h>

typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

int SetDllDirectory(const uint16_t *path) { (void)path; return 1; }

int EnumWindows(EnumWindowsProc callback, void *lparam) { (void)callback; (void)lparam; return 1; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { (void)hwnd; if (pid) *pid = 0; return 0; }

int IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }

int GetWindowText(void *hwnd, uint16_t *text, int count) { (void)hwnd; if (text && count > 0) text[0] = 0; return 0; }

int GetClassName(void *hwnd, uint16_t *text, int count) { (void)hwnd; if (text && count > 0) text[0] = 0; return 0; }
