/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the dimension tools (tool numbers 101-116,
 * 201-224, 301-305, 1001-1004), through the host table. Each tool number takes the plainest
 * behaviour that its palette label names.
 *   creating: from picked points (101-103, 108, 107, 109), from the selection's circles and arcs
 *             (104-106, 113, 114, 1002), from its curves (110-112, 115, 1001, 1003) and areas
 *             as text (1004); new dimensions, notes and texts go on the layer 标注
 *   editing:  the selected dimensions (201-224): text, positions, scale, linear factor, merge,
 *             split, erase, sums and checks
 *   notes:    leaders with a note on circles (116, 301-303) and on lines (304, 305)
 * Inputs come through the table's prompts; what the host hands over is copied at once.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>
#include "acute_core.h"

#define LAYER "标注"
#define EPS 1e-6

/* One run of a tool: the table, the message, the palette label, the drawing's DIMSCALE, how many
   objects it made and the values they show. */
typedef struct T { const AcHostVtbl* h; void* c; Out* o; const char* name; double s; int made; const char* sep; char vals[700]; } T;

/* A growing array of records of one size. */
typedef struct List { char* v; int n, cap; } List;

static void* push(List* l, size_t sz)
{
    if (l->n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sz); }
    void* e = l->v + sz * l->n++;
    memset(e, 0, sz);
    return e;
}

static void cp(char16_t* d, const char16_t* s, int cap)
{
    int i = 0;
    for (; s && s[i] && i < cap - 1; i++) d[i] = s[i];
    d[i] = 0;
}

/* A value as the host shows it: at most two decimals, no trailing zeros. */
static const char* N(double v)
{
    static char ring[8][40];
    static int k;
    char* s = ring[k++ & 7];
    snprintf(s, 40, "%.2f", fabs(v) < 0.005 ? 0.0 : v);
    char* e = s + strlen(s) - 1;
    while (*e == '0') *e-- = 0;
    if (*e == '.') *e = 0;
    return s;
}

/* Adds a value to the run's list for the message; the first value that does not fit whole ends
   the list with "…". */
static void val(T* t, const char* fmt, ...) __attribute__((format(printf, 2, 3)));
static void val(T* t, const char* fmt, ...)
{
    char v[sizeof t->vals];
    size_t n = strlen(t->vals), more = strlen("…");
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(v, sizeof v, fmt, ap);
    va_end(ap);
    if (n >= more && !strcmp(t->vals + n - more, "…")) return;
    if (n + strlen(t->sep) + strlen(v) + more < sizeof t->vals) snprintf(t->vals + n, sizeof t->vals - n, "%s%s", n ? t->sep : "", v);
    else strcat(t->vals, "…");
}

/* The reason a tool stops without a change. */
static int no(T* t, const char* why)
{
    out_f(t->o, "%s：%s", t->name, why);
    return 0;
}

static int cancelled(T* t) { return no(t, "取消了，图没有改。"); }

/* The end of a creating tool: how many it made and what they show. */
static int done(T* t)
{
    if (!t->made) return no(t, "没有建成标注（选中的对象里没有能标的）。");
    out_f(t->o, "%s：建了 %d 个，%s。", t->name, t->made, t->vals);
    return 1;
}

/* ---- geometry ---- */

static AcPt pt(double x, double y) { AcPt p = { x, y }; return p; }
static double dist(AcPt a, AcPt b) { return hypot(b.x - a.x, b.y - a.y); }
static AcPt polar(AcPt c, double r, double a) { return pt(c.x + r * cos(a), c.y + r * sin(a)); }
static int same(AcPt a, AcPt b) { return dist(a, b) < 1e-4; }

/* The counter-clockwise sweep from angle a0 to a1, in (0, 2π]. */
static double ccw(double a0, double a1)
{
    double s = fmod(a1 - a0, 2 * M_PI);
    return s <= EPS ? s + 2 * M_PI : s;
}

/* The angle at c between a and b on the side that holds the point on. */
static double sweep(AcPt c, AcPt a, AcPt b, AcPt on)
{
    double a0 = atan2(a.y - c.y, a.x - c.x), sw = ccw(a0, atan2(b.y - c.y, b.x - c.x));
    return ccw(a0, atan2(on.y - c.y, on.x - c.x)) <= sw ? sw : 2 * M_PI - sw;
}

/* The text a dimension shows: its own text with <> as the value, or the value. */
static const char* shown(const char* text, const char* v)
{
    static char ring[4][600];
    static int k;
    char* s = ring[k++ & 3];
    const char* m = strstr(text, "<>");
    if (!*text) snprintf(s, 600, "%s", v);
    else if (!m) snprintf(s, 600, "%s", text);
    else snprintf(s, 600, "%.*s%s%s", (int)(m - text), text, v, m + 2);
    return s;
}

/* One dimension through CreateDim, on the dimension layer at the drawing's scale; the value it
   shows (worked out from the same points) goes to the list. */
static int mk(T* t, int kind, AcPt p1, AcPt p2, AcPt p3, AcPt at, double ang, const char* text)
{
    AcDimOrder d = { kind, p1, p2, p3, at, ang, 2 * t->s, W(text), W(LAYER), t->s };
    char16_t hd[32];
    if (!t->h->CreateDim(t->c, &d, hd, 32)) return 0;
    t->made++;
    double v = kind == 1 ? fabs(p2.x - p1.x) : kind == 2 ? fabs(p2.y - p1.y)
             : kind == 3 ? fabs((p2.x - p1.x) * cos(ang) + (p2.y - p1.y) * sin(ang))
             : kind == 7 ? dist(p1, p2) * sweep(p1, p2, p3, at)
             : kind == 8 ? fabs(p1.x - p2.x) : kind == 9 ? fabs(p1.y - p2.y)
             : kind == 10 ? sweep(p1, p2, p3, at) * 180 / M_PI : dist(p1, p2);
    char n[48];
    snprintf(n, sizeof n, "%s%s", kind == 8 ? "X" : kind == 9 ? "Y" : "", N(v));
    val(t, "%s%s", shown(text, n), kind == 10 ? "°" : "");
    return 1;
}

/* A leader with its note, from a point on the geometry up and out to the note. */
static void leader(T* t, AcPt on, const char* note)
{
    AcPt p[3] = { on, pt(on.x + 5 * t->s, on.y + 5 * t->s), pt(on.x + 10 * t->s, on.y + 5 * t->s) };
    char16_t hd[32];
    if (t->h->CreateLeader(t->c, p, 3, W(note), 2.5 * t->s, W(LAYER), hd, 32)) { t->made++; val(t, "%s", note); }
}

/* ---- what the host hands over ---- */

typedef struct Dim { char16_t h[32], t[256], layer[256]; int kind; AcPt p1, p2, tp; double m, rot, sc, lf; } Dim;
typedef struct Circ { char16_t h[32]; AcPt c; double r, a0, a1; int arc; } Circ;
typedef struct Ent { char16_t h[32]; int kind, closed, n; AcBox b; AcChainSeg* s; AcPt c; double r, a0, a1; } Ent;

static void add_dim(void* self, const AcDimIn* d)
{
    Dim* x = push(self, sizeof *x);
    cp(x->h, d->handle, 32); cp(x->t, d->text, 256); cp(x->layer, d->layer, 256);
    x->kind = d->kind; x->p1 = d->p1; x->p2 = d->p2; x->tp = d->textPos;
    x->m = d->measurement; x->rot = d->rotationRad; x->sc = d->scale; x->lf = d->linearFactor;
}

static void add_circle(void* self, const AcCircleIn* c)
{
    Circ* x = push(self, sizeof *x);
    cp(x->h, c->handle, 32);
    x->c = c->center; x->r = c->radius; x->arc = c->isArc; x->a0 = c->startAng; x->a1 = c->endAng;
}

static void add_ent(void* self, const AcEntIn* e)
{
    Ent* x = push(self, sizeof *x);
    cp(x->h, e->handle, 32);
    x->kind = e->kind; x->b = e->box; x->closed = e->closed; x->c = e->center; x->r = e->radius;
    x->a0 = e->startAng; x->a1 = e->endAng;
    x->n = e->segs ? e->nSegs : 0;
    x->s = malloc((x->n + 1) * sizeof *x->s);
    if (x->n) memcpy(x->s, e->segs, x->n * sizeof *x->s);
}

static void free_ents(List* l)
{
    for (int i = 0; i < l->n; i++) free(((Ent*)l->v)[i].s);
    free(l->v);
}

/* 1 when the host handed over something; else 0 with the reason. */
static int got(T* t, int rc, const List* l, const char* what)
{
    if (l->n) return 1;
    out_f(t->o, "%s：%s%s。", t->name, rc ? "选中的对象里没有" : "没有选到对象（空选或取消了）", rc ? what : "");
    return 0;
}

static int dims(T* t, List* l)
{
    AcDimSink k = { l, add_dim };
    return got(t, t->h->GetDims(t->c, 1, &k), l, "标注");
}

/* The selected circles and arcs; for the hole tools (holes 1) the circles only. */
static int circles(T* t, List* l, int holes)
{
    AcCircleSink k = { l, add_circle };
    int rc = t->h->GetCircles(t->c, 1, &k), n = 0;
    for (int i = 0; i < l->n; i++)
        if (!holes || !((Circ*)l->v)[i].arc) ((Circ*)l->v)[n++] = ((Circ*)l->v)[i];
    l->n = n;
    return got(t, rc, l, holes ? "圆孔" : "圆或圆弧");
}

/* Entities by GetEnts: flags 1 asks (or takes the pickfirst set), 2 takes all, 4 one pick. */
static int ents(T* t, List* l, int flags, const char* prompt)
{
    AcEntQuery q = { sizeof q, flags, W(prompt) };
    AcEntSink k = { l, add_ent, NULL };
    return got(t, t->h->GetEnts(t->c, &q, &k), l, "图形");
}

static int curve(const Ent* e) { return e->kind >= 1 && e->kind <= 8 && e->b.valid; }

/* A closed curve that no other closed curve's box holds: the outline of a part. */
static int outer(const Ent* e, const List* l)
{
    if (!curve(e) || !e->closed) return 0;
    for (int i = 0; i < l->n; i++) {
        const Ent* f = (const Ent*)l->v + i;
        if (f != e && curve(f) && f->closed && f->b.minx <= e->b.minx && f->b.miny <= e->b.miny
            && f->b.maxx >= e->b.maxx && f->b.maxy >= e->b.maxy
            && (f->b.maxx - f->b.minx) * (f->b.maxy - f->b.miny) > (e->b.maxx - e->b.minx) * (e->b.maxy - e->b.miny) + EPS)
            return 0;
    }
    return 1;
}

static int erase1(T* t, const char16_t* h) { const char16_t* v[1] = { h }; return t->h->Erase(t->c, v, 1); }

/* ---- creating ---- */

/* 101-103, 108: one dimension of a kind from picked points (angular: the vertex first). */
static int pick_dim(T* t, int kind)
{
    static const char* const lin[] = { "第一条尺寸界线的点", "第二条尺寸界线的点", "标注线位置" };
    static const char* const ang[] = { "角的顶点", "第一条边上的点", "第二条边上的点", "标注弧的位置" };
    int n = kind == 10 ? 4 : 3;
    AcPt p[4];
    for (int i = 0; i < n; i++)
        if (t->h->AskPointFrom(t->c, W(n == 4 ? ang[i] : lin[i]), i ? &p[i - 1] : NULL, &p[i]) != 1) return cancelled(t);
    if (n == 4) mk(t, 10, p[0], p[1], p[2], p[3], 0, "");
    else mk(t, kind, p[0], p[1], p[0], p[2], 0, "");
    return done(t);
}

/* A circle's or arc's dimension: 5 diameter (count > 1 names the equal holes), 6 radius, 7 arc length. */
static void round_one(T* t, const Circ* c, int kind, int count)
{
    double mid = c->arc ? c->a0 + ccw(c->a0, c->a1) / 2 : M_PI / 4;
    AcPt on = polar(c->c, c->r, mid);
    char text[32] = "Φ<>";
    if (count > 1) snprintf(text, sizeof text, "%d×Φ<>", count);
    if (kind == 5) mk(t, 5, on, polar(c->c, c->r, mid + M_PI), on, on, 0, text);
    else if (kind == 6) mk(t, 6, c->c, on, on, on, 0, "R<>");
    else mk(t, 7, c->c, polar(c->c, c->r, c->a0), polar(c->c, c->r, c->a1), polar(c->c, c->r + 5 * t->s, mid), 0, "");
}

/* 104 diameters, 105 radii, 106 arc lengths, 1002 circles by diameter and arcs by radius, 113 one
   diameter for each size of hole with the count. */
static int round_dims(T* t, int tool, const Circ* c, int n)
{
    for (int i = 0; i < n; i++) {
        int kind = tool == 104 || tool == 113 ? 5 : tool == 105 ? 6 : tool == 106 ? 7 : c[i].arc ? 6 : 5, count = 0, first = 1;
        if (kind == 7 && !c[i].arc) continue;
        for (int j = 0; tool == 113 && j < n; j++)
            if (fabs(c[j].r - c[i].r) < EPS) { count++; first &= j >= i; }
        if (first) round_one(t, &c[i], kind, count);
    }
    return done(t);
}

/* 107 (picked points) and 114 (the circles' centres): an X and a Y ordinate from an asked origin. */
static int ordinates(T* t, const Circ* c, int n)
{
    AcPt o, q;
    if (!t->h->AskPoint(t->c, W("坐标原点"), &o)) return cancelled(t);
    List p = { 0 };
    int rc = 1;
    for (int i = 0; i < n; i++) *(AcPt*)push(&p, sizeof q) = c[i].c;
    while (!c && (rc = t->h->AskPointFrom(t->c, W("要标坐标的点（回车结束）"), &o, &q)) == 1) *(AcPt*)push(&p, sizeof q) = q;
    for (int i = 0; rc && i < p.n; i++) {
        AcPt a = ((AcPt*)p.v)[i];
        mk(t, 8, a, o, a, pt(a.x, a.y + 5 * t->s), 0, "");
        mk(t, 9, a, o, a, pt(a.x + 5 * t->s, a.y), 0, "");
    }
    int k = p.n;
    free(p.v);
    return !rc ? cancelled(t) : k ? done(t) : no(t, "没给点。");
}

/* 109: dimensions between consecutive picked points, horizontal, vertical or aligned. */
static int chain(T* t)
{
    char16_t k[8];
    if (!t->h->AskKeyword(t->c, W("标注方向 [水平(H)/垂直(V)/对齐(A)]"), W("H V A"), W("A"), k, 8)) return cancelled(t);
    int kind = k[0] == 'H' ? 1 : k[0] == 'V' ? 2 : 4, rc;
    List l = { 0 };
    AcPt q, *p;
    while ((rc = t->h->AskPointFrom(t->c, W(l.n ? "下一点（回车结束）" : "第一点"), l.n ? &((AcPt*)l.v)[l.n - 1] : NULL, &q)) == 1)
        *(AcPt*)push(&l, sizeof q) = q;
    p = (AcPt*)l.v;
    double lo = 0, hi = 0, off = 10 * t->s;
    for (int i = 0; i < l.n; i++) {
        if (!i || p[i].y < lo) lo = p[i].y;
        if (!i || p[i].x > hi) hi = p[i].x;
    }
    for (int i = 0; rc && i + 1 < l.n; i++) {
        AcPt a = p[i], b = p[i + 1], m = pt((a.x + b.x) / 2, (a.y + b.y) / 2);
        double d = dist(a, b) > EPS ? dist(a, b) : 1;
        mk(t, kind, a, b, a, kind == 1 ? pt(m.x, lo - off) : kind == 2 ? pt(hi + off, m.y)
                                          : pt(m.x - (b.y - a.y) / d * off, m.y + (b.x - a.x) / d * off), 0, "");
    }
    int n = l.n;
    free(l.v);
    if (!rc) return cancelled(t);
    return n < 2 ? no(t, "至少要两个点。") : done(t);
}

/* The overall width under the box and the height on its right. */
static void box_dims(T* t, AcBox b)
{
    double off = 10 * t->s;
    AcPt a = pt(b.minx, b.miny), r = pt(b.maxx, b.miny);
    mk(t, 1, a, r, a, pt((b.minx + b.maxx) / 2, b.miny - off), 0, "");
    mk(t, 2, r, pt(b.maxx, b.maxy), r, pt(b.maxx + off, (b.miny + b.maxy) / 2), 0, "");
}

/* 110 the selection's overall size, 111 each part's (outer closed curves), 112 the drawing's
   overall size with its circles' diameters and arcs' radii. */
static int outline(T* t, int tool, List* l)
{
    AcBox all = { 0 };
    for (int i = 0; i < l->n; i++) {
        const Ent* e = (const Ent*)l->v + i;
        if (!curve(e)) continue;
        if (tool == 111) { if (outer(e, l)) box_dims(t, e->b); continue; }
        if (!all.valid) all = e->b;
        all.minx = fmin(all.minx, e->b.minx); all.miny = fmin(all.miny, e->b.miny);
        all.maxx = fmax(all.maxx, e->b.maxx); all.maxy = fmax(all.maxy, e->b.maxy);
    }
    if (all.valid) box_dims(t, all);
    for (int i = 0; tool == 112 && i < l->n; i++) {
        const Ent* e = (const Ent*)l->v + i;
        Circ c = { { 0 }, e->c, e->r, e->a0, e->a1, e->kind == 2 };
        if (e->kind == 2 || e->kind == 3) round_one(t, &c, e->kind == 3 ? 5 : 6, 1);
    }
    return done(t);
}

/* 115 (at an asked position) and 1001 (outside the curve): each straight edge by its direction,
   horizontal, vertical or aligned. */
static int edge_dims(T* t, int ask, List* l)
{
    AcPt at = { 0 };
    if (ask && t->h->AskPointFrom(t->c, W("标注线位置"), NULL, &at) != 1) return cancelled(t);
    for (int i = 0; i < l->n; i++) {
        const Ent* e = (const Ent*)l->v + i;
        for (int j = 0; curve(e) && j < e->n; j++) {
            AcPt a = e->s[j].a, b = e->s[j].b, m = pt((a.x + b.x) / 2, (a.y + b.y) / 2);
            double dx = b.x - a.x, dy = b.y - a.y, d = hypot(dx, dy);
            if (fabs(e->s[j].bulge) > EPS || d < EPS) continue;
            if (!ask) {
                double nx = -dy / d, ny = dx / d, side = nx * (m.x - (e->b.minx + e->b.maxx) / 2) + ny * (m.y - (e->b.miny + e->b.maxy) / 2);
                if (side < -EPS) { nx = -nx; ny = -ny; }
                at = pt(m.x + nx * 10 * t->s, m.y + ny * 10 * t->s);
            }
            mk(t, fabs(dy) < EPS ? 1 : fabs(dx) < EPS ? 2 : 4, a, b, a, at, 0, "");
        }
    }
    return done(t);
}

/* 1003: the angle at each corner where two straight edges meet. */
static int corner_angles(T* t, List* l)
{
    for (int i = 0; i < l->n; i++) {
        const Ent* e = (const Ent*)l->v + i;
        for (int j = 0; curve(e) && e->n > 1 && j < (e->closed ? e->n : e->n - 1); j++) {
            const AcChainSeg *s1 = &e->s[j], *s2 = &e->s[(j + 1) % e->n];
            if (fabs(s1->bulge) > EPS || fabs(s2->bulge) > EPS || !same(s1->b, s2->a)) continue;
            AcPt v = s1->b;
            double l1 = dist(v, s1->a), l2 = dist(v, s2->b);
            if (l1 < EPS || l2 < EPS) continue;
            double bx = (s1->a.x - v.x) / l1 + (s2->b.x - v.x) / l2, by = (s1->a.y - v.y) / l1 + (s2->b.y - v.y) / l2, bl = hypot(bx, by);
            if (bl < 1e-9 || bl > 2 - 1e-9) continue;   /* straight on, or folded back */
            mk(t, 10, v, s1->a, s2->b, pt(v.x + bx / bl * 10 * t->s, v.y + by / bl * 10 * t->s), 0, "");
        }
    }
    return done(t);
}

/* The area a closed chain of segments encloses; a bulge adds or takes its circular segment. */
static double area(const AcChainSeg* s, int n)
{
    double a = 0;
    for (int i = 0; i < n; i++) {
        a += (s[i].a.x * s[i].b.y - s[i].b.x * s[i].a.y) / 2;
        if (fabs(s[i].bulge) > EPS) {
            double th = 4 * atan(s[i].bulge), r = dist(s[i].a, s[i].b) / 2 / sin(th / 2);
            a += r * r / 2 * (th - sin(th));
        }
    }
    return fabs(a);
}

/* 1004: each outline's area as a text at the middle of its box. */
static int areas(T* t, List* l)
{
    for (int i = 0; i < l->n; i++) {
        const Ent* e = (const Ent*)l->v + i;
        if (!outer(e, l) || !e->n) continue;
        char s[64];
        char16_t hd[32];
        double a = area(e->s, e->n);
        AcPt at = pt((e->b.minx + e->b.maxx) / 2, (e->b.miny + e->b.maxy) / 2);
        snprintf(s, sizeof s, "面积=%s", N(a));
        if (t->h->DrawTextOn(t->c, &at, 2.5 * t->s, W(s), W(LAYER), hd, 32)) { t->made++; val(t, "%s", s); }
    }
    return done(t);
}

/* 116 hole, 301 tap, 302 countersink, 303 nut: a note for each size of hole, asked with a default
   from the diameter (the hole note is the diameter), on the first hole of that size. */
static int hole_notes(T* t, int tool, const Circ* c, int n)
{
    static const int nut[] = { 3, 4, 5, 6, 8, 10, 12 };
    char (*note)[200] = calloc(n, sizeof *note);
    int ok = 1;
    for (int i = 0; ok && i < n; i++) {
        int count = 0, first = 1;
        for (int j = 0; j < n; j++) if (fabs(c[j].r - c[i].r) < EPS) { count++; first &= j >= i; }
        if (!first) continue;
        char ask[160], def[64], pre[16] = "", d[40];
        char16_t ans[64] = { 0 };
        snprintf(d, sizeof d, "%s", N(2 * c[i].r));
        if (count > 1) snprintf(pre, sizeof pre, "%d-", count);
        if (tool == 303) {
            int m = 0;
            while (m + 1 < 7 && nut[m + 1] < 2 * c[i].r) m++;
            snprintf(ask, sizeof ask, "Φ%s 孔的螺母 [M3/M4/M5/M6/M8/M10/M12]", d);
            snprintf(def, sizeof def, "M%d", nut[m]);
            ok = t->h->AskKeyword(t->c, W(ask), W("M3 M4 M5 M6 M8 M10 M12"), W(def), ans, 64) != 0;
            snprintf(note[i], 200, "%s螺母 %s", pre, U8(ans));
        } else if (tool != 116) {
            snprintf(ask, sizeof ask, tool == 301 ? "Φ%s 孔的螺纹规格" : "Φ%s 孔的沉孔（沉孔直径×深度）", d);
            if (tool == 301) snprintf(def, sizeof def, "M%s", d);
            else snprintf(def, sizeof def, "Φ%s×%s", N(4 * c[i].r), N(c[i].r));
            ok = t->h->AskString(t->c, W(ask), W(def), ans, 64) != 0;
            if (tool == 301) snprintf(note[i], 200, "%s%s", pre, U8(ans));
            else snprintf(note[i], 200, "%sΦ%s 沉孔%s", pre, d, U8(ans));
        } else snprintf(note[i], 200, "%sΦ%s", pre, d);
    }
    for (int i = 0; ok && i < n; i++)
        if (note[i][0]) leader(t, polar(c[i].c, c[i].r, M_PI / 4), note[i]);
    free(note);
    return ok ? done(t) : cancelled(t);
}

/* 304 groove and 305 bend: one asked note on each selected line, at the middle of its first edge. */
static int line_notes(T* t, int tool, List* l)
{
    char note[200];
    char16_t ans[64];
    double deg = 90;
    if (tool == 304) {
        if (!t->h->AskString(t->c, W("刨槽说明"), W("V槽 90°"), ans, 64)) return cancelled(t);
        snprintf(note, sizeof note, "%s", U8(ans));
    } else {
        if (!t->h->AskKeyword(t->c, W("折弯方向 [上(U)/下(D)]"), W("U D"), W("U"), ans, 64)
            || !t->h->AskReal(t->c, W("折弯角度"), 90, &deg)) return cancelled(t);
        snprintf(note, sizeof note, "%s折 %s°", ans[0] == 'D' ? "下" : "上", N(deg));
    }
    for (int i = 0; i < l->n; i++) {
        const Ent* e = (const Ent*)l->v + i;
        if (curve(e) && e->n) leader(t, pt((e->s[0].a.x + e->s[0].b.x) / 2, (e->s[0].a.y + e->s[0].b.y) / 2), note);
    }
    return done(t);
}

/* ---- editing the selected dimensions ---- */

/* The direction a linear dimension measures along, in [0, π); 0 for other kinds. */
static int dir(const Dim* d, double* a)
{
    if (d->kind != 1 && d->kind != 2) return 0;
    *a = fmod((d->kind == 1 ? d->rot : atan2(d->p2.y - d->p1.y, d->p2.x - d->p1.x)) + 4 * M_PI, M_PI);
    if (*a > M_PI - EPS) *a = 0;
    return 1;
}

/* A dimension over two points along the direction of d (rotated or aligned like d). */
static int like(T* t, const Dim* d, AcPt a, AcPt b, AcPt at)
{
    return d->kind == 1 ? mk(t, 3, a, b, a, at, d->rot, "") : mk(t, 4, a, b, a, at, 0, "");
}

/* A text of nothing but a number: the value a text override fixes. */
static int number(const char16_t* s, double* v)
{
    const char* u = U8(s);
    char* end;
    *v = strtod(u, &end);
    return *u && end != u && !*end;
}

/* 201 all to one asked point, 210 each text, 221 each dimension line (or text). */
static int place(T* t, int tool, Dim* d, int n)
{
    AcPt* to = calloc(n, sizeof *to);
    int moved = 0, rc = 1;
    for (int i = 0; rc && i < n; i++) {
        char ask[200];
        snprintf(ask, sizeof ask, "%s %s 的%s新位置（回车不动）", U8(d[i].h), shown(U8(d[i].t), N(d[i].m * d[i].lf)), tool == 210 ? "文字" : "标注线");
        if (tool == 201 && i) to[i] = to[0];
        else rc = t->h->AskPointFrom(t->c, W(tool == 201 ? "标注线对齐到的点" : ask), &d[i].tp, &to[i]);
        if (rc == 2) { to[i].x = NAN; rc = tool != 201; }
    }
    for (int i = 0; rc && i < n; i++) {
        if (isnan(to[i].x)) continue;
        int ok = tool == 210 ? t->h->SetDimTextPos(t->c, d[i].h, &to[i]) : t->h->SetDimLinePos(t->c, d[i].h, &to[i]);
        if (!ok && tool == 221) ok = t->h->SetDimTextPos(t->c, d[i].h, &to[i]);
        if (ok) { moved++; val(t, "%s→(%s,%s)", U8(d[i].h), N(to[i].x), N(to[i].y)); }
    }
    free(to);
    if (!rc) return cancelled(t);
    out_f(t->o, "%s：%d 个标注里 %d 个移到新位置%s%s。", t->name, n, moved, moved ? "：" : "", t->vals);
    return 1;
}

/* Where p lies across the direction a. */
static double across(AcPt p, double a) { return p.y * cos(a) - p.x * sin(a); }

/* 1 when the dimension lines of d and e both lie beyond one side of the four points they measure. */
static int one_side(const Dim* d, const Dim* e, double a)
{
    AcPt q[4] = { d->p1, d->p2, e->p1, e->p2 };
    double lo = INFINITY, hi = -INFINITY, u = across(d->tp, a), v = across(e->tp, a);
    for (int k = 0; k < 4; k++) { lo = fmin(lo, across(q[k], a)); hi = fmax(hi, across(q[k], a)); }
    return (u < lo - EPS && v < lo - EPS) || (u > hi + EPS && v > hi + EPS);
}

/* 222: erase duplicates, put the rest on the dimension layer, line each up with the first of its
   direction on the same side of what they measure; the counts are of those that changed. */
static int tidy(T* t, Dim* d, int n)
{
    char* gone = calloc(n, 1);
    int dup = 0, lay = 0, lined = 0;
    double a, b;
    for (int i = 0; i < n; i++)
        for (int j = 0; j < i; j++)
            if (!gone[j] && d[j].kind == d[i].kind && ((same(d[i].p1, d[j].p1) && same(d[i].p2, d[j].p2)) || (same(d[i].p1, d[j].p2) && same(d[i].p2, d[j].p1)))
                && erase1(t, d[i].h)) { gone[i] = 1; dup++; break; }
    for (int i = 0; i < n; i++) {
        if (gone[i]) continue;
        if (!eq16(d[i].layer, W(LAYER))) lay += t->h->SetDimLayer(t->c, d[i].h, W(LAYER));
        for (int j = 0; j < i && dir(&d[i], &a); j++)
            if (!gone[j] && d[j].kind == d[i].kind && dir(&d[j], &b) && fabs(a - b) < EPS && one_side(&d[i], &d[j], a)) {
                if (fabs(across(d[j].tp, a) - across(d[i].tp, a)) > EPS && t->h->SetDimLinePos(t->c, d[i].h, &d[j].tp)) { lined++; d[i].tp = d[j].tp; }
                break;
            }
    }
    free(gone);
    out_f(t->o, "%s：%d 个标注，删了 %d 个重复，%d 个的标注线对齐到同方向、同一侧的第一个上，%d 个放到%s层。", t->name, n, dup, lined, lay, LAYER);
    return 1;
}

/* 202 the text back to the measurement; 206 also linear factor 1 and the drawing's scale. */
static int reset(T* t, int full, Dim* d, int n)
{
    int k = 0;
    for (int i = 0; i < n; i++) {
        if (!t->h->SetDimText(t->c, d[i].h, W(""))) continue;
        if (full) { t->h->SetDimLinearFactor(t->c, d[i].h, 1); t->h->SetDimScale(t->c, d[i].h, t->s); }
        k++;
        val(t, "%s", N(full ? d[i].m : d[i].m * d[i].lf));
    }
    out_f(t->o, "%s：%d 个标注的文字回到测量值 %s。", t->name, k, t->vals);
    return k > 0;
}

/* 207 T, 208 TT, 209 Φ, 211 the asked tolerance, 220 the asked prefix and suffix; an affix the
   text already has is not added again: TT takes the place of a trailing T, and a text that
   carries Φ (or %%c) anywhere gets no second one. */
static int affix(T* t, int tool, Dim* d, int n)
{
    char pre[200] = "", suf[200] = "";
    if (tool == 207 || tool == 208) strcpy(suf, tool == 207 ? "T" : "TT");
    if (tool == 209) strcpy(pre, "Φ");
    if (tool == 220) {
        char16_t a[64], b[64];
        if (!t->h->AskString(t->c, W("前缀"), W(""), a, 64) || !t->h->AskString(t->c, W("后缀"), W(""), b, 64)) return cancelled(t);
        snprintf(pre, sizeof pre, "%s", U8(a));
        snprintf(suf, sizeof suf, "%s", U8(b));
        if (!*pre && !*suf) return no(t, "前缀后缀都没给，没有改。");
    }
    if (tool == 211) {
        double up = 0.1, lo = -0.1;
        if (!t->h->AskReal(t->c, W("上偏差"), up, &up) || !t->h->AskReal(t->c, W("下偏差"), lo, &lo)) return cancelled(t);
        if (fabs(up + lo) < EPS) snprintf(suf, sizeof suf, "±%s", N(fabs(up)));
        else snprintf(suf, sizeof suf, "\\S%s%s^%s%s;", up > 0 ? "+" : "", N(up), lo > 0 ? "+" : "", N(lo));
    }
    int k = 0;
    for (int i = 0; i < n; i++) {
        char base[300], text[704];
        snprintf(base, sizeof base, "%s", d[i].t[0] ? U8(d[i].t) : "<>");
        size_t lb = strlen(base), ls = strlen(suf);
        if (tool == 208 && lb && base[lb - 1] == 'T' && (lb < 2 || base[lb - 2] != 'T')) base[--lb] = 0;
        int has = tool == 209 ? strstr(base, pre) || strstr(base, "%%c") || strstr(base, "%%C") : !strncmp(base, pre, strlen(pre));
        snprintf(text, sizeof text, "%s%s%s", has ? "" : pre, base, lb >= ls && !strcmp(base + lb - ls, suf) ? "" : suf);
        if (t->h->SetDimText(t->c, d[i].h, W(text))) { k++; val(t, "%s", shown(text, N(d[i].m * d[i].lf))); }
    }
    out_f(t->o, "%s：%d 个标注改成 %s。", t->name, k, t->vals);
    return k > 0;
}

static int root(int* g, int i) { while (g[i] != i) i = g[i]; return i; }

/* 203 all linear dimensions of one direction, 205 only those that meet end to end: one dimension
   over the outermost points in place of each group. */
static int merge(T* t, int join, Dim* d, int n)
{
    int* g = malloc(n * sizeof *g), groups = 0, merged = 0;
    double a, b;
    for (int i = 0; i < n; i++) g[i] = i;
    for (int i = 0; i < n; i++)
        for (int j = 0; j < i; j++)
            if (d[i].kind == d[j].kind && dir(&d[i], &a) && dir(&d[j], &b) && fabs(a - b) < EPS
                && (!join || same(d[i].p1, d[j].p1) || same(d[i].p1, d[j].p2) || same(d[i].p2, d[j].p1) || same(d[i].p2, d[j].p2)))
                g[root(g, i)] = root(g, j);
    for (int r = 0; r < n; r++) {
        int size = 0;
        AcPt lo = d[r].p1, hi = d[r].p1;
        if (root(g, r) != r || !dir(&d[r], &a)) continue;
        for (int i = 0; i < n; i++) {
            if (root(g, i) != r) continue;
            size++;
            for (int k = 0; k < 2; k++) {
                AcPt p = k ? d[i].p2 : d[i].p1;
                double u = p.x * cos(a) + p.y * sin(a);
                if (u < lo.x * cos(a) + lo.y * sin(a)) lo = p;
                if (u > hi.x * cos(a) + hi.y * sin(a)) hi = p;
            }
        }
        if (size < 2 || !like(t, &d[r], lo, hi, d[r].tp)) continue;
        for (int i = 0; i < n; i++) if (root(g, i) == r) erase1(t, d[i].h);
        groups++;
        merged += size;
    }
    free(g);
    if (!groups) return no(t, join ? "没有首尾相接的同方向线性标注可连。" : "没有同方向的线性标注可合并。");
    out_f(t->o, "%s：%d 个标注并成 %d 个，%s。", t->name, merged, groups, t->vals);
    return 1;
}

/* 204: each linear dimension into two at an asked point between its extension lines. */
static int split(T* t, Dim* d, int n)
{
    AcPt* at = calloc(n, sizeof *at);
    int rc = 1, k = 0;
    double a;
    for (int i = 0; rc && i < n; i++) {
        char ask[200];
        at[i].x = NAN;
        if (!dir(&d[i], &a)) continue;
        snprintf(ask, sizeof ask, "%s %s 的断开点（回车不断）", U8(d[i].h), N(d[i].m * d[i].lf));
        rc = t->h->AskPointFrom(t->c, W(ask), &d[i].p1, &at[i]);
        if (rc == 2) at[i].x = NAN;
    }
    for (int i = 0; rc && i < n; i++) {
        if (isnan(at[i].x) || !dir(&d[i], &a)) continue;
        double u = (d[i].p2.x - d[i].p1.x) * cos(a) + (d[i].p2.y - d[i].p1.y) * sin(a);
        double f = fabs(u) < EPS ? 0 : ((at[i].x - d[i].p1.x) * cos(a) + (at[i].y - d[i].p1.y) * sin(a)) / u;
        if (!(f > EPS && f < 1 - EPS)) continue;
        AcPt q = pt(d[i].p1.x + f * (d[i].p2.x - d[i].p1.x), d[i].p1.y + f * (d[i].p2.y - d[i].p1.y));
        int made = like(t, &d[i], d[i].p1, q, d[i].tp);
        if (made + like(t, &d[i], q, d[i].p2, d[i].tp) == 2 && erase1(t, d[i].h)) k++;
    }
    free(at);
    if (!rc) return cancelled(t);
    if (!k) return no(t, "没有断开（断开点要在线性标注的两条尺寸界线之间）。");
    out_f(t->o, "%s：%d 个标注断成 %d 段，%s。", t->name, k, t->made, t->vals);
    return 1;
}

/* 212: the sum of the values the selected linear dimensions show; the kinds left out (angular,
   diameter, radius, arc length) are named. */
static int sum(T* t, Dim* d, int n)
{
    double s = 0;
    int k = 0;
    char left[64] = "";
    t->sep = " + ";
    for (int i = 0; i < n; i++) {
        const char* kind = d[i].kind == 3 ? "直径" : d[i].kind == 4 ? "半径" : d[i].kind == 5 ? "角度" : d[i].kind == 7 ? "弧长" : NULL;
        if (kind && !strstr(left, kind)) snprintf(left + strlen(left), sizeof left - strlen(left), "%s%s", *left ? "、" : "", kind);
        if (kind) continue;
        s += d[i].m * d[i].lf;
        k++;
        val(t, "%s", N(d[i].m * d[i].lf));
    }
    char why[128];
    snprintf(why, sizeof why, "选中的只有%s标注，没有可加的长度。", left);
    if (!k) return no(t, why);
    out_f(t->o, "%s：%d 个标注 %s = %s", t->name, k, t->vals, N(s));
    out_f(t->o, *left ? "（%s标注不计）。" : "%s。", left);
    return 1;
}

/* 213 */
static int erase_dims(T* t, Dim* d, int n)
{
    int k = 0;
    for (int i = 0; i < n; i++) k += erase1(t, d[i].h);
    out_f(t->o, "%s：删了 %d 个标注。", t->name, k);
    return k > 0;
}

/* 214 scale, 215 linear factor, 216 scale times a factor, 224 one scale with factor 1 (and the
   drawing's), 219 the scale of a picked frame against an asked sheet (and the drawing's). */
static int rescale(T* t, int tool, Dim* d, int n)
{
    static const char* const paper[] = { "A0", "A1", "A2", "A3", "A4" };
    static const double side[] = { 1189, 841, 594, 420, 297 };
    double v = 0;
    const char* what = tool == 215 ? "测量比例" : "比例";
    char frame[120] = "";
    if (tool == 219) {
        List l = { 0 };
        char16_t k[8];
        int ok = ents(t, &l, 4, "点选图框");
        AcBox b = ok ? ((Ent*)l.v)->b : (AcBox){ 0 };
        free_ents(&l);
        if (!ok) return 0;
        if (!b.valid) return no(t, "点到的对象量不出大小。");
        if (!t->h->AskKeyword(t->c, W("图幅 [A0/A1/A2/A3/A4]"), W("A0 A1 A2 A3 A4"), W("A3"), k, 8)) return cancelled(t);
        int p = k[1] >= '0' && k[1] <= '4' ? k[1] - '0' : 3;
        v = fmax(b.maxx - b.minx, b.maxy - b.miny) / side[p];
        snprintf(frame, sizeof frame, "（图框 %s×%s 配 %s）", N(b.maxx - b.minx), N(b.maxy - b.miny), paper[p]);
    } else if (!t->h->AskReal(t->c, W(tool == 214 ? "新的标注比例（DIMSCALE）" : tool == 215 ? "测量比例（显示值 = 实长 × 比例）"
                                       : tool == 216 ? "标注放大倍数" : "统一的标注比例"), tool == 215 || tool == 216 ? 1 : t->s, &v))
        return cancelled(t);
    if (!(v > 0)) return no(t, "比例要大于 0，没有改。");
    int k = 0;
    for (int i = 0; i < n; i++) {
        int ok = tool == 215 ? t->h->SetDimLinearFactor(t->c, d[i].h, v) : t->h->SetDimScale(t->c, d[i].h, tool == 216 ? d[i].sc * v : v);
        if (ok && tool == 224) t->h->SetDimLinearFactor(t->c, d[i].h, 1);
        k += ok;
    }
    int style = (tool == 219 || tool == 224) && t->h->SetDimStyleScale(t->c, v);
    out_f(t->o, tool == 216 ? "%s：%d 个标注的%s放大 %s 倍%s%s。" : "%s：%d 个标注的%s改成 %s%s%s。", t->name, k, what, N(v), frame, style ? "，图的 DIMSCALE 也改了" : "");
    return k > 0;
}

/* 217: the dimensions show the length they measure (linear factor 1, no number in place of it);
   218: the geometry is scaled so that it measures what the dimensions show, which then read 1:1. */
static int one_to_one(T* t, int geom, Dim* d, int n)
{
    double f = 1, x;
    for (int i = 0; geom && i < n && f == 1; i++)
        if (d[i].kind != 5 && d[i].m > EPS && fabs((number(d[i].t, &x) ? x : d[i].m * d[i].lf) / d[i].m - 1) > EPS)
            f = (number(d[i].t, &x) ? x : d[i].m * d[i].lf) / d[i].m;
    if (geom && f == 1) { out_f(t->o, "%s：标注和图形已经是 1:1，没有缩放。", t->name); return 1; }
    Handles hs = { 0 };
    if (geom) {
        List l = { 0 };
        AcPt b;
        int ok = ents(t, &l, 1, "选择要按标注缩放的图形");
        for (int i = 0; i < l.n; i++) hs_add(&hs, ((Ent*)l.v)[i].h);
        free_ents(&l);
        if (ok && !t->h->AskPoint(t->c, W("缩放基点"), &b)) ok = cancelled(t);
        for (int i = 0; ok && i < n; i++) {
            int j = 0;
            while (j < hs.n && !eq16(hs.v[j], d[i].h)) j++;
            if (j == hs.n) hs_add(&hs, d[i].h);
        }
        if (ok && !t->h->ScaleEntities(t->c, HV(hs), hs.n, &b, f)) ok = no(t, "宿主没有缩放这些对象。");
        if (!ok) { hs_free(&hs); return 0; }
    }
    int k = 0;
    for (int i = 0; i < n; i++) {
        int c = fabs(d[i].lf - 1) > EPS && t->h->SetDimLinearFactor(t->c, d[i].h, 1);
        c |= number(d[i].t, &x) && t->h->SetDimText(t->c, d[i].h, W(""));
        if (c) { k++; val(t, "%s", N(d[i].m * f)); }
    }
    if (geom) out_f(t->o, "%s：%d 个对象按 %s 倍缩放，%d 个标注改回 1:1：%s。", t->name, hs.n, N(f), k, t->vals);
    else if (k) out_f(t->o, "%s：%d 个标注里 %d 个改回 1:1：%s。", t->name, n, k, t->vals);
    else out_f(t->o, "%s：%d 个标注都已是 1:1。", t->name, n);
    hs_free(&hs);
    return 1;
}

/* 223: the dimensions that show another value than they measure (a text in place of the
   measurement, or a linear factor), selected and listed. */
static int check(T* t, Dim* d, int n)
{
    Handles hs = { 0 };
    for (int i = 0; i < n; i++) {
        int fixed = d[i].t[0] && !strstr(U8(d[i].t), "<>");
        if (!fixed && (d[i].kind == 5 || fabs(d[i].lf - 1) < EPS)) continue;
        hs_add(&hs, d[i].h);
        val(t, "%s 显示 %s 实测 %s", U8(d[i].h), fixed ? U8(d[i].t) : N(d[i].m * d[i].lf), N(d[i].m));
    }
    if (hs.n) {
        t->h->Select(t->c, HV(hs), hs.n);
        out_f(t->o, "%s：%d 个标注里 %d 个显示的不是实测值（已选中）：%s。", t->name, n, hs.n, t->vals);
    } else out_f(t->o, "%s：%d 个标注显示的都是实测值。", t->name, n);
    hs_free(&hs);
    return 1;
}

static const struct { int tool; const char* name; } kNames[] = {
    { 101, "水平标注" }, { 102, "垂直标注" }, { 103, "对齐标注" }, { 104, "直径标注" }, { 105, "半径标注" },
    { 106, "弧长标注" }, { 107, "坐标标注" }, { 108, "角度标注" }, { 109, "逐点标注" }, { 110, "外形标注" },
    { 111, "批量外形" }, { 112, "标注所有" }, { 113, "多圆孔径标注" }, { 114, "圆孔坐标" }, { 115, "线型标注" },
    { 116, "孔标注" }, { 201, "标注对齐" }, { 202, "文字还原" }, { 203, "合并标注" }, { 204, "断开标注" },
    { 205, "连接标注" }, { 206, "还原标注" }, { 207, "标注后加T" }, { 208, "标注后加TT" }, { 209, "标注后加Φ" },
    { 210, "移动文字" }, { 211, "公差标注" }, { 212, "标注求和" }, { 213, "删除标注" }, { 214, "改标注比例" },
    { 215, "调标注比" }, { 216, "动态调整大小" }, { 217, "标注1：1" }, { 218, "图形1：1" }, { 219, "匹配图框" },
    { 220, "标注前后缀" }, { 221, "标注调整" }, { 222, "标注整理" }, { 223, "检查标注" }, { 224, "标注比例归一" },
    { 301, "攻牙标注" }, { 302, "沉孔标注" }, { 303, "螺母标注" }, { 304, "刨槽标注" }, { 305, "折弯标注" },
    { 1001, "自动尺寸" }, { 1002, "圆弧标注" }, { 1003, "自动角度" }, { 1004, "面积标注" },
};

/* The tools that work on the selected dimensions. */
static int edit(T* t, int tool, Dim* d, int n)
{
    switch (tool) {
    case 201: case 210: case 221: return place(t, tool, d, n);
    case 202: case 206: return reset(t, tool == 206, d, n);
    case 203: case 205: return merge(t, tool == 205, d, n);
    case 204: return split(t, d, n);
    case 212: return sum(t, d, n);
    case 213: return erase_dims(t, d, n);
    case 214: case 215: case 216: case 219: case 224: return rescale(t, tool, d, n);
    case 217: case 218: return one_to_one(t, tool == 218, d, n);
    case 222: return tidy(t, d, n);
    case 223: return check(t, d, n);
    default: return affix(t, tool, d, n);
    }
}

int dim_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    T t = { h, ctx, o, NULL, 1, 0, "、", "" };
    for (size_t i = 0; i < sizeof kNames / sizeof *kNames; i++) if (kNames[i].tool == tool) t.name = kNames[i].name;
    if (!t.name) return -1;
    t.s = h->DimStyleScale(ctx);
    List l = { 0 };
    int ok = 0;
    if (tool >= 201 && tool <= 224) {
        if (dims(&t, &l)) ok = edit(&t, tool, (Dim*)l.v, l.n);
        free(l.v);
        return ok;
    }
    h->EnsureLayer(ctx, W(LAYER), 4);
    switch (tool) {
    case 101: case 102: case 103: return pick_dim(&t, tool == 101 ? 1 : tool == 102 ? 2 : 4);
    case 108: return pick_dim(&t, 10);
    case 107: return ordinates(&t, NULL, 0);
    case 109: return chain(&t);
    case 104: case 105: case 106: case 1002: case 113: case 114: case 116: case 301: case 302: case 303:
        if (circles(&t, &l, tool >= 113 && tool <= 303)) ok = tool == 114 ? ordinates(&t, (Circ*)l.v, l.n)
                                : tool == 116 || (tool >= 301 && tool <= 303) ? hole_notes(&t, tool, (Circ*)l.v, l.n) : round_dims(&t, tool, (Circ*)l.v, l.n);
        free(l.v);
        return ok;
    }
    static const struct { int tool, flags; const char* prompt; } ask[] = {
        { 110, 1, "选择要标外形的图形" }, { 111, 1, "选择要标外形的零件" }, { 112, 2, "" }, { 115, 1, "选择要标注的线" },
        { 304, 1, "选择刨槽线" }, { 305, 1, "选择折弯线" }, { 1001, 1, "选择要标尺寸的图形" }, { 1003, 1, "选择要标角度的图形" },
        { 1004, 1, "选择要标面积的轮廓" },
    };
    for (size_t i = 0; i < sizeof ask / sizeof *ask; i++)
        if (ask[i].tool == tool && ents(&t, &l, ask[i].flags, ask[i].prompt))
            ok = tool <= 112 ? outline(&t, tool, &l) : tool == 115 || tool == 1001 ? edge_dims(&t, tool == 115, &l)
               : tool >= 304 && tool <= 305 ? line_notes(&t, tool, &l) : tool == 1003 ? corner_angles(&t, &l) : areas(&t, &l);
    free_ents(&l);
    return ok;
}
