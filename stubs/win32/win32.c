/*
 * Stand-in for the Windows system DLLs the program imports (mapped to this library by the
 * dllmap entries in src/App.config), built by src/CameraArchive.csproj with gcc as libwin32.so
 * beside the exe. kernel32: LoadLibraryEx loads a shared library with dlopen, GetProcAddress
 * looks an export up with dlsym. bcrypt: PBKDF2 with an HMAC algorithm, computed by the system's
 * libcrypto (loaded at run time, so no development headers are needed).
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

/* bcrypt: the algorithm handle is the libcrypto digest named by the (UTF-16) algorithm id,
 * e.g. "SHA256". Status 0 is success; anything else is an NTSTATUS-like failure. */
typedef const void *(*digest_by_name)(const char *);
typedef int (*pbkdf2_hmac)(const char *, int, const unsigned char *, int, int, const void *, int, unsigned char *);
static void *crypto;

static void *crypto_symbol(const char *name)
{
    if (crypto == NULL) crypto = dlopen("libcrypto.so.3", RTLD_NOW | RTLD_LOCAL);
    return crypto == NULL ? NULL : dlsym(crypto, name);
}

int BCryptOpenAlgorithmProvider(const void **handle, const uint16_t *algorithm, const uint16_t *implementation, uint32_t flags)
{
    char name[32];
    size_t i = 0;
    digest_by_name find = (digest_by_name)crypto_symbol("EVP_get_digestbyname");
    (void)implementation; (void)flags;
    if (find == NULL || algorithm == NULL) return -1;
    for (; algorithm[i] && i < sizeof name - 1; i++) name[i] = (char)algorithm[i];
    name[i] = 0;
    *handle = find(name);
    return *handle == NULL ? -1 : 0;
}

int BCryptDeriveKeyPBKDF2(const void *handle, const unsigned char *password, int passwordLength, const unsigned char *salt, int saltLength, uint64_t iterations, unsigned char *key, int keyLength, uint32_t flags)
{
    pbkdf2_hmac derive = (pbkdf2_hmac)crypto_symbol("PKCS5_PBKDF2_HMAC");
    (void)flags;
    if (derive == NULL || handle == NULL || iterations > 0x7fffffff) return -1;
    return derive((const char *)password, passwordLength, salt, saltLength, (int)iterations, handle, keyLength, key) == 1 ? 0 : -1;
}

int BCryptCloseAlgorithmProvider(const void *handle, uint32_t flags)
{
    (void)handle; (void)flags;
    return 0;
}
