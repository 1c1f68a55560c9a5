/*
 * Stand-in for the Windows system DLLs the program imports (mapped to this library by the
 * dllmap entries in src/App.config), built by src/CameraArchive.csproj with gcc as libwin32.so
 * beside the exe. kernel32: SetDllDirectory names a folder that LoadLibraryEx searches first for a
 * bare file name, LoadLibraryEx loads a shared library with dlopen, GetProcAddress looks an export
 * up with dlsym. user32: ShowWindow and SetForegroundWindow map, raise and focus a window on the X
 * display (the window handles of Mono's Windows Forms are X window ids), AllowSetForegroundWindow
 * has nothing to lift, as X lets every client raise windows. bcrypt: PBKDF2 with an HMAC
 * algorithm, computed by the system's libcrypto. libX11 and libcrypto are loaded at run time, so
 * no development headers are needed.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* UTF-16 (CharSet.Unicode) to a new UTF-8 string, NULL when out of memory. */
static char *utf8(const uint16_t *name)
{
    size_t length = 0, used = 0;
    while (name[length]) length++;
    char *path = malloc(length * 3 + 1);
    if (path == NULL) return NULL;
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
    return path;
}

static char *dll_directory;

/* NULL (or an empty name) drops the folder again. */
int SetDllDirectory(const uint16_t *folder)
{
    char *copy = folder == NULL || folder[0] == 0 ? NULL : utf8(folder);
    if (copy == NULL && folder != NULL && folder[0] != 0) { errno = ENOMEM; return 0; }
    free(dll_directory);
    dll_directory = copy;
    return 1;
}

/* The flags only choose search folders on Windows; a path is loaded as given, a bare file name
 * from the SetDllDirectory folder first, then as dlopen searches. On failure errno carries the
 * error the caller reads with GetLastWin32Error. */
void *LoadLibraryEx(const uint16_t *name, void *reserved, uint32_t flags)
{
    void *module = NULL;
    (void)reserved; (void)flags;
    if (name == NULL) { errno = EINVAL; return NULL; }
    char *path = utf8(name);
    if (path == NULL) { errno = ENOMEM; return NULL; }
    if (dll_directory != NULL && strchr(path, '/') == NULL) {
        char *full = malloc(strlen(dll_directory) + strlen(path) + 2);
        if (full != NULL) {
            strcpy(full, dll_directory);
            if (full[0] && full[strlen(full) - 1] != '/') strcat(full, "/");
            module = dlopen(strcat(full, path), RTLD_NOW | RTLD_LOCAL);
            free(full);
        }
    }
    if (module == NULL) module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (module == NULL) errno = ENOENT;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return module == NULL || name == NULL ? NULL : dlsym(module, name);
}

/* user32 over Xlib. A handle may be any window of a program; its top-level window (the child of
 * the root) is the one shown. X errors (a handle that is no window) are caught for the call and
 * make it fail. */
typedef struct { int type; void *display; unsigned long resourceid, serial; unsigned char error_code, request_code, minor_code; } x_error;
typedef int (*x_error_handler)(void *, x_error *);
static void *x11, *display;
static int x_failed;

static void *x_symbol(const char *name)
{
    if (x11 == NULL) x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
    return x11 == NULL ? NULL : dlsym(x11, name);
}

static int x_error_seen(void *d, x_error *e) { (void)d; (void)e; x_failed = 1; return 0; }

/* Runs one request on the top-level window of the handle: 1 = map and raise, 0 = unmap,
 * 2 = raise and focus. Returns whether the window was viewable before, or -1 on failure. */
static int x_window(unsigned long window, int action)
{
    void *(*open)(const char *) = (void *(*)(const char *))x_symbol("XOpenDisplay");
    x_error_handler (*handler)(x_error_handler) = (x_error_handler (*)(x_error_handler))x_symbol("XSetErrorHandler");
    int (*tree)(void *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned *) = (int (*)(void *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned *))x_symbol("XQueryTree");
    int (*attributes)(void *, unsigned long, int *) = (int (*)(void *, unsigned long, int *))x_symbol("XGetWindowAttributes");
    int (*call)(void *, unsigned long) = (int (*)(void *, unsigned long))x_symbol(action == 0 ? "XUnmapWindow" : action == 1 ? "XMapRaised" : "XRaiseWindow");
    int (*focus)(void *, unsigned long, int, unsigned long) = (int (*)(void *, unsigned long, int, unsigned long))x_symbol("XSetInputFocus");
    int (*sync)(void *, int) = (int (*)(void *, int))x_symbol("XSync");
    int (*release)(void *) = (int (*)(void *))x_symbol("XFree");
    if (!open || !handler || !tree || !attributes || !call || !focus || !sync || !release || window == 0) return -1;
    if (display == NULL && (display = open(NULL)) == NULL) return -1;
    x_failed = 0;
    x_error_handler previous = handler(x_error_seen);
    unsigned long root = 0, parent = 0, *children = NULL;
    unsigned count = 0;
    while (!x_failed && tree(display, window, &root, &parent, &children, &count) && parent != root && parent != 0) {
        if (children) release(children);
        children = NULL;
        window = parent;
    }
    if (children) release(children);
    /* XWindowAttributes is 136 bytes on 64-bit Linux; map_state is the int at offset 92. */
    int state[64] = { 0 };
    int viewable = !x_failed && attributes(display, window, state) && state[23] == 2;
    if (!x_failed) call(display, window);
    if (!x_failed && action == 2) focus(display, window, 2 /* RevertToParent */, 0 /* CurrentTime */);
    sync(display, 0);
    handler(previous);
    return x_failed ? -1 : viewable;
}

/* SW_HIDE (0) hides the window, every other command shows it; the result says whether it was
 * visible before. */
int ShowWindow(void *window, int command)
{
    int before = x_window((unsigned long)window, command == 0 ? 0 : 1);
    return before > 0;
}

int SetForegroundWindow(void *window)
{
    return x_window((unsigned long)window, 2) >= 0;
}

int AllowSetForegroundWindow(int process)
{
    (void)process;
    return 1;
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
