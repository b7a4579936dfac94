/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the text and line tools (tool numbers
 * 401-406, 501-522), through the host table. Each tool number takes the plainest behaviour that
 * its palette label names; its message is made from what the host handed back.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "acute_core.h"

#define CURVES "LINE,ARC,CIRCLE,LWPOLYLINE,SPLINE,ELLIPSE"
#define DEG (180.0 / M_PI)

/* One entity, curve, circle or text as the host handed it, copied; pts collects points found on it. */
typedef struct Ent {
    char16_t *handle, *layer, *text;
    int kind, closed, nSegs, nPts, isArc, hAlign, vAlign;
    AcChainSeg* segs;
    AcPt* pts;
    AcBox box;
    AcPt center, p1, p2;
    double radius, height, length, zMin, zMax, measurement, rot, widthFactor;
} Ent;
typedef struct Ents { Ent* v; int n, cap; AcPt pick; } Ents;

static int len16(const char16_t* s) { int n = 0; while (s && s[n]) n++; return n; }
static int starts16(const char16_t* s, const char16_t* p) { while (*p && *s == *p) s++, p++; return !*p; }

static Ent* grow(Ents* l)
{
    if (l->n == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->v = realloc(l->v, l->cap * sizeof *l->v); }
    Ent* e = &l->v[l->n++];
    memset(e, 0, sizeof *e);
    return e;
}

static AcChainSeg* dup_segs(const AcChainSeg* s, int n)
{
    AcChainSeg* c = malloc((n > 0 ? n : 1) * sizeof *c);
    if (n > 0) memcpy(c, s, n * sizeof *c);
    return c;
}

static void ents_free(Ents* l)
{
    for (int i = 0; i < l->n; i++) {
        Ent* e = &l->v[i];
        free(e->handle); free(e->layer); free(e->text); free(e->segs); free(e->pts);
    }
    free(l->v);
    memset(l, 0, sizeof *l);
}

/* ---- sinks: each copies what the host hands over, which lives only for the call ---- */
static void add_ent(void* self, const AcEntIn* in)
{
    Ent* e = grow(self);
    e->handle = dup16(in->handle); e->layer = dup16(in->layer); e->text = dup16(in->text);
    e->kind = in->kind; e->closed = in->closed; e->box = in->box;
    e->nSegs = in->nSegs; e->segs = dup_segs(in->segs, in->nSegs);
    e->center = in->center; e->radius = in->radius; e->height = in->height; e->length = in->length;
    e->zMin = in->zMin; e->zMax = in->zMax;
    e->p1 = in->dimP1; e->p2 = in->dimP2; e->measurement = in->measurement; e->rot = in->dimRotation;
}
static void set_pick(void* self, const AcPt* p) { ((Ents*)self)->pick = *p; }
static void add_curve(void* self, const AcSegCurveIn* in)
{
    Ent* e = grow(self);
    e->handle = dup16(in->handle); e->layer = dup16(in->layer); e->text = dup16(NULL);
    e->closed = in->closed; e->nSegs = in->nSegs; e->segs = dup_segs(in->segs, in->nSegs);
}
static void add_circle(void* self, const AcCircleIn* in)
{
    Ent* e = grow(self);
    e->handle = dup16(in->handle); e->layer = dup16(in->layer); e->text = dup16(NULL);
    e->center = in->center; e->radius = in->radius; e->isArc = in->isArc;
}
static void add_geom(void* self, const AcTextGeomIn* in)
{
    Ent* e = grow(self);
    e->handle = dup16(in->handle); e->layer = dup16(in->layer); e->text = dup16(in->text);
    e->p1 = in->insert; e->p2 = in->alignPt; e->height = in->height; e->rot = in->rotationRad;
    e->widthFactor = in->widthFactor > 0 ? in->widthFactor : 1; e->hAlign = in->hAlign; e->vAlign = in->vAlign;
}
static void add_seg(void* self, const AcChainSeg* s)
{
    Ent* e = self;
    e->segs = realloc(e->segs, (e->nSegs + 1) * sizeof *e->segs);
    e->segs[e->nSegs++] = *s;
}
static void add_pt(Ent* e, AcPt p, double tol)
{
    for (int i = 0; i < e->nPts; i++) if (hypot(e->pts[i].x - p.x, e->pts[i].y - p.y) < tol) return;
    e->pts = realloc(e->pts, (e->nPts + 1) * sizeof *e->pts);
    e->pts[e->nPts++] = p;
}
static void add_cross(void* self, const AcChainSeg* s) { add_pt(self, s->a, 1e-9); }

/* The entities the user selects (flags and types as GetEnts takes them); the host's return. */
static int get_ents(const AcHostVtbl* h, void* ctx, int flags, const char* types, const char* prompt,
                    const AcPt* pts, int nPts, Ents* l)
{
    AcEntQuery q = { sizeof q, flags, W(prompt), W(types), W(""), W(""), pts, nPts, { 0 } };
    AcEntSink sink = { l, add_ent, set_pick };
    return h->GetEnts(ctx, &q, &sink);
}
static int get_curves(const AcHostVtbl* h, void* ctx, const char* prompt, Ents* l)
{
    AcSegCurveSink sink = { l, add_curve, NULL };
    return h->GetCurveSegs(ctx, 1, W(prompt), &sink);
}

/* The reason when nothing usable came back: nothing selected, or nothing of the kind asked. */
static int none(Out* o, const char* label, int rc, const char* what)
{
    if (!rc) out_f(o, "%s：没有选中对象。", label);
    else out_f(o, "%s：选中的对象里没有%s。", label, what);
    return 0;
}
static int cancelled(Out* o, const char* label) { out_f(o, "%s：已取消。", label); return 0; }

static void handles_of(const Ents* l, Handles* hs) { for (int i = 0; i < l->n; i++) hs_add(hs, l->v[i].handle); }

/* The handles as "5,6,7" for a message, cut short when long. */
static const char* hlist(const Handles* hs)
{
    static char t[200];
    int n = 0;
    t[0] = 0;
    for (int i = 0; i < hs->n && n < 180; i++) n += snprintf(t + n, sizeof t - n, "%s%s", i ? "," : "", U8(hs->v[i]));
    if (n >= 180) snprintf(t + 176, sizeof t - 176, "…");
    return t;
}

/* ---- geometry of chains of segments (a bulge is the tan of a quarter of the signed sweep) ---- */
static double dist(AcPt a, AcPt b) { return hypot(b.x - a.x, b.y - a.y); }

static void arc_of(const AcChainSeg* s, AcPt* c, double* r, double* a0, double* sw)
{
    double b = s->bulge, k = (1 - b * b) / (4 * b);
    c->x = (s->a.x + s->b.x) / 2 - k * (s->b.y - s->a.y);
    c->y = (s->a.y + s->b.y) / 2 + k * (s->b.x - s->a.x);
    *r = dist(*c, s->a);
    *a0 = atan2(s->a.y - c->y, s->a.x - c->x);
    *sw = 4 * atan(b);
}

static double seg_len(const AcChainSeg* s)
{
    if (fabs(s->bulge) < 1e-12) return dist(s->a, s->b);
    AcPt c; double r, a0, sw;
    arc_of(s, &c, &r, &a0, &sw);
    return r * fabs(sw);
}

static AcPt seg_at(const AcChainSeg* s, double f)
{
    if (fabs(s->bulge) < 1e-12) return (AcPt){ s->a.x + (s->b.x - s->a.x) * f, s->a.y + (s->b.y - s->a.y) * f };
    AcPt c; double r, a0, sw;
    arc_of(s, &c, &r, &a0, &sw);
    return (AcPt){ c.x + r * cos(a0 + f * sw), c.y + r * sin(a0 + f * sw) };
}

static double chain_len(const AcChainSeg* s, int n) { double l = 0; for (int i = 0; i < n; i++) l += seg_len(&s[i]); return l; }

static AcPt point_at_dist(const AcChainSeg* s, int n, double d)
{
    for (int i = 0; i < n; i++) {
        double l = seg_len(&s[i]);
        if (d <= l || i == n - 1) return seg_at(&s[i], l > 0 ? fmax(0, fmin(1, d / l)) : 0);
        d -= l;
    }
    return s[0].a;
}

/* Where along the angle of an arc (0..1) an angle lies, or past 1 when it is off the arc. */
static double frac_of_angle(double a0, double sw, double ang)
{
    double d = fmod(sw >= 0 ? ang - a0 : a0 - ang, 2 * M_PI);
    if (d < 0) d += 2 * M_PI;
    return d / fabs(sw);
}

/* The distance along the chain to the point of it nearest p. */
static double dist_of_point(const AcChainSeg* s, int n, AcPt p)
{
    double best = INFINITY, at = 0, run = 0;
    for (int i = 0; i < n; i++) {
        double f;
        if (fabs(s[i].bulge) < 1e-12) {
            double dx = s[i].b.x - s[i].a.x, dy = s[i].b.y - s[i].a.y, l2 = dx * dx + dy * dy;
            f = l2 > 0 ? fmax(0, fmin(1, ((p.x - s[i].a.x) * dx + (p.y - s[i].a.y) * dy) / l2)) : 0;
        } else {
            AcPt c; double r, a0, sw;
            arc_of(&s[i], &c, &r, &a0, &sw);
            f = frac_of_angle(a0, sw, atan2(p.y - c.y, p.x - c.x));
            if (f > 1) f = dist(p, s[i].a) <= dist(p, s[i].b) ? 0 : 1;
        }
        double d = dist(seg_at(&s[i], f), p), l = seg_len(&s[i]);
        if (d < best) { best = d; at = run + f * l; }
        run += l;
    }
    return at;
}

static AcChainSeg reversed(AcChainSeg s) { return (AcChainSeg){ s.b, s.a, -s.bulge }; }

/* The handle a create or edit wrote, for a message. */
static char16_t made[64];

/* ================================ text tools ================================ */

/* 401: each text (a line of an MText each) becomes a closed polyline round its box, on its
   layer; the texts so drawn are erased. One edit, committed at the end. */
static int txt_lines(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents g = { 0 };
    AcTextGeomSink sink = { &g, add_geom };
    int rc = h->GetTextGeoms(ctx, 1, &sink);
    if (!rc || !g.n) { ents_free(&g); return none(o, "炸字成线", rc, "文字"); }
    Handles src = { 0 };
    int lines = 0;
    h->BeginEdit(ctx);
    for (int i = 0; i < g.n; i++) {
        Ent* t = &g.v[i];
        int chars = 0;
        for (const char16_t* c = t->text; *c; c++) chars += (*c & 0xFC00) != 0xDC00;
        double w = 0.8 * t->height * t->widthFactor * chars, hh = t->height, dx = 0, dy = 0;
        int aligned = t->hAlign != 0 || t->vAlign != 0;
        AcPt ref = aligned && t->hAlign != 3 && t->hAlign != 5 ? t->p2 : t->p1;
        if (t->hAlign == 1 || t->hAlign == 4) dx = -w / 2;
        if (t->hAlign == 2) dx = -w;
        if (t->vAlign == 2 || t->hAlign == 4) dy = -hh / 2;
        if (t->vAlign == 3) dy = -hh;
        double c = cos(t->rot), s = sin(t->rot), bx[4] = { dx, dx + w, dx + w, dx }, by[4] = { dy, dy, dy + hh, dy + hh };
        AcPt box[4];
        for (int k = 0; k < 4; k++) box[k] = (AcPt){ ref.x + bx[k] * c - by[k] * s, ref.y + bx[k] * s + by[k] * c };
        if (!h->DrawPolyline(ctx, box, NULL, 4, 1, t->layer, made, 64)) continue;
        int seen = 0;
        lines++;
        for (int k = 0; k < src.n; k++) seen |= eq16(src.v[k], t->handle);
        if (!seen) hs_add(&src, t->handle);
    }
    h->Erase(ctx, HV(src), src.n);
    h->EndEdit(ctx, 1);
    out_f(o, "炸字成线：%d 个文字变成 %d 条多段线。", src.n, lines);
    hs_free(&src); ents_free(&g);
    return 1;
}

/* 402: the selected texts take the height asked. */
static int txt_height(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_ents(h, ctx, 1, "TEXT,MTEXT", "选择要改字高的文字", NULL, 0, &l), n = 0;
    double v;
    if (!rc || !l.n) { ents_free(&l); return none(o, "改字高", rc, "文字"); }
    if (!h->AskReal(ctx, W("新字高"), l.v[0].height, &v)) { ents_free(&l); return cancelled(o, "改字高"); }
    if (!(v > 0)) { ents_free(&l); out_f(o, "改字高：字高要大于 0。"); return 0; }
    for (int i = 0; i < l.n; i++) {
        AcEntEdit e = { sizeof e, l.v[i].handle, 4 };
        e.height = v;
        n += h->EditEnt(ctx, &e, made, 64) != 0;
    }
    out_f(o, "改字高：%d 个文字里 %d 个的字高改成 %g。", l.n, n, v);
    ents_free(&l);
    return n > 0;
}

/* 403: the text styles whose fonts are missing take the fonts asked, in the drawings of the
   scope asked; the host's report follows the counts. */
static int font_fix(const AcHostVtbl* h, void* ctx, Out* o)
{
    static const char* const scopes[] = { "Current", "Open", "Folder", "Subfolders" };
    char16_t kw[32], shx[128], big[128], tt[128], report[900] = { 0 };
    if (!h->AskKeyword(ctx, W("修复哪些图 [当前图(C)/打开的图(O)/所在文件夹(F)/含子文件夹(S)]"),
                       W("Current Open Folder Subfolders"), W("Current"), kw, 32)
        || !h->AskString(ctx, W("SHX 字体换成"), W("simplex.shx"), shx, 128)
        || !h->AskString(ctx, W("大字体换成"), W("gbcbig.shx"), big, 128)
        || !h->AskString(ctx, W("TrueType 字体换成"), W("SimSun"), tt, 128))
        return cancelled(o, "字体修复");
    AcFontFixIo io = { 0 };
    io.size = sizeof io; io.shxFont = shx; io.bigFont = big; io.ttFont = tt; io.report = report; io.reportCap = 900;
    for (int i = 0; i < 4; i++) if (!strcmp(U8(kw), scopes[i])) io.scope = i;
    int rc = h->FixFonts(ctx, &io), n = len16(report);
    if (n > 0 && report[n - 1] == '\n') report[n - 1] = 0;
    if (!rc) { out_f(o, "字体修复：%s", report[0] ? U8(report) : "没有能修复的图。"); return 0; }
    out_f(o, "字体修复：查了 %d 张图，改了 %d 个字体样式", io.docs, io.styles);
    if (io.failed) out_f(o, "，%d 张没改成", io.failed);
    out_f(o, "。");
    if (report[0]) { out_f(o, "\n"); out_u16(o, report); }
    return 1;
}

/* s with every find replaced by rep, into out (cap char16_t); the count of replacements. */
static int replace16(const char16_t* s, const char16_t* find, const char16_t* rep, char16_t* out, int cap)
{
    int nf = len16(find), nr = len16(rep), n = 0, k = 0;
    while (*s && n < cap - 1) {
        if (nf && starts16(s, find)) {
            for (int i = 0; i < nr && n < cap - 1; i++) out[n++] = rep[i];
            s += nf; k++;
        } else out[n++] = *s++;
    }
    out[n] = 0;
    return k;
}

/* 404: in the selected texts, every occurrence of the text asked is replaced. */
static int txt_edit(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    char16_t find[256], rep[256], buf[1024];
    int rc = get_ents(h, ctx, 1, "TEXT,MTEXT", "选择要批改的文字", NULL, 0, &l), texts = 0, places = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "文字批改", rc, "文字"); }
    if (!h->AskString(ctx, W("要找的文字"), W(""), find, 256) || !h->AskString(ctx, W("换成"), W(""), rep, 256))
        { ents_free(&l); return cancelled(o, "文字批改"); }
    if (!find[0]) { ents_free(&l); out_f(o, "文字批改：没有给要找的文字。"); return 0; }
    for (int i = 0; i < l.n; i++) {
        int k = replace16(l.v[i].text, find, rep, buf, 1024);
        if (!k) continue;
        AcEntEdit e = { sizeof e, l.v[i].handle, 16 };
        e.text = buf;
        if (h->EditEnt(ctx, &e, made, 64)) { texts++; places += k; }
    }
    if (!texts) out_f(o, "文字批改：选中的 %d 个文字里没有“%s”。", l.n, U8(find));
    else out_f(o, "文字批改：%d 个文字里的“%s”换成“%s”，共 %d 处。", texts, U8(find), U8(rep), places);
    ents_free(&l);
    return texts > 0;
}

/* 405: numbered texts (prefix and first number asked) at the points picked until Enter. */
static int numbering(const AcHostVtbl* h, void* ctx, Out* o)
{
    char16_t pre[64];
    char num[200], prompt[64];
    double start, hgt;
    int n = 0, r = 1;
    if (!h->AskString(ctx, W("序号前缀"), W(""), pre, 64) || !h->AskReal(ctx, W("起始号"), 1, &start)
        || !h->AskReal(ctx, W("字高"), 2.5, &hgt))
        return cancelled(o, "序号");
    const char* p8 = U8(pre);
    char prefix[128];
    snprintf(prefix, sizeof prefix, "%s", p8);
    for (;;) {
        AcPt at;
        snprintf(prompt, sizeof prompt, "第 %d 个序号的位置（回车结束）", n + 1);
        r = h->AskPointFrom(ctx, W(prompt), NULL, &at);
        if (r != 1) break;
        snprintf(num, sizeof num, "%s%d", prefix, (int)start + n);
        AcEntNew e = { sizeof e, 2 };
        e.layer = W(""); e.color = -1; e.match = W(""); e.at = at; e.height = hgt; e.text = W(num);
        n += h->CreateEnt(ctx, &e, made, 64) != 0;
    }
    if (!n) { if (r == 0) return cancelled(o, "序号"); out_f(o, "序号：没有点位置，没放序号。"); return 0; }
    out_f(o, "序号：放了 %d 个序号，%s%d 到 %s%d。", n, prefix, (int)start, prefix, (int)start + n - 1);
    return 1;
}

static int contains16(const char16_t* s, const char16_t* find)
{
    for (; *s; s++) if (starts16(s, find)) return 1;
    return 0;
}

/* 406: the texts of the drawing that hold the text asked are selected and zoomed to. */
static int txt_find(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    char16_t key[256];
    if (!h->AskString(ctx, W("要找的文字"), W(""), key, 256)) return cancelled(o, "按文字查找");
    if (!key[0]) { out_f(o, "按文字查找：没有给要找的文字。"); return 0; }
    get_ents(h, ctx, 2, "TEXT,MTEXT", "", NULL, 0, &l);
    Handles hit = { 0 };
    AcBox box = { 0 };
    for (int i = 0; i < l.n; i++) {
        Ent* e = &l.v[i];
        if (!contains16(e->text, key)) continue;
        hs_add(&hit, e->handle);
        if (!e->box.valid) continue;
        if (!box.valid) box = e->box;
        box.minx = fmin(box.minx, e->box.minx); box.miny = fmin(box.miny, e->box.miny);
        box.maxx = fmax(box.maxx, e->box.maxx); box.maxy = fmax(box.maxy, e->box.maxy);
    }
    int ok = hit.n > 0;
    if (!ok) out_f(o, "按文字查找：图里 %d 个文字都不含“%s”。", l.n, U8(key));
    else {
        h->Select(ctx, HV(hit), hit.n);
        if (box.valid) h->ZoomTo(ctx, &box);
        out_f(o, "按文字查找：“%s”找到 %d 个文字（%s），已选中。", U8(key), hit.n, hlist(&hit));
    }
    hs_free(&hit); ents_free(&l);
    return ok;
}

/* ================================ line tools ================================ */

static int same_pt(AcPt a, AcPt b, double tol) { return dist(a, b) <= tol; }

/* Two curves with the same path, either way round. */
static int same_path(const Ent* a, const Ent* b, double tol)
{
    if (a->nSegs != b->nSegs || a->closed != b->closed || !a->nSegs) return 0;
    int fwd = 1, back = 1, n = a->nSegs;
    for (int i = 0; i < n; i++) {
        const AcChainSeg *s = &a->segs[i], *t = &b->segs[i], *u = &b->segs[n - 1 - i];
        fwd &= same_pt(s->a, t->a, tol) && same_pt(s->b, t->b, tol) && fabs(s->bulge - t->bulge) <= 1e-6;
        back &= same_pt(s->a, u->b, tol) && same_pt(s->b, u->a, tol) && fabs(s->bulge + u->bulge) <= 1e-6;
    }
    return fwd || back;
}

/* 501: curves lying on an earlier one are selected; the keyword asked erases them. */
static int line_dup(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_curves(h, ctx, "", &l);
    if (!rc || !l.n) { ents_free(&l); return none(o, "查找重复线", rc, "线"); }
    double tol = h->Tolerance(ctx);
    Handles dup = { 0 };
    for (int i = 0; i < l.n; i++)
        for (int j = 0; j < i; j++)
            if (same_path(&l.v[i], &l.v[j], tol)) { hs_add(&dup, l.v[i].handle); break; }
    int ok = 1;
    if (!dup.n) out_f(o, "查找重复线：%d 条线里没有重复的。", l.n);
    else {
        char16_t kw[16];
        h->Select(ctx, HV(dup), dup.n);
        out_f(o, "查找重复线：%d 条线里 %d 条重复（%s）", l.n, dup.n, hlist(&dup));
        if (!h->AskKeyword(ctx, W("删掉重复的线吗 [删除(D)/保留(K)]"), W("Delete Keep"), W("Keep"), kw, 16)) {
            out_f(o, "，已选中；删不删已取消。");
            ok = 0;
        } else if (!strcmp(U8(kw), "Delete") && h->Erase(ctx, HV(dup), dup.n)) out_f(o, "，已删除。");
        else out_f(o, "，已选中。");
    }
    hs_free(&dup); ents_free(&l);
    return ok;
}

/* Appends (or, at the front, prepends) a curve's segments to a chain, turned round when asked. */
static void chain_put(AcChainSeg** c, int* n, const Ent* e, int turn, int front)
{
    *c = realloc(*c, (*n + e->nSegs) * sizeof **c);
    if (front) memmove(*c + e->nSegs, *c, *n * sizeof **c);
    AcChainSeg* at = front ? *c : *c + *n;
    for (int i = 0; i < e->nSegs; i++) at[i] = turn ? reversed(e->segs[e->nSegs - 1 - i]) : e->segs[i];
    *n += e->nSegs;
}

/* 502: open curves that touch end to end become one polyline each chain; the pieces are erased. */
static int join(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_curves(h, ctx, "选择要连接的线：", &l), used_n = 0, chains = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "连接线段", rc, "线"); }
    double tol = h->Tolerance(ctx);
    int* used = calloc(l.n, sizeof *used);
    for (int i = 0; i < l.n; i++) if (l.v[i].closed || !l.v[i].nSegs) used[i] = 1;
    for (int i = 0; i < l.n; i++) {
        if (used[i]) continue;
        AcChainSeg* c = NULL;
        int n = 0;
        Handles part = { 0 };
        chain_put(&c, &n, &l.v[i], 0, 0);
        used[i] = 1; hs_add(&part, l.v[i].handle);
        for (int grew = 1; grew && !same_pt(c[0].a, c[n - 1].b, tol); ) {
            grew = 0;
            for (int j = 0; j < l.n && !grew; j++) {
                if (used[j]) continue;
                Ent* e = &l.v[j];
                AcPt s = e->segs[0].a, t = e->segs[e->nSegs - 1].b;
                int atEnd = same_pt(c[n - 1].b, s, tol) || same_pt(c[n - 1].b, t, tol);
                int atStart = !atEnd && (same_pt(c[0].a, s, tol) || same_pt(c[0].a, t, tol));
                if (atEnd) chain_put(&c, &n, e, !same_pt(c[n - 1].b, s, tol), 0);
                else if (atStart) chain_put(&c, &n, e, !same_pt(c[0].a, t, tol), 1);
                else continue;
                used[j] = 1; hs_add(&part, e->handle); grew = 1;
            }
        }
        if (part.n > 1) {
            AcEntNew e = { sizeof e, 1 };
            e.layer = W(""); e.color = -1; e.match = part.v[0]; e.segs = c; e.nSegs = n;
            e.closed = same_pt(c[0].a, c[n - 1].b, tol);
            if (h->CreateEnt(ctx, &e, made, 64)) {
                h->Erase(ctx, HV(part), part.n);
                chains++; used_n += part.n;
            }
        }
        hs_free(&part); free(c);
    }
    if (!chains) out_f(o, "连接线段：选中的线没有首尾相接的。");
    else out_f(o, "连接线段：%d 条线连成 %d 条多段线。", used_n, chains);
    free(used); ents_free(&l);
    return chains > 0;
}

/* Cuts the curve at the distances (ascending) and erases every other piece from the first gap:
   the first piece on a closed curve, the second on an open one. The count of gaps erased. */
static int cut_gaps(const AcHostVtbl* h, void* ctx, const Ent* e, const double* d, int n)
{
    Handles pieces = { 0 };
    AcHandleSink sink = { &pieces, hs_sink };
    int gaps = 0;
    if (h->SplitCurveAt(ctx, e->handle, NULL, d, n, &sink))
        for (int i = e->closed ? 0 : 1; i < pieces.n; i += 2) gaps += h->Erase(ctx, (const char16_t* const*)&pieces.v[i], 1);
    hs_free(&pieces);
    return gaps;
}

/* 503, 521: gaps of the width asked (micro-joints) on each selected curve: 503 one at its end
   (on a closed curve right after its start point), 521 as many as asked, evenly spread. */
static int micro_joints(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    const char* label = tool == 503 ? "端点微联" : "自动微连";
    Ents l = { 0 };
    double w, count = 1;
    int rc = get_curves(h, ctx, "选择要留微联的线：", &l), gaps = 0, curves = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, label, rc, "线"); }
    if (!h->AskReal(ctx, W("缺口宽度"), 1, &w) || (tool == 521 && !h->AskReal(ctx, W("每条线几个缺口"), 4, &count)))
        { ents_free(&l); return cancelled(o, label); }
    if (!(w > 0) || !(count >= 1)) { ents_free(&l); out_f(o, "%s：缺口宽度和个数都要大于 0。", label); return 0; }
    int k = (int)count;
    double* d = malloc(2 * k * sizeof *d);
    for (int i = 0; i < l.n; i++) {
        Ent* e = &l.v[i];
        double len = chain_len(e->segs, e->nSegs);
        if (len <= w * k) continue;
        int n = 0;
        if (tool == 503) { d[n++] = e->closed ? 0 : len - w; if (e->closed) d[n++] = w; }
        else for (int j = 0; j < k; j++) { d[n++] = (j + 0.5) * len / k - w / 2; d[n++] = (j + 0.5) * len / k + w / 2; }
        int g = cut_gaps(h, ctx, e, d, n);
        gaps += g; curves += g > 0;
    }
    free(d);
    if (!gaps) out_f(o, "%s：选中的 %d 条线都不够长，留不出宽 %g 的缺口。", label, l.n, w);
    else out_f(o, "%s：%d 条线留出 %d 个宽 %g 的缺口。", label, curves, gaps, w);
    ents_free(&l);
    return gaps > 0;
}

/* 504: a gap of the width asked on the curve picked, centred where it was picked. */
static int mj_mid(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    double w;
    int rc = get_ents(h, ctx, 4, CURVES, "点选要留微联的位置", NULL, 0, &l);
    if (!rc || !l.n || !l.v[0].nSegs) { ents_free(&l); return none(o, "中间微联", rc, "线"); }
    if (!h->AskReal(ctx, W("缺口宽度"), 1, &w)) { ents_free(&l); return cancelled(o, "中间微联"); }
    Ent* e = &l.v[0];
    double len = chain_len(e->segs, e->nSegs), at = dist_of_point(e->segs, e->nSegs, l.pick);
    if (!(w > 0) || w >= len) { out_f(o, "中间微联：缺口宽度要大于 0、小于线长 %g。", len); ents_free(&l); return 0; }
    double d1 = at - w / 2, d2 = at + w / 2;
    if (e->closed) { d1 = fmod(d1 + len, len); d2 = fmod(d2, len); }
    AcPt p1 = point_at_dist(e->segs, e->nSegs, fmax(0, d1)), p2 = point_at_dist(e->segs, e->nSegs, fmin(len, d2));
    AcPt on = point_at_dist(e->segs, e->nSegs, at);
    Handles kept = { 0 };
    AcHandleSink sink = { &kept, hs_sink };
    int ok = h->BreakCurve(ctx, e->handle, &p1, &p2, &on, &sink);
    if (ok) out_f(o, "中间微联：%s 在 (%g,%g) 处留出宽 %g 的缺口，剩 %d 段（%s）。", U8(e->handle), on.x, on.y, w, kept.n, hlist(&kept));
    else out_f(o, "中间微联：%s 在 (%g,%g) 处打不断。", U8(e->handle), on.x, on.y);
    hs_free(&kept); ents_free(&l);
    return ok;
}

/* 505: each selected spline becomes a polyline through points sampled within the chord height
   asked; the spline is erased. */
static int spl2pl(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    double tol;
    int rc = get_ents(h, ctx, 1, "SPLINE", "选择要转成多段线的样条", NULL, 0, &l), n = 0, segs = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "样条转多段线", rc, "样条"); }
    if (!h->AskReal(ctx, W("最大弦高"), 0.05, &tol)) { ents_free(&l); return cancelled(o, "样条转多段线"); }
    for (int i = 0; i < l.n; i++) {
        Ent c = { 0 };
        AcChainSink sink = { &c, add_seg };
        if (h->SampleCurve(ctx, l.v[i].handle, 1, tol, &sink) && c.nSegs) {
            AcEntNew e = { sizeof e, 1 };
            e.layer = W(""); e.color = -1; e.match = l.v[i].handle; e.segs = c.segs; e.nSegs = c.nSegs;
            e.closed = l.v[i].closed;
            if (h->CreateEnt(ctx, &e, made, 64) && h->Erase(ctx, (const char16_t* const*)&l.v[i].handle, 1)) { n++; segs += c.nSegs; }
        }
        free(c.segs);
    }
    out_f(o, "样条转多段线：%d 条样条变成多段线，共 %d 段。", n, segs);
    ents_free(&l);
    return n > 0;
}

/* Two points asked, the second from the first: their distance, or 0 with the reason. */
static double two_points(const AcHostVtbl* h, void* ctx, const char* label, const char* first, const char* second,
                         AcPt* a, AcPt* b, Out* o)
{
    if (h->AskPointFrom(ctx, W(first), NULL, a) != 1 || h->AskPointFrom(ctx, W(second), a, b) != 1) return cancelled(o, label);
    if (dist(*a, *b) > h->Tolerance(ctx)) return dist(*a, *b);
    out_f(o, "%s：两点重合。", label);
    return 0;
}

/* 506: a polyline arrow from the first point to the tip, its head as long as asked. */
static int arrow(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcPt a, b;
    double hl, len = two_points(h, ctx, "箭头", "箭头起点", "箭头尖", &a, &b, o);
    if (len <= 0) return 0;
    if (!h->AskReal(ctx, W("箭头长度"), len / 4, &hl)) return cancelled(o, "箭头");
    hl = fmin(fmax(hl, 0), len);
    AcPt m = { b.x - (b.x - a.x) * hl / len, b.y - (b.y - a.y) * hl / len };
    AcChainSeg s[2] = { { a, m, 0 }, { m, b, 0 } };
    double sw[2] = { 0, hl * 0.4 }, ew[2] = { 0, 0 };
    int first = hl >= len ? 1 : 0;
    AcEntNew e = { sizeof e, 1 };
    e.layer = W(""); e.color = -1; e.match = W(""); e.segs = s + first; e.nSegs = 2 - first;
    e.startWidths = sw + first; e.endWidths = ew + first;
    if (!h->CreateEnt(ctx, &e, made, 64)) { out_f(o, "箭头：画不出来。"); return 0; }
    out_f(o, "箭头：%s 长 %g，箭头长 %g、宽 %g。", U8(made), len, hl, hl * 0.4);
    return 1;
}

/* 507: the selected curves are cut where they cross each other. */
static int break_n(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_ents(h, ctx, 1, CURVES, "选择要互相打断的线", NULL, 0, &l), broken = 0, pieces = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "批量打断", rc, "线"); }
    double tol = h->Tolerance(ctx);
    Ent all = { 0 };
    for (int i = 0; i < l.n; i++)
        for (int j = 0; j < i; j++) {
            Ent x = { 0 };
            AcChainSink sink = { &x, add_cross };
            h->IntersectPts(ctx, l.v[i].handle, l.v[j].handle, &sink);
            for (int k = 0; k < x.nPts; k++) { add_pt(&l.v[i], x.pts[k], tol); add_pt(&l.v[j], x.pts[k], tol); add_pt(&all, x.pts[k], tol); }
            free(x.pts);
        }
    for (int i = 0; i < l.n; i++) {
        if (!l.v[i].nPts) continue;
        Handles got = { 0 };
        AcHandleSink sink = { &got, hs_sink };
        if (h->SplitCurveAt(ctx, l.v[i].handle, l.v[i].pts, NULL, l.v[i].nPts, &sink)) { broken++; pieces += got.n; }
        hs_free(&got);
    }
    if (!all.nPts) out_f(o, "批量打断：选中的 %d 条线互不相交。", l.n);
    else if (!broken) out_f(o, "批量打断：%d 个交点都在线的端点上，没有要打断的。", all.nPts);
    else out_f(o, "批量打断：%d 条线在 %d 个交点处打断，成了 %d 段。", broken, all.nPts, pieces);
    free(all.pts); ents_free(&l);
    return broken > 0;
}

/* 508: each selected curve gets its twin at the distance asked, on the side picked. */
static int offset(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    double d;
    AcPt side;
    int rc = get_ents(h, ctx, 1, CURVES, "选择要偏移的线", NULL, 0, &l);
    if (!rc || !l.n) { ents_free(&l); return none(o, "批量偏移", rc, "线"); }
    if (!h->AskReal(ctx, W("偏移距离"), 10, &d) || h->AskPointFrom(ctx, W("点选偏移到哪一侧"), NULL, &side) != 1)
        { ents_free(&l); return cancelled(o, "批量偏移"); }
    if (!(d > 0)) { ents_free(&l); out_f(o, "批量偏移：偏移距离要大于 0。"); return 0; }
    Handles got = { 0 };
    AcHandleSink sink = { &got, hs_sink };
    int n = 0;
    for (int i = 0; i < l.n; i++) n += h->OffsetCurve(ctx, l.v[i].handle, d, 0, &side, &sink) != 0;
    out_f(o, "批量偏移：%d 条线偏移 %g，得到 %d 条新线（%s）。", n, d, got.n, hlist(&got));
    hs_free(&got); ents_free(&l);
    return n > 0;
}

/* The chain with each corner between two straight segments rounded to radius r where both
   segments are long enough; the count of corners rounded. */
static int fillet_chain(const Ent* e, double r, AcChainSeg** out, int* nOut)
{
    int n = e->nSegs, corners = 0;
    const AcChainSeg* s = e->segs;
    double* cut = calloc(2 * n, sizeof *cut);   /* cut[2i]: taken off the start of i, cut[2i+1]: off its end */
    double* bulge = calloc(n, sizeof *bulge);   /* the arc after segment i, 0 for none */
    for (int i = 0; i < n; i++) {
        int j = i + 1;
        if (j == n) { if (!e->closed) break; j = 0; }
        if (fabs(s[i].bulge) > 1e-12 || fabs(s[j].bulge) > 1e-12) continue;
        double li = seg_len(&s[i]), lj = seg_len(&s[j]);
        if (li <= 0 || lj <= 0) continue;
        double ux = (s[i].b.x - s[i].a.x) / li, uy = (s[i].b.y - s[i].a.y) / li;
        double vx = (s[j].b.x - s[j].a.x) / lj, vy = (s[j].b.y - s[j].a.y) / lj;
        double turn = atan2(ux * vy - uy * vx, ux * vx + uy * vy), t = r * tan(fabs(turn) / 2);
        if (fabs(turn) < 1e-9 || fabs(turn) > M_PI - 1e-9 || t > li / 2 || t > lj / 2) continue;
        cut[2 * i + 1] = t; cut[2 * j] = t; bulge[i] = tan(turn / 4);
        corners++;
    }
    AcChainSeg* c = malloc((2 * n) * sizeof *c);
    int m = 0;
    for (int i = 0; i < n; i++) {
        double l = seg_len(&s[i]);
        AcChainSeg g = s[i];
        if (fabs(g.bulge) < 1e-12 && l > 0) {
            g.a = seg_at(&s[i], cut[2 * i] / l);
            g.b = seg_at(&s[i], 1 - cut[2 * i + 1] / l);
        }
        if (dist(g.a, g.b) > 1e-12) c[m++] = g;
        if (bulge[i] != 0) {
            int j = (i + 1) % n;
            double lj = seg_len(&s[j]);
            c[m++] = (AcChainSeg){ g.b, seg_at(&s[j], cut[2 * j] / lj), bulge[i] };
        }
    }
    free(cut); free(bulge);
    *out = c; *nOut = m;
    return corners;
}

/* 509: the corners of each selected polyline are rounded to the radius asked. */
static int fillet(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    double r;
    int rc = get_ents(h, ctx, 1, "LWPOLYLINE", "选择要倒圆角的多段线", NULL, 0, &l), polys = 0, corners = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "连续倒圆角", rc, "多段线"); }
    if (!h->AskReal(ctx, W("圆角半径"), 5, &r)) { ents_free(&l); return cancelled(o, "连续倒圆角"); }
    if (!(r > 0)) { ents_free(&l); out_f(o, "连续倒圆角：半径要大于 0。"); return 0; }
    for (int i = 0; i < l.n; i++) {
        AcChainSeg* c;
        int m, k = fillet_chain(&l.v[i], r, &c, &m);
        AcEntEdit e = { sizeof e, l.v[i].handle, 32 };
        e.segs = c; e.nSegs = m; e.closed = l.v[i].closed;
        if (k && h->EditEnt(ctx, &e, made, 64)) { polys++; corners += k; }
        free(c);
    }
    if (!corners) out_f(o, "连续倒圆角：选中的多段线没有能倒半径 %g 的角（边太短或不是直边）。", r);
    else out_f(o, "连续倒圆角：%d 条多段线倒了 %d 个角，半径 %g。", polys, corners, r);
    ents_free(&l);
    return corners > 0;
}

/* 510: the open curves among those selected are selected and counted. */
static int chk_close(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_curves(h, ctx, "选择要检查闭合的线：", &l);
    if (!rc || !l.n) { ents_free(&l); return none(o, "检查闭合", rc, "线"); }
    double tol = h->Tolerance(ctx);
    Handles open = { 0 };
    for (int i = 0; i < l.n; i++) {
        Ent* e = &l.v[i];
        if (!e->closed && !same_pt(e->segs[0].a, e->segs[e->nSegs - 1].b, tol)) hs_add(&open, e->handle);
    }
    if (!open.n) out_f(o, "检查闭合：%d 条线都闭合。", l.n);
    else {
        h->Select(ctx, HV(open), open.n);
        out_f(o, "检查闭合：%d 条线里 %d 条不闭合（%s），已选中。", l.n, open.n, hlist(&open));
    }
    hs_free(&open); ents_free(&l);
    return 1;
}

/* 511: the selected objects off Z = 0 are put on it. */
static int flatten_z(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_ents(h, ctx, 1, "", "选择要归零的对象", NULL, 0, &l), off = 0, n = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "Z轴归零", rc, "对象"); }
    for (int i = 0; i < l.n; i++) {
        if (!l.v[i].box.valid || (l.v[i].zMin == 0 && l.v[i].zMax == 0)) continue;
        AcEntEdit e = { sizeof e, l.v[i].handle, 256 };
        off++;
        n += h->EditEnt(ctx, &e, made, 64) != 0;
    }
    if (!off) out_f(o, "Z轴归零：%d 个对象都已在 Z=0。", l.n);
    else out_f(o, "Z轴归零：%d 个对象里 %d 个不在 Z=0，%d 个已归零。", l.n, off, n);
    ents_free(&l);
    return off == n;
}

/* 512: the groups of the selected objects are dissolved and every object that is more than a
   line, arc, circle, text or point is exploded, block references to the bottom. */
static int force_explode(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_ents(h, ctx, 1, "", "选择要分解的对象", NULL, 0, &l), done = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "强制分解", rc, "对象"); }
    Handles all = { 0 }, parts = { 0 };
    AcHandleSink sink = { &parts, hs_sink };
    handles_of(&l, &all);
    int groups = h->DissolveGroups(ctx, HV(all), all.n);
    for (int i = 0; i < l.n; i++) {
        int k = l.v[i].kind;
        if (k == 1 || k == 2 || k == 3 || k == 9 || k == 13 || k == 17) continue;
        done += h->ExplodeEnt(ctx, l.v[i].handle, 1 | 2, &sink) >= 0;
    }
    if (!groups && !done) out_f(o, "强制分解：选中的 %d 个对象里没有能分解的，也不在组里。", l.n);
    else out_f(o, "强制分解：解散 %d 个组，分解 %d 个对象，得到 %d 个。", groups, done, parts.n);
    hs_free(&all); hs_free(&parts); ents_free(&l);
    return groups || done;
}

/* 513: the count and total length of the selected curves. */
static int len_sum(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    int rc = get_ents(h, ctx, 1, "", "选择要统计长度的线", NULL, 0, &l), n = 0;
    double total = 0;
    for (int i = 0; i < l.n; i++) if (l.v[i].length > 0) { n++; total += l.v[i].length; }
    if (!rc || !n) { ents_free(&l); return none(o, "长度统计", rc, "线"); }
    out_f(o, "长度统计：%d 条线，总长 %.2f。", n, total);
    ents_free(&l);
    return 1;
}

/* 514: two centre lines across each selected circle and arc, 1.2 radii each way, on layer CENTER. */
static int center_lines(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    AcCircleSink sink = { &l, add_circle };
    int rc = h->GetCircles(ctx, 1, &sink), n = 0;
    if (!rc || !l.n) { ents_free(&l); return none(o, "中心线", rc, "圆和圆弧"); }
    h->EnsureLayer(ctx, W("CENTER"), 1);
    for (int i = 0; i < l.n; i++) {
        AcPt c = l.v[i].center;
        double e = 1.2 * l.v[i].radius;
        AcPt p[4] = { { c.x - e, c.y }, { c.x + e, c.y }, { c.x, c.y - e }, { c.x, c.y + e } };
        n += h->DrawSegment(ctx, &p[0], &p[1], W("CENTER"), made, 64) != 0;
        n += h->DrawSegment(ctx, &p[2], &p[3], W("CENTER"), made, 64) != 0;
    }
    out_f(o, "中心线：%d 个圆和圆弧画了 %d 条中心线，在图层 CENTER 上。", l.n, n);
    ents_free(&l);
    return n > 0;
}

/* 515, 516: the selected objects turn about a point. 515: two points on a reference edge, which
   turns to the nearest of level and plumb; 516: a base point, a point on the present direction
   and one on the new direction. */
static int turn(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    const char* label = tool == 515 ? "摆正" : "两点旋转";
    Ents l = { 0 };
    AcPt b, p, q;
    int rc = get_ents(h, ctx, 1, "", tool == 515 ? "选择要摆正的对象" : "选择要旋转的对象", NULL, 0, &l);
    if (!rc || !l.n) { ents_free(&l); return none(o, label, rc, "对象"); }
    if (h->AskPointFrom(ctx, W(tool == 515 ? "参考边的第一点" : "基点"), NULL, &b) != 1
        || h->AskPointFrom(ctx, W(tool == 515 ? "参考边的第二点" : "参照方向上的一点"), &b, &p) != 1
        || (tool == 516 && h->AskPointFrom(ctx, W("新方向上的一点"), &b, &q) != 1))
        { ents_free(&l); return cancelled(o, label); }
    double from = atan2(p.y - b.y, p.x - b.x), to;
    if (tool == 515) to = round(from / (M_PI / 2)) * (M_PI / 2);
    else to = atan2(q.y - b.y, q.x - b.x);
    double a = to - from, c = cos(a), s = sin(a);
    double m[6] = { c, -s, s, c, b.x - (c * b.x - s * b.y), b.y - (s * b.x + c * b.y) };
    Handles all = { 0 };
    handles_of(&l, &all);
    int n = h->TransformEnts(ctx, HV(all), all.n, m);
    if (tool == 515) out_f(o, "摆正：%d 个对象绕 (%g,%g) 转了 %g°，参考边摆成%s。", n, b.x, b.y, a * DEG,
                           fabs(sin(to)) < 0.5 ? "水平" : "竖直");
    else out_f(o, "两点旋转：%d 个对象绕 (%g,%g) 转了 %g°。", n, b.x, b.y, a * DEG);
    hs_free(&all); ents_free(&l);
    return n > 0;
}

/* 517: a dimension (or a line) picked, the objects that go with it, the new value asked: the
   objects' points on the far side of its middle move along it by the difference. */
static int dim_drive(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents d = { 0 }, l = { 0 };
    double v;
    int rc = get_ents(h, ctx, 4, "DIMENSION,LINE", "点选要驱动的尺寸", NULL, 0, &d);
    if (!rc || !d.n) { ents_free(&d); return none(o, "尺寸驱动", rc, "尺寸"); }
    Ent* k = &d.v[0];
    if (k->kind == 1 && k->nSegs) { k->p1 = k->segs[0].a; k->p2 = k->segs[0].b; k->measurement = k->length; k->rot = atan2(k->p2.y - k->p1.y, k->p2.x - k->p1.x); }
    double ux = cos(k->rot), uy = sin(k->rot), proj = (k->p2.x - k->p1.x) * ux + (k->p2.y - k->p1.y) * uy;
    if (fabs(proj) < 1e-12 || !(k->measurement > 0)) { ents_free(&d); out_f(o, "尺寸驱动：这个尺寸量出来是 0，驱动不了。"); return 0; }
    rc = get_ents(h, ctx, 1, "", "选择跟着拉伸的对象", NULL, 0, &l);
    if (!rc) { ents_free(&d); ents_free(&l); return none(o, "尺寸驱动", rc, "对象"); }
    if (!h->AskReal(ctx, W("新尺寸"), k->measurement, &v)) { ents_free(&d); ents_free(&l); return cancelled(o, "尺寸驱动"); }
    if (!(v > 0)) { ents_free(&d); ents_free(&l); out_f(o, "尺寸驱动：新尺寸要大于 0。"); return 0; }
    double step = (v - k->measurement) * fabs(proj) / k->measurement * (proj > 0 ? 1 : -1);
    AcPt disp = { ux * step, uy * step }, mid = { (k->p1.x + k->p2.x) / 2, (k->p1.y + k->p2.y) / 2 };
    AcBox box = { fmin(k->p1.x, k->p2.x), fmin(k->p1.y, k->p2.y), fmax(k->p1.x, k->p2.x), fmax(k->p1.y, k->p2.y), 1 };
    Handles all = { 0 };
    hs_add(&all, k->handle);
    for (int i = 0; i < l.n; i++) {
        AcBox b = l.v[i].box;
        if (!eq16(l.v[i].handle, k->handle)) hs_add(&all, l.v[i].handle);
        if (!b.valid) continue;
        box.minx = fmin(box.minx, b.minx); box.miny = fmin(box.miny, b.miny);
        box.maxx = fmax(box.maxx, b.maxx); box.maxy = fmax(box.maxy, b.maxy);
    }
    /* the window: the box of it all past the middle, across the axis nearer the dimension's */
    AcPt c1 = { box.minx - 1, box.miny - 1 }, c2 = { box.maxx + 1, box.maxy + 1 };
    if (fabs(ux) >= fabs(uy)) { if (k->p2.x > mid.x) c1.x = mid.x; else c2.x = mid.x; }
    else { if (k->p2.y > mid.y) c1.y = mid.y; else c2.y = mid.y; }
    int n = h->StretchEnts(ctx, HV(all), all.n, &c1, &c2, &disp);
    out_f(o, "尺寸驱动：尺寸 %g 改成 %g，拉伸了 %d 个对象。", k->measurement, v, n);
    hs_free(&all); ents_free(&d); ents_free(&l);
    return n > 0;
}

/* 518: an arc from the first point to the second (turning left) of the length asked. */
static int arc_by_length(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcPt a, b;
    double len, c = two_points(h, ctx, "弧长画弧", "弧的起点", "弧的终点", &a, &b, o);
    if (c <= 0) return 0;
    if (!h->AskReal(ctx, W("弧长"), c * M_PI / 2, &len)) return cancelled(o, "弧长画弧");
    if (!(len > c)) { out_f(o, "弧长画弧：弧长要比弦长 %g 长。", c); return 0; }
    /* the sweep th in (0, 2pi) with chord / length = sin(th/2) / (th/2), which falls as th grows */
    double lo = 0, hi = 2 * M_PI;
    for (int i = 0; i < 100; i++) {
        double th = (lo + hi) / 2;
        if (sin(th / 2) / (th / 2) > c / len) lo = th; else hi = th;
    }
    double th = (lo + hi) / 2;
    AcChainSeg s = { a, b, tan(th / 4) };
    AcEntNew e = { sizeof e, 0 };
    e.layer = W(""); e.color = -1; e.match = W(""); e.segs = &s; e.nSegs = 1;
    if (!h->CreateEnt(ctx, &e, made, 64)) { out_f(o, "弧长画弧：画不出来。"); return 0; }
    out_f(o, "弧长画弧：%s 弧长 %g，弦长 %g，半径 %g，圆心角 %g°。", U8(made), len, c, len / th, th * DEG);
    return 1;
}

/* 519: the objects a path of picked points crosses are erased. */
static int erase_path(const AcHostVtbl* h, void* ctx, Out* o)
{
    AcPt p[64];
    char prompt[64];
    int n = 0, r;
    while (n < 64) {
        snprintf(prompt, sizeof prompt, "路径的第 %d 点%s", n + 1, n >= 2 ? "（回车结束）" : "");
        r = h->AskPointFrom(ctx, W(prompt), n ? &p[n - 1] : NULL, &p[n]);
        if (r == 0) return cancelled(o, "路径擦除");
        if (r == 2) break;
        n++;
    }
    if (n < 2) { out_f(o, "路径擦除：路径至少要两点。"); return 0; }
    Ents l = { 0 };
    Handles all = { 0 };
    get_ents(h, ctx, 512, "", "", p, n, &l);
    handles_of(&l, &all);
    int ok = all.n > 0 && h->Erase(ctx, HV(all), all.n);
    if (ok) out_f(o, "路径擦除：%d 点的路径擦掉 %d 个对象（%s）。", n, all.n, hlist(&all));
    else out_f(o, "路径擦除：路径没碰到任何对象。");
    hs_free(&all); ents_free(&l);
    return ok;
}

/* 520: the selected circles take the diameter asked, or each gets a concentric circle of it. */
static int circle_tool(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents l = { 0 };
    AcCircleSink sink = { &l, add_circle };
    int rc = h->GetCircles(ctx, 1, &sink), circles = 0, n = 0;
    for (int i = 0; i < l.n; i++) circles += !l.v[i].isArc;
    if (!rc || !circles) { ents_free(&l); return none(o, "圆工具", rc, "圆"); }
    char16_t kw[16];
    double dia = 0;
    for (int i = 0; i < l.n && !dia; i++) if (!l.v[i].isArc) dia = 2 * l.v[i].radius;
    if (!h->AskKeyword(ctx, W("圆工具 [改直径(D)/加同心圆(C)]"), W("Diameter Concentric"), W("Diameter"), kw, 16)
        || !h->AskReal(ctx, W("直径"), dia, &dia))
        { ents_free(&l); return cancelled(o, "圆工具"); }
    if (!(dia > 0)) { ents_free(&l); out_f(o, "圆工具：直径要大于 0。"); return 0; }
    int concentric = !strcmp(U8(kw), "Concentric");
    double r = dia / 2;
    for (int i = 0; i < l.n; i++) {
        Ent* c = &l.v[i];
        if (c->isArc) continue;
        if (concentric) {
            AcEntNew e = { sizeof e, 3 };
            e.layer = W(""); e.color = -1; e.match = c->handle; e.center = c->center; e.radius = r;
            n += h->CreateEnt(ctx, &e, made, 64) != 0;
        } else {
            AcPt p = { c->center.x + r, c->center.y }, q = { c->center.x - r, c->center.y };
            AcChainSeg s[2] = { { p, q, 1 }, { q, p, 1 } };
            AcEntEdit e = { sizeof e, c->handle, 32 };
            e.segs = s; e.nSegs = 2; e.closed = 1;
            n += h->EditEnt(ctx, &e, made, 64) != 0;
        }
    }
    if (concentric) out_f(o, "圆工具：给 %d 个圆加了直径 %g 的同心圆。", n, dia);
    else out_f(o, "圆工具：%d 个圆的直径改成 %g。", n, dia);
    ents_free(&l);
    return n > 0;
}

/* Where the line through p along d (p + t d) meets the segment: the values of t, at most two. */
static int line_hits(AcPt p, AcPt d, const AcChainSeg* s, double* t)
{
    int n = 0;
    if (fabs(s->bulge) < 1e-12) {
        double ex = s->b.x - s->a.x, ey = s->b.y - s->a.y, den = d.x * ey - d.y * ex;
        if (fabs(den) < 1e-15) return 0;
        double wx = s->a.x - p.x, wy = s->a.y - p.y, u = (wx * d.y - wy * d.x) / den;
        if (u >= -1e-9 && u <= 1 + 1e-9) t[n++] = (wx * ey - wy * ex) / den;
        return n;
    }
    AcPt c; double r, a0, sw;
    arc_of(s, &c, &r, &a0, &sw);
    double fx = p.x - c.x, fy = p.y - c.y, A = d.x * d.x + d.y * d.y, B = 2 * (fx * d.x + fy * d.y), C = fx * fx + fy * fy - r * r;
    double disc = B * B - 4 * A * C;
    if (A == 0 || disc < 0) return 0;
    for (int k = -1; k <= 1; k += 2) {
        double tk = (-B + k * sqrt(disc)) / (2 * A);
        if (frac_of_angle(a0, sw, atan2(p.y + tk * d.y - c.y, p.x + tk * d.x - c.x)) <= 1 + 1e-9) t[n++] = tk;
    }
    return n;
}

/* 522: each selected line is lengthened at the end nearer the boundary picked, to meet it. */
static int extend(const AcHostVtbl* h, void* ctx, Out* o)
{
    Ents b = { 0 }, l = { 0 };
    int rc = get_ents(h, ctx, 4, CURVES, "点选作边界的线", NULL, 0, &b), n = 0;
    if (!rc || !b.n || !b.v[0].nSegs) { ents_free(&b); return none(o, "延伸到线", rc, "边界线"); }
    rc = get_ents(h, ctx, 1, "LINE", "选择要延伸的直线", NULL, 0, &l);
    if (!rc || !l.n) { ents_free(&b); ents_free(&l); return none(o, "延伸到线", rc, "直线"); }
    double total = 0;
    for (int i = 0; i < l.n; i++) {
        Ent* e = &l.v[i];
        if (!e->nSegs || eq16(e->handle, b.v[0].handle)) continue;
        AcChainSeg s = e->segs[0];
        AcPt d = { s.b.x - s.a.x, s.b.y - s.a.y };
        double len = dist(s.a, s.b), best = INFINITY, bt = 0, t[2];
        for (int k = 0; k < b.v[0].nSegs; k++)
            for (int m = line_hits(s.a, d, &b.v[0].segs[k], t); m-- > 0; ) {
                double ext = t[m] > 1 + 1e-9 ? (t[m] - 1) * len : t[m] < -1e-9 ? -t[m] * len : INFINITY;
                if (ext < best) { best = ext; bt = t[m]; }
            }
        if (best == INFINITY) continue;
        AcPt at = { s.a.x + bt * d.x, s.a.y + bt * d.y };
        if (bt > 1) s.b = at; else s.a = at;
        AcEntEdit ed = { sizeof ed, e->handle, 32 };
        ed.segs = &s; ed.nSegs = 1;
        if (h->EditEnt(ctx, &ed, made, 64)) { n++; total += best; }
    }
    if (!n) out_f(o, "延伸到线：选中的直线延长后都碰不到边界 %s。", U8(b.v[0].handle));
    else out_f(o, "延伸到线：%d 条直线延伸到边界 %s，共长出 %g。", n, U8(b.v[0].handle), total);
    ents_free(&b); ents_free(&l);
    return n > 0;
}

int text_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    switch (tool) {
    case 401: return txt_lines(h, ctx, o);
    case 402: return txt_height(h, ctx, o);
    case 403: return font_fix(h, ctx, o);
    case 404: return txt_edit(h, ctx, o);
    case 405: return numbering(h, ctx, o);
    case 406: return txt_find(h, ctx, o);
    case 501: return line_dup(h, ctx, o);
    case 502: return join(h, ctx, o);
    case 503: case 521: return micro_joints(h, ctx, tool, o);
    case 504: return mj_mid(h, ctx, o);
    case 505: return spl2pl(h, ctx, o);
    case 506: return arrow(h, ctx, o);
    case 507: return break_n(h, ctx, o);
    case 508: return offset(h, ctx, o);
    case 509: return fillet(h, ctx, o);
    case 510: return chk_close(h, ctx, o);
    case 511: return flatten_z(h, ctx, o);
    case 512: return force_explode(h, ctx, o);
    case 513: return len_sum(h, ctx, o);
    case 514: return center_lines(h, ctx, o);
    case 515: case 516: return turn(h, ctx, tool, o);
    case 517: return dim_drive(h, ctx, o);
    case 518: return arc_by_length(h, ctx, o);
    case 519: return erase_path(h, ctx, o);
    case 520: return circle_tool(h, ctx, o);
    case 522: return extend(h, ctx, o);
    default: return -1;
    }
}
