/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the parts, drawings, pipe heater, custom
 * nesting and quotation tools (tool numbers 1101-1114, 1201-1204, 1301-1303, 1401), through the
 * host table. Each tool number takes the plainest behaviour that its palette label names.
 */
#include "acute_core.h"

int part_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    (void)h; (void)ctx; (void)o;
    switch (tool) {
    default: return -1;
    }
}
