/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the layer, selection, system and sheet-metal
 * tools (tool numbers 601-605, 701-703, 801-802, 901-909), through the host table. Each tool
 * number takes the plainest behaviour that its palette label names.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "acute_core.h"

/* GetEnts query flags, EditEnt masks and EditLayers masks, as the plug-in reads them (Dim32.cs). */
enum { kQPrompt = 1, kQAll = 2, kQCrossing = 256 };
enum { kEdColor = 1, kEdGeom = 32 };
enum { kLyCreate = 1, kLyColor = 2, kLyOn = 8, kLyThaw = 16, kLyCurrent = 32, kLyOthers = 64 };
/* AcEntIn.kind of the entities these tools tell apart. */
enum { kKindCircle = 3, kKindText = 9, kKindMText = 10 };

/* One entity as GetEnts reported it, copied: the host frees its strings and segments after the call. */
typedef struct Ent { char16_t* layer; int kind, closed, nSegs; AcBox box; AcChainSeg* segs; } Ent;
/* The entities of one query; hs holds their handles, ready for the table's handle arrays. */
typedef struct Ents { Handles hs; Ent* v; int cap; } Ents;

static void add_ent(void* self, const AcEntIn* e)
{
    Ents* l = self;
    if (l->hs.n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sizeof *l->v); }
    Ent* x = &l->v[l->hs.n];
    x->layer = dup16(e->layer);
    x->kind = e->kind; x->closed = e->closed; x->nSegs = e->segs ? e->nSegs : 0; x->box = e->box;
    x->segs = malloc((x->nSegs + 1) * sizeof *x->segs);
    if (x->nSegs) memcpy(x->segs, e->segs, x->nSegs * sizeof *x->segs);
    hs_add(&l->hs, e->handle);
}

static void ents_free(Ents* l)
{
    for (int i = 0; i < l->hs.n; i++) { free(l->v[i].layer); free(l->v[i].segs); }
    free(l->v);
    hs_free(&l->hs);
    l->v = NULL; l->cap = 0;
}

static int same16(const char16_t* a, const char16_t* b)
{
    for (;; a++, b++) {
        char16_t x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

static int get_ents(const AcHostVtbl* h, void* ctx, int flags, const char* prompt, const char16_t* types,
                    const char16_t* layers, const AcPt* pts, int nPts, Ents* l)
{
    AcEntQuery q = { sizeof q, flags, W(prompt), types, layers, NULL, pts, nPts, { 0 } };
    AcEntSink s = { l, add_ent, NULL };
    return h->GetEnts(ctx, &q, &s);
}

/* The objects the user selected (or selected before the command), of the given DXF types. */
static int pick(const AcHostVtbl* h, void* ctx, Out* o, const char* label, const char* prompt, const char* types, Ents* l)
{
    if (get_ents(h, ctx, kQPrompt, prompt, W(types), NULL, NULL, 0, l) && l->hs.n > 0) return 1;
    out_f(o, types ? "%s：没选到 %s 对象。" : "%s：没选到对象。", label, types);
    ents_free(l);
    return 0;
}

static const char* aci_name(int aci)
{
    static const char* const names[] = { "BYBLOCK", "red", "yellow", "green", "cyan", "blue", "magenta", "white" };
    static char num[16];
    if (aci == 256) return "BYLAYER";
    if (aci >= 0 && aci <= 7) return names[aci];
    snprintf(num, sizeof num, "%d", aci);
    return num;
}

/* The union of the entities' boxes; valid 0 when none has one. */
static AcBox box_of(const Ents* l)
{
    AcBox b = { 0 };
    for (int i = 0; i < l->hs.n; i++) box_add(&b, l->v[i].box);
    return b;
}

/* Signed area of a closed chain: the polygon of its ends plus the circular segment of each bulge. */
static double area_of(const AcChainSeg* s, int n)
{
    double a = 0;
    for (int i = 0; i < n; i++) {
        a += (s[i].a.x * s[i].b.y - s[i].b.x * s[i].a.y) / 2;
        if (s[i].bulge == 0) continue;
        double c = hypot(s[i].b.x - s[i].a.x, s[i].b.y - s[i].a.y), th = 4 * atan(s[i].bulge);
        double r = c / (2 * sin(fabs(th) / 2));
        a += r * r / 2 * (th - sin(th));
    }
    return a;
}

/* ---- 601 改颜色 ---- */
static int change_color(const AcHostVtbl* h, void* ctx, Out* o)
{
    int aci = 1;
    if (!h->AskColor(ctx, aci, &aci)) { out_f(o, "改颜色：没选颜色，已取消。"); return 0; }
    Ents l = { 0 };
    if (!pick(h, ctx, o, "改颜色", "选择要改颜色的对象", NULL, &l)) return 0;
    int done = 0;
    for (int i = 0; i < l.hs.n; i++) {
        AcEntEdit e = { sizeof e, l.hs.v[i], kEdColor, aci };
        char16_t nh[64];
        done += h->EditEnt(ctx, &e, nh, 64) != 0;
    }
    out_f(o, "改颜色：%d 个对象改成 %s。", done, aci_name(aci));
    if (done < l.hs.n) out_f(o, "有 %d 个在锁定图层上，没改。", l.hs.n - done);
    ents_free(&l);
    return done > 0;
}

/* ---- 602 快速建层 ---- */
static int make_layer(const AcHostVtbl* h, void* ctx, Out* o)
{
    char16_t name[256] = { 0 }, cur[256] = { 0 };
    int aci = 7;
    if (!h->AskString(ctx, W("新图层名"), W(""), name, 256) || !name[0]) { out_f(o, "快速建层：没给图层名，已取消。"); return 0; }
    if (!h->AskColor(ctx, aci, &aci)) { out_f(o, "快速建层：没选颜色，已取消。"); return 0; }
    if (aci < 1 || aci > 255) { out_f(o, "快速建层：图层颜色要用 1–255 号色，%s 不行。", aci_name(aci)); return 0; }
    const char16_t* names[1] = { name };
    AcLayerEdit e = { sizeof e, kLyCreate | kLyColor | kLyOn | kLyThaw | kLyCurrent, aci, NULL, 1 };
    if (!h->EditLayers(ctx, names, 1, &e)) {
        out_f(o, "快速建层：建不了图层「%s」（名字里不能有 < > / \\ \" : ; ? * | , = `）。", U8(name));
        return 0;
    }
    h->GetCurrentLayer(ctx, cur, 256);
    out_f(o, "快速建层：图层「%s」颜色 %s，当前层是「%s」。", U8(name), aci_name(aci), U8(cur));
    return 1;
}

/* ---- 603 改到0层, 908 切割打标层, 909 折弯线打标: the selection to a layer, colour by layer ---- */
static int move_to(const AcHostVtbl* h, void* ctx, Handles* hs, const char* layer, int aci)
{
    if (hs->n == 0) return 0;
    if (aci) { h->EnsureLayer(ctx, W(layer), aci); h->SetLayerColor(ctx, W(layer), aci); }
    return h->SetEntityLayer(ctx, HV(*hs), hs->n, W(layer), 1);
}

/* Texts go to textLayer when one is given, everything else to layer; a layer with a colour is
   made (or recoloured) first. */
static int to_layers(const AcHostVtbl* h, void* ctx, Out* o, const char* label, const char* prompt, const char* types,
                     const char* layer, int aci, const char* textLayer, int textAci)
{
    Ents l = { 0 };
    if (!pick(h, ctx, o, label, prompt, types, &l)) return 0;
    Handles a = { 0 }, t = { 0 };
    for (int i = 0; i < l.hs.n; i++) {
        int text = l.v[i].kind == kKindText || l.v[i].kind == kKindMText;
        hs_add(textLayer && text ? &t : &a, l.hs.v[i]);
    }
    int na = move_to(h, ctx, &a, layer, aci), nt = textLayer ? move_to(h, ctx, &t, textLayer, textAci) : 0;
    out_f(o, "%s：%d 个对象改到「%s」层", label, na, layer);
    if (aci) out_f(o, "（%s）", aci_name(aci));
    if (textLayer) out_f(o, "，%d 个文字改到「%s」层（%s）", nt, textLayer, aci_name(textAci));
    out_f(o, "，颜色随层。");
    if (na + nt < l.hs.n) out_f(o, "有 %d 个在锁定图层上，没改。", l.hs.n - na - nt);
    ents_free(&l); hs_free(&a); hs_free(&t);
    return na + nt > 0;
}

/* ---- 604 图层隔离 ---- */
static int isolate_layers(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!pick(h, ctx, o, "图层隔离", "选择要留下的图层上的对象", NULL, &l)) return 0;
    Handles keep = { 0 };
    for (int i = 0; i < l.hs.n; i++) {
        int seen = 0;
        for (int k = 0; k < keep.n && !seen; k++) seen = same16(keep.v[k], l.v[i].layer);
        if (!seen) hs_add(&keep, l.v[i].layer);
    }
    AcLayerEdit on = { sizeof on, kLyOn | kLyThaw | kLyCurrent, 0, NULL, 1 };
    AcLayerEdit off = { sizeof off, kLyOthers | kLyOn, 0, NULL, 0 };
    h->EditLayers(ctx, HV(keep), keep.n, &on);
    int n = h->EditLayers(ctx, HV(keep), keep.n, &off);
    out_f(o, "图层隔离：留下");
    for (int k = 0; k < keep.n; k++) out_f(o, "%s「%s」", k ? "、" : "", U8(keep.v[k]));
    out_f(o, "，其余 %d 个图层已关闭，当前层是「%s」。", n, U8(keep.v[0]));
    ents_free(&l); hs_free(&keep);
    return 1;
}

/* ---- 605 打开全部图层 ---- */
static int all_layers_on(const AcHostVtbl* h, void* ctx, Out* o)
{
    Handles names = { 0 };
    AcNameSink s = { &names, hs_sink };
    if (!h->GetLayerNames(ctx, &s) || names.n == 0) { out_f(o, "打开全部图层：读不到图层表。"); hs_free(&names); return 0; }
    AcLayerEdit on = { sizeof on, kLyOn | kLyThaw, 0, NULL, 1 };
    int n = h->EditLayers(ctx, HV(names), names.n, &on);
    out_f(o, "打开全部图层：%d 个图层都已打开、解冻。", n);
    hs_free(&names);
    return n > 0;
}

/* ---- 701 快速选择 ---- */
static int quick_select(const AcHostVtbl* h, void* ctx, Out* o)
{
    char16_t layer[256] = { 0 };
    if (!h->PickEntityLayer(ctx, W("点选一个对象，选出它那一层上的全部对象"), layer, 256)) {
        out_f(o, "快速选择：没点到对象，已取消。");
        return 0;
    }
    Ents l = { 0 };
    get_ents(h, ctx, kQAll, "", NULL, layer, NULL, 0, &l);
    if (l.hs.n) h->Select(ctx, HV(l.hs), l.hs.n);
    out_f(o, "快速选择：图层「%s」上选中 %d 个对象。", U8(layer), l.hs.n);
    ents_free(&l);
    return 1;
}

/* 702 and 703 erase what they found. */
static int erase_found(const AcHostVtbl* h, void* ctx, Out* o, const char* label, Handles* hs, const char* what)
{
    if (!h->Erase(ctx, HV(*hs), hs->n)) { out_f(o, "%s：%d 个%s一个也没删掉。", label, hs->n, what); return 0; }
    out_f(o, "%s：删掉 %d 个%s。", label, hs->n, what);
    return 1;
}

/* ---- 702 按类型删除 ---- */
static int delete_by_type(const AcHostVtbl* h, void* ctx, Out* o)
{
    char16_t type[64] = { 0 };
    if (!h->AskString(ctx, W("要删除的对象类型（DXF 名，可用 * ?）"), W("CIRCLE"), type, 64) || !type[0]) {
        out_f(o, "按类型删除：没给类型，已取消。");
        return 0;
    }
    Ents l = { 0 };
    get_ents(h, ctx, kQAll, "", type, NULL, NULL, 0, &l);
    int ok = 0;
    char what[96];
    snprintf(what, sizeof what, " %s", U8(type));
    if (l.hs.n == 0) out_f(o, "按类型删除：图上没有 %s 类型的对象。", U8(type));
    else ok = erase_found(h, ctx, o, "按类型删除", &l.hs, what);
    ents_free(&l);
    return ok;
}

/* ---- 703 区域内删除 ---- */
static int delete_inside(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcPt c[2];
    if (!h->AskPoint(ctx, W("框的第一个角点"), &c[0]) || !h->AskPoint(ctx, W("框的对角点"), &c[1])) {
        out_f(o, "区域内删除：没给框，已取消。");
        return 0;
    }
    double x0 = fmin(c[0].x, c[1].x), x1 = fmax(c[0].x, c[1].x), y0 = fmin(c[0].y, c[1].y), y1 = fmax(c[0].y, c[1].y);
    Ents l = { 0 };
    get_ents(h, ctx, kQCrossing, "", NULL, NULL, c, 2, &l);
    Handles in = { 0 };
    for (int i = 0; i < l.hs.n; i++) {
        const AcBox* b = &l.v[i].box;
        if (b->valid && b->minx >= x0 && b->maxx <= x1 && b->miny >= y0 && b->maxy <= y1) hs_add(&in, l.hs.v[i]);
    }
    int ok = 0;
    if (in.n == 0) out_f(o, "区域内删除：框里没有整个落在框内的对象。");
    else ok = erase_found(h, ctx, o, "区域内删除", &in, "框内的对象");
    if (l.hs.n > in.n) out_f(o, "压在框线上的 %d 个没删。", l.hs.n - in.n);
    ents_free(&l); hs_free(&in);
    return ok;
}

/* ---- 801 捕捉全开 ---- */
static int all_snaps_on(const AcHostVtbl* h, void* ctx, Out* o)
{
    static const struct { int bit; const char* name; } snaps[] = {
        { 1, "端点" }, { 2, "中点" }, { 4, "圆心" }, { 8, "节点" }, { 16, "象限点" }, { 32, "交点" },
        { 64, "插入点" }, { 128, "垂足" }, { 256, "切点" }, { 512, "最近点" }, { 2048, "外观交点" },
        { 4096, "延长线" }, { 8192, "平行线" },
    };
    int n = (int)(sizeof snaps / sizeof *snaps), v = 0;
    for (int i = 0; i < n; i++) v |= snaps[i].bit;
    if (!h->SetVarInt(ctx, W("OSMODE"), v)) { out_f(o, "捕捉全开：设不了 OSMODE。"); return 0; }
    out_f(o, "捕捉全开：OSMODE = %d，", v);
    for (int i = 0; i < n; i++) out_f(o, "%s%s", i ? "、" : "", snaps[i].name);
    out_f(o, " %d 种捕捉都已打开。", n);
    return 1;
}

/* ---- 802 打开图纸文件夹: the real core opens the folder in the file manager; this one names it. ---- */
static int drawing_folder(const AcHostVtbl* h, void* ctx, Out* o)
{
    char16_t path[1024] = { 0 };
    if (!h->GetDocPath(ctx, path, 1024) || !path[0]) { out_f(o, "打开图纸文件夹：这张图纸还没存过盘，没有文件夹。"); return 0; }
    int cut = -1;
    for (int i = 0; path[i]; i++) if (path[i] == '/' || path[i] == '\\') cut = i;
    if (cut == 0) cut = 1;
    if (cut > 0) path[cut] = 0;
    out_f(o, "图纸文件夹：%s（替身内核只报出文件夹，不打开文件管理器）", U8(path));
    return 1;
}

/* ---- 901 开角: a square notch of the asked size in each convex straight corner of closed outlines ---- */
static int notch_outline(const AcHostVtbl* h, void* ctx, const Ent* e, const char16_t* handle, double s)
{
    int n = e->nSegs, m = 0, cuts = 0;
    const AcChainSeg* g = e->segs;
    double turn = area_of(g, n) > 0 ? 1 : -1;
    AcPt* p = malloc(3 * n * sizeof *p);
    double* bu = malloc(3 * n * sizeof *bu);
    for (int i = 0; i < n; i++) {
        const AcChainSeg *in = &g[(i + n - 1) % n], *out = &g[i];
        double li = hypot(in->b.x - in->a.x, in->b.y - in->a.y), lo = hypot(out->b.x - out->a.x, out->b.y - out->a.y);
        AcPt c = out->a, u = { (in->b.x - in->a.x) / li, (in->b.y - in->a.y) / li }, v = { (out->b.x - c.x) / lo, (out->b.y - c.y) / lo };
        if (in->bulge != 0 || out->bulge != 0 || li <= 2 * s || lo <= 2 * s || (u.x * v.y - u.y * v.x) * turn <= 1e-9) {
            p[m] = c; bu[m++] = out->bulge;
            continue;
        }
        p[m] = (AcPt){ c.x - s * u.x, c.y - s * u.y }; bu[m++] = 0;
        p[m] = (AcPt){ c.x - s * u.x + s * v.x, c.y - s * u.y + s * v.y }; bu[m++] = 0;
        p[m] = (AcPt){ c.x + s * v.x, c.y + s * v.y }; bu[m++] = 0;
        cuts++;
    }
    if (cuts) {
        AcChainSeg* ns = malloc(m * sizeof *ns);
        for (int k = 0; k < m; k++) ns[k] = (AcChainSeg){ p[k], p[(k + 1) % m], bu[k] };
        AcEntEdit ed = { sizeof ed, handle, kEdGeom };
        ed.segs = ns; ed.nSegs = m; ed.closed = 1;
        char16_t nh[64];
        if (!h->EditEnt(ctx, &ed, nh, 64)) cuts = 0;
        free(ns);
    }
    free(p); free(bu);
    return cuts;
}

static int notches(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!pick(h, ctx, o, "开角", "选择要开角的封闭轮廓", "LWPOLYLINE", &l)) return 0;
    double s = 5;
    int outlines = 0, corners = 0;
    if (!h->AskReal(ctx, W("开角尺寸"), s, &s)) out_f(o, "开角：已取消。");
    else if (!(s > 0)) out_f(o, "开角：开角尺寸要大于 0。");
    else {
        for (int i = 0; i < l.hs.n; i++) {
            if (!l.v[i].closed || l.v[i].nSegs < 3) continue;
            outlines++;
            corners += notch_outline(h, ctx, &l.v[i], l.hs.v[i], s);
        }
        if (!outlines) out_f(o, "开角：选中的对象里没有封闭多段线轮廓。");
        else out_f(o, "开角：%d 个轮廓开了 %d 个角，每个 %g×%g。", outlines, corners, s, s);
    }
    ents_free(&l);
    return corners > 0;
}

/* ---- 902 打孔: a grid of holes at the asked pitch, one pitch in from the outline's box, wholly inside it ---- */
static int holes(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!pick(h, ctx, o, "打孔", "选择要打孔的封闭轮廓", "LWPOLYLINE", &l)) return 0;
    double d = 5, pitch = 20;
    int outlines = 0, made = 0;
    if (!h->AskReal(ctx, W("孔径"), d, &d) || !h->AskReal(ctx, W("孔距"), pitch, &pitch)) out_f(o, "打孔：已取消。");
    else if (!(d > 0) || !(pitch > d)) out_f(o, "打孔：孔径要大于 0，孔距要大于孔径。");
    else {
        for (int i = 0; i < l.hs.n; i++) {
            const Ent* e = &l.v[i];
            if (!e->closed || e->nSegs < 3 || !e->box.valid) continue;
            outlines++;
            int nx = (int)floor((e->box.maxx - e->box.minx - 2 * pitch) / pitch + 1e-9) + 1;
            int ny = (int)floor((e->box.maxy - e->box.miny - 2 * pitch) / pitch + 1e-9) + 1;
            double cx = (e->box.minx + e->box.maxx) / 2, cy = (e->box.miny + e->box.maxy) / 2;
            for (int ix = 0; ix < nx; ix++)
                for (int iy = 0; iy < ny; iy++) {
                    AcEntNew c = { sizeof c, 3 };
                    c.color = -1; c.match = l.hs.v[i]; c.radius = d / 2;
                    c.center = (AcPt){ cx + (ix - (nx - 1) / 2.0) * pitch, cy + (iy - (ny - 1) / 2.0) * pitch };
                    char16_t nh[64];
                    if (inside_segs(e->segs, e->nSegs, c.center, c.radius)) made += h->CreateEnt(ctx, &c, nh, 64) != 0;
                }
        }
        if (!outlines) out_f(o, "打孔：选中的对象里没有封闭多段线轮廓。");
        else if (!made) out_f(o, "打孔：轮廓太小，孔距 %g 放不下孔。", pitch);
        else out_f(o, "打孔：%d 个轮廓里打了 %d 个 Φ%g 孔，孔距 %g。", outlines, made, d, pitch);
    }
    ents_free(&l);
    return made > 0;
}

/* ---- 903 冲孔率: the closed curves inside the largest one (their segments' ends and middles), over its area ---- */
static int perforation(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!pick(h, ctx, o, "冲孔率", "选择板料轮廓和上面的孔", NULL, &l)) return 0;
    int big = -1, n = 0;
    double plate = 0, cut = 0;
    for (int i = 0; i < l.hs.n; i++) {
        double a = l.v[i].closed ? fabs(area_of(l.v[i].segs, l.v[i].nSegs)) : 0;
        if (a > plate) { plate = a; big = i; }
    }
    for (int i = 0; big >= 0 && i < l.hs.n; i++) {
        const Ent *e = &l.v[i], *p = &l.v[big];
        int in = i != big && e->closed;
        for (int k = 0; in && k < e->nSegs; k++) {
            const AcChainSeg* g = &e->segs[k];
            AcPt mid = { (g->a.x + g->b.x + g->bulge * (g->b.y - g->a.y)) / 2, (g->a.y + g->b.y - g->bulge * (g->b.x - g->a.x)) / 2 };
            in = inside_segs(p->segs, p->nSegs, g->a, 0) && inside_segs(p->segs, p->nSegs, mid, 0);
        }
        if (!in) continue;
        cut += fabs(area_of(e->segs, e->nSegs));
        n++;
    }
    if (big < 0) out_f(o, "冲孔率：选中的对象里没有封闭轮廓。");
    else out_f(o, "冲孔率：%d 个孔共 %.2f，板面积 %.2f，冲孔率 %.2f%%。", n, cut, plate, 100 * cut / plate);
    ents_free(&l);
    return big >= 0;
}

/* ---- 904 方向标注: a wide-headed arrow between two points, the asked text along it ---- */
static int grain_arrow(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcPt a, b;
    char16_t text[128] = { 0 };
    if (!h->AskPoint(ctx, W("方向箭头起点"), &a) || h->AskPointFrom(ctx, W("箭头终点"), &a, &b) != 1
        || !h->AskString(ctx, W("标注文字"), W("纹理方向"), text, 128)) {
        out_f(o, "方向标注：已取消。");
        return 0;
    }
    double len = hypot(b.x - a.x, b.y - a.y), ang = atan2(b.y - a.y, b.x - a.x);
    if (len == 0) { out_f(o, "方向标注：起点和终点是同一个点。"); return 0; }
    double head = len / 5, th = len / 10;
    AcPt base = { b.x - (b.x - a.x) / len * head, b.y - (b.y - a.y) / len * head };
    AcChainSeg segs[2] = { { a, base, 0 }, { base, b, 0 } };
    double w0[2] = { 0, th }, w1[2] = { 0, 0 };
    AcEntNew arrow = { sizeof arrow, 1 };
    arrow.color = -1; arrow.segs = segs; arrow.nSegs = 2; arrow.startWidths = w0; arrow.endWidths = w1;
    double rot = ang > M_PI / 2 + 1e-9 ? ang - M_PI : ang <= -M_PI / 2 ? ang + M_PI : ang;
    AcEntNew t = { sizeof t, 2 };
    t.color = -1; t.height = th; t.rotation = rot; t.text = text; t.align = 1;
    t.at = (AcPt){ (a.x + b.x) / 2 - sin(rot) * th / 2, (a.y + b.y) / 2 + cos(rot) * th / 2 };
    char16_t nh[64];
    if (!h->CreateEnt(ctx, &arrow, nh, 64) || !h->CreateEnt(ctx, &t, nh, 64)) { out_f(o, "方向标注：画不上箭头。"); return 0; }
    out_f(o, "方向标注：箭头长 %g，方向 %g°，标注「%s」。", len, ang * 180 / M_PI, U8(text));
    return 1;
}

/* 905 and 906: the selected part's box, and where its note goes (Enter takes the default place). */
static int part_note_at(const AcHostVtbl* h, void* ctx, Out* o, const char* label, const char* what,
                        const char* ask, AcBox* box, AcPt* at, int below)
{
    Ents l = { 0 };
    char prompt[160];
    snprintf(prompt, sizeof prompt, "选择要%s的零件", what);
    if (!pick(h, ctx, o, label, prompt, NULL, &l)) return 0;
    *box = box_of(&l);
    ents_free(&l);
    if (!box->valid) { out_f(o, "%s：选中的对象量不出大小。", label); return 0; }
    double th = fmin(box->maxx - box->minx, box->maxy - box->miny) / 10;
    AcPt c = { (box->minx + box->maxx) / 2, (box->miny + box->maxy) / 2 };
    int r = h->AskPointFrom(ctx, W(ask), &c, at);
    if (r == 0) { out_f(o, "%s：已取消。", label); return 0; }
    if (r == 2) *at = below ? (AcPt){ c.x, box->miny - 2 * th } : (AcPt){ box->maxx + th, box->maxy + th };
    return 1;
}

/* ---- 905 喷涂面: a leader from the part's middle with the coated-side note, on layer 喷涂 ---- */
static int coated_side(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcBox b;
    AcPt at;
    if (!part_note_at(h, ctx, o, "喷涂面", "标喷涂面", "标记引到哪里（回车放在零件右上）", &b, &at, 0)) return 0;
    double th = fmin(b.maxx - b.minx, b.maxy - b.miny) / 10;
    AcPt pts[2] = { { (b.minx + b.maxx) / 2, (b.miny + b.maxy) / 2 }, at };
    char16_t nh[64];
    if (!h->CreateLeader(ctx, pts, 2, W("喷涂面"), th, W("喷涂"), nh, 64)) { out_f(o, "喷涂面：引线没画上。"); return 0; }
    out_f(o, "喷涂面：从零件中间 (%g,%g) 引出「喷涂面」到 (%g,%g)，在「喷涂」层。", pts[0].x, pts[0].y, at.x, at.y);
    return 1;
}

/* ---- 906 材料尺寸: the part's length × width as a text ---- */
static int blank_size(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcBox b;
    AcPt at;
    if (!part_note_at(h, ctx, o, "材料尺寸", "标材料尺寸", "文字位置（回车放在零件下方）", &b, &at, 1)) return 0;
    double w = b.maxx - b.minx, ht = b.maxy - b.miny;
    char text[96];
    snprintf(text, sizeof text, "%g×%g", fmax(w, ht), fmin(w, ht));
    AcEntNew t = { sizeof t, 2 };
    t.color = -1; t.height = fmin(w, ht) / 10; t.text = W(text); t.at = at; t.align = 1;
    char16_t nh[64];
    if (!h->CreateEnt(ctx, &t, nh, 64)) { out_f(o, "材料尺寸：文字没写上。"); return 0; }
    out_f(o, "材料尺寸：%s，写在 (%g,%g)。", text, at.x, at.y);
    return 1;
}

/* ---- 907 批量矩形: "300x200, 150x100" side by side from the asked corner, 10 apart ---- */
static int batch_rects(const AcHostVtbl* h, void* ctx, Out* o)
{
    char16_t ans[256] = { 0 };
    AcPt at;
    if (!h->AskString(ctx, W("矩形尺寸（长x宽，多个用逗号隔开）"), W("300x200"), ans, 256)) { out_f(o, "批量矩形：已取消。"); return 0; }
    double wh[32][2];
    int n = 0;
    char spec[1024];
    snprintf(spec, sizeof spec, "%s", U8(ans));
    for (char* p = spec; *p && n < 32; ) {
        while (*p == ' ' || *p == ',' || *p == ';' || !strncmp(p, "，", 3)) p += *p == ' ' || *p == ',' || *p == ';' ? 1 : 3;
        if (!*p) break;
        char* e;
        wh[n][0] = strtod(p, &e);
        int sep = *e == 'x' || *e == 'X' || *e == '*' ? 1 : !strncmp(e, "×", 2) ? 2 : 0;
        if (e == p || !sep) { out_f(o, "批量矩形：看不懂「%s」，尺寸要写成 长x宽，如 300x200。", p); return 0; }
        p = e + sep;
        wh[n][1] = strtod(p, &e);
        if (e == p || !(wh[n][0] > 0) || !(wh[n][1] > 0)) { out_f(o, "批量矩形：看不懂「%s」，长和宽要是正数。", spec); return 0; }
        p = e; n++;
    }
    if (!n) { out_f(o, "批量矩形：没给尺寸。"); return 0; }
    if (!h->AskPoint(ctx, W("第一个矩形的左下角"), &at)) { out_f(o, "批量矩形：已取消。"); return 0; }
    int made = 0;
    double x = at.x;
    for (int i = 0; i < n; i++) {
        AcPt pts[4] = { { x, at.y }, { x + wh[i][0], at.y }, { x + wh[i][0], at.y + wh[i][1] }, { x, at.y + wh[i][1] } };
        char16_t nh[64];
        made += h->DrawPolyline(ctx, pts, NULL, 4, 1, NULL, nh, 64) != 0;
        x += wh[i][0] + 10;
    }
    out_f(o, "批量矩形：从 (%g,%g) 起向右画了 %d 个矩形：", at.x, at.y, made);
    for (int i = 0; i < n; i++) out_f(o, "%s%g×%g", i ? "、" : "", wh[i][0], wh[i][1]);
    out_f(o, "，间隔 10。");
    return made > 0;
}

int layer_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    switch (tool) {
    case 601: return change_color(h, ctx, o);
    case 602: return make_layer(h, ctx, o);
    case 603: return to_layers(h, ctx, o, "改到0层", "选择要改到 0 层的对象", NULL, "0", 0, NULL, 0);
    case 604: return isolate_layers(h, ctx, o);
    case 605: return all_layers_on(h, ctx, o);
    case 701: return quick_select(h, ctx, o);
    case 702: return delete_by_type(h, ctx, o);
    case 703: return delete_inside(h, ctx, o);
    case 801: return all_snaps_on(h, ctx, o);
    case 802: return drawing_folder(h, ctx, o);
    case 901: return notches(h, ctx, o);
    case 902: return holes(h, ctx, o);
    case 903: return perforation(h, ctx, o);
    case 904: return grain_arrow(h, ctx, o);
    case 905: return coated_side(h, ctx, o);
    case 906: return blank_size(h, ctx, o);
    case 907: return batch_rects(h, ctx, o);
    case 908: return to_layers(h, ctx, o, "切割打标层", "选择切割轮廓和打标文字", NULL, "切割", 1, "打标", 2);
    case 909: return to_layers(h, ctx, o, "折弯线打标", "选择折弯线", "LINE", "折弯线", 3, NULL, 0);
    default: return -1;
    }
}
