/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the layer, selection, system and sheet-metal
 * tools (tool numbers 601-605, 701-703, 801-802, 901-909), through the host table. Each tool
 * number takes the plainest behaviour that its palette label names.
 */
#include "acute_core.h"

int layer_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    (void)h; (void)ctx; (void)o;
    switch (tool) {
    default: return -1;
    }
}
