/* Stand-in for the Windows display device (user32, gdi32 and Magnification) on machines without
 * Windows. It is not Windows: it keeps what the program sets (the gamma ramp, identity at start;
 * the saturation matrix; the registered hotkeys; the cursors) so that a Get returns what a Set
 * stored, and prints one line to stderr for each call that changes the screen. Built into
 * libwin32stub.so by src/Program.csproj and mapped in src/App.config for non-Windows systems. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef int BOOL;
typedef intptr_t HANDLE;

static uint16_t ramp[768];
static int ramp_ready;
static float color_effect[25];
static int mag_ready; /* MagInitialize calls not yet undone */

static void ensure_ramp(void) {
    if (ramp_ready) return;
    for (int c = 0; c < 3; c++) for (int i = 0; i < 256; i++) ramp[c * 256 + i] = (uint16_t)(i * 257);
    ramp_ready = 1;
}

/* ---- gamma ---- */
HANDLE GetDC(HANDLE window) { (void)window; return 1; }
int ReleaseDC(HANDLE window, HANDLE dc) { (void)window; return dc == 1; }

BOOL GetDeviceGammaRamp(HANDLE dc, uint16_t *out) {
    if (dc != 1 || !out) return 0;
    ensure_ramp(); memcpy(out, ramp, sizeof ramp); return 1;
}

BOOL SetDeviceGammaRamp(HANDLE dc, const uint16_t *in) {
    if (dc != 1 || !in) return 0;
    ensure_ramp(); memcpy(ramp, in, sizeof ramp);
    fprintf(stderr, "[win32 stand-in] gamma ramp set: R[64]=%u R[128]=%u R[255]=%u G[128]=%u B[128]=%u B[255]=%u\n",
        ramp[64], ramp[128], ramp[255], ramp[256 + 128], ramp[512 + 128], ramp[767]);
    return 1;
}

/* ---- saturation (Magnification API) ---- */
BOOL MagInitialize(void) { mag_ready++; return 1; }
BOOL MagUninitialize(void) { if (!mag_ready) return 0; mag_ready--; return 1; }

BOOL MagSetFullscreenColorEffect(const float *matrix) {
    if (!mag_ready || !matrix) return 0;
    memcpy(color_effect, matrix, sizeof color_effect);
    fprintf(stderr, "[win32 stand-in] colour matrix set: diagonal %.3f %.3f %.3f, red row %.3f %.3f %.3f\n",
        color_effect[0], color_effect[6], color_effect[12], color_effect[0], color_effect[1], color_effect[2]);
    return 1;
}

/* ---- hotkeys ---- */
static struct { HANDLE window; int id; unsigned mod, key; int used; } hotkeys[64];

BOOL RegisterHotKey(HANDLE window, int id, unsigned mod, unsigned key) {
    int free_slot = -1;
    for (int i = 0; i < 64; i++) {
        if (!hotkeys[i].used) { if (free_slot < 0) free_slot = i; continue; }
        /* The same key combination (MOD_NOREPEAT aside) or the same window and id is taken. */
        if (((hotkeys[i].mod & ~0x4000u) == (mod & ~0x4000u) && hotkeys[i].key == key) || (hotkeys[i].window == window && hotkeys[i].id == id)) return 0;
    }
    if (free_slot < 0) return 0;
    hotkeys[free_slot].window = window; hotkeys[free_slot].id = id; hotkeys[free_slot].mod = mod; hotkeys[free_slot].key = key; hotkeys[free_slot].used = 1;
    return 1;
}

BOOL UnregisterHotKey(HANDLE window, int id) {
    for (int i = 0; i < 64; i++) if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i].used = 0; return 1; }
    return 0;
}

/* ---- cursors ---- */
static HANDLE cursors[256];
static HANDLE next_cursor = 0x7000, arrow_cursor, current_cursor;

static int live_cursor(HANDLE h) { for (int i = 0; i < 256; i++) if (h && cursors[i] == h) return i; return -1; }

/* A file is a cursor when it is a .cur (ICONDIR of type 2 with at least one entry) or an .ani
 * (a RIFF file of form ACON). */
static int is_cursor_file(const char *path) {
    unsigned char h[12]; FILE *f = fopen(path, "rb"); if (!f) return 0;
    size_t n = fread(h, 1, sizeof h, f); fclose(f);
    if (n >= 6 && h[0] == 0 && h[1] == 0 && h[2] == 2 && h[3] == 0 && (h[4] | h[5] << 8) > 0) return 1;
    return n == 12 && !memcmp(h, "RIFF", 4) && !memcmp(h + 8, "ACON", 4);
}

HANDLE LoadImageW(HANDLE instance, const uint16_t *name, unsigned type, int w, int h, unsigned flags) {
    (void)instance; (void)w; (void)h;
    char path[4096]; size_t o = 0;
    if (!name || type != 2 || !(flags & 0x10)) return 0;
    /* UTF-16 to UTF-8 (basic plane and surrogate pairs). */
    for (; *name && o + 4 < sizeof path; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (name[1] - 0xDC00); name++; }
        if (c < 0x80) path[o++] = (char)c;
        else if (c < 0x800) { path[o++] = (char)(0xC0 | c >> 6); path[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[o++] = (char)(0xE0 | c >> 12); path[o++] = (char)(0x80 | (c >> 6 & 0x3F)); path[o++] = (char)(0x80 | (c & 0x3F)); }
        else { path[o++] = (char)(0xF0 | c >> 18); path[o++] = (char)(0x80 | (c >> 12 & 0x3F)); path[o++] = (char)(0x80 | (c >> 6 & 0x3F)); path[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[o] = 0;
    if (!is_cursor_file(path)) return 0;
    int slot = -1; for (int i = 0; i < 256 && slot < 0; i++) if (!cursors[i]) slot = i;
    if (slot < 0) return 0;
    return cursors[slot] = ++next_cursor;
}

BOOL DestroyCursor(HANDLE cursor) { int i = live_cursor(cursor); if (i < 0) return 0; cursors[i] = 0; return 1; }

HANDLE SetCursor(HANDLE cursor) { HANDLE previous = current_cursor; current_cursor = cursor; return previous; }

BOOL SetSystemCursor(HANDLE cursor, unsigned id) {
    int i = live_cursor(cursor); if (i < 0) return 0;
    /* The system takes the handle over. */
    cursors[i] = 0;
    if (id == 32512) arrow_cursor = cursor;
    fprintf(stderr, "[win32 stand-in] system cursor %u replaced by cursor %ld\n", id, (long)cursor);
    return 1;
}

BOOL SystemParametersInfo(unsigned action, unsigned param, void *data, unsigned flags) {
    (void)param; (void)data; (void)flags;
    if (action != 0x0057) return 0;
    arrow_cursor = 0;
    fprintf(stderr, "[win32 stand-in] cursor scheme reset to the default arrow\n");
    return 1;
}
