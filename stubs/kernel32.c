/*
 * Stand-in for Windows' kernel32.dll, so that CheckWindows10Drivers runs under Mono on Linux.
 * Only the members that src/NativeMethods.cs calls.
 */
#include <stdint.h>
#include <string.h>
#include <sys/utsname.h>

/* The head of SYSTEM_INFO; the rest of the caller's struct is left as it is. */
typedef struct
{
    uint16_t processorArchitecture;
    uint16_t reserved;
} SYSTEM_INFO;

void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    struct utsname name;

    info->processorArchitecture = 0; /* PROCESSOR_ARCHITECTURE_INTEL, also for i386/i686 */
    if (uname(&name) != 0)
        return;
    if (strcmp(name.machine, "x86_64") == 0)
        info->processorArchitecture = 9; /* PROCESSOR_ARCHITECTURE_AMD64 */
    else if (strcmp(name.machine, "aarch64") == 0)
        info->processorArchitecture = 12; /* PROCESSOR_ARCHITECTURE_ARM64 */
}

/* Linux has no WOW64 file-system redirection, so there is nothing to switch and both succeed. */
int Wow64DisableWow64FsRedirection(void **oldValue)
{
    *oldValue = NULL;
    return 1;
}

int Wow64RevertWow64FsRedirection(void *oldValue)
{
    (void)oldValue;
    return 1;
}
