/*
 * Stand-in for dwmapi.dll (libdwmapi.so). There is no desktop window manager to ask: a window's
 * extended frame bounds are its rectangle (user32's GetWindowRect), nothing is cloaked, and
 * attributes set on a window are accepted.
 */
#include "win32.h"

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define DWMWA_CLOAKED 14

HRESULT DwmGetWindowAttribute(HWND hwnd, uint32_t attr, void *value, uint32_t size)
{
    if (attr == DWMWA_EXTENDED_FRAME_BOUNDS && size >= sizeof(RECT))
        return GetWindowRect(hwnd, value) ? 0 : (HRESULT)0x80070006;   /* E_HANDLE */
    if (attr == DWMWA_CLOAKED && size >= 4)
    {
        *(uint32_t *)value = 0;
        return 0;
    }
    return (HRESULT)0x80070057;   /* E_INVALIDARG */
}

HRESULT DwmSetWindowAttribute(HWND hwnd, uint32_t attr, const void *value, uint32_t size) { return 0; }
