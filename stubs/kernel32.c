/* Stand-in for the three kernel32 loader calls that J2534DLL makes, for running the program
 * under Mono on Linux, where Mono binds kernel32.dll imports to its own process. Preload it
 * (LD_PRELOAD) and the program's own loader reaches a driver library through dlopen and dlsym. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
