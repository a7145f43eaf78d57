/* Stand-in for the few user32.dll and dwmapi.dll entry points that OT Cred Device Manager calls
   and that Mono's WinForms does not provide on Linux. Built as libuser32.so and libdwmapi.so beside
   SyvaNo.exe. There is no native window behind Mono's controls, so each call does nothing and
   answers "no handle" or "no result", which the callers already handle. */
#include <stdint.h>

typedef void *HANDLE;

HANDLE GetWindowDC(HANDLE window) { (void)window; return 0; }
int ReleaseDC(HANDLE window, HANDLE dc) { (void)window; (void)dc; return 0; }
int SetWindowPos(HANDLE window, HANDLE after, int x, int y, int cx, int cy, unsigned flags)
{ (void)window; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return 0; }
intptr_t SendMessage(HANDLE window, int message, intptr_t wparam, intptr_t lparam)
{ (void)window; (void)message; (void)wparam; (void)lparam; return 0; }
HANDLE FindWindowEx(HANDLE parent, HANDLE after, const char *cls, const char *title)
{ (void)parent; (void)after; (void)cls; (void)title; return 0; }
int DwmSetWindowAttribute(HANDLE window, int attribute, const void *value, int size)
{ (void)window; (void)attribute; (void)value; (void)size; return 0; }
