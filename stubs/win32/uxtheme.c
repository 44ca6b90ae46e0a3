/*
 * Stand-in for uxtheme.dll (libuxtheme.so): Mono draws its own controls, so a visual theme set on
 * a window is accepted and changes nothing.
 */
#include "win32.h"

HRESULT SetWindowTheme(HWND hwnd, const uint16_t *subAppName, const uint16_t *subIdList) { return 0; }
