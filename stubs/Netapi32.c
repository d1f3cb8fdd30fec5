/*
 * Stand-in for the share list of Netapi32.dll (NetShareEnum, NetApiBufferFree) that GetNetShares
 * calls for NetScanner. Mono has no Netapi32; it loads this as libNetapi32.so (the name is taken
 * as written in DllImport, so the capital N matters) from beside the assembly.
 * This machine has no SMB client, so every host is one that shares nothing: NetShareEnum
 * succeeds with an empty list (NERR_Success, no entries), as the real API does for a server
 * without shares; NetApiBufferFree frees what NetShareEnum handed out.
 *
 * gcc -shared -fPIC -o libNetapi32.so Netapi32.c
 */
#include <stdlib.h>

int NetShareEnum(const unsigned short *servername, int level, void **bufptr, unsigned int prefmaxlen,
                 int *entriesread, int *totalentries, int *resume_handle)
{
    *bufptr = NULL;
    *entriesread = 0;
    *totalentries = 0;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
