/*
 * Stand-in for Windows' kernel32.dll: a small working replacement of the two entry points the
 * plug-in calls (Core32.cs and QtToolbox.cs), for running under Mono on Linux, where
 * AcutePanel.dll.config maps kernel32.dll to this library.
 *   LoadLibraryW(path)      UTF-16 path -> UTF-8 -> dlopen; 0 on failure, with the Win32 error
 *                           number left in errno, where Mono's SetLastError=true reads it
 *                           (Marshal.GetLastWin32Error): 193 ERROR_BAD_EXE_FORMAT when the file is
 *                           no shared object of this process's class, else 126 ERROR_MOD_NOT_FOUND.
 *   GetProcAddress(h, name) dlsym; 0 when the export is missing.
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
