/*
 * Stand-in for shcore.dll (libshcore.so): the X screen is a single monitor at Windows' 100 %
 * scaling, 96 DPI.
 */
#include "win32.h"

HRESULT GetDpiForMonitor(HMONITOR monitor, int type, uint32_t *dpiX, uint32_t *dpiY)
{
    *dpiX = *dpiY = 96;
    return 0;
}
