/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the 90° unfold and the nesting exports,
 * through the host table.
 *   AcuteCad_RunUnfold90         the flat length of a bent profile picked with PickChain: the
 *                                straight lengths (to the sharp corners where an arc rounds a
 *                                bend) less the asked deduction for each 90° bend; the flat blank
 *                                is drawn as a segment from an asked point
 *   AcuteCad_RunSuperNest        the selected parts (a closed outline with what lies inside it, a
 *                                block reference, or a loose entity) placed by their boxes row by
 *                                row on as many sheets of the asked size as needed
 *   AcuteCad_RunSuperNestGrouped the same, each group of the selection nesting as one part
 * The placement (nest_run) also serves the custom nesting of acute_parts.c.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "acute_core.h"

/* ---- 90° unfold ---------------------------------------------------------------------------- */

typedef struct Segs { AcChainSeg* v; int n, cap; } Segs;

static void add_seg(void* self, const AcChainSeg* s)
{
    Segs* l = self;
    if (l->n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sizeof *l->v); }
    l->v[l->n++] = *s;
}

static int same(AcPt a, AcPt b, double tol) { return fabs(a.x - b.x) <= tol && fabs(a.y - b.y) <= tol; }

static AcChainSeg reversed(AcChainSeg s) { AcChainSeg r = { s.b, s.a, -s.bulge }; return r; }

/* Orders the pieces into one run end to end; returns how many could not be joined to it. */
static int chain(Segs* in, double tol)
{
    AcChainSeg* out = malloc(in->n * sizeof *out);
    char* used = calloc(in->n, 1);
    int n = 1, grew = 1;
    out[0] = in->v[0]; used[0] = 1;
    while (grew) {
        grew = 0;
        for (int j = 0; j < in->n; j++) {
            if (used[j]) continue;
            AcChainSeg s = in->v[j];
            if (same(s.b, out[n - 1].b, tol) || same(s.a, out[0].a, tol)) s = reversed(s);
            if (same(s.a, out[n - 1].b, tol)) out[n++] = s;
            else if (same(s.b, out[0].a, tol)) { for (int k = n++; k > 0; k--) out[k] = out[k - 1]; out[0] = s; }
            else continue;
            used[j] = grew = 1;
        }
    }
    int left = in->n - n;
    free(in->v); free(used);
    in->v = out; in->n = n; in->cap = n;
    return left;
}

static double dir_of(AcChainSeg s) { return atan2(s.b.y - s.a.y, s.b.x - s.a.x); }

/* The turn from one straight piece to the next, in degrees, -180..180. */
static double turn_deg(AcChainSeg a, AcChainSeg b)
{
    double t = (dir_of(b) - dir_of(a)) * 180 / M_PI;
    while (t > 180) t -= 360;
    while (t <= -180) t += 360;
    return t;
}

static int is_right(double deg) { return fabs(fabs(deg) - 90) <= 0.5; }

ACEXPORT int AcuteCad_RunUnfold90(const AcHostVtbl* h, void* ctx, UnfoldInfoBlock* r)
{
    Out o = { r->msg, 1024, 0 };
    Segs s = { 0 };
    AcChainSink sink = { &s, add_seg };
    char16_t why[256] = { 0 };
    if (!h->PickChain(ctx, &sink, why, 256) || s.n == 0) { out_u16(&o, why[0] ? why : W("没选到折弯轮廓。")); free(s.v); return 0; }
    double tol = h->Tolerance(ctx);
    int n = 0;
    for (int i = 0; i < s.n; i++) if (!same(s.v[i].a, s.v[i].b, tol)) s.v[n++] = s.v[i];   /* a piece of no length is no piece */
    s.n = n;
    int left = n ? chain(&s, tol) : 0;
    if (left > 0) { out_f(&o, "选中的 %d 段连不成一条：有 %d 段和其余的接不上。", s.n + left, left); free(s.v); return 0; }
    int closed = s.n > 1 && same(s.v[s.n - 1].b, s.v[0].a, tol);
    /* Straight lengths run to the sharp corner: an arc of sweep θ and radius R adds R·tan(θ/2) to
       each of its two sides. Every arc and every corner between straight pieces is a bend. */
    double straight = 0;
    int bends = 0;
    for (int i = 0; i < s.n; i++) {
        AcChainSeg a = s.v[i];
        double chord = hypot(a.b.x - a.a.x, a.b.y - a.a.y);
        if (a.bulge == 0) {
            straight += chord;
            if (i + 1 == s.n && !closed) break;
            AcChainSeg b = s.v[(i + 1) % s.n];
            if (b.bulge != 0) continue;
            double t = turn_deg(a, b);
            if (fabs(t) < 0.01) continue;
            if (!is_right(t)) { out_f(&o, "第 %d 段和第 %d 段之间转了 %.2f°，不是 90° 折弯。", i + 1, (i + 1) % s.n + 1, fabs(t)); free(s.v); return 0; }
            bends++;
        } else {
            double sweep = 4 * atan(fabs(a.bulge)), radius = chord / (2 * sin(sweep / 2));
            if (!is_right(sweep * 180 / M_PI)) { out_f(&o, "第 %d 段圆弧折了 %.2f°，不是 90° 折弯。", i + 1, sweep * 180 / M_PI); free(s.v); return 0; }
            straight += 2 * radius * tan(sweep / 2);
            bends++;
        }
    }
    free(s.v);
    double ded = 0;
    if (!h->AskReal(ctx, W("每处折弯的扣除量"), 0, &ded)) { out_f(&o, "已取消。"); return 0; }
    double flat = straight - bends * ded;
    r->bends = bends; r->total = flat; r->ded = ded;
    if (!(flat > 0)) { out_f(&o, "直边合计 %.2f，%d 处折弯各扣 %.2f 后展开长 %.2f，不成料。", straight, bends, ded, flat); return 0; }
    AcPt a, b;
    if (!h->AskPoint(ctx, W("展开料的起点"), &a)) { out_f(&o, "已取消。"); return 0; }
    b.x = a.x + flat; b.y = a.y;
    char16_t handle[32] = { 0 };
    h->BeginEdit(ctx);
    int drawn = h->DrawSegment(ctx, &a, &b, W(""), handle, 32);
    h->EndEdit(ctx, drawn);
    if (!drawn) { out_f(&o, "展开料没画上。"); return 0; }
    out_f(&o, "%d 处 90° 折弯，直边合计 %.2f，每处扣 %.2f，展开长 %.2f。展开料 %s 从 (%.2f, %.2f) 画到 (%.2f, %.2f)。",
          bends, straight, ded, flat, U8(handle), a.x, a.y, b.x, b.y);
    r->ok = 1;
    return 1;
}

/* ---- nesting ------------------------------------------------------------------------------- */

/* One selected entity: its handle, its box and, for a curve, its sampled outline. */
typedef struct Item { char16_t* handle; AcBox box; AcPt* pts; int n, closed, part; } Item;
typedef struct Items { Item* v; int n, cap; } Items;

/* The item of a handle; a block reference's curves all come under the reference's handle. */
static Item* item_of(Items* l, const char16_t* handle)
{
    for (int i = 0; i < l->n; i++) if (eq16(l->v[i].handle, handle)) return &l->v[i];
    if (l->n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sizeof *l->v); }
    Item* it = &l->v[l->n++];
    *it = (Item){ dup16(handle), { 0 }, NULL, 0, 0, -1 };
    return it;
}

static void add_curve(void* self, const AcCurveIn* c)
{
    Item* it = item_of(self, c->handle);
    it->pts = realloc(it->pts, (it->n + c->nPts) * sizeof *it->pts);
    for (int i = 0; i < c->nPts; i++) {
        it->pts[it->n++] = c->pts[i];
        box_add(&it->box, (AcBox){ c->pts[i].x, c->pts[i].y, c->pts[i].x, c->pts[i].y, 1 });
    }
    it->closed = it->n == c->nPts && c->closed;
}

static void add_other(void* self, const AcOtherIn* e)
{
    if (!e->box.valid) return;
    Item* it = item_of(self, e->handle);
    box_add(&it->box, e->box);
}

/* Groups reported by GetGroups: each names the items that belong to one part. */
typedef struct GroupCtx { Items* items; int parts; } GroupCtx;

static void add_group(void* self, const char16_t* name, const char16_t* const* handles, int n)
{
    (void)name;
    GroupCtx* g = self;
    int any = 0;
    for (int k = 0; k < n; k++)
        for (int i = 0; i < g->items->n; i++)
            if (g->items->v[i].part < 0 && eq16(g->items->v[i].handle, handles[k])) { g->items->v[i].part = g->parts; any = 1; }
    g->parts += any;
}

static int inside(const Item* outline, double x, double y)
{
    int in = 0;
    for (int i = 0, j = outline->n - 1; i < outline->n; j = i++) {
        AcPt a = outline->pts[i], b = outline->pts[j];
        if ((a.y > y) != (b.y > y) && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) in = !in;
    }
    return in;
}

static int lies_in(const Item* outline, const Item* it)
{
    if (it->n == 0)
        return inside(outline, it->box.minx, it->box.miny) && inside(outline, it->box.maxx, it->box.miny)
            && inside(outline, it->box.maxx, it->box.maxy) && inside(outline, it->box.minx, it->box.maxy);
    for (int i = 0; i < it->n; i++) if (!inside(outline, it->pts[i].x, it->pts[i].y)) return 0;
    return 1;
}

static double area(AcBox b) { return (b.maxx - b.minx) * (b.maxy - b.miny); }

static int by_area(const void* a, const void* b)
{
    double d = area(((const Item*)b)->box) - area(((const Item*)a)->box);
    return d > 0 ? 1 : d < 0 ? -1 : 0;
}

int nest_collect(const AcHostVtbl* h, void* ctx, int grouped, NestPart** out, AcBox* all)
{
    Items l = { 0 };
    AcSelSink sink = { &l, add_curve, add_other };
    *out = NULL;
    if (!h->GetSelection(ctx, 1, &sink) || l.n == 0) { free(l.v); return 0; }
    qsort(l.v, l.n, sizeof *l.v, by_area);
    GroupCtx g = { &l, 0 };
    if (grouped) {
        /* The same set once more as the pick-first set, so GetGroups asks nothing. */
        const char16_t** hs = malloc(l.n * sizeof *hs);
        for (int i = 0; i < l.n; i++) hs[i] = l.v[i].handle;
        h->Select(ctx, hs, l.n);
        free(hs);
        AcGroupSink gs = { &g, add_group };
        h->GetGroups(ctx, 0, &gs);
    }
    /* A closed outline takes along what lies inside it (its holes and marks); the largest first. */
    for (int i = 0; i < l.n; i++) {
        if (l.v[i].part >= 0) continue;
        l.v[i].part = g.parts++;
        if (!l.v[i].closed || l.v[i].n < 3) continue;
        for (int j = i + 1; j < l.n; j++)
            if (l.v[j].part < 0 && lies_in(&l.v[i], &l.v[j])) l.v[j].part = l.v[i].part;
    }
    NestPart* p = calloc(g.parts, sizeof *p);
    *all = (AcBox){ 0 };
    for (int i = 0; i < l.n; i++) {
        NestPart* q = &p[l.v[i].part];
        hs_add(&q->hs, l.v[i].handle);
        box_add(&q->box, l.v[i].box);
        box_add(all, l.v[i].box);
        q->copies = 1;
        free(l.v[i].handle); free(l.v[i].pts);
    }
    free(l.v);
    *out = p;
    return g.parts;
}

void nest_free(NestPart* p, int n)
{
    for (int i = 0; i < n; i++) hs_free(&p[i].hs);
    free(p);
}

static double bw(const NestPart* p) { return p->box.maxx - p->box.minx; }
static double bh(const NestPart* p) { return p->box.maxy - p->box.miny; }

static int by_height(const void* a, const void* b)
{
    double d = bh(*(NestPart* const*)b) - bh(*(NestPart* const*)a);
    return d > 0 ? 1 : d < 0 ? -1 : 0;
}

#define FRAME_COLOR 0x000000FFu   /* COLORREF red */

/* Draws the frame of sheet s and its label. */
static void sheet_done(const AcHostVtbl* h, void* ctx, AcPt at, double w, double ht, int s, int count)
{
    char16_t handle[32];
    AcBox frame = { at.x, at.y, at.x + w, at.y + ht, 1 };
    h->DrawFrame(ctx, &frame, FRAME_COLOR, 1, handle, 32);
    double th = (w < ht ? w : ht) / 25;
    AcPt lp = { at.x, at.y - th * 1.5 };
    char t[64];
    snprintf(t, sizeof t, "第 %d 张板：%d 件", s, count);
    h->DrawLabel(ctx, &lp, th, W(t), FRAME_COLOR, handle, 32);
}

int nest_run(const AcHostVtbl* h, void* ctx, NestPart* parts, int n, AcBox all, NestTally* t, Out* o)
{
    double sw = 0, sh = 0, gap = 0;
    if (!h->AskReal(ctx, W("板宽"), 2440, &sw) || !h->AskReal(ctx, W("板高"), 1220, &sh) || !h->AskReal(ctx, W("零件间距"), 5, &gap))
        { out_f(o, "已取消。"); return 0; }
    if (!(sw > 0 && sh > 0 && gap >= 0)) { out_f(o, "板宽、板高要大于 0，间距不能为负。"); return 0; }
    NestPart** order = malloc(n * sizeof *order);
    for (int i = 0; i < n; i++) order[i] = &parts[i];
    qsort(order, n, sizeof *order, by_height);
    /* The sheets stand in a row to the right of the parts, a tenth of a sheet apart. */
    double step = sw * 1.1;
    AcPt sheet = { all.maxx + sw * 0.1, all.miny };
    double x = gap, y = gap, rowH = 0;
    int onSheet = 0, sizes = 0, more = 0;
    double* seen = malloc(2 * n * sizeof *seen);
    char left[512] = "";
    *t = (NestTally){ 0, 0, 1 };
    h->BeginEdit(ctx);
    for (int i = 0; i < n; i++) {
        NestPart* p = order[i];
        double w = bw(p), ht = bh(p);
        int fits = w + 2 * gap <= sw && ht + 2 * gap <= sh, turned = !fits && ht + 2 * gap <= sw && w + 2 * gap <= sh;
        if (!fits && !turned) {
            /* Each entry whole; past the room kept for "等 N 件", only counted. */
            char e[128];
            snprintf(e, sizeof e, "%s%s（%.2f×%.2f）", left[0] ? "、" : "", U8(p->hs.v[0]), w, ht);
            if (!more && strlen(left) + strlen(e) < sizeof left - 32) strcat(left, e); else more++;
            continue;
        }
        if (turned) { double s = w; w = ht; ht = s; }
        int placedHere = 0;
        for (int c = 0; c < p->copies; c++) {
            if (x + w + gap > sw) { x = gap; y += rowH + gap; rowH = 0; }
            if (y + ht + gap > sh) {
                sheet_done(h, ctx, sheet, sw, sh, t->sheets, onSheet);
                h->PumpMessages(ctx);
                sheet.x += step; t->sheets++; onSheet = 0;
                x = gap; y = gap; rowH = 0;
            }
            /* Turned 90° about the origin, the box's low corner is (-maxy, minx). */
            AcPlaceOrder po = { HV(p->hs), p->hs.n, { sheet.x + x, sheet.y + y }, turned ? 90 : 0, 0,
                                { turned ? -p->box.maxy : p->box.minx, turned ? p->box.minx : p->box.miny } };
            if (!h->PlaceCopy(ctx, &po, NULL)) continue;
            x += w + gap;
            if (ht > rowH) rowH = ht;
            onSheet++; t->placed++; placedHere = 1;
        }
        /* Kinds: parts of distinct size, whichever way round. */
        double big = w > ht ? w : ht, small = w > ht ? ht : w;
        int k = 0;
        while (placedHere && k < sizes && !(fabs(seen[2 * k] - big) < 0.01 && fabs(seen[2 * k + 1] - small) < 0.01)) k++;
        if (placedHere && k == sizes) { seen[2 * sizes] = big; seen[2 * sizes + 1] = small; sizes++; }
    }
    if (more) snprintf(left + strlen(left), 32, "等 %d 件", more);
    if (onSheet > 0) sheet_done(h, ctx, sheet, sw, sh, t->sheets, onSheet);
    else t->sheets--;
    h->EndEdit(ctx, t->placed > 0);
    t->kinds = sizes;
    free(order); free(seen);
    if (t->placed == 0) {
        out_f(o, "一件也没排进 %.2f×%.2f 的板", sw, sh);
        if (left[0]) out_f(o, "，比板大：%s", left);
        out_f(o, "。");
        return 0;
    }
    out_f(o, "%d 件排进 %d 张 %.2f×%.2f 的板，间距 %.2f。", t->placed, t->sheets, sw, sh, gap);
    if (left[0]) out_f(o, "比板大、没排：%s。", left);
    return 1;
}

static int super_nest(const AcHostVtbl* h, void* ctx, int grouped, AcNestResult* r)
{
    Out o = { r->msg, 1024, 0 };
    NestPart* parts;
    AcBox all;
    int n = nest_collect(h, ctx, grouped, &parts, &all);
    if (n == 0) { out_f(&o, "没选中要排的图形。"); return 0; }
    NestTally t;
    r->ok = nest_run(h, ctx, parts, n, all, &t, &o);
    r->placed = t.placed; r->kinds = t.kinds; r->sheets = t.sheets;
    nest_free(parts, n);
    return r->ok;
}

ACEXPORT int AcuteCad_RunSuperNest(const AcHostVtbl* h, void* ctx, AcNestResult* r) { return super_nest(h, ctx, 0, r); }

ACEXPORT int AcuteCad_RunSuperNestGrouped(const AcHostVtbl* h, void* ctx, AcNestResult* r) { return super_nest(h, ctx, 1, r); }
