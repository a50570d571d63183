/* Stand-in for the Windows service manager's advapi32.dll!SetServiceStatus, called by
   EldeRixService (OnStart/OnStop) under mono-service on Linux. Returns TRUE, as the service
   manager does, and records the reported dwCurrentState ("<number>\n") in the file named by
   the environment variable MONO_SERVICE_STATUS_FILE, where the tray app's ServiceController
   stand-in reads it. SERVICE_STATUS is seven 32-bit fields, so dwCurrentState is at offset 4. */
#include <stdio.h>
#include <stdlib.h>

int SetServiceStatus(void *handle, const void *status)
{
    const char *path = getenv("MONO_SERVICE_STATUS_FILE");
    (void)handle;
    if (path && *path && status) {
        int state = *(const int *)((const char *)status + 4);
        FILE *f = fopen(path, "w");
        if (f) { fprintf(f, "%d\n", state); fclose(f); }
    }
    return 1;
}
