/*
 * Stand-in for gdi32.dll (libgdi32.so; Valroria.exe.config maps gdi32.dll here, since Mono's
 * global map sends it to libgdiplus): memory device contexts and DIB sections holding real pixel
 * memory, which GDI+ draws into and user32's UpdateLayeredWindow puts on a window.
 */
#include <stdlib.h>
#include "win32.h"

typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bitCount; } BITMAPINFOHEADER;

/** The 1x1 bitmap every new memory DC starts with, as in Windows; it is never deleted. */
static Dib stock = { 0, 1, 1, 4, NULL };

HDC CreateCompatibleDC(HDC hdc)
{
    Dc *dc = calloc(1, sizeof(Dc));
    dc->magic = DC_MAGIC;
    dc->sel = &stock;
    return dc;
}

BOOL DeleteDC(HDC hdc)
{
    Dc *dc = hdc;
    if (!dc || dc->magic != DC_MAGIC) return 0;
    dc->magic = 0;
    free(dc);
    return 1;
}

/** Selects a bitmap into a DC and returns the one it replaces (NULL on failure). */
HGDIOBJ SelectObject(HDC hdc, HGDIOBJ obj)
{
    Dc *dc = hdc;
    if (!dc || dc->magic != DC_MAGIC || !obj) return NULL;
    Dib *prev = dc->sel;
    dc->sel = obj;
    return prev;
}

BOOL DeleteObject(HGDIOBJ obj)
{
    Dib *b = obj;
    if (!b || b->magic != DIB_MAGIC) return 0;
    b->magic = 0;
    free(b->bits);
    free(b);
    return 1;
}

/** A zeroed DIB of the header's size; rows are DWORD-aligned, *bits points at the pixels. */
HGDIOBJ CreateDIBSection(HDC hdc, const BITMAPINFOHEADER *bmi, unsigned usage, void **bits, void *section, uint32_t offset)
{
    int w = bmi->width, h = abs(bmi->height), stride = (w * bmi->bitCount + 31) / 32 * 4;
    if (w <= 0 || h <= 0) return NULL;
    Dib *b = calloc(1, sizeof(Dib));
    b->magic = DIB_MAGIC;
    b->w = w;
    b->h = h;
    b->stride = stride;
    b->bits = calloc((size_t)stride * h, 1);
    if (bits) *bits = b->bits;
    return b;
}
