/* Stand-in for Windows' kernel32, with the one function the mod calls: GetModuleHandleW. As on
   Windows it answers only for a library the process has already loaded, here found by its
   Linux name: "steam_api64.dll" is looked for as libsteam_api64.so. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

void *GetModuleHandleW(const uint16_t *moduleName)
{
    char base[256];
    char file[300];
    size_t n = 0;
    void *module;

    if (moduleName == NULL) return dlopen(NULL, RTLD_NOW);
    for (; moduleName[n] != 0 && n < sizeof base - 1; n++)
        base[n] = moduleName[n] < 128 ? (char)moduleName[n] : '_';
    base[n] = 0;
    if (n > 4 && strcasecmp(base + n - 4, ".dll") == 0) base[n - 4] = 0;
    snprintf(file, sizeof file, "lib%s.so", base);

    /* Finds the library only if it is loaded already; the reference taken is given back, since
       Windows takes none. */
    module = dlopen(file, RTLD_NOW | RTLD_NOLOAD);
    if (module != NULL) dlclose(module);
    return module;
}
