/*
 * Stand-in for the native core AcuteCadCore.dll: a plain stand-in, built by the project as an ELF
 * shared object under that file name beside AcutePanel.dll, where Core32 finds and loads it. It
 * exports only what the plug-in calls, in the layouts of acute_host.h, strings in UTF-16:
 *   AcuteCad_AbiVersion        the ABI generation, 1
 *   AcuteCad_FeatureEnsure     the licence gate; stands for the licence program: always refuses
 *   AcuteCad_ShowLicensePanel  refuses: there is no licence program here
 *   AcuteCad_Diagnostics       what this core is, from its own facts
 *   AcuteCad_SelfTestHost      checks the host table it is handed, a line per check
 *   AcuteCad_RunDimTool        hands each tool number to its family's file (acute_dim.c,
 *                              acute_text.c, acute_layer.c, acute_parts.c)
 * The helpers the core's files share are declared in acute_core.h.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include "acute_core.h"

#define ABI_VERSION 1

void out_u16(Out* o, const char16_t* s)
{
    if (!o->buf || o->cap <= 0) return;
    while (s && *s && o->len < o->cap - 1) o->buf[o->len++] = *s++;
    o->buf[o->len] = 0;
}

/* UTF-8 into UTF-16, at most cap-1 units and a NUL. */
static void decode(const char* s, char16_t* u, int cap)
{
    int n = 0;
    for (const unsigned char* p = (const unsigned char*)s; *p && n < cap - 2; ) {
        unsigned c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; u[n++] = 0xD800 | c >> 10; u[n++] = 0xDC00 | (c & 0x3FF); }
        else u[n++] = (char16_t)c;
    }
    u[n] = 0;
}

void out_f(Out* o, const char* fmt, ...)
{
    char t[2048];
    char16_t u[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(t, sizeof t, fmt, ap);
    va_end(ap);
    decode(t, u, 1024);
    out_u16(o, u);
}

const char16_t* W(const char* s)
{
    static char16_t ring[8][512];
    static int k;
    char16_t* u = ring[k++ & 7];
    decode(s ? s : "", u, 512);
    return u;
}

const char* U8(const char16_t* s)
{
    static char ring[8][1024];
    static int k;
    char* t = ring[k++ & 7];
    int n = 0;
    for (; s && *s && n < 1020; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) t[n++] = (char)c;
        else if (c < 0x800) { t[n++] = 0xC0 | c >> 6; t[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { t[n++] = 0xE0 | c >> 12; t[n++] = 0x80 | (c >> 6 & 0x3F); t[n++] = 0x80 | (c & 0x3F); }
        else { t[n++] = 0xF0 | c >> 18; t[n++] = 0x80 | (c >> 12 & 0x3F); t[n++] = 0x80 | (c >> 6 & 0x3F); t[n++] = 0x80 | (c & 0x3F); }
    }
    t[n] = 0;
    return t;
}

void box_add(AcBox* b, AcBox x)
{
    if (!x.valid) return;
    if (!b->valid) { *b = x; return; }
    if (x.minx < b->minx) b->minx = x.minx;
    if (x.miny < b->miny) b->miny = x.miny;
    if (x.maxx > b->maxx) b->maxx = x.maxx;
    if (x.maxy > b->maxy) b->maxy = x.maxy;
}

int inside_segs(const AcChainSeg* v, int n, AcPt p, double r)
{
    int in = 0;
    for (int i = 0; i < n; i++) {
        AcChainSeg g = v[i];
        int k = g.bulge == 0 ? 1 : 16;
        double th = 4 * atan(g.bulge), dx = g.b.x - g.a.x, dy = g.b.y - g.a.y, c = hypot(dx, dy);
        double e = g.bulge == 0 ? 0 : c / 2 / tan(th / 2), cx = (g.a.x + g.b.x) / 2 - dy / c * e, cy = (g.a.y + g.b.y) / 2 + dx / c * e;
        double ra = hypot(g.a.x - cx, g.a.y - cy), a0 = atan2(g.a.y - cy, g.a.x - cx);
        AcPt a = g.a;
        for (int j = 1; j <= k; j++) {
            AcPt b = j == k ? g.b : (AcPt){ cx + ra * cos(a0 + th * j / k), cy + ra * sin(a0 + th * j / k) };
            double bx = b.x - a.x, by = b.y - a.y, f = bx || by ? fmax(0, fmin(1, ((p.x - a.x) * bx + (p.y - a.y) * by) / (bx * bx + by * by))) : 0;
            if (hypot(a.x + f * bx - p.x, a.y + f * by - p.y) < r) return 0;
            if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) in = !in;
            a = b;
        }
    }
    return in;
}

int eq16(const char16_t* a, const char16_t* b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

char16_t* dup16(const char16_t* s)
{
    int len = 0;
    while (s && s[len]) len++;
    char16_t* c = malloc((len + 1) * sizeof *c);
    for (int i = 0; i < len; i++) c[i] = s[i];
    c[len] = 0;
    return c;
}

void hs_add(Handles* h, const char16_t* s)
{
    if (h->n == h->cap) { h->cap = h->cap ? h->cap * 2 : 16; h->v = realloc(h->v, h->cap * sizeof *h->v); }
    h->v[h->n++] = dup16(s);
}

void hs_free(Handles* h)
{
    for (int i = 0; i < h->n; i++) free(h->v[i]);
    free(h->v);
    h->v = NULL; h->n = h->cap = 0;
}

void hs_sink(void* self, const char16_t* handle) { hs_add((Handles*)self, handle); }

ACEXPORT int AcuteCad_AbiVersion(void) { return ABI_VERSION; }

ACEXPORT int AcuteCad_FeatureEnsure(int feature, char16_t* buf, int cap)
{
    Out o = { buf, cap, 0 };
    out_f(&o, "拒绝：功能 %d 没有授权。这里没有授权程序（替身内核），授权闸一律不放行。", feature);
    return 0;
}

ACEXPORT int AcuteCad_ShowLicensePanel(void* parent, char16_t* reply, int replyCap)
{
    (void)parent;
    Out o = { reply, replyCap, 0 };
    out_f(&o, "这里没有授权程序（替身内核不带授权面板）。");
    return 0;
}

/* Every export the plug-in looks up; Diagnostics reports which of them this file has. */
static const char* const kExports[] = {
    "AcuteCad_AbiVersion", "AcuteCad_FeatureEnsure", "AcuteCad_ShowLicensePanel",
    "AcuteCad_Diagnostics", "AcuteCad_SelfTestHost", "AcuteCad_RunDimTool",
    "AcuteCad_RunUnfold90", "AcuteCad_RunSuperNest", "AcuteCad_RunSuperNestGrouped",
};

ACEXPORT int AcuteCad_Diagnostics(char16_t* buf, int cap)
{
    Out o = { buf, cap, 0 };
    Dl_info me = { 0 };
    dladdr((void*)AcuteCad_Diagnostics, &me);
    out_f(&o, "替身内核（C 写的简单替身，不是正式内核）\n文件: %s\nABI 代次: %d\n指针宽度: %d 位\n宿主函数表 AcHostVtbl: %d 字节\n",
          me.dli_fname ? me.dli_fname : "?", AcuteCad_AbiVersion(), (int)sizeof(void*) * 8, (int)sizeof(AcHostVtbl));
    void* self = me.dli_fname ? dlopen(me.dli_fname, RTLD_LAZY | RTLD_NOLOAD) : NULL;
    for (int pass = 1; pass >= 0; pass--) {
        out_f(&o, pass ? "有的导出:" : "\n没有的导出:");
        for (size_t i = 0; i < sizeof kExports / sizeof *kExports; i++)
            if ((self && dlsym(self, kExports[i])) == pass) out_f(&o, " %s", kExports[i]);
    }
    if (self) dlclose(self);
    out_f(&o, "\n授权: 这里没有授权程序，授权闸一律拒绝。");
    return 1;
}

/* Slot names of AcHostVtbl in table order, for naming a null slot. */
static const char* const kSlots[] = {
    "Tolerance", "GetSelection", "BeginEdit", "EndEdit", "PlaceCopy", "DrawFrame", "DrawLabel",
    "Erase", "Select", "Prompt", "Alert", "MainWindow", "PumpMessages", "PickChain", "AskReal",
    "AskPoint", "EnsureLayer", "DrawPolyline", "DrawSegment", "DrawTextOn", "GetDims",
    "GetCircles", "SetDimText", "SetDimTextPos", "SetDimLinePos", "SetDimScale",
    "SetDimLinearFactor", "CreateDim", "CreateLeader", "AskString", "ScaleEntities",
    "DimStyleScale", "SetDimStyleScale", "SetDimLayer", "GetTexts", "GetGroups", "GetTextGeoms",
    "GetLayerNames", "GetCurveSegs", "SetEntityLayer", "SetLayerColor", "GetCurrentLayer",
    "PickEntityLayer", "GetEnts", "EditEnt", "CreateEnt", "BreakCurve", "SampleCurve", "AskColor",
    "AskKeyword", "AskPointFrom", "FixFonts", "SplitCurveAt", "IntersectPts", "OffsetCurve",
    "ExplodeEnt", "DissolveGroups", "TransformEnts", "StretchEnts", "EditLayers", "ZoomTo",
    "SetVarInt", "GetDocPath", "MakeBlock", "SetAttribs", "ExportFile", "InsertFile", "ScaleXY",
    "PlotJob", "ListPlotNames", "RegionOutline", "OpenDrawing", "CloseDrawing",
};
_Static_assert(sizeof kSlots / sizeof *kSlots == (sizeof(AcHostVtbl) - offsetof(AcHostVtbl, Tolerance)) / sizeof(void*),
               "one name per slot");

ACEXPORT int AcuteCad_SelfTestHost(const AcHostVtbl* host, void* ctx, char16_t* buf, int cap)
{
    Out o = { buf, cap, 0 };
    int bad = 0;
    if (!host) { out_f(&o, "× 没拿到函数表（NULL）"); return 1; }
    int sizeOk = host->size == sizeof(AcHostVtbl);
    bad += !sizeOk;
    out_f(&o, "%s 表大小 size = %u，本核心的 AcHostVtbl 是 %d 字节\n", sizeOk ? "√" : "×", host->size, (int)sizeof(AcHostVtbl));
    if (!sizeOk) { out_f(&o, "  （布局对不上，后面的槽不再读）"); return bad; }
    bad += host->abiVersion != ABI_VERSION;
    out_f(&o, "%s abiVersion = %u，本核心要 %d\n", host->abiVersion == ABI_VERSION ? "√" : "×", host->abiVersion, ABI_VERSION);

    void* const* slot = (void* const*)((const char*)host + offsetof(AcHostVtbl, Tolerance));
    int n = (int)(sizeof kSlots / sizeof *kSlots), nulls = 0;
    for (int i = 0; i < n; i++)
        if (!slot[i]) { nulls++; out_f(&o, "× 函数槽 %s 为空\n", kSlots[i]); }
    bad += nulls;
    if (!nulls) out_f(&o, "√ %d 个函数槽都不为空\n", n);

    if (host->Tolerance) {
        double t = host->Tolerance(ctx);
        int ok = isfinite(t) && t > 0;
        bad += !ok;
        out_f(&o, "%s Tolerance() = %g\n", ok ? "√" : "×", t);
    }
    if (host->DimStyleScale) {
        double s = host->DimStyleScale(ctx);
        int ok = s > 0;
        bad += !ok;
        out_f(&o, "%s DimStyleScale() = %g\n", ok ? "√" : "×", s);
    }
    if (host->GetCurrentLayer) {
        char16_t name[256] = { 0 };
        int ok = host->GetCurrentLayer(ctx, name, 256) != 0 && name[0] != 0;
        bad += !ok;
        out_f(&o, "%s GetCurrentLayer = ", ok ? "√" : "×");
        if (ok) out_u16(&o, name); else out_f(&o, "（没给图层名）");
        out_f(&o, "\n");
    }
    if (o.len > 0 && o.buf[o.len - 1] == '\n') o.buf[--o.len] = 0;
    return bad;
}

/* The tools of the palette and the dimension commands: the hundreds of the tool number name the
   family, whose file does the work through the host table. */
ACEXPORT int AcuteCad_RunDimTool(const AcHostVtbl* host, void* ctx, int tool, AcDimResult* result)
{
    Out o = { result->msg, 1024, 0 };
    int ok = -1;
    switch (tool / 100) {
    case 1: case 2: case 3: case 10: ok = dim_tools(host, ctx, tool, &o); break;
    case 4: case 5: ok = text_tools(host, ctx, tool, &o); break;
    case 6: case 7: case 8: case 9: ok = layer_tools(host, ctx, tool, &o); break;
    case 11: case 12: case 13: case 14: ok = part_tools(host, ctx, tool, &o); break;
    }
    if (ok < 0) out_f(&o, "替身内核没有工具 %d。", tool);
    result->ok = ok > 0;
    return result->ok;
}
