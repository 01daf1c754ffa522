/* Stand-in for kernel32.dll's LoadLibrary, GetProcAddress and FreeLibrary, for the logging library
   under Mono (built as libkernel32.so beside the exe): they hand on to dlopen, dlsym and dlclose. */
#include <dlfcn.h>

void *LoadLibrary(const char *dllName)
{
    return dlopen(dllName, RTLD_NOW);
}

void *GetProcAddress(void *hModule, const char *procName)
{
    return dlsym(hModule, procName);
}

int FreeLibrary(void *hModule)
{
    return dlclose(hModule) == 0;
}
