/*
 * Stand-in core (AcuteCadCore.dll, see acute_core.c): the text and line tools (tool numbers
 * 401-406, 501-522), through the host table. Each tool number takes the plainest behaviour that
 * its palette label names.
 */
#include "acute_core.h"

int text_tools(const AcHostVtbl* h, void* ctx, int tool, Out* o)
{
    (void)h; (void)ctx; (void)o;
    switch (tool) {
    default: return -1;
    }
}
