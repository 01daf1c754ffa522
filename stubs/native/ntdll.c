/* Stand-in for ntdll.dll's NtQueryInformationProcess, for svtoken under Mono (built as libntdll.so
   beside svtoken.exe). It answers ProcessBasicInformation for the calling process: its pid and the
   pid of its parent. */
#include <stdint.h>
#include <unistd.h>

typedef struct
{
    void *Reserved1;
    void *PebBaseAddress;
    void *Reserved2[2];
    intptr_t UniqueProcessId;
    intptr_t InheritedFromUniqueProcessId;
} PROCESS_BASIC_INFORMATION;

int NtQueryInformationProcess(void *processHandle, int processInformationClass,
                              PROCESS_BASIC_INFORMATION *processInformation,
                              uint32_t processInformationLength, uint32_t *returnLength)
{
    processInformation->UniqueProcessId = getpid();
    processInformation->InheritedFromUniqueProcessId = getppid();
    *returnLength = sizeof(PROCESS_BASIC_INFORMATION);
    return 0;
}
