/*
 * Stand-in for Windows' Media Foundation (mfplat.dll and mfreadwrite.dll), which Linux lacks: the
 * exports Mp4Sink calls, handing out COM objects with Media Foundation's vtable layouts. Media types
 * keep their attributes; buffers hold real memory; samples hold a buffer and its time. The sink
 * writer takes the frame size and rate from the media types and on BeginWriting starts Debian's
 * ffmpeg, which encodes the raw BGRA frames into H.264 at the path given. Slots nobody calls
 * answer E_NOTIMPL.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <unistd.h>
#include <spawn.h>
#include <signal.h>
#include <sys/wait.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)

typedef HRESULT (*slot)(void);
enum { KIND_TYPE, KIND_SAMPLE, KIND_BUFFER, KIND_WRITER };

/* Every object starts with its vtable and reference count. */
typedef struct { slot *vtbl; int refs; int kind; } Obj;

typedef struct { GUID key; uint64_t value; GUID guid; } Attr;
typedef struct { Obj o; int count; Attr items[32]; } MediaType;
typedef struct { Obj o; uint8_t *data; uint32_t max, cur; } Buffer;
typedef struct { Obj o; Buffer *buf; int64_t time, duration; } Sample;
typedef struct
{
    Obj o; char *path; int streams, w, h, fps; uint64_t bitrate;
    pid_t pid; int fd; int64_t written; uint8_t *last;
} Writer;

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IMFAttributes = {0x2cd2d921, 0xc447, 0x44a7, {0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3}};
static const GUID IID_IMFMediaType = {0x44ae0fa8, 0xea31, 0x4109, {0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55}};
static const GUID IID_IMFSample = {0xc40a00f2, 0xb93a, 0x4d80, {0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4}};
static const GUID IID_IMFMediaBuffer = {0x045fa593, 0x8799, 0x42b8, {0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07}};
static const GUID IID_IMFSinkWriter = {0x3137f1cd, 0xfe5e, 0x4805, {0xa5, 0xd8, 0xfb, 0x47, 0x74, 0x48, 0xcb, 0x3d}};
static const GUID MT_FRAME_SIZE = {0x1652c33d, 0xd6b2, 0x4012, {0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d}};
static const GUID MT_FRAME_RATE = {0xc459a2e8, 0x3d2c, 0x4e44, {0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0}};
static const GUID MT_AVG_BITRATE = {0x20332624, 0xfb0d, 0x4d9e, {0xbd, 0x0d, 0xcb, 0xf6, 0x78, 0x6c, 0x10, 0x2e}};

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }
static HRESULT notimpl(void) { return E_NOTIMPL; }

/* ---- IUnknown ---- */
static HRESULT qi(Obj *o, const GUID *iid, void **out)
{
    const GUID *own = o->kind == KIND_TYPE ? &IID_IMFMediaType : o->kind == KIND_SAMPLE ? &IID_IMFSample
                    : o->kind == KIND_BUFFER ? &IID_IMFMediaBuffer : &IID_IMFSinkWriter;
    if (!out) return E_POINTER;
    if (same(iid, &IID_IUnknown) || same(iid, own)
        || ((o->kind == KIND_TYPE || o->kind == KIND_SAMPLE) && same(iid, &IID_IMFAttributes)))
    {
        o->refs++; *out = o; return S_OK;
    }
    *out = NULL; return E_NOINTERFACE;
}
static uint32_t addref(Obj *o) { return ++o->refs; }
static void finish_writer(Writer *wr);
static uint32_t release(Obj *o)
{
    int n = --o->refs;
    if (n > 0) return n;
    if (o->kind == KIND_BUFFER) free(((Buffer *)o)->data);
    if (o->kind == KIND_SAMPLE && ((Sample *)o)->buf) release(&((Sample *)o)->buf->o);
    if (o->kind == KIND_WRITER) { Writer *wr = (Writer *)o; finish_writer(wr); free(wr->path); }
    free(o);
    return 0;
}

/* ---- IMFAttributes (slots 3..32): a media type keeps what is set on it ---- */
static Attr *find(MediaType *t, const GUID *key, int add)
{
    for (int i = 0; i < t->count; i++) if (same(&t->items[i].key, key)) return &t->items[i];
    if (!add || t->count == 32) return NULL;
    memset(&t->items[t->count], 0, sizeof(Attr));
    t->items[t->count].key = *key;
    return &t->items[t->count++];
}
static HRESULT set_u32(Obj *o, const GUID *key, uint32_t v)
{
    if (o->kind != KIND_TYPE) return S_OK;
    Attr *a = find((MediaType *)o, key, 1); if (!a) return E_OUTOFMEMORY; a->value = v; return S_OK;
}
static HRESULT set_u64(Obj *o, const GUID *key, uint64_t v)
{
    if (o->kind != KIND_TYPE) return S_OK;
    Attr *a = find((MediaType *)o, key, 1); if (!a) return E_OUTOFMEMORY; a->value = v; return S_OK;
}
static HRESULT set_guid(Obj *o, const GUID *key, const GUID *v)
{
    if (o->kind != KIND_TYPE) return S_OK;
    Attr *a = find((MediaType *)o, key, 1); if (!a) return E_OUTOFMEMORY; a->guid = *v; return S_OK;
}
static uint64_t get_u64(MediaType *t, const GUID *key, uint64_t fallback)
{
    Attr *a = find(t, key, 0); return a ? a->value : fallback;
}

/* ---- IMFSample (slots 33..46) ---- */
static HRESULT set_time(Sample *s, int64_t t) { s->time = t; return S_OK; }
static HRESULT set_duration(Sample *s, int64_t d) { s->duration = d; return S_OK; }
static HRESULT add_buffer(Sample *s, Buffer *b)
{
    if (!b) return E_POINTER;
    if (s->buf) return MF_E_INVALIDREQUEST;   /* one contiguous buffer is all Mp4Sink adds */
    addref(&b->o); s->buf = b; return S_OK;
}

/* ---- IMFMediaBuffer ---- */
static HRESULT buf_lock(Buffer *b, uint8_t **p, uint32_t *max, uint32_t *cur)
{
    if (!p) return E_POINTER;
    *p = b->data; if (max) *max = b->max; if (cur) *cur = b->cur; return S_OK;
}
static HRESULT buf_unlock(Buffer *b) { (void)b; return S_OK; }
static HRESULT buf_getlen(Buffer *b, uint32_t *n) { if (!n) return E_POINTER; *n = b->cur; return S_OK; }
static HRESULT buf_setlen(Buffer *b, uint32_t n) { if (n > b->max) return E_FAIL; b->cur = n; return S_OK; }
static HRESULT buf_getmax(Buffer *b, uint32_t *n) { if (!n) return E_POINTER; *n = b->max; return S_OK; }

/* ---- IMFSinkWriter ---- */
static HRESULT add_stream(Writer *wr, MediaType *t, uint32_t *index)
{
    if (!t || !index) return E_POINTER;
    if (wr->streams) return MF_E_INVALIDREQUEST;   /* one video stream */
    uint64_t size = get_u64(t, &MT_FRAME_SIZE, 0), rate = get_u64(t, &MT_FRAME_RATE, 0);
    wr->w = (int)(size >> 32); wr->h = (int)(uint32_t)size;
    wr->fps = (uint32_t)rate ? (int)((rate >> 32) / (uint32_t)rate) : 0;
    wr->bitrate = get_u64(t, &MT_AVG_BITRATE, 0);
    if (wr->w <= 0 || wr->h <= 0 || wr->fps <= 0) return E_FAIL;
    *index = wr->streams++;
    return S_OK;
}
static HRESULT set_input(Writer *wr, uint32_t index, MediaType *t, void *params)
{
    (void)params;
    if (index >= (uint32_t)wr->streams || !t) return MF_E_INVALIDREQUEST;
    uint64_t size = get_u64(t, &MT_FRAME_SIZE, 0);
    return (int)(size >> 32) == wr->w && (int)(uint32_t)size == wr->h ? S_OK : E_FAIL;
}
static HRESULT begin(Writer *wr)
{
    if (!wr->streams || wr->pid) return MF_E_INVALIDREQUEST;
    char size[32], fps[16], rate[32];
    snprintf(size, sizeof size, "%dx%d", wr->w, wr->h);
    snprintf(fps, sizeof fps, "%d", wr->fps);
    snprintf(rate, sizeof rate, "%llu", (unsigned long long)(wr->bitrate ? wr->bitrate : 4000000));
    char *argv[] = { "ffmpeg", "-y", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "bgra", "-s", size,
                     "-r", fps, "-i", "-", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-b:v", rate,
                     "-movflags", "+faststart", "-f", "mp4", wr->path, NULL };
    int p[2];
    if (pipe(p)) return E_FAIL;
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, p[0], 0);
    posix_spawn_file_actions_addclose(&fa, p[1]);
    extern char **environ;
    int rc = posix_spawnp(&wr->pid, "ffmpeg", &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    close(p[0]);
    if (rc) { close(p[1]); wr->pid = 0; return E_FAIL; }
    wr->fd = p[1];
    signal(SIGPIPE, SIG_IGN);
    return S_OK;
}
static int put(Writer *wr, const uint8_t *frame)
{
    size_t n = (size_t)wr->w * wr->h * 4;
    while (n) { ssize_t k = write(wr->fd, frame, n); if (k <= 0) return 0; frame += k; n -= k; }
    wr->written++;
    return 1;
}
/* Frames go out at a constant rate: a gap before a sample's time repeats the frame before it. */
static HRESULT write_sample(Writer *wr, uint32_t index, Sample *s)
{
    size_t n = (size_t)wr->w * wr->h * 4;
    if (!wr->pid || index >= (uint32_t)wr->streams) return MF_E_INVALIDREQUEST;
    if (!s || !s->buf || s->buf->cur < n) return E_FAIL;
    int64_t due = (s->time * wr->fps + 5000000) / 10000000;
    while (wr->last && wr->written < due) if (!put(wr, wr->last)) return E_FAIL;
    if (!wr->last && !(wr->last = malloc(n))) return E_OUTOFMEMORY;
    memcpy(wr->last, s->buf->data, n);
    return put(wr, s->buf->data) ? S_OK : E_FAIL;
}
static void finish_writer(Writer *wr)
{
    if (wr->fd > 0) { close(wr->fd); wr->fd = 0; }
    if (wr->pid) { int st; waitpid(wr->pid, &st, 0); wr->pid = 0; }
    free(wr->last); wr->last = NULL;
}
static HRESULT finalize(Writer *wr)
{
    if (!wr->pid) return MF_E_INVALIDREQUEST;
    close(wr->fd); wr->fd = 0;
    int st = 0; waitpid(wr->pid, &st, 0); wr->pid = 0;
    free(wr->last); wr->last = NULL;
    return WIFEXITED(st) && WEXITSTATUS(st) == 0 && wr->written ? S_OK : E_FAIL;
}

/* ---- vtables ---- */
#define IUNKNOWN (slot)qi, (slot)addref, (slot)release
#define N5 (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)notimpl
/* IMFAttributes: GetItem..CopyAllItems, with SetUINT32 (18), SetUINT64 (19) and SetGUID (21) */
#define ATTRIBUTES N5, N5, N5, (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)set_u32, (slot)set_u64, \
    (slot)notimpl, (slot)set_guid, N5, (slot)notimpl, (slot)notimpl, (slot)notimpl
static slot type_vtbl[] = { IUNKNOWN, ATTRIBUTES, N5 };
static slot sample_vtbl[] = { IUNKNOWN, ATTRIBUTES, (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)set_time,
    (slot)notimpl, (slot)set_duration, (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)add_buffer, N5 };
static slot buffer_vtbl[] = { IUNKNOWN, (slot)buf_lock, (slot)buf_unlock, (slot)buf_getlen, (slot)buf_setlen, (slot)buf_getmax };
static slot writer_vtbl[] = { IUNKNOWN, (slot)add_stream, (slot)set_input, (slot)begin, (slot)write_sample,
    (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)notimpl, (slot)finalize, (slot)notimpl, (slot)notimpl };

static void *make(size_t size, slot *vtbl, int kind)
{
    Obj *o = calloc(1, size);
    if (o) { o->vtbl = vtbl; o->refs = 1; o->kind = kind; }
    return o;
}

/* ---- exports ---- */
HRESULT MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return S_OK; }
HRESULT MFShutdown(void) { return S_OK; }
HRESULT MFCreateMediaType(void **out)
{
    if (!out) return E_POINTER;
    return (*out = make(sizeof(MediaType), type_vtbl, KIND_TYPE)) ? S_OK : E_OUTOFMEMORY;
}
HRESULT MFCreateSample(void **out)
{
    if (!out) return E_POINTER;
    return (*out = make(sizeof(Sample), sample_vtbl, KIND_SAMPLE)) ? S_OK : E_OUTOFMEMORY;
}
HRESULT MFCreateMemoryBuffer(uint32_t max, void **out)
{
    if (!out) return E_POINTER;
    Buffer *b = make(sizeof(Buffer), buffer_vtbl, KIND_BUFFER);
    if (!b || !(b->data = malloc(max ? max : 1))) { free(b); *out = NULL; return E_OUTOFMEMORY; }
    b->max = max; *out = b; return S_OK;
}
/* The URL arrives as UTF-16; ffmpeg is given it as UTF-8. */
HRESULT MFCreateSinkWriterFromURL(const uint16_t *url, void *stream, void *attributes, void **out)
{
    (void)stream; (void)attributes;
    if (!url || !out) return E_POINTER;
    size_t n = 0; while (url[n]) n++;
    char *path = malloc(n * 3 + 1), *p = path;
    if (!path) return E_OUTOFMEMORY;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = url[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (url[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    Writer *wr = make(sizeof(Writer), writer_vtbl, KIND_WRITER);
    if (!wr) { free(path); return E_OUTOFMEMORY; }
    wr->path = path; *out = wr;
    return S_OK;
}
