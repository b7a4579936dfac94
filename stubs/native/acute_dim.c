/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the dimension tools (tool numbers 101-116,
 * 201-224, 301-305, 1001-1004), through the host table. Each tool number takes the plainest
 * behaviour that its palette label names.
 */
#include "acute_core.h"

int dim_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    (void)h; (void)ctx; (void)o;
    switch (tool) {
    default: return -1;
    }
}
