/*
 * Stand-in for the toolbox engine AcuteCADEngine.dll (QtToolbox.cs, QtPane.cs): a plain stand-in
 * of a renderer, which draws nothing. The build puts it in a folder of its own (engine/ beside
 * AcutePanel.dll), so the plug-in finds it only when ACUTECAD_DIR points there. Its child window
 * comes from the user32 stand-in (kernel32.c, linked in), where QtPane's MoveWindow sizes it.
 *   AcuteToolboxAttach(parent, spec, onClick, ctx)  keeps a copy of the UTF-8 JSON spec, the
 *                          click callback and ctx; returns its new child window of parent
 *   AcuteToolboxReload(spec)   takes a copy of the new spec; 0 when not attached
 *   AcuteToolboxDetach()       destroys the window, forgets the spec and the callback
 *   AcuteToolboxClick(cmd, info, cap)   a user's click on a tool, for the host's part or a test:
 *                          the window takes the focus; cmd (UTF-16) is reported through onClick
 *                          and 1 returned when the spec holds it (an item's "cmd", "swatchPick",
 *                          or "swatchCmd" filled with one of the "swatches"), else 0; -1 when not
 *                          attached. A NULL cmd clicks nothing. info (UTF-8, cap bytes) gets the
 *                          size MoveWindow gave the window and the spec held: "<w>x<h>\n<spec>".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef void (*ClickFn)(void* ctx, const uint16_t* cmd);

/* user32, from the stand-in library */
void* CreateWindowExW(uint32_t exStyle, const uint16_t* cls, const uint16_t* name, uint32_t style,
                      int x, int y, int w, int h, void* parent, void* menu, void* inst, void* param);
int DestroyWindow(void* h);
int GetClientRect(void* h, RECT* r);
void* SetFocus(void* h);

#define WS_CHILD   0x40000000u
#define WS_VISIBLE 0x10000000u

static void* wnd;
static char* spec;
static ClickFn onClick;
static void* onClickCtx;

void AcuteToolboxDetach(void)
{
    if (wnd) DestroyWindow(wnd);
    free(spec);
    wnd = NULL; spec = NULL; onClick = NULL; onClickCtx = NULL;
}

void* AcuteToolboxAttach(void* parent, const char* specUtf8, ClickFn cb, void* ctx)
{
    static const uint16_t cls[] = { 'A', 'c', 'u', 't', 'e', 'T', 'o', 'o', 'l', 'b', 'o', 'x', 0 };
    AcuteToolboxDetach();
    wnd = CreateWindowExW(0, cls, NULL, WS_CHILD | WS_VISIBLE, 0, 0, 0, 0, parent, NULL, NULL, NULL);
    if (!wnd) return NULL;
    spec = strdup(specUtf8);
    onClick = cb; onClickCtx = ctx;
    return wnd;
}

int AcuteToolboxReload(const char* specUtf8)
{
    if (!wnd) return 0;
    free(spec);
    spec = strdup(specUtf8);
    return 1;
}

/* The string value of "key":"..." in the spec, into out; 0 when absent or too long. */
static int value_of(const char* key, char* out, size_t cap)
{
    char pat[64];
    snprintf(pat, sizeof pat, "\"%s\":\"", key);
    const char* p = strstr(spec, pat);
    if (!p) return 0;
    p += strlen(pat);
    size_t n = strcspn(p, "\"");
    if (n >= cap) return 0;
    memcpy(out, p, n);
    out[n] = 0;
    return 1;
}

/* The swatch command form with %1, %2, %3 replaced by the red, green and blue of rgb. */
static void swatch_cmd(const char* form, unsigned rgb, char* out, size_t cap)
{
    size_t n = 0;
    for (const char* f = form; *f && n + 4 < cap; f++)
        if (f[0] == '%' && f[1] >= '1' && f[1] <= '3') { n += sprintf(out + n, "%u", rgb >> 8 * ('3' - f[1]) & 0xFF); f++; }
        else out[n++] = *f;
    out[n] = 0;
}

/* Whether the spec shows cmd (UTF-8): a tool, the swatch pick, or one swatch colour. */
static int in_spec(const char* cmd)
{
    char pat[600], form[128], made[160];
    if (snprintf(pat, sizeof pat, "\"cmd\":\"%s\"", cmd) < (int)sizeof pat && strstr(spec, pat)) return 1;
    if (value_of("swatchPick", form, sizeof form) && strcmp(form, cmd) == 0) return 1;
    const char* s = strstr(spec, "\"swatches\":[");
    if (!s || !value_of("swatchCmd", form, sizeof form)) return 0;
    unsigned rgb;
    for (s += 12; sscanf(s, "\"#%6x\"", &rgb) == 1; s += s[9] == ',' ? 10 : 9) {
        swatch_cmd(form, rgb, made, sizeof made);
        if (strcmp(made, cmd) == 0) return 1;
    }
    return 0;
}

/* UTF-16 into UTF-8, unit by unit (a surrogate half stays apart, so such a command matches no
   tool); 0 when it does not fit. */
static int utf8_of(const uint16_t* s, char* out, size_t cap)
{
    size_t n = 0;
    for (; *s; s++) {
        unsigned c = *s;
        if (n + 4 > cap) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return 1;
}

int AcuteToolboxClick(const uint16_t* cmd, char* info, int cap)
{
    char c[512];
    RECT r = { 0, 0, 0, 0 };
    if (!wnd) return -1;
    SetFocus(wnd);
    GetClientRect(wnd, &r);
    if (info && cap > 0) snprintf(info, cap, "%dx%d\n%s", r.right, r.bottom, spec);
    if (!cmd || !utf8_of(cmd, c, sizeof c) || !in_spec(c)) return 0;
    if (onClick) onClick(onClickCtx, cmd);
    return 1;
}
