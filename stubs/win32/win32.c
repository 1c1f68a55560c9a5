/*
 * Stand-in for the Windows system DLLs the program imports (mapped to this library by the
 * dllmap entries in src/App.config), built by src/CameraArchive.csproj with gcc as libwin32.so
 * beside the exe. kernel32: LoadLibraryEx loads a shared library with dlopen, GetProcAddress
 * looks an export up with dlsym.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

/* The file name comes as UTF-16 (CharSet.Unicode); it is turned into UTF-8 for dlopen. The
 * flags only choose search folders on Windows; a full path is loaded as given. On failure errno
 * carries the error the caller reads with GetLastWin32Error. */
void *LoadLibraryEx(const uint16_t *name, void *reserved, uint32_t flags)
{
    size_t length = 0, used = 0;
    (void)reserved; (void)flags;
    if (name == NULL) { errno = EINVAL; return NULL; }
    while (name[length]) length++;
    char *path = malloc(length * 3 + 1);
    if (path == NULL) { errno = ENOMEM; return NULL; }
    for (size_t i = 0; i < length; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) path[used++] = (char)c;
        else if (c < 0x800) { path[used++] = (char)(0xC0 | c >> 6); path[used++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[used++] = (char)(0xE0 | c >> 12); path[used++] = (char)(0x80 | (c >> 6 & 0x3F)); path[used++] = (char)(0x80 | (c & 0x3F)); }
        else { path[used++] = (char)(0xF0 | c >> 18); path[used++] = (char)(0x80 | (c >> 12 & 0x3F)); path[used++] = (char)(0x80 | (c >> 6 & 0x3F)); path[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[used] = 0;
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (module == NULL) errno = ENOENT;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return module == NULL || name == NULL ? NULL : dlsym(module, name);
}
