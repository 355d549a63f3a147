/*
 * Stand-in for the two calls the programs make into Windows' shell, which these Linux machines
 * don't have: SHFileOperation (shell32.dll, FO_COPY only) and StrCmpLogicalW (shlwapi.dll).
 * Built into libshell32.so and libshlwapi.so beside the exes, where Mono finds them for the
 * [DllImport] lines. It shows no progress window and asks nothing.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <wctype.h>

#define FO_COPY 2
#define FOF_RENAMEONCOLLISION 0x8

/* Laid out as Send.SHFILEOPSTRUCT is marshalled: UTF-16 strings, a 4-byte BOOL. */
typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

/* The Windows error code for what errno says went wrong. */
static int win_error(void)
{
    switch (errno) {
    case ENOENT: return 2;    /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;   /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: return 5;    /* ERROR_ACCESS_DENIED */
    case ENOSPC: return 112;  /* ERROR_DISK_FULL */
    case ENAMETOOLONG: return 206;    /* ERROR_FILENAME_EXCED_RANGE */
    default: return 29;       /* ERROR_WRITE_FAULT */
    }
}

/* UTF-16 up to a NUL as UTF-8; *end is set past that NUL. */
static char *utf8(const uint16_t *s, const uint16_t **end)
{
    size_t n = 0, i = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    if (end) *end = s + n + 1;
    return out;
}

static int copy_file(const char *from, const char *to, mode_t mode)
{
    int in = open(from, O_RDONLY), out, rc = 0;
    if (in < 0) return win_error();
    out = open(to, O_WRONLY | O_CREAT | O_TRUNC, mode & 0777);
    if (out < 0) { rc = win_error(); close(in); return rc; }
    char buf[65536];
    ssize_t got;
    while ((got = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, got) != got) { rc = win_error(); break; }
    if (got < 0) rc = win_error();
    close(in);
    if (close(out) != 0 && rc == 0) rc = win_error();
    return rc;
}

/* A file or a folder with all it holds. */
static int copy_tree(const char *from, const char *to)
{
    struct stat st;
    if (stat(from, &st) != 0) return win_error();
    if (!S_ISDIR(st.st_mode)) return copy_file(from, to, st.st_mode);
    if (mkdir(to, st.st_mode & 0777) != 0 && errno != EEXIST) return win_error();
    DIR *d = opendir(from);
    if (!d) return win_error();
    struct dirent *e;
    int rc = 0;
    while (rc == 0 && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *a = malloc(strlen(from) + strlen(e->d_name) + 2), *b = malloc(strlen(to) + strlen(e->d_name) + 2);
        sprintf(a, "%s/%s", from, e->d_name);
        sprintf(b, "%s/%s", to, e->d_name);
        rc = copy_tree(a, b);
        free(a); free(b);
    }
    closedir(d);
    return rc;
}

/* Where the copy of from goes in dir: its own name, or, on a collision when asked to rename,
 * "name (2).ext", "name (3).ext"... for a file and "X - Copy", "X - Copy (2)"... for a folder. */
static char *target(const char *from, const char *dir, int is_dir, int rename)
{
    const char *name = strrchr(from, '/') ? strrchr(from, '/') + 1 : from;
    const char *dot = is_dir ? NULL : strrchr(name, '.');
    size_t stem = dot && dot != name ? (size_t)(dot - name) : strlen(name);
    const char *ext = name + stem;
    char *path = malloc(strlen(dir) + strlen(name) + 32);
    struct stat st;
    sprintf(path, "%s/%s", dir, name);
    for (int n = is_dir ? 1 : 2; rename && lstat(path, &st) == 0; n++) {
        if (is_dir) sprintf(path, n == 1 ? "%s/%s - Copy" : "%s/%s - Copy (%d)", dir, name, n);
        else sprintf(path, "%s/%.*s (%d)%s", dir, (int)stem, name, n, ext);
    }
    return path;
}

int SHFileOperation(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_COPY) return 120;    /* ERROR_CALL_NOT_IMPLEMENTED */
    op->fAnyOperationsAborted = 0;
    char *dir = utf8(op->pTo, NULL);
    size_t len = strlen(dir);
    while (len > 1 && dir[len - 1] == '/') dir[--len] = 0;
    int rc = 0;
    for (const uint16_t *p = op->pFrom; rc == 0 && *p; ) {
        char *from = utf8(p, &p);
        size_t flen = strlen(from);
        struct stat st;
        if (stat(from, &st) != 0) rc = win_error();
        else if (!strncmp(dir, from, flen) && (dir[flen] == '/' || dir[flen] == 0)) rc = 0x76;    /* DE_DESTSUBTREE: into itself */
        else {
            char *to = target(from, dir, S_ISDIR(st.st_mode), op->fFlags & FOF_RENAMEONCOLLISION);
            rc = copy_tree(from, to);
            free(to);
        }
        free(from);
    }
    free(dir);
    return rc;
}

/* Explorer's order: case ignored, and a run of digits compared by its value, so "2" comes before "10". */
int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (*a >= '0' && *a <= '9' && *b >= '0' && *b <= '9') {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *da = a, *db = b;
            while (*da >= '0' && *da <= '9') da++;
            while (*db >= '0' && *db <= '9') db++;
            if (da - a != db - b) return da - a < db - b ? -1 : 1;
            for (; a < da; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t x = towlower(*a), y = towlower(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
