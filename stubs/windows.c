/*
 * Stand-in for the Windows functions that ValneBex calls (kernel32, user32, shlwapi, dwmapi),
 * so that the player runs under Mono on Linux. Mono's dllmap (ValneBex.exe.config) points those
 * DLL names here. LoadLibraryEx and StrCmpLogicalW do their work for real; the window manager
 * calls are plain stand-ins that only let the calls return. Strings arrive as UTF-16.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>
#include <wctype.h>

typedef uint16_t wchar16;

/* UTF-16 to a newly allocated UTF-8 string. */
static char *utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *ki = malloc(n * 3 + 1), *p = ki;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return ki;
}

/* ---- kernel32 ---- */

void *LoadLibraryEx(const wchar16 *ut, void *fajl, uint32_t jelzok)
{
    (void)fajl; (void)jelzok;
    char *u = utf8(ut);
    void *h = dlopen(u, RTLD_NOW);
    /* The last error is a Windows code, as Motor.Hiba reads it: ERROR_MOD_NOT_FOUND (126) for a
       missing file, ERROR_BAD_EXE_FORMAT (193) for one that is there but does not load. */
    if (!h) errno = access(u, R_OK) != 0 ? 126 : 193;
    free(u);
    return h;
}

int SetDllDirectory(const wchar16 *ut) { (void)ut; return 1; }

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* ---- shlwapi: digits compare by value, other characters case-insensitively ---- */

int StrCmpLogicalW(const wchar16 *a, const wchar16 *b)
{
    while (*a && *b) {
        if (iswdigit(*a) && iswdigit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const wchar16 *x = a, *y = b;
            while (iswdigit(*x)) x++;
            while (iswdigit(*y)) y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;
            for (; a < x; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t c = towlower(*a), d = towlower(*b);
        if (c != d) return c < d ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

/* ---- user32 and dwmapi: no window manager is rebuilt, the calls only return ---- */

int SetProcessDPIAware(void) { return 1; }
int EnumThreadWindows(uint32_t szal, void *f, void *l) { (void)szal; (void)f; (void)l; return 1; }
int IsWindowVisible(void *h) { (void)h; return 0; }
int GetWindowLong(void *h, int i) { (void)h; (void)i; return 0; }
int SetWindowPos(void *h, void *utana, int x, int y, int w, int m, uint32_t jelzok)
{ (void)h; (void)utana; (void)x; (void)y; (void)w; (void)m; (void)jelzok; return 1; }
int DwmSetWindowAttribute(void *h, int attr, const int *ertek, int meret) { (void)h; (void)attr; (void)ertek; (void)meret; return 0; }
