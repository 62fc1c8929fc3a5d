/*
 * Stand-in for the Windows shell's desktop-wallpaper COM server, for running the program under
 * Mono on Linux. Mono creates a [ComImport] class through CoCreateInstance in a native library
 * named ole32, which it finds as libole32.so on LD_LIBRARY_PATH; this file is that library. It
 * serves only the desktop-wallpaper class and, of IDesktopWallpaper, only the members the program
 * calls; the other slots answer E_NOTIMPL.
 *
 * The monitors come from DESKTOP_MONITORS, read afresh at every CoCreateInstance: sizes separated
 * by commas, such as 1920x1080,1080x1920 (one 1920x1080 monitor when unset). A monitor's id is its
 * place in the list, so changing its size rotates it, and 0x0 leaves its place empty. Like the
 * shell, it refuses a file that can't be read as an image (PNG, JPEG or BMP). The path set on each
 * monitor is kept for the life of the process, and every change is written to stderr.
 *
 * Build: gcc -shared -fPIC -o libole32.so ole32.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MAX_MONITORS 16
#define SLOTS 19 /* IUnknown's three and IDesktopWallpaper's sixteen */

static const GUID CLSID_DesktopWallpaper =
    { 0xC2CF3110, 0x460E, 0x4fc1, { 0xB9, 0xD0, 0x8A, 0x1C, 0x0C, 0x9C, 0xC4, 0xBD } };
static const GUID IID_IDesktopWallpaper =
    { 0xB92B56A9, 0x8B55, 0x4E14, { 0x9A, 0x89, 0x01, 0x99, 0xBB, 0xB6, 0xF9, 0x3B } };
static const GUID IID_IUnknown =
    { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };

typedef struct {
    void **vtable;
    int refs;
    int count;
    RECT rects[MAX_MONITORS];
} Desktop;

/* What each monitor shows, by its place in the list; kept across objects. */
static WCHAR *shown[MAX_MONITORS];

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = (wlen(s) + 1) * sizeof(WCHAR);
    return memcpy(malloc(n), s, n);
}

static WCHAR *wfrom(const char *s)
{
    size_t n = strlen(s);
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i];
    return w;
}

/* UTF-16 to UTF-8, malloc'd: the file system's and stderr's encoding. */
static char *utf8(const WCHAR *s)
{
    char *out = malloc(wlen(s) * 3 + 1), *o = out;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Whether the file starts as a PNG, a JPEG or a BMP does. */
static int is_image(const char *path)
{
    unsigned char head[4] = { 0 };
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(head, 1, sizeof head, f);
    fclose(f);
    return (n == 4 && !memcmp(head, "\x89PNG", 4)) || (n >= 2 && head[0] == 0xFF && head[1] == 0xD8)
        || (n >= 2 && !memcmp(head, "BM", 2));
}

/* A monitor id is "DISPLAY" and its place from 1; -1 for any other string. */
static int monitor(Desktop *d, const WCHAR *id)
{
    static const char prefix[] = "DISPLAY";
    if (!id) return -1;
    for (size_t i = 0; i < sizeof prefix - 1; i++) if (id[i] != (WCHAR)prefix[i]) return -1;
    int n = 0;
    for (const WCHAR *p = id + sizeof prefix - 1; *p; p++) {
        if (*p < '0' || *p > '9') return -1;
        n = n * 10 + (*p - '0');
    }
    return n >= 1 && n <= d->count ? n - 1 : -1;
}

static HRESULT QueryInterface(Desktop *d, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IDesktopWallpaper, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    d->refs++;
    *out = d;
    return S_OK;
}

static uint32_t AddRef(Desktop *d) { return (uint32_t)++d->refs; }

static uint32_t Release(Desktop *d)
{
    int refs = --d->refs;
    if (refs == 0) free(d);
    return (uint32_t)refs;
}

static HRESULT SetWallpaper(Desktop *d, const WCHAR *id, const WCHAR *path)
{
    int i = monitor(d, id);
    if (i < 0 || !path) return E_INVALIDARG;
    char *file = utf8(path);
    RECT r = d->rects[i];
    HRESULT hr = is_image(file) ? S_OK : E_FAIL;
    if (hr == S_OK) {
        free(shown[i]);
        shown[i] = wdup(path);
    }
    fprintf(stderr, "desktop: monitor %d (%dx%d) %s %s\n", i + 1, r.right - r.left, r.bottom - r.top,
        hr == S_OK ? "shows" : "refuses", file);
    free(file);
    return hr;
}

static HRESULT GetWallpaper(Desktop *d, const WCHAR *id, WCHAR **out)
{
    int i = monitor(d, id);
    if (i < 0) return E_INVALIDARG;
    static const WCHAR none[] = { 0 };
    *out = wdup(shown[i] ? shown[i] : none);
    return S_OK;
}

static HRESULT GetMonitorDevicePathAt(Desktop *d, uint32_t index, WCHAR **out)
{
    if (index >= (uint32_t)d->count) return E_INVALIDARG;
    char id[32];
    snprintf(id, sizeof id, "DISPLAY%u", index + 1);
    *out = wfrom(id);
    return S_OK;
}

static HRESULT GetMonitorDevicePathCount(Desktop *d, uint32_t *out)
{
    *out = (uint32_t)d->count;
    return S_OK;
}

static HRESULT GetMonitorRECT(Desktop *d, const WCHAR *id, RECT *out)
{
    int i = monitor(d, id);
    if (i < 0) return E_INVALIDARG;
    *out = d->rects[i];
    return S_OK;
}

/* Wallpaper positions are 0 (center) to 5 (span). */
static HRESULT SetPosition(Desktop *d, int32_t position)
{
    (void)d;
    return position >= 0 && position <= 5 ? S_OK : E_INVALIDARG;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static void *vtable[SLOTS] = {
    QueryInterface, AddRef, Release,
    SetWallpaper, GetWallpaper, GetMonitorDevicePathAt, GetMonitorDevicePathCount, GetMonitorRECT,
    NotImplemented, NotImplemented, SetPosition, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
};

/* Lays the monitors side by side, left to right, in the order DESKTOP_MONITORS lists them. */
static void read_monitors(Desktop *d)
{
    const char *spec = getenv("DESKTOP_MONITORS");
    if (!spec || !*spec) spec = "1920x1080";
    int left = 0;
    for (const char *p = spec; *p && d->count < MAX_MONITORS;) {
        int w = 0, h = 0;
        if (sscanf(p, "%dx%d", &w, &h) != 2) w = h = 0;
        d->rects[d->count++] = (RECT){ left, 0, left + w, h };
        left += w;
        p = strchr(p, ',');
        if (!p) break;
        p++;
    }
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_DesktopWallpaper, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    Desktop *d = calloc(1, sizeof *d);
    d->vtable = vtable;
    read_monitors(d);
    HRESULT hr = QueryInterface(d, iid, out);
    if (hr != S_OK) free(d);
    return hr;
}
