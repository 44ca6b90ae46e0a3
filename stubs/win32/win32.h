/*
 * Shared by the Win32 stand-ins in this folder: the Windows types they take and the device
 * context and DIB objects that gdi32 (CreateCompatibleDC, CreateDIBSection, SelectObject) makes
 * and user32 (GetDC, UpdateLayeredWindow) reads.
 */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H
#include <stdint.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef unsigned long HWND;     /* an X window id, as a Mono control's Handle is */
typedef void *HDC, *HGDIOBJ, *HICON, *HMONITOR;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t cx, cy; } SIZE;

#define DIB_MAGIC 0x44494221
#define DC_MAGIC 0x44432121
/** A device-independent bitmap: top-down rows of real memory. */
typedef struct { int magic, w, h, stride; unsigned char *bits; } Dib;
/** A device context: the window it paints (0 = screen) and the bitmap selected into it. */
typedef struct { int magic; HWND hwnd; Dib *sel; } Dc;

BOOL GetWindowRect(HWND hwnd, RECT *r);
#endif
