/*
 * Stand-in for the Windows recycle bin (shell32.dll's SHFileOperationW), built to libshell32.so so
 * that Mono's DllImport("shell32.dll") finds it. FO_DELETE moves each path in pFrom into the
 * freedesktop Trash of this machine ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash) with a
 * .trashinfo record, and returns 0; it returns non-zero when a path could not be moved there.
 * Build: gcc -shared -fPIC -o libshell32.so shell32.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct
{
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3

/* One UTF-16 string (up to its NUL) into UTF-8; returns the number of units read. */
static size_t utf8(const uint16_t *s, char *out, size_t max)
{
    size_t i = 0, o = 0;
    for (; s[i]; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (o + 4 >= max) break;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return i;
}

static void mkdirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0700); *p = '/'; }
    mkdir(tmp, 0700);
}

/* Moves one path into the trash; 0 when it is there. */
static int trash(const char *path)
{
    char base[4096], files[4096], info[4096], dst[4096], rec[4096];
    const char *xdg = getenv("XDG_DATA_HOME");
    if (xdg && *xdg) snprintf(base, sizeof base, "%s/Trash", xdg);
    else snprintf(base, sizeof base, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "/tmp");
    snprintf(files, sizeof files, "%s/files", base);
    snprintf(info, sizeof info, "%s/info", base);
    mkdirs(files);
    mkdirs(info);

    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    struct stat st;
    for (int n = 1; ; n++)
    {
        if (n == 1) snprintf(dst, sizeof dst, "%s/%s", files, name);
        else snprintf(dst, sizeof dst, "%s/%s.%d", files, name, n);
        snprintf(rec, sizeof rec, "%s/%s.trashinfo", info, strrchr(dst, '/') + 1);
        if (lstat(dst, &st) != 0 && lstat(rec, &st) != 0) break;
    }
    FILE *f = fopen(rec, "w");
    if (!f) return errno ? errno : 1;
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fprintf(f, "[Trash Info]\nPath=");
    for (const unsigned char *p = (const unsigned char *)path; *p; p++)
        if ((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p))
            fputc(*p, f);
        else fprintf(f, "%%%02X", *p);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);
    if (rename(path, dst) != 0)
    {
        int e = errno ? errno : 1;
        remove(rec);
        return e;
    }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (!op || op->wFunc != FO_DELETE || !op->pFrom) return 0x78;   /* only FO_DELETE stands in here */
    op->fAnyOperationsAborted = 0;
    char path[4096];
    int rc = 0;
    /* pFrom is a list of NUL-terminated paths that ends with an empty one. */
    for (const uint16_t *p = op->pFrom; *p; p++)
    {
        p += utf8(p, path, sizeof path);
        int e = trash(path);
        if (e != 0 && rc == 0) rc = e;
    }
    return rc;
}
