/* Stand-in for Windows' kernel32.dll: LocalAlloc, LocalFree and CloseHandle, as the ElevationService
 * calls them. Handles here are plain numbers (user ids, process ids), so closing one frees nothing. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define LMEM_ZEROINIT 0x40
#define ERROR_NOT_ENOUGH_MEMORY 8

void *LocalAlloc(uint32_t flags, uint32_t bytes)
{
    void *mem = (flags & LMEM_ZEROINIT) ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
    if (!mem)
        errno = ERROR_NOT_ENOUGH_MEMORY;
    return mem;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}
