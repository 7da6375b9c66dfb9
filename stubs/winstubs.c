/* Stands in on Linux for the Windows DLLs user32, dwmapi, kernel32, mfplay and vcruntime140 (one lib<name>.so each). */
#include <dlfcn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define HR_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define MF_E_SHUTDOWN ((HRESULT)0xC00D3E85)
#define VT_EMPTY 0
#define VT_I8 20

/* One line per call, appended to the file named by STUB_LOG. */
static void trace(const char *fmt, ...)
{
    const char *path = getenv("STUB_LOG");
    if (!path || !*path) return;
    FILE *f = fopen(path, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

/* Windows interop hands strings over as UTF-16 (2-byte units, not Linux's 4-byte wchar_t). */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; s && *s && n + 4 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* ---- user32 ---- */
int ReleaseCapture(void) { trace("user32 ReleaseCapture"); return 1; }
intptr_t SendMessage(void *hwnd, uint32_t msg, intptr_t wp, intptr_t lp)
{
    trace("user32 SendMessage %p 0x%X %d %d", hwnd, msg, (int)wp, (int)lp);
    return 0;
}
intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return SendMessage(hwnd, msg, wp, lp); }
int SetProcessDpiAwarenessContext(intptr_t context) { trace("user32 SetProcessDpiAwarenessContext %d", (int)context); return 1; }
int SetProcessDPIAware(void) { trace("user32 SetProcessDPIAware"); return 1; }

/* ---- dwmapi ---- */
HRESULT DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    trace("dwmapi DwmSetWindowAttribute %p %u %d", hwnd, attribute, value && size == 4 ? *(const int32_t *)value : -1);
    return S_OK;
}

/* ---- kernel32: a real dlopen, "x.dll" looked up as "libx.so" ---- */
void *LoadLibraryW(const uint16_t *name)
{
    char u[1024], so[1100];
    utf16_to_utf8(name, u, sizeof u);
    char *base = u;
    for (char *p = u; *p; p++) {
        if (*p == '/' || *p == '\\') base = p + 1;
        else if (*p >= 'A' && *p <= 'Z') *p += 32;
    }
    size_t len = strlen(base);
    if (len > 4 && !strcmp(base + len - 4, ".dll")) base[len - 4] = 0;
    snprintf(so, sizeof so, "lib%s.so", base);
    void *h = dlopen(so, RTLD_NOW | RTLD_LOCAL);
    trace("kernel32 LoadLibraryW %s -> %s %s", u, so, h ? "ok" : "absent");
    return h;
}
int FreeLibrary(void *module)
{
    trace("kernel32 FreeLibrary %p", module);
    return module && dlclose(module) == 0;
}

/* ---- mfplay: IMFPMediaPlayer ---- */
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IMFPMediaPlayer = { 0xA714590A, 0x58AF, 0x430A, { 0x85, 0xBF, 0x44, 0xF5, 0xEC, 0x83, 0x8D, 0x85 } };

enum { ST_EMPTY, ST_STOPPED, ST_PLAYING, ST_PAUSED, ST_SHUTDOWN };
typedef struct {
    void **vtbl;
    int refs, state;
    float volume;
    int64_t duration; /* 100-ns units, -1 when unknown */
    int64_t base;     /* position when Play was last called */
    double started;   /* clock at that Play */
} Player;

static double now_sec(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Position now; a player that passes its duration turns Stopped and rewinds. */
static int64_t position(Player *p)
{
    if (p->state != ST_PLAYING) return p->base;
    int64_t pos = p->base + (int64_t)((now_sec() - p->started) * 1e7);
    if (p->duration >= 0 && pos >= p->duration) {
        p->state = ST_STOPPED;
        p->base = 0;
        trace("mfplay ended");
        return 0;
    }
    return pos;
}

static void put_i8(void *pv, int64_t v)
{
    memset(pv, 0, 24);
    *(uint16_t *)pv = VT_I8;
    memcpy((char *)pv + 8, &v, 8);
}

static HRESULT QueryInterface(Player *p, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    int ok = !memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IMFPMediaPlayer, sizeof(GUID));
    trace("mfplay QueryInterface {%08X-%04X-%04X} %s", iid->a, iid->b, iid->c, ok ? "ok" : "E_NOINTERFACE");
    *out = ok ? p : NULL;
    if (!ok) return E_NOINTERFACE;
    __sync_add_and_fetch(&p->refs, 1);
    return S_OK;
}
static uint32_t AddRef(Player *p) { return __sync_add_and_fetch(&p->refs, 1); }
static uint32_t Release(Player *p)
{
    int n = __sync_sub_and_fetch(&p->refs, 1);
    if (n == 0) { trace("mfplay freed"); free(p); }
    return n;
}
static HRESULT Play(Player *p)
{
    trace("mfplay Play");
    if (p->state == ST_SHUTDOWN) return MF_E_SHUTDOWN;
    if (p->state != ST_PLAYING) { p->state = ST_PLAYING; p->started = now_sec(); }
    return S_OK;
}
static HRESULT Stop(Player *p)
{
    trace("mfplay Stop");
    if (p->state == ST_SHUTDOWN) return MF_E_SHUTDOWN;
    p->state = ST_STOPPED;
    p->base = 0;
    return S_OK;
}
static HRESULT GetPosition(Player *p, const GUID *type, void *pv)
{
    if (p->state == ST_SHUTDOWN) return MF_E_SHUTDOWN;
    int64_t pos = position(p);
    trace("mfplay GetPosition %lld", (long long)pos);
    put_i8(pv, pos);
    return S_OK;
}
static HRESULT GetDuration(Player *p, const GUID *type, void *pv)
{
    if (p->state == ST_SHUTDOWN) return MF_E_SHUTDOWN;
    trace("mfplay GetDuration %lld", (long long)p->duration);
    if (p->duration < 0) { memset(pv, 0, 24); return S_OK; } /* VT_EMPTY: no known duration */
    put_i8(pv, p->duration);
    return S_OK;
}
static HRESULT GetState(Player *p, int32_t *state)
{
    if (!state) return E_POINTER;
    position(p);
    *state = p->state;
    trace("mfplay GetState %d", p->state);
    return S_OK;
}
static HRESULT SetVolume(Player *p, float volume)
{
    trace("mfplay SetVolume %.3f", volume);
    if (p->state == ST_SHUTDOWN) return MF_E_SHUTDOWN;
    p->volume = volume;
    return S_OK;
}
static HRESULT UpdateVideo(Player *p) { trace("mfplay UpdateVideo"); return p->state == ST_SHUTDOWN ? MF_E_SHUTDOWN : S_OK; }
static HRESULT Shutdown(Player *p) { trace("mfplay Shutdown"); p->state = ST_SHUTDOWN; return S_OK; }
static HRESULT NotImpl(Player *p) { trace("mfplay E_NOTIMPL"); return E_NOTIMPL; }

/* Slots in IMFPMediaPlayer's order (mfplay.h); those the launcher never calls answer E_NOTIMPL. */
static void *player_vtbl[39] = {
    [0 ... 38] = NotImpl,
    [0] = QueryInterface, [1] = AddRef, [2] = Release, [3] = Play, [5] = Stop,
    [8] = GetPosition, [9] = GetDuration, [13] = GetState, [20] = SetVolume,
    [32] = UpdateVideo, [38] = Shutdown,
};

static uint64_t be(const uint8_t *b, int n)
{
    uint64_t v = 0;
    while (n--) v = v << 8 | *b++;
    return v;
}

/* Duration from an MP4's moov/mvhd box (timescale and duration, version 0 or 1), or -1. */
static int64_t mp4_duration(FILE *f)
{
    uint8_t h[32];
    long at = 0, end = -1;
    int in_moov = 0;
    while (fseek(f, at, SEEK_SET) == 0 && fread(h, 1, 8, f) == 8) {
        uint64_t size = be(h, 4), hdr = 8;
        if (size == 1) {
            if (fread(h + 8, 1, 8, f) != 8) break;
            size = be(h + 8, 8);
            hdr = 16;
        }
        if (!in_moov && !memcmp(h + 4, "moov", 4)) {
            in_moov = 1;
            end = size ? at + (long)size : -1;
            at += hdr;
            continue;
        }
        if (in_moov && !memcmp(h + 4, "mvhd", 4)) {
            size_t got = fread(h, 1, 32, f);
            if (got < 20 || (h[0] == 1 && got < 32)) break;
            uint64_t scale = h[0] == 1 ? be(h + 20, 4) : be(h + 12, 4);
            uint64_t dur = h[0] == 1 ? be(h + 24, 8) : be(h + 16, 4);
            if (!scale || dur == (h[0] == 1 ? UINT64_MAX : 0xFFFFFFFFu)) break;
            return (int64_t)((long double)dur * 10000000 / scale);
        }
        if (size < hdr) break; /* size 0: box runs to the end of the file */
        at += (long)size;
        if (end >= 0 && at >= end) break;
    }
    return -1;
}

HRESULT MFPCreateMediaPlayer(const uint16_t *url, int32_t start_playback, int32_t options, void *callback, void *hwnd, Player **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    char path[4096];
    utf16_to_utf8(url, path, sizeof path);
    int64_t duration = -1;
    if (url) {
        FILE *f = fopen(path, "rb");
        if (!f) { trace("mfplay MFPCreateMediaPlayer %s -> not found", path); return HR_FILE_NOT_FOUND; }
        duration = mp4_duration(f);
        fclose(f);
    }
    Player *p = calloc(1, sizeof *p);
    p->vtbl = player_vtbl;
    p->refs = 1;
    p->state = url ? ST_STOPPED : ST_EMPTY;
    p->volume = 1.0f;
    p->duration = duration;
    trace("mfplay MFPCreateMediaPlayer %s start=%d hwnd=%p duration=%lld", path, start_playback, hwnd, (long long)duration);
    if (url && start_playback) Play(p);
    *out = p;
    return S_OK;
}
