/* Stand-in for Windows' kernel32 SetThreadExecutionState: keeps the flags, logs changes to stderr. */
#include <stdio.h>
static unsigned int state = 0x80000000u;
unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int old = state;
    state = (flags & 0x80000000u) ? flags : state;
    fprintf(stderr, "SetThreadExecutionState: 0x%08X (was 0x%08X)\n", flags, old);
    return old;
}
