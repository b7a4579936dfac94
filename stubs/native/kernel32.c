/*
 * Stand-in for Windows' kernel32.dll: a small working replacement of the two entry points the
 * plug-in calls (Core32.cs and QtToolbox.cs), for running under Mono on Linux, where
 * AcutePanel.dll.config maps kernel32.dll to this library.
 *   LoadLibraryW(path)      UTF-16 path -> UTF-8 -> dlopen; 0 on failure, with the Win32 error
 *                           number left in errno, where Mono's SetLastError=true reads it
 *                           (Marshal.GetLastWin32Error): 193 ERROR_BAD_EXE_FORMAT when the file is
 *                           no shared object of this process's class, else 126 ERROR_MOD_NOT_FOUND.
 *   GetProcAddress(h, name) dlsym; 0 when the export is missing.
 * AcutePanel.dll.config maps user32.dll here too; see the user32 part below.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_MOD_NOT_FOUND  126
#define ERROR_BAD_EXE_FORMAT 193

/* UTF-16 (NUL-terminated) to a malloc'd UTF-8 string; lone surrogates become U+FFFD. */
static char* utf8_of(const uint16_t* s)
{
    size_t n = 0, i = 0;
    while (s[n]) n++;
    char* out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t k = 0; k < n; k++) {
        uint32_t c = s[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n && s[k + 1] >= 0xDC00 && s[k + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++k] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = 0xC0 | c >> 6; out[i++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[i++] = 0xE0 | c >> 12; out[i++] = 0x80 | (c >> 6 & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
        else { out[i++] = 0xF0 | c >> 18; out[i++] = 0x80 | (c >> 12 & 0x3F); out[i++] = 0x80 | (c >> 6 & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
    }
    out[i] = 0;
    return out;
}

/* Why dlopen refused the file, as the Win32 error number LoadLibraryW would give. */
static int win32_error_of(const char* path)
{
    unsigned char h[5] = {0};
    FILE* f = fopen(path, "rb");
    if (!f) return ERROR_MOD_NOT_FOUND;
    size_t got = fread(h, 1, sizeof h, f);
    fclose(f);
    if (got < sizeof h || memcmp(h, "\177ELF", 4) != 0 || h[4] != (sizeof(void*) == 8 ? 2 : 1))
        return ERROR_BAD_EXE_FORMAT;
    return ERROR_MOD_NOT_FOUND;   /* a shared object of our class that still failed: a dependency */
}

void* LoadLibraryW(const uint16_t* path)
{
    if (!path) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    char* p = utf8_of(path);
    if (!p) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    void* h = dlopen(p, RTLD_NOW | RTLD_LOCAL);
    int err = h ? 0 : win32_error_of(p);
    free(p);
    if (!h) errno = err;
    return h;
}

void* GetProcAddress(void* module, const char* name)
{
    if (!module || !name) return NULL;
    return dlsym(module, name);
}

/*
 * user32: the entry points QtPane.cs calls (MoveWindow, GetFocus, IsChild) and those the toolbox
 * engine stand-in (engine.c, which links this library) makes its child window with, over a small
 * table of the windows made here; a handle is its record's address.
 *   CreateWindowExW   a child window of parent at x,y with size w,h; 0 when the table is full
 *   DestroyWindow     forgets it, and the focus when it had it
 *   MoveWindow        gives it a new place and size; 0 for a window not made here
 *   GetClientRect     its size, as {0, 0, w, h}
 *   SetFocus          gives it the keyboard focus (a click in it); returns the window that had it
 *   GetFocus          the window with the focus, or 0
 *   IsChild           whether child's chain of parents reaches parent
 */
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { void* parent; int x, y, w, h, used; } Wnd;
static Wnd wnds[16];
static void* focus;

static Wnd* wnd_of(void* h)
{
    for (int i = 0; i < 16; i++)
        if (wnds[i].used && h == &wnds[i]) return &wnds[i];
    return NULL;
}

void* CreateWindowExW(uint32_t exStyle, const uint16_t* cls, const uint16_t* name, uint32_t style,
                      int x, int y, int w, int h, void* parent, void* menu, void* inst, void* param)
{
    (void)exStyle; (void)cls; (void)name; (void)style; (void)menu; (void)inst; (void)param;
    for (int i = 0; i < 16; i++)
        if (!wnds[i].used) { wnds[i] = (Wnd){ parent, x, y, w, h, 1 }; return &wnds[i]; }
    return NULL;
}

int DestroyWindow(void* h)
{
    Wnd* w = wnd_of(h);
    if (!w) return 0;
    if (focus == h) focus = NULL;
    w->used = 0;
    return 1;
}

int MoveWindow(void* h, int x, int y, int w, int hh, int repaint)
{
    Wnd* p = wnd_of(h);
    (void)repaint;
    if (!p) return 0;
    p->x = x; p->y = y; p->w = w; p->h = hh;
    return 1;
}

int GetClientRect(void* h, RECT* r)
{
    Wnd* w = wnd_of(h);
    if (!w || !r) return 0;
    *r = (RECT){ 0, 0, w->w, w->h };
    return 1;
}

void* SetFocus(void* h)
{
    void* was = focus;
    if (h && !wnd_of(h)) return NULL;
    focus = h;
    return was;
}

void* GetFocus(void) { return focus; }

int IsChild(void* parent, void* child)
{
    for (Wnd* w = wnd_of(child); w; w = wnd_of(w->parent))
        if (w->parent == parent) return 1;
    return 0;
}
