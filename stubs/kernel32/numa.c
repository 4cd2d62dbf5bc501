/*
 * Stand-in for the kernel32 NUMA calls that ESM.AS.Provider.Cpu's CpuPerfCount.GetNumaCpuCores makes
 * (GetNumaHighestNodeNumber, GetNumaNodeProcessorMaskEx). Both answer "not supported"
 * (ERROR_NOT_SUPPORTED, handed to Marshal.GetLastWin32Error through errno, as Mono does with
 * SetLastError=true). The per-node core counts would select the "Processor Information"
 * performance counters, which Mono does not serve, so ESM.AS.Provider.Cpu falls back to its per-processor
 * "Processor" counters, which Mono does serve.
 */
#include <errno.h>
#include <string.h>

#define ERROR_NOT_SUPPORTED 50

typedef struct
{
    unsigned long long Mask;
    unsigned short Group;
    unsigned short Reserved[3];
} GROUP_AFFINITY;

int GetNumaHighestNodeNumber(unsigned int *highestNodeNumber)
{
    *highestNodeNumber = 0;
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

int GetNumaNodeProcessorMaskEx(unsigned short node, GROUP_AFFINITY *processorMask)
{
    memset(processorMask, 0, sizeof(*processorMask));
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}
