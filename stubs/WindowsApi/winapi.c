/* Stand-in for the Windows API entry points that MatrixController.Library imports and Linux lacks:
 * mpr.dll WNetAddConnection2A/WNetCancelConnection2A (CommonLibrary/NetworkDrive.cs) and
 * kernel32.dll OutputDebugString (CoTMulticast). Mapped in by MatrixController.Library.dll.config. */
#include <netdb.h>
#include <stdio.h>
#include <string.h>

typedef struct { int dwScope, dwType, dwDisplayType, dwUsage; const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider; } NETRESOURCE;

#define ERROR_BAD_NETPATH 53

/* Maps nothing: succeeds when the host of \\host\share resolves, else "network path not found". */
int WNetAddConnection2A(NETRESOURCE *res, const char *password, const char *username, int flags)
{
    char host[256] = "";
    struct addrinfo *ai = NULL;
    if (res->lpRemoteName && strncmp(res->lpRemoteName, "\\\\", 2) == 0)
        sscanf(res->lpRemoteName + 2, "%255[^\\]", host);
    if (!host[0] || getaddrinfo(host, NULL, NULL, &ai) != 0) return ERROR_BAD_NETPATH;
    freeaddrinfo(ai);
    return 0;
}

/* Nothing was mapped, so cancelling always succeeds. */
int WNetCancelConnection2A(const char *name, int flags, int force) { return 0; }

void OutputDebugString(const char *text) { fprintf(stderr, "%s\n", text); }
