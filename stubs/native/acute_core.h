/*
 * What the stand-in core's own files share (part of the stand-in for AcuteCadCore.dll): message
 * buffers, UTF-8 and UTF-16 text, handle lists, and the routine of each tool family, which
 * AcuteCad_RunDimTool in acute_core.c hands its tool number to.
 */
#ifndef ACUTE_CORE_H
#define ACUTE_CORE_H
#include "acute_host.h"

#define ACEXPORT __attribute__((visibility("default")))

/* Writes text into a caller's UTF-16 buffer of cap char16_t (NUL included), cut at cap-1. */
typedef struct Out { char16_t* buf; int cap, len; } Out;
void out_u16(Out* o, const char16_t* s);
/* printf-style UTF-8 text, decoded into the UTF-16 buffer. */
void out_f(Out* o, const char* fmt, ...) __attribute__((format(printf, 2, 3)));

/* UTF-8 text as UTF-16 for a table call; the result lives until eight more calls. */
const char16_t* W(const char* s);
/* UTF-16 text from the host as UTF-8 for out_f's %s; the result lives until eight more calls. */
const char* U8(const char16_t* s);

/* Grows b to hold x; a box with valid 0 adds nothing. */
void box_add(AcBox* b, AcBox x);
/* Whether the circle of radius r about p (r 0: the point p) lies inside the n segments' closed
   curves: even-odd against every segment, arcs taken as 16 chords, none nearer to p than r. */
int inside_segs(const AcChainSeg* v, int n, AcPt p, double r);
/* 1 when two UTF-16 strings are the same. */
int eq16(const char16_t* a, const char16_t* b);
/* A malloc'd copy of a UTF-16 string (NULL reads as ""). */
char16_t* dup16(const char16_t* s);

/* Owned copies of the handles (or names) the host hands over. */
typedef struct Handles { char16_t** v; int n, cap; } Handles;
void hs_add(Handles* h, const char16_t* s);
void hs_free(Handles* h);
/* A list's handles as the table's handle arrays take them. */
#define HV(hs) ((const char16_t* const*)(hs).v)
/* An AcHandleSink's addHandle for a Handles list (self = the list). */
void hs_sink(void* self, const char16_t* handle);

/* The families of AcuteCad_RunDimTool: each returns ok (1 or 0) with its message written to o,
   or -1 for a tool number it does not have. */
int dim_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o);
int text_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o);
int layer_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o);
int part_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o);

/* Nesting (acute_nest.c): a part is its entities' handles and their box, placed copies times. */
typedef struct NestPart { Handles hs; AcBox box; int copies; } NestPart;
typedef struct NestTally { int placed, kinds, sheets; } NestTally;
/* The selected parts (grouped: each group of the selection is one part), one copy each; all
   gets the box of the whole selection. Returns the number of parts, 0 for none. */
int nest_collect(const AcHostVtbl* h, void* ctx, int grouped, NestPart** parts, AcBox* all);
void nest_free(NestPart* parts, int n);
/* Asks the sheet's size and the gap and places the copies row by row beside the box all, each
   sheet framed and labelled, in one edit; returns ok. */
int nest_run(const AcHostVtbl* h, void* ctx, NestPart* parts, int n, AcBox all, NestTally* t, Out* o);
#endif
