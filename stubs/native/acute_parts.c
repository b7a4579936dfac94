/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the parts, drawings, pipe heater, custom
 * nesting and quotation tools (tool numbers 1101-1114, 1201-1204, 1301-1303, 1401), through the
 * host table. Each tool number takes the plainest behaviour that its palette label names:
 *   1101 block from selection   1102 a block of each part      1103 part block with NAME/QTY
 *   1104 part info (QTY, THICK)  1105 material (MATERIAL)       1106 parts in rows by material
 *   1107 each part block to a DXF file in the drawing's folder  1108 a list of the part blocks
 *   1109 a part inserted from a file   1110 copies of a part filling a closed boundary
 *   1111 regions numbered at their centres   1112 each part rotated about its centre
 *   1113 copies in rows and columns   1114 X and Y factors
 *   1201 a plot file per title-block frame   1202 the drawings of a folder inserted side by side
 *   1203 only the outer contour of each part left   1204 a PDF file per drawing of a folder
 *   1301 pipe heater outline with its dimensions   1302 parts and the quantities written beside
 *   them ("x3"), kept for 1303, which nests that many copies of each   1401 quotation
 */
#include <dirent.h>
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "acute_core.h"

/* GetEnts query flags, as the host reads them. */
#define Q_PROMPT 1
#define Q_ALL 2
#define Q_PICK 4
#define Q_BLOCKDEFS 16
#define Q_ATTRIBS 32
#define KIND_INSERT 12
#define KIND_ATTRIB 17
#define AT_ADD_MISSING 2
#define FE_DXF 1
#define FE_EXPLODE 2
#define PN_DEVICES 2

/* ---- entities from GetEnts ---------------------------------------------------------------- */

typedef struct Ent {
    char16_t *handle, *layer, *text, *block, *owner, *tag, *container;
    int kind;
    AcBox box;
    double length;
    AcPt insert;
} Ent;
typedef struct Ents { Ent* v; int n, cap; } Ents;

static void add_ent(void* self, const AcEntIn* e)
{
    Ents* l = self;
    if (l->n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sizeof *l->v); }
    l->v[l->n++] = (Ent){ dup16(e->handle), dup16(e->layer), dup16(e->text), dup16(e->blockName), dup16(e->ownerBlock),
                          dup16(e->attTag), dup16(e->container), e->kind, e->box, e->length, e->insert };
}

static void ents_free(Ents* l)
{
    for (int i = 0; i < l->n; i++) {
        Ent* e = &l->v[i];
        free(e->handle); free(e->layer); free(e->text); free(e->block); free(e->owner); free(e->tag); free(e->container);
    }
    free(l->v);
    *l = (Ents){ 0 };
}

/* GetEnts with the flags, a DXF type filter and a prompt; returns how many came. */
static int ents_get(const AcHostVtbl* h, void* ctx, int flags, const char* types, const char* prompt, Ents* l)
{
    AcEntQuery q = { sizeof q, flags, W(prompt), W(types), W(""), W(""), NULL, 0, { 0 } };
    AcEntSink s = { l, add_ent, NULL };
    if (!h->GetEnts(ctx, &q, &s)) return 0;
    return l->n;
}

static Ent* ent_of(Ents* l, const char16_t* handle)
{
    for (int i = 0; i < l->n; i++) if (l->v[i].kind != KIND_ATTRIB && eq16(l->v[i].handle, handle)) return &l->v[i];
    return NULL;
}

/* The entity of a handle as the drawing holds it now (all of the drawing read, no prompt). */
static int ent_now(const AcHostVtbl* h, void* ctx, const char16_t* handle, const char* types, Ent* out)
{
    Ents all = { 0 };
    ents_get(h, ctx, Q_ALL, types, "", &all);
    Ent* e = ent_of(&all, handle);
    if (e) *out = (Ent){ dup16(e->handle), dup16(e->layer), NULL, dup16(e->block), NULL, NULL, NULL, e->kind, e->box, e->length, e->insert };
    ents_free(&all);
    return e != NULL;
}

/* The value of an attribute of a reference (GetEnts with Q_ATTRIBS), or NULL. */
static const char16_t* att_of(const Ents* l, const char16_t* ref, const char* tag)
{
    for (int i = 0; i < l->n; i++)
        if (l->v[i].kind == KIND_ATTRIB && eq16(l->v[i].container, ref) && !strcmp(U8(l->v[i].tag), tag)) return l->v[i].text;
    return NULL;
}

/* Handles of the selected entities (attributes left out) and the box around them. */
static void handles_of(const Ents* l, Handles* hs, AcBox* box)
{
    *box = (AcBox){ 0 };
    for (int i = 0; i < l->n; i++)
        if (l->v[i].kind != KIND_ATTRIB) { hs_add(hs, l->v[i].handle); box_add(box, l->v[i].box); }
}

/* printf-style text appended to a report kept until its counts are known. */
static void cat(char* b, size_t cap, const char* fmt, ...)
{
    size_t k = strlen(b);
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(b + k, cap - k, fmt, ap);
    va_end(ap);
}

/* Sorted top row first, then left to right. */
static int by_place(const void* a, const void* b)
{
    const AcBox *p = a, *q = b;
    if (fabs(p->maxy - q->maxy) > 1e-6) return p->maxy < q->maxy ? 1 : -1;
    return p->minx < q->minx ? -1 : p->minx > q->minx;
}

/* ---- outlines from RegionOutline ---------------------------------------------------------- */

typedef struct Segs { AcChainSeg* v; int n, cap; } Segs;

static void add_seg(void* self, const AcChainSeg* s)
{
    Segs* l = self;
    if (l->n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sizeof *l->v); }
    l->v[l->n++] = *s;
}

static int outline_of(const AcHostVtbl* h, void* ctx, const Handles* hs, Segs* s)
{
    AcChainSink sink = { s, add_seg };
    return h->RegionOutline(ctx, HV(*hs), hs->n, &sink) > 0 && s->n > 0;
}

static int near_pt(AcPt a, AcPt b) { return fabs(a.x - b.x) < 1e-6 && fabs(a.y - b.y) < 1e-6; }

/* Orders the segments end to end into closed loops; loop k runs from starts[k] to starts[k+1]. */
static int loops_of(Segs* s, int* starts)
{
    int loops = 0;
    for (int i = 0; i < s->n; i++) {
        if (i == 0 || near_pt(s->v[i - 1].b, s->v[starts[loops - 1]].a)) starts[loops++] = i;
        if (near_pt(s->v[i].b, s->v[starts[loops - 1]].a)) continue;   /* this one closes the loop */
        for (int j = i + 1; j < s->n; j++) {
            AcChainSeg c = s->v[j];
            if (near_pt(c.b, s->v[i].b)) c = (AcChainSeg){ c.b, c.a, -c.bulge };
            if (!near_pt(c.a, s->v[i].b)) continue;
            s->v[j] = s->v[i + 1]; s->v[i + 1] = c;
            break;
        }
    }
    starts[loops] = s->n;
    return loops;
}

/* The signed area of a loop: the polygon of its ends and, for each bulge, its circular segment. */
static double loop_area(const AcChainSeg* v, int n)
{
    double a = 0;
    for (int i = 0; i < n; i++) {
        a += (v[i].a.x * v[i].b.y - v[i].b.x * v[i].a.y) / 2;
        if (v[i].bulge == 0) continue;
        double th = 4 * atan(v[i].bulge), c = hypot(v[i].b.x - v[i].a.x, v[i].b.y - v[i].a.y), r = c / (2 * sin(fabs(th) / 2));
        a += (th > 0 ? 1 : -1) * r * r / 2 * (fabs(th) - sin(fabs(th)));
    }
    return a;
}

/* The area inside the outline: the largest loop less the others (its holes). */
static double outline_area(Segs* s)
{
    int* starts = malloc((s->n + 1) * sizeof *starts);
    int loops = loops_of(s, starts);
    double big = 0, rest = 0;
    for (int k = 0; k < loops; k++) {
        double a = fabs(loop_area(s->v + starts[k], starts[k + 1] - starts[k]));
        if (a > big) { rest += big; big = a; } else rest += a;
    }
    free(starts);
    return big - rest;
}

/* The area of a part: its outline's less that of each closed curve within it (RegionOutline unites
   them all, a hole into the outer loop); -1 when the part forms no region. */
static double part_area(const AcHostVtbl* h, void* ctx, const Handles* hs)
{
    Segs s = { 0 };
    double a = outline_of(h, ctx, hs, &s) ? outline_area(&s) : -1;
    for (int k = 1; k < hs->n && a >= 0; k++) {
        Handles one = { &hs->v[k], 1, 1 };
        s.n = 0;
        if (outline_of(h, ctx, &one, &s)) a -= outline_area(&s);
    }
    free(s.v);
    return a;
}

/* ---- files and folders -------------------------------------------------------------------- */

/* The drawing's folder (UTF-8, no trailing slash); 0 for a drawing never saved. */
static int doc_folder(const AcHostVtbl* h, void* ctx, char* out, int cap, char* file, int fcap)
{
    char16_t p[512] = { 0 };
    if (!h->GetDocPath(ctx, p, 512) || !p[0]) return 0;
    snprintf(file, fcap, "%s", U8(p));
    snprintf(out, cap, "%s", file);
    char* cut = strrchr(out, '/');
    char* bs = strrchr(out, '\\');
    if (bs > cut) cut = bs;
    if (cut) *cut = 0;
    return 1;
}

static int by_name(const void* a, const void* b) { return strcmp(*(char* const*)a, *(char* const*)b); }

/* The .dxf and .dwg files of a folder, by name, leaving out skip; returns their count. */
static int drawings_in(const char* folder, const char* skip, char*** out)
{
    DIR* d = opendir(folder);
    int n = 0;
    *out = NULL;
    if (!d) return -1;
    for (struct dirent* e; (e = readdir(d)); ) {
        size_t len = strlen(e->d_name);
        const char* ext = len > 4 ? e->d_name + len - 4 : "";
        if (strcasecmp(ext, ".dxf") && strcasecmp(ext, ".dwg")) continue;
        char* p = malloc(strlen(folder) + len + 2);
        sprintf(p, "%s/%s", folder, e->d_name);
        if (skip && !strcmp(p, skip)) { free(p); continue; }
        *out = realloc(*out, (n + 1) * sizeof **out);
        (*out)[n++] = p;
    }
    closedir(d);
    qsort(*out, n, sizeof **out, by_name);
    return n;
}

static void names_free(char** v, int n)
{
    for (int i = 0; i < n; i++) free(v[i]);
    free(v);
}

static const char* base_name(const char* p)
{
    const char* s = strrchr(p, '/');
    return s ? s + 1 : p;
}

/* Asks for a folder, the drawing's own folder offered; 0 when cancelled. */
static int ask_folder(const AcHostVtbl* h, void* ctx, char* folder, int cap, char* self, int scap)
{
    char def[512] = "";
    self[0] = 0;
    doc_folder(h, ctx, def, sizeof def, self, scap);
    char16_t ans[512] = { 0 };
    if (!h->AskString(ctx, W("图纸文件夹"), W(def), ans, 512)) return 0;
    snprintf(folder, cap, "%s", U8(ans));
    size_t n = strlen(folder);
    while (n > 1 && (folder[n - 1] == '/' || folder[n - 1] == '\\')) folder[--n] = 0;
    if (folder[0] != '/' && def[0]) {   /* a relative folder is taken from the drawing's own */
        char t[1024];
        snprintf(t, sizeof t, "%s/%s", def, folder);
        snprintf(folder, cap, "%s", t);
    }
    return 1;
}

/* Names of the plot devices (ListPlotNames); the first whose name holds want, or else the first
   that is not "None", into dev. */
static int pick_device(const AcHostVtbl* h, void* ctx, const char* want, char* dev, int cap)
{
    Handles d = { 0 };
    AcHandleSink s = { &d, hs_sink };
    h->ListPlotNames(ctx, PN_DEVICES, &s);
    dev[0] = 0;
    for (int i = 0; i < d.n && want; i++) if (strstr(U8(d.v[i]), want)) { snprintf(dev, cap, "%s", U8(d.v[i])); break; }
    for (int i = 0; i < d.n && !dev[0]; i++) if (strcmp(U8(d.v[i]), "None")) snprintf(dev, cap, "%s", U8(d.v[i]));
    hs_free(&d);
    return dev[0] != 0;
}

/* Plots a window of model space to a file; the host's reason in why on failure. */
static int plot_box(const AcHostVtbl* h, void* ctx, AcBox box, const char* dev, const char* paper, const char* file, char16_t* why, int cap)
{
    char16_t d[256], p[128], f[512];
    memcpy(d, W(dev), sizeof d); memcpy(p, W(paper), sizeof p); memcpy(f, W(file), sizeof f);
    AcPlotJob j = { sizeof j, 0, box, W(""), W(""), d, p, 0, 0, 1, 1, 1, f, W(""), -1 };
    return h->PlotJob(ctx, &j, why, cap);
}

/* ---- 1101, 1103: a block of the selection ------------------------------------------------- */

static int make_block(const AcHostVtbl* h, void* ctx, int part, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT, "", part ? "选择做成零件块的图形" : "选择要建块的对象", &l)) { out_f(o, "没选中对象。"); return 0; }
    Handles hs = { 0 };
    AcBox box;
    handles_of(&l, &hs, &box);
    ents_free(&l);
    char16_t name[256] = { 0 }, qty[64] = { 0 };
    AcPt base = { box.minx, box.miny };
    int asked = h->AskString(ctx, W(part ? "零件名" : "块名"), W(part ? "PART" : "BLOCK"), name, 256)
             && (part ? h->AskString(ctx, W("数量"), W("1"), qty, 64) : h->AskPoint(ctx, W("基点"), &base));
    if (!asked) { hs_free(&hs); out_f(o, "已取消。"); return 0; }
    const char16_t* tags[2] = { u"NAME", u"QTY" };
    const char16_t* vals[2] = { name, qty };
    double ah = (box.maxy - box.miny) / 10;
    AcBlockMake rq = { sizeof rq, HV(hs), hs.n, name, base, 0, W(""), tags, vals, part ? 2 : 0, ah > 0 ? ah : 2.5,
                       { box.minx, box.miny - (ah > 0 ? ah : 2.5) * 1.5 }, W(""), 0 };
    char16_t ref[32] = { 0 };
    int ok = h->MakeBlock(ctx, &rq, ref, 32);
    Ent now = { 0 };
    if (!ok || !ent_now(h, ctx, ref, "INSERT", &now)) { out_f(o, "%d 个对象没做成块（锁定图层上的不动）。", hs.n); hs_free(&hs); return 0; }
    if (part) out_f(o, "零件块 %s：%d 个对象，属性 NAME=%s、QTY=%s，参照 %s。", U8(now.block), hs.n, U8(name), U8(qty), U8(ref));
    else out_f(o, "选中建块：%d 个对象做成块 %s，基点 (%.2f, %.2f)，参照 %s。", hs.n, U8(now.block), base.x, base.y, U8(ref));
    free(now.handle); free(now.layer); free(now.block);
    hs_free(&hs);
    return 1;
}

/* ---- 1102: a block of each part ---------------------------------------------------------- */

static int auto_blocks(const AcHostVtbl* h, void* ctx, Out* o)
{
    NestPart* p;
    AcBox all;
    int n = nest_collect(h, ctx, 0, &p, &all);
    if (n == 0) { out_f(o, "没选中零件。"); return 0; }
    char16_t prefix[128] = { 0 };
    if (!h->AskString(ctx, W("块名前缀"), W("零件"), prefix, 128)) { nest_free(p, n); out_f(o, "已取消。"); return 0; }
    Handles refs = { 0 };
    h->BeginEdit(ctx);
    for (int i = 0; i < n; i++) {
        char name[256];
        snprintf(name, sizeof name, "%s%d", U8(prefix), i + 1);
        AcBlockMake rq = { sizeof rq, HV(p[i].hs), p[i].hs.n, W(name), { p[i].box.minx, p[i].box.miny }, 0, W(""),
                           NULL, NULL, 0, 0, { 0, 0 }, W(""), 0 };
        char16_t ref[32] = { 0 };
        if (h->MakeBlock(ctx, &rq, ref, 32)) hs_add(&refs, ref);
    }
    h->EndEdit(ctx, refs.n > 0);
    Ents now = { 0 };
    ents_get(h, ctx, Q_ALL, "INSERT", "", &now);
    out_f(o, "自动成块：%d 个零件做成了 %d 个块：", n, refs.n);
    for (int i = 0; i < refs.n; i++) {
        Ent* e = ent_of(&now, refs.v[i]);
        out_f(o, "%s%s（参照 %s）", i ? "、" : "", e ? U8(e->block) : "?", U8(refs.v[i]));
    }
    out_f(o, "。");
    int ok = refs.n > 0;
    ents_free(&now); hs_free(&refs); nest_free(p, n);
    return ok;
}

/* ---- 1104, 1105: attributes of part blocks ------------------------------------------------ */

static int set_attribs(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT | Q_ATTRIBS, "INSERT", "选择零件块", &l)) { out_f(o, "没选中零件块。"); return 0; }
    const Ent* first = NULL;
    for (int i = 0; i < l.n && !first; i++) if (l.v[i].kind == KIND_INSERT) first = &l.v[i];
    char16_t v[2][128] = { { 0 } };
    const char16_t* tags[2] = { tool == 1104 ? u"QTY" : u"MATERIAL", u"THICK" };
    int n = tool == 1104 ? 2 : 1, asked;
    if (tool == 1104) {
        const char16_t* q = first ? att_of(&l, first->handle, "QTY") : NULL;
        const char16_t* t = first ? att_of(&l, first->handle, "THICK") : NULL;
        char dq[64], dt[64];
        snprintf(dq, sizeof dq, "%s", q ? U8(q) : "1");
        snprintf(dt, sizeof dt, "%s", t ? U8(t) : "1");
        asked = h->AskString(ctx, W("数量"), W(dq), v[0], 128) && h->AskString(ctx, W("板厚"), W(dt), v[1], 128);
    } else asked = h->AskKeyword(ctx, W("材质 [Q235/SUS304/AL5052/SPCC]"), W("Q235 SUS304 AL5052 SPCC"), W("Q235"), v[0], 128);
    if (!asked || !first) { ents_free(&l); out_f(o, first ? "已取消。" : "没选中零件块。"); return 0; }
    const char16_t* vals[2] = { v[0], v[1] };
    int done = 0, refs = 0;
    for (int i = 0; i < l.n; i++) {
        const Ent* e = &l.v[i];
        if (e->kind != KIND_INSERT) continue;
        refs++;
        double ht = (e->box.maxy - e->box.miny) / 10;
        AcAttribSet rq = { sizeof rq, e->handle, tags, vals, n, AT_ADD_MISSING, ht > 0 ? ht : 2.5, { e->box.minx, e->box.miny - 3 * ht }, W("") };
        done += h->SetAttribs(ctx, &rq) > 0;
    }
    ents_free(&l);
    if (!done) { out_f(o, "%d 个零件块一个也没设上。", refs); return 0; }
    if (tool == 1104) out_f(o, "零件信息：%d 个零件块设了 QTY=%s、THICK=%s。", done, U8(v[0]), U8(v[1]));
    else out_f(o, "材质库：%d 个零件块的材质设成 %s。", done, U8(v[0]));
    return 1;
}

/* ---- 1106: part blocks in rows by material ------------------------------------------------ */

static int sort_parts(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT | Q_ATTRIBS, "INSERT", "选择要分类的零件块", &l)) { out_f(o, "没选中零件块。"); return 0; }
    AcPt base;
    if (!h->AskPoint(ctx, W("分类摆放的起点"), &base)) { ents_free(&l); out_f(o, "已取消。"); return 0; }
    /* The class of a reference: its MATERIAL, or else its block's name. */
    int n = 0;
    const char16_t** cls = malloc(l.n * sizeof *cls);
    const Ent** refs = malloc(l.n * sizeof *refs);
    double tall = 0;
    for (int i = 0; i < l.n; i++) {
        if (l.v[i].kind != KIND_INSERT) continue;
        const char16_t* m = att_of(&l, l.v[i].handle, "MATERIAL");
        refs[n] = &l.v[i]; cls[n++] = m && m[0] ? m : l.v[i].block;
        if (l.v[i].box.maxy - l.v[i].box.miny > tall) tall = l.v[i].box.maxy - l.v[i].box.miny;
    }
    double gap = tall / 5, th = tall / 8, y = base.y;
    int kinds = 0, moved = 0;
    char* done = calloc(n, 1);
    h->BeginEdit(ctx);
    for (int i = 0; i < n; i++) {
        if (done[i]) continue;
        double x = base.x, rowH = 0;
        int count = 0;
        for (int j = i; j < n; j++) {
            if (done[j] || !eq16(cls[j], cls[i])) continue;
            AcBox b = refs[j]->box;
            if (b.maxy - b.miny > rowH) rowH = b.maxy - b.miny;
        }
        y -= rowH;
        for (int j = i; j < n; j++) {
            if (done[j] || !eq16(cls[j], cls[i])) continue;
            AcBox b = refs[j]->box;
            double m[6] = { 1, 0, 0, 1, x - b.minx, y - b.miny };
            moved += h->TransformEnts(ctx, (const char16_t* const*)&refs[j]->handle, 1, m);
            x += b.maxx - b.minx + gap;
            done[j] = 1; count++;
        }
        char t[256];
        snprintf(t, sizeof t, "%s：%d 件", U8(cls[i]), count);
        AcPt at = { base.x, y + rowH + th * 0.5 };
        char16_t hd[32];
        h->DrawTextOn(ctx, &at, th, W(t), W(""), hd, 32);
        out_f(o, "%s%s", kinds++ ? "、" : "零件分类：", t);
        y -= gap + th * 2;
    }
    h->EndEdit(ctx, moved > 0);
    out_f(o, "，%d 个零件块按材质排成 %d 行。", moved, kinds);
    free(done); free(cls); free(refs); ents_free(&l);
    return moved > 0;
}

/* ---- 1107: each part block to a DXF file ------------------------------------------------- */

static int export_parts(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT, "INSERT", "选择要导出的零件块", &l)) { out_f(o, "没选中零件块。"); return 0; }
    char folder[512], self[512];
    if (!doc_folder(h, ctx, folder, sizeof folder, self, sizeof self)) { ents_free(&l); out_f(o, "图纸还没存盘，不知道零件文件放哪个文件夹。"); return 0; }
    int files = 0, kinds = 0;
    char rep[2048] = "";
    for (int i = 0; i < l.n; i++) {
        Ent* e = &l.v[i];
        int seen = 0;
        for (int j = 0; j < i; j++) seen |= eq16(l.v[j].block, e->block);
        if (seen) continue;
        kinds++;
        char path[1024];
        snprintf(path, sizeof path, "%s/%s.dxf", folder, U8(e->block));
        char16_t why[256] = { 0 };
        const char16_t* hs[1] = { e->handle };
        AcFileExport rq = { sizeof rq, hs, 1, W(path), e->insert, FE_DXF | FE_EXPLODE };
        if (h->ExportFile(ctx, &rq, why, 256)) cat(rep, sizeof rep, "%s%s", files++ ? "、" : "：", path);
        else cat(rep, sizeof rep, "；%s 没导出（%s）", U8(e->block), U8(why));
    }
    ents_free(&l);
    out_f(o, "零件导出：%d 种零件块写了 %d 个 DXF 文件%s。", kinds, files, rep);
    return files > 0;
}

/* ---- 1108: a list of the part blocks ----------------------------------------------------- */

static int part_list(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT | Q_ATTRIBS, "INSERT", "选择要列出的零件块", &l)) { out_f(o, "没选中零件块。"); return 0; }
    AcPt at;
    if (!h->AskPoint(ctx, W("列表左上角"), &at)) { ents_free(&l); out_f(o, "已取消。"); return 0; }
    const double th = 5;
    char16_t hd[32];
    AcPt row = { at.x, at.y - th };
    h->BeginEdit(ctx);
    h->DrawTextOn(ctx, &row, th, W("序号  名称  材质  数量"), W(""), hd, 32);
    int kinds = 0, total = 0;
    for (int i = 0; i < l.n; i++) {
        Ent* e = &l.v[i];
        int seen = e->kind != KIND_INSERT, qty = 0;
        for (int j = 0; j < i && !seen; j++) seen = l.v[j].kind == KIND_INSERT && eq16(l.v[j].block, e->block);
        if (seen) continue;
        const char16_t* mat = att_of(&l, e->handle, "MATERIAL");
        for (int j = i; j < l.n; j++) {
            if (l.v[j].kind != KIND_INSERT || !eq16(l.v[j].block, e->block)) continue;
            const char16_t* q = att_of(&l, l.v[j].handle, "QTY");
            qty += q && atoi(U8(q)) > 0 ? atoi(U8(q)) : 1;
        }
        char t[512];
        snprintf(t, sizeof t, "%d  %s  %s  %d", ++kinds, U8(e->block), mat && mat[0] ? U8(mat) : "-", qty);
        row.y -= th * 1.6;
        h->DrawTextOn(ctx, &row, th, W(t), W(""), hd, 32);
        total += qty;
    }
    h->EndEdit(ctx, 1);
    ents_free(&l);
    out_f(o, "零件列表：%d 种零件共 %d 件，列在 (%.2f, %.2f) 起的 %d 行里。", kinds, total, at.x, at.y, kinds + 1);
    return 1;
}

/* ---- 1109: a part from a file ------------------------------------------------------------- */

static int part_library(const AcHostVtbl* h, void* ctx, Out* o)
{
    char folder[512] = "", self[512], path[1024];
    doc_folder(h, ctx, folder, sizeof folder, self, sizeof self);
    char16_t ans[512] = { 0 };
    AcPt at;
    if (!h->AskString(ctx, W("零件文件（.dxf/.dwg）"), W(""), ans, 512) || !ans[0] || !h->AskPoint(ctx, W("插入点"), &at))
        { out_f(o, "已取消。"); return 0; }
    if (ans[0] != '/' && folder[0]) snprintf(path, sizeof path, "%s/%s", folder, U8(ans));
    else snprintf(path, sizeof path, "%s", U8(ans));
    char name[1024];
    snprintf(name, sizeof name, "%s", base_name(path));
    char* dot = strrchr(name, '.');
    if (dot) *dot = 0;
    char16_t p16[512], n16[256];
    memcpy(p16, W(path), sizeof p16); memcpy(n16, W(name), sizeof n16);
    AcFileInsert rq = { sizeof rq, p16, n16, at, 0, 1, W("") };
    char16_t real[256] = { 0 }, ref[32] = { 0 };
    if (!h->InsertFile(ctx, &rq, real, 256, ref, 32)) { out_f(o, "零件文件 %s 插不进来（文件不在或读不了）。", path); return 0; }
    out_f(o, "零件库：%s 插成块 %s，参照 %s 在 (%.2f, %.2f)。", path, U8(real), U8(ref), at.x, at.y);
    return 1;
}

/* ---- 1110: copies of a part filling a boundary ------------------------------------------- */

static int fill_region(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents b = { 0 }, l = { 0 };
    if (!ents_get(h, ctx, Q_PICK, "", "点选区域的边界", &b)) { out_f(o, "没选到边界。"); return 0; }
    Handles bh = { 0 }, hs = { 0 };
    AcBox bb, pb;
    handles_of(&b, &bh, &bb);
    ents_free(&b);
    Segs s = { 0 };
    double gap = 0;
    int ok = outline_of(h, ctx, &bh, &s);
    if (!ok) { out_f(o, "%s 围不成区域。", U8(bh.v[0])); hs_free(&bh); return 0; }
    if (!ents_get(h, ctx, Q_PROMPT, "", "选择要填进去的图形", &l)) { out_f(o, "没选中要填的图形。"); hs_free(&bh); free(s.v); return 0; }
    handles_of(&l, &hs, &pb);
    ents_free(&l);
    if (!h->AskReal(ctx, W("间距"), 5, &gap) || gap < 0) { out_f(o, "已取消。"); hs_free(&bh); hs_free(&hs); free(s.v); return 0; }
    /* What already lies in the boundary (the part itself too) stays clear of the copies. */
    Ents in = { 0 };
    ents_get(h, ctx, Q_ALL, "", "", &in);
    double w = pb.maxx - pb.minx, ht = pb.maxy - pb.miny;
    int placed = 0;
    h->BeginEdit(ctx);
    for (double y = bb.miny + gap; y + ht + gap <= bb.maxy; y += ht + gap)
        for (double x = bb.minx + gap; x + w + gap <= bb.maxx; x += w + gap) {
            /* Each copy's corners and middle inside the boundary, a gap away from what lies there. */
            AcPt c[5] = { { x, y }, { x + w, y }, { x, y + ht }, { x + w, y + ht }, { x + w / 2, y + ht / 2 } };
            int ok = 1;
            for (int k = 0; k < 5 && ok; k++) ok = inside_segs(s.v, s.n, c[k], 0);
            for (int k = 0; k < in.n && ok; k++) {
                AcBox e = in.v[k].box;
                if (!e.valid || eq16(in.v[k].handle, bh.v[0]) || e.minx < bb.minx || e.maxx > bb.maxx || e.miny < bb.miny || e.maxy > bb.maxy) continue;
                ok = x + w + gap <= e.minx || x >= e.maxx + gap || y + ht + gap <= e.miny || y >= e.maxy + gap;
            }
            if (!ok) continue;
            AcPlaceOrder po = { HV(hs), hs.n, { x, y }, 0, 0, { pb.minx, pb.miny } };
            placed += h->PlaceCopy(ctx, &po, NULL) > 0;
        }
    h->EndEdit(ctx, placed > 0);
    if (placed) out_f(o, "区域填充：%s 围成的区域里放了 %d 份副本（每份 %d 个对象，%.2f×%.2f，间距 %.2f）。", U8(bh.v[0]), placed, hs.n, w, ht, gap);
    else out_f(o, "%s 围成的区域里放不下 %.2f×%.2f 的副本。", U8(bh.v[0]), w, ht);
    hs_free(&bh); hs_free(&hs); free(s.v); ents_free(&in);
    return placed > 0;
}

/* ---- 1111, 1112, 1113: numbered, rotated, arrayed parts ---------------------------------- */

/* The selected parts (nest_collect) and a number asked for them; 0 with the reason when there
   are none or the prompt is cancelled. */
static int parts_asking(const AcHostVtbl* h, void* ctx, const char* none, const char* ask, double* v, NestPart** p, AcBox* all, Out* o)
{
    int n = nest_collect(h, ctx, 0, p, all);
    if (n == 0) { out_f(o, "%s", none); return 0; }
    if (!h->AskReal(ctx, W(ask), *v, v)) { nest_free(*p, n); out_f(o, "已取消。"); return 0; }
    return n;
}

static int number_regions(const AcHostVtbl* h, void* ctx, Out* o)
{
    NestPart* p;
    AcBox all;
    double start = 1;
    int n = parts_asking(h, ctx, "没选中区域。", "起始编号", &start, &p, &all, o);
    if (n == 0) return 0;
    /* In reading order: the parts' boxes sorted, each carrying its part's index in valid. */
    AcBox* order = malloc(n * sizeof *order);
    double th = 0, *area = malloc(n * sizeof *area);
    for (int i = 0; i < n; i++) {
        order[i] = p[i].box; order[i].valid = i;
        area[i] = part_area(h, ctx, &p[i].hs);
        double m = fmin(p[i].box.maxx - p[i].box.minx, p[i].box.maxy - p[i].box.miny) / 4;
        if (area[i] >= 0 && (th == 0 || m < th)) th = m;   /* from the outlines only, not texts */
    }
    qsort(order, n, sizeof *order, by_place);
    int k = (int)start, numbered = 0;
    h->BeginEdit(ctx);
    for (int i = 0; i < n; i++) {
        if (area[order[i].valid] < 0) continue;
        char t[32];
        snprintf(t, sizeof t, "%d", k);
        AcPt at = { (order[i].minx + order[i].maxx) / 2 - th * 0.35 * strlen(t), (order[i].miny + order[i].maxy) / 2 - th / 2 };
        char16_t hd[32];
        if (!h->DrawTextOn(ctx, &at, th, W(t), W(""), hd, 32)) continue;
        out_f(o, "%s%d（面积 %.2f）", numbered++ ? "、" : "区域编号：", k++, area[order[i].valid]);
    }
    h->EndEdit(ctx, numbered > 0);
    if (numbered) out_f(o, "，共 %d 个区域。", numbered);
    else out_f(o, "选中的 %d 个图形都围不成区域。", n);
    free(order); free(area); nest_free(p, n);
    return numbered > 0;
}

static int rotate_each(const AcHostVtbl* h, void* ctx, Out* o)
{
    NestPart* p;
    AcBox all;
    double deg = 90;
    int n = parts_asking(h, ctx, "没选中要转的零件。", "每个零件转的角度", &deg, &p, &all, o);
    if (n == 0) return 0;
    double c = cos(deg * M_PI / 180), s = sin(deg * M_PI / 180);
    int turned = 0;
    h->BeginEdit(ctx);
    for (int i = 0; i < n; i++) {
        double cx = (p[i].box.minx + p[i].box.maxx) / 2, cy = (p[i].box.miny + p[i].box.maxy) / 2;
        double m[6] = { c, -s, s, c, cx - c * cx + s * cy, cy - s * cx - c * cy };
        turned += h->TransformEnts(ctx, HV(p[i].hs), p[i].hs.n, m) > 0;
    }
    h->EndEdit(ctx, turned > 0);
    nest_free(p, n);
    if (!turned) { out_f(o, "%d 个零件一个也没转成（锁定图层上的不动）。", n); return 0; }
    out_f(o, "批量旋转：%d 个零件各绕自己的中心转了 %.2f°。", turned, deg);
    return 1;
}

static int smart_array(const AcHostVtbl* h, void* ctx, Out* o)
{
    NestPart* p;
    AcBox all;
    double rows = 2, cols = 3, gap = 5;
    int n = parts_asking(h, ctx, "没选中要阵列的图形。", "行数", &rows, &p, &all, o);
    if (n == 0) return 0;
    if (!h->AskReal(ctx, W("列数"), 3, &cols) || !h->AskReal(ctx, W("间距"), 5, &gap)) { nest_free(p, n); out_f(o, "已取消。"); return 0; }
    if (rows < 1 || cols < 1 || gap < 0 || rows * cols > 10000) { nest_free(p, n); out_f(o, "行数、列数要至少 1（合计不过 10000），间距不能为负。"); return 0; }
    Handles hs = { 0 };
    for (int i = 0; i < n; i++) for (int k = 0; k < p[i].hs.n; k++) hs_add(&hs, p[i].hs.v[k]);
    nest_free(p, n);
    double w = all.maxx - all.minx, ht = all.maxy - all.miny;
    int copies = 0;
    h->BeginEdit(ctx);
    for (int r = 0; r < (int)rows; r++)
        for (int c = 0; c < (int)cols; c++) {
            if (r == 0 && c == 0) continue;
            AcPlaceOrder po = { HV(hs), hs.n, { all.minx + c * (w + gap), all.miny + r * (ht + gap) }, 0, 0, { all.minx, all.miny } };
            copies += h->PlaceCopy(ctx, &po, NULL) > 0;
        }
    h->EndEdit(ctx, copies > 0);
    out_f(o, "智能阵列：%d 行 × %d 列，按 %.2f×%.2f 加间距 %.2f 排，加了 %d 份副本（每份 %d 个对象）。", (int)rows, (int)cols, w, ht, gap, copies, hs.n);
    hs_free(&hs);
    return copies > 0;
}

/* ---- 1114: X and Y factors --------------------------------------------------------------- */

static int xy_scale(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT, "", "选择要 XY 缩放的对象", &l)) { out_f(o, "没选中对象。"); return 0; }
    Handles hs = { 0 };
    AcBox box;
    handles_of(&l, &hs, &box);
    ents_free(&l);
    double sx = 1, sy = 1;
    AcPt base;
    if (!h->AskReal(ctx, W("X 向比例"), 1, &sx) || !h->AskReal(ctx, W("Y 向比例"), 1, &sy) || !h->AskPoint(ctx, W("基点"), &base))
        { hs_free(&hs); out_f(o, "已取消。"); return 0; }
    int n = h->ScaleXY(ctx, HV(hs), hs.n, &base, sx, sy);
    if (n <= 0) out_f(o, "%d 个对象一个也没缩成（比例要大于 0；锁定图层上的不动）。", hs.n);
    else out_f(o, "XY 缩放：%d 个对象以 (%.2f, %.2f) 为基点，X 向 ×%g、Y 向 ×%g。", n, base.x, base.y, sx, sy);
    hs_free(&hs);
    return n > 0;
}

/* ---- 1201, 1204: plotting ------------------------------------------------------------------ */

static int batch_plot(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT, "INSERT", "选择图框", &l)) { out_f(o, "没选中图框。"); return 0; }
    char folder[512], self[512], dev[256];
    if (!doc_folder(h, ctx, folder, sizeof folder, self, sizeof self)) { ents_free(&l); out_f(o, "图纸还没存盘，不知道打印文件放哪个文件夹。"); return 0; }
    if (!pick_device(h, ctx, NULL, dev, sizeof dev)) { ents_free(&l); out_f(o, "没有可用的打印设备。"); return 0; }
    char16_t d16[256] = { 0 }, paper[64] = { 0 };
    if (!h->AskString(ctx, W("打印设备"), W(dev), d16, 256) || !h->AskString(ctx, W("纸张"), W("A3"), paper, 64))
        { ents_free(&l); out_f(o, "已取消。"); return 0; }
    snprintf(dev, sizeof dev, "%s", U8(d16));
    AcBox* frames = malloc(l.n * sizeof *frames);
    for (int i = 0; i < l.n; i++) frames[i] = l.v[i].box;
    qsort(frames, l.n, sizeof *frames, by_place);
    char stem[512];
    snprintf(stem, sizeof stem, "%s", self);
    char* dot = strrchr(stem, '.');
    if (dot && dot > strrchr(stem, '/')) *dot = 0;
    int done = 0;
    char rep[2048] = "";
    for (int i = 0; i < l.n; i++) {
        char file[1024], p8[64];
        snprintf(file, sizeof file, "%s-%d%s", stem, i + 1, strstr(dev, "PDF") ? ".pdf" : ".plt");
        snprintf(p8, sizeof p8, "%s", U8(paper));
        char16_t why[256] = { 0 };
        if (plot_box(h, ctx, frames[i], dev, p8, file, why, 256)) cat(rep, sizeof rep, "%s%s", done++ ? "、" : "：", file);
        else cat(rep, sizeof rep, "；第 %d 个图框没打成（%s）", i + 1, U8(why));
    }
    out_f(o, "批量打印：%d 个图框用 %s 打了 %d 个%s。", l.n, dev, done, rep);
    free(frames); ents_free(&l);
    return done > 0;
}

static int batch_pdf(const AcHostVtbl* h, void* ctx, Out* o)
{
    char folder[1024], self[512], dev[256];
    char16_t paper[64] = { 0 };
    if (!ask_folder(h, ctx, folder, sizeof folder, self, sizeof self) || !h->AskString(ctx, W("纸张"), W("A3"), paper, 64))
        { out_f(o, "已取消。"); return 0; }
    if (!pick_device(h, ctx, "PDF", dev, sizeof dev) || !strstr(dev, "PDF")) { out_f(o, "没有 PDF 打印设备。"); return 0; }
    char** files;
    int n = drawings_in(folder, self, &files);
    if (n <= 0) { out_f(o, n < 0 ? "文件夹 %s 不存在。" : "文件夹 %s 里没有图纸。", folder); names_free(files, 0); return 0; }
    char p8[64];
    snprintf(p8, sizeof p8, "%s", U8(paper));
    int done = 0;
    char rep[2048] = "";
    for (int i = 0; i < n; i++) {
        char16_t why[256] = { 0 };
        if (!h->OpenDrawing(ctx, W(files[i]), why, 256)) { cat(rep, sizeof rep, "；%s 打不开（%s）", base_name(files[i]), U8(why)); continue; }
        Ents l = { 0 };
        AcBox box = { 0 };
        ents_get(h, ctx, Q_ALL, "", "", &l);
        for (int k = 0; k < l.n; k++) box_add(&box, l.v[k].box);
        ents_free(&l);
        char pdf[1100];
        snprintf(pdf, sizeof pdf, "%s", files[i]);
        strcpy(pdf + strlen(pdf) - 4, ".pdf");
        if (!box.valid) cat(rep, sizeof rep, "；%s 是空图", base_name(files[i]));
        else if (plot_box(h, ctx, box, dev, p8, pdf, why, 256)) cat(rep, sizeof rep, "%s%s", done++ ? "、" : "：", pdf);
        else cat(rep, sizeof rep, "；%s 没出成 PDF（%s）", base_name(files[i]), U8(why));
        h->CloseDrawing(ctx);
    }
    out_f(o, "批量 PDF：%s 里 %d 张图纸用 %s 出了 %d 个 PDF（%s）%s。", folder, n, dev, done, p8, rep);
    names_free(files, n);
    return done > 0;
}

/* ---- 1202: merge drawings ------------------------------------------------------------------ */

static int merge_drawings(const AcHostVtbl* h, void* ctx, Out* o)
{
    char folder[1024], self[512];
    if (!ask_folder(h, ctx, folder, sizeof folder, self, sizeof self)) { out_f(o, "已取消。"); return 0; }
    char** files;
    int n = drawings_in(folder, self, &files);
    if (n <= 0) { out_f(o, n < 0 ? "文件夹 %s 不存在。" : "文件夹 %s 里没有图纸。", folder); names_free(files, 0); return 0; }
    /* Side by side to the right of what the drawing holds, a twentieth of its width apart. */
    Ents l = { 0 };
    AcBox ext = { 0 };
    ents_get(h, ctx, Q_ALL, "", "", &l);
    for (int k = 0; k < l.n; k++) box_add(&ext, l.v[k].box);
    ents_free(&l);
    double gap = ext.valid ? fmax(ext.maxx - ext.minx, ext.maxy - ext.miny) / 20 : 10;
    double x = ext.valid ? ext.maxx + gap : 0, y = ext.valid ? ext.miny : 0;
    int merged = 0;
    char rep[2048] = "";
    for (int i = 0; i < n; i++) {
        char name[256];
        snprintf(name, sizeof name, "%s", base_name(files[i]));
        name[strlen(name) - 4] = 0;
        char16_t p16[512], n16[256], real[256] = { 0 }, ref[32] = { 0 };
        memcpy(p16, W(files[i]), sizeof p16); memcpy(n16, W(name), sizeof n16);
        AcFileInsert rq = { sizeof rq, p16, n16, { 0, 0 }, 0, 1, W("") };
        Ent e = { 0 };
        if (!h->InsertFile(ctx, &rq, real, 256, ref, 32)) { cat(rep, sizeof rep, "；%s 插不进来", base_name(files[i])); continue; }
        if (ent_now(h, ctx, ref, "INSERT", &e) && e.box.valid) {
            double m[6] = { 1, 0, 0, 1, x - e.box.minx, y - e.box.miny };
            h->TransformEnts(ctx, (const char16_t* const*)&e.handle, 1, m);
            x += e.box.maxx - e.box.minx + gap;
        }
        cat(rep, sizeof rep, "%s%s 成块 %s（参照 %s）", merged ? "、" : "：", base_name(files[i]), U8(real), U8(ref));
        free(e.handle); free(e.layer); free(e.block);
        merged++;
    }
    out_f(o, "合并图纸：%s 里 %d 张图纸并排插进来 %d 张%s。", folder, n, merged, rep);
    names_free(files, n);
    return merged > 0;
}

/* ---- 1203: only the outer contour ---------------------------------------------------------- */

/* The box of a segment, an arc taken at 16 points. */
static void seg_box(AcChainSeg g, AcBox* b)
{
    double th = 4 * atan(g.bulge), dx = g.b.x - g.a.x, dy = g.b.y - g.a.y, c = hypot(dx, dy);
    double e = g.bulge == 0 ? 0 : c / 2 / tan(th / 2), cx = (g.a.x + g.b.x) / 2 - dy / c * e, cy = (g.a.y + g.b.y) / 2 + dx / c * e;
    double r = hypot(g.a.x - cx, g.a.y - cy), a0 = atan2(g.a.y - cy, g.a.x - cx);
    for (int j = 0; j <= 16; j++) {
        AcPt q = g.bulge == 0 || j == 0 ? (j < 8 ? g.a : g.b) : (AcPt){ cx + r * cos(a0 + th * j / 16), cy + r * sin(a0 + th * j / 16) };
        box_add(b, (AcBox){ q.x, q.y, q.x, q.y, 1 });
    }
}

static int keep_outer(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    if (!ents_get(h, ctx, Q_PROMPT, "", "选择要只留外轮廓的零件", &l)) { out_f(o, "没选中零件。"); return 0; }
    Handles cv = { 0 };
    for (int i = 0; i < l.n; i++) if (l.v[i].kind >= 1 && l.v[i].kind <= 8) hs_add(&cv, l.v[i].handle);
    Segs s = { 0 };
    if (!cv.n || !outline_of(h, ctx, &cv, &s)) { out_f(o, "选中的 %d 个对象围不成区域。", l.n); ents_free(&l); hs_free(&cv); free(s.v); return 0; }
    /* Each outer loop is drawn anew and the curves within it erased; a loop that is one curve
       with nothing inside stays as it is. */
    int* starts = malloc((s.n + 1) * sizeof *starts);
    int loops = loops_of(&s, starts), drawn = 0, erased = 0;
    h->BeginEdit(ctx);
    for (int k = 0; k < loops; k++) {
        int m = starts[k + 1] - starts[k];
        AcBox box = { 0 };
        for (int j = 0; j < m; j++) seg_box(s.v[starts[k] + j], &box);
        Handles in = { 0 };
        const char16_t* layer = u"";   /* the layer of the largest curve within: the outline's */
        double big = -1;
        for (int i = 0; i < l.n; i++) {
            AcBox e = l.v[i].box;
            if (l.v[i].kind < 1 || l.v[i].kind > 8 || !e.valid) continue;
            if (e.minx < box.minx - 1e-6 || e.miny < box.miny - 1e-6 || e.maxx > box.maxx + 1e-6 || e.maxy > box.maxy + 1e-6) continue;
            if ((e.maxx - e.minx) * (e.maxy - e.miny) > big) { big = (e.maxx - e.minx) * (e.maxy - e.miny); layer = l.v[i].layer; }
            hs_add(&in, l.v[i].handle);
        }
        AcPt* pts = malloc(m * sizeof *pts);
        double* bulges = malloc(m * sizeof *bulges);
        for (int j = 0; j < m; j++) { pts[j] = s.v[starts[k] + j].a; bulges[j] = s.v[starts[k] + j].bulge; }
        char16_t hd[32];
        if (in.n > 1 && h->DrawPolyline(ctx, pts, bulges, m, 1, layer, hd, 32)) { drawn++; erased += h->Erase(ctx, HV(in), in.n) > 0 ? in.n : 0; }
        free(pts); free(bulges); hs_free(&in);
    }
    h->EndEdit(ctx, drawn > 0);
    free(starts); free(s.v); hs_free(&cv);
    ents_free(&l);
    if (!drawn) { out_f(o, "%d 个外轮廓里都没有别的图形，已经只有外轮廓。", loops); return 0; }
    out_f(o, "只留外轮廓：%d 条外轮廓重画，删掉 %d 个原图元。", drawn, erased);
    return 1;
}

/* ---- 1301: pipe heater ---------------------------------------------------------------------- */

static int pipe_heater(const AcHostVtbl* h, void* ctx, Out* o)
{
    double L = 500, d = 10, R = 30;
    AcPt p;
    if (!h->AskReal(ctx, W("直段长"), 500, &L) || !h->AskReal(ctx, W("管径"), 10, &d) || !h->AskReal(ctx, W("弯曲半径"), 30, &R)
        || !h->AskPoint(ctx, W("起点"), &p)) { out_f(o, "已取消。"); return 0; }
    if (!(L > 0 && d > 0 && R > d / 2)) { out_f(o, "直段长、管径要大于 0，弯曲半径要大于管径的一半。"); return 0; }
    /* A U of two straight legs and a 180° bend: the outer edge, then the inner edge back. */
    double r = d / 2, x0 = p.x, y0 = p.y;
    AcPt pts[8] = { { x0, y0 - r }, { x0 + L, y0 - r }, { x0 + L, y0 + 2 * R + r }, { x0, y0 + 2 * R + r },
                    { x0, y0 + 2 * R - r }, { x0 + L, y0 + 2 * R - r }, { x0 + L, y0 + r }, { x0, y0 + r } };
    double bulges[8] = { 0, 1, 0, 0, 0, -1, 0, 0 };
    char16_t hd[32] = { 0 }, d1[32] = { 0 }, d2[32] = { 0 };
    double w = L + R + r, ht = 2 * R + d;
    AcDimOrder dw = { 1, pts[0], { x0 + w, y0 + R }, { 0, 0 }, { x0 + w / 2, y0 - r - R }, 0, 0, W(""), W(""), 0 };
    AcDimOrder dh = { 2, pts[0], pts[3], { 0, 0 }, { x0 - R, y0 + R }, 0, 0, W(""), W(""), 0 };
    h->BeginEdit(ctx);
    int ok = h->DrawPolyline(ctx, pts, bulges, 8, 1, W(""), hd, 32);
    int dims = ok ? (h->CreateDim(ctx, &dw, d1, 32) > 0) + (h->CreateDim(ctx, &dh, d2, 32) > 0) : 0;
    h->EndEdit(ctx, ok);
    if (!ok) { out_f(o, "管道加热器的外形没画上。"); return 0; }
    out_f(o, "管道加热器：直段 %.2f、管径 %.2f、弯曲半径 %.2f，管长（中心线）2×%.2f+π×%.2f = %.2f；外形 %.2f×%.2f，外形线 %s，标注 %d 个。",
          L, d, R, L, R, 2 * L + M_PI * R, w, ht, U8(hd), dims);
    return 1;
}

/* ---- 1302, 1303, 1401: parts and the quantities written beside them ------------------------- */

static NestPart* s_cnest;
static int s_ncnest;
static AcBox s_cnestAll;

typedef struct Qty { Handles hs; int* n; AcBox* box; } Qty;

/* A text that is a quantity: "x3", "X3", "×3", "*3" or "3件". */
static int qty_of(const char* t)
{
    while (*t == ' ') t++;
    if (*t == 'x' || *t == 'X' || *t == '*') t++;
    else if (!strncmp(t, "×", strlen("×"))) t += strlen("×");
    while (*t == ' ') t++;
    char* end;
    long n = strtol(t, &end, 10);
    if (end == t || n <= 0 || n > 100000) return 0;
    while (*end == ' ') end++;
    return !*end || !strcmp(end, "件") ? (int)n : 0;
}

static void add_text(void* self, const AcTextIn* t)
{
    Qty* q = self;
    int n = qty_of(U8(t->text));
    if (!n) return;
    hs_add(&q->hs, t->handle);
    q->n = realloc(q->n, q->hs.n * sizeof *q->n);
    q->box = realloc(q->box, q->hs.n * sizeof *q->box);
    q->n[q->hs.n - 1] = n;
    q->box[q->hs.n - 1] = t->box;
}

static double box_gap(AcBox a, AcBox b)
{
    double dx = fmax(0, fmax(a.minx - b.maxx, b.minx - a.maxx)), dy = fmax(0, fmax(a.miny - b.maxy, b.miny - a.maxy));
    return hypot(dx, dy);
}

/* The selected parts (GetSelection), each with copies as its quantity text says (GetTexts, on
   the same selection): a text inside a part (or a block's attribute) counts for it, a text on
   its own for the nearest part, and is no part itself (its handle added to texts, when given).
   Returns the number of parts; for none, 0 with the reason none. */
static int collect_qty(const AcHostVtbl* h, void* ctx, NestPart** out, AcBox* all, Handles* texts, const char* none, Out* o)
{
    int n = nest_collect(h, ctx, 0, out, all);
    if (n == 0) { out_f(o, "%s", none); return 0; }
    NestPart* p = *out;
    Qty q = { { 0 }, NULL, NULL };
    AcTextSink ts = { &q, add_text };
    h->GetTexts(ctx, 0, &ts);
    char* label = calloc(n, 1);
    for (int k = 0; k < q.hs.n; k++)
        for (int i = 0; i < n; i++)
            for (int j = 0; j < p[i].hs.n; j++)
                if (eq16(p[i].hs.v[j], q.hs.v[k])) {
                    AcBox b = p[i].box, t = q.box[k];
                    int alone = p[i].hs.n == 1 && (!t.valid || (b.maxx - b.minx) * (b.maxy - b.miny) <= 1.5 * (t.maxx - t.minx) * (t.maxy - t.miny));
                    if (alone) label[i] = 1; else p[i].copies = q.n[k];
                }
    for (int k = 0; k < q.hs.n; k++) {
        int at = -1, best = -1;
        for (int i = 0; i < n; i++) if (label[i] && eq16(p[i].hs.v[0], q.hs.v[k])) at = i;
        for (int i = 0; i < n && at >= 0; i++)
            if (!label[i] && (best < 0 || box_gap(p[i].box, p[at].box) < box_gap(p[best].box, p[at].box))) best = i;
        if (best >= 0) { p[best].copies = q.n[k]; if (texts) hs_add(texts, q.hs.v[k]); }
    }
    int m = 0;
    for (int i = 0; i < n; i++) {
        if (label[i]) hs_free(&p[i].hs);
        else p[m++] = p[i];
    }
    free(label); hs_free(&q.hs); free(q.n); free(q.box);
    if (m == 0) { free(p); *out = NULL; out_f(o, "%s", none); }
    return m;
}

static int custom_nest(const AcHostVtbl* h, void* ctx, Out* o)
{
    NestPart* p;
    AcBox all;
    int n = collect_qty(h, ctx, &p, &all, NULL, "没选中要套料的零件。", o);
    if (n == 0) return 0;
    if (s_cnest) nest_free(s_cnest, s_ncnest);
    s_cnest = p; s_ncnest = n; s_cnestAll = all;
    int total = 0;
    out_f(o, "定制套料：%d 个零件，数量 ", n);
    for (int i = 0; i < n; i++) { out_f(o, "%s%s×%d", i ? "、" : "", U8(p[i].hs.v[0]), p[i].copies); total += p[i].copies; }
    out_f(o, "，共 %d 件。输入 ACUTECNESTDO 排料。", total);
    return 1;
}

static int custom_nest_do(const AcHostVtbl* h, void* ctx, Out* o)
{
    if (!s_cnest) { out_f(o, "还没有定制套料的零件：先用 ACUTECNEST 选零件和数量。"); return 0; }
    NestTally t;
    int ok = nest_run(h, ctx, s_cnest, s_ncnest, s_cnestAll, &t, o);
    if (ok) out_f(o, "（定制套料：%d 件 / %d 种 / 用板 %d 张）", t.placed, t.kinds, t.sheets);
    return ok;
}

static int quotation(const AcHostVtbl* h, void* ctx, Out* o)
{
    NestPart* p;
    AcBox all;
    Handles sel = { 0 };   /* the parts and the texts that gave their quantities, kept selected */
    int n = collect_qty(h, ctx, &p, &all, &sel, "没选中要报价的零件。", o);
    if (n == 0) return 0;
    double pc = 2, pa = 300;
    if (!h->AskReal(ctx, W("切割单价（元/米）"), 2, &pc) || !h->AskReal(ctx, W("材料单价（元/平方米）"), 300, &pa))
        { nest_free(p, n); hs_free(&sel); out_f(o, "已取消。"); return 0; }
    /* Cut length: every curve of the part (a block reference's from its definition). */
    Ents l = { 0 };
    ents_get(h, ctx, Q_ALL | Q_BLOCKDEFS, "", "", &l);
    double len = 0, area = 0;
    int pieces = 0;
    for (int i = 0; i < n; i++) {
        double pl = 0;
        for (int k = 0; k < p[i].hs.n; k++) {
            Ent* e = ent_of(&l, p[i].hs.v[k]);
            hs_add(&sel, p[i].hs.v[k]);
            if (e && e->kind == KIND_INSERT) {
                for (int j = 0; j < l.n; j++) if (l.v[j].owner[0] && eq16(l.v[j].owner, e->block)) pl += l.v[j].length;
            } else if (e) pl += e->length;
        }
        double a = fmax(part_area(h, ctx, &p[i].hs), 0);
        len += pl * p[i].copies; area += a * p[i].copies; pieces += p[i].copies;
    }
    ents_free(&l);
    h->Select(ctx, HV(sel), sel.n);
    hs_free(&sel);
    nest_free(p, n);
    double cut = len / 1000 * pc, mat = area / 1e6 * pa;
    out_f(o, "报价：%d 种零件共 %d 件，切割长 %.2f mm × %.2f 元/米 = %.2f 元，面积 %.2f mm² × %.2f 元/平方米 = %.2f 元，合计 %.2f 元。",
          n, pieces, len, pc, cut, area, pa, mat, cut + mat);
    return 1;
}

int part_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    switch (tool) {
    case 1101: return make_block(h, ctx, 0, o);
    case 1102: return auto_blocks(h, ctx, o);
    case 1103: return make_block(h, ctx, 1, o);
    case 1104: case 1105: return set_attribs(h, ctx, tool, o);
    case 1106: return sort_parts(h, ctx, o);
    case 1107: return export_parts(h, ctx, o);
    case 1108: return part_list(h, ctx, o);
    case 1109: return part_library(h, ctx, o);
    case 1110: return fill_region(h, ctx, o);
    case 1111: return number_regions(h, ctx, o);
    case 1112: return rotate_each(h, ctx, o);
    case 1113: return smart_array(h, ctx, o);
    case 1114: return xy_scale(h, ctx, o);
    case 1201: return batch_plot(h, ctx, o);
    case 1202: return merge_drawings(h, ctx, o);
    case 1203: return keep_outer(h, ctx, o);
    case 1204: return batch_pdf(h, ctx, o);
    case 1301: return pipe_heater(h, ctx, o);
    case 1302: return custom_nest(h, ctx, o);
    case 1303: return custom_nest_do(h, ctx, o);
    case 1401: return quotation(h, ctx, o);
    default: return -1;
    }
}
