/*
 * Stands in for Windows' shell32.dll and kernel32.dll under Mono (built as libshell32.so and
 * libkernel32.so). Only what CleanLite's WinApi.cs calls:
 *   SHFileOperationW   FO_DELETE: with FOF_ALLOWUNDO into the freedesktop trash, else for good
 *   SHQueryRecycleBinW size and item count of the trash
 *   SHEmptyRecycleBinW empties the trash
 *   MoveFileExW        MOVEFILE_DELAY_UNTIL_REBOOT: appends the path to $STUBS_STATE/pending-deletes.txt
 * Strings arrive as UTF-16; structs use the x64 layout that Mono marshals (natural alignment).
 */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define MOVEFILE_DELAY_UNTIL_REBOOT 4
#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

typedef struct {
    uint32_t cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

/* UTF-16 (NUL-terminated) to UTF-8; returns a pointer just past the terminator. */
static const uint16_t *utf16_to_utf8(const uint16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (n + 4 >= cap) continue; /* too long: the rest is dropped, the scan goes on to the NUL */
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return s + 1;
}

/* out = a + b + c, at most PATH_MAX bytes; -1 when it would not fit. */
static int join(char *out, const char *a, const char *b, const char *c)
{
    return snprintf(out, PATH_MAX, "%s%s%s", a, b, c) < PATH_MAX ? 0 : -1;
}

static void trash_dir(char *out, size_t cap)
{
    const char *xdg = getenv("XDG_DATA_HOME");
    if (xdg && *xdg) snprintf(out, cap, "%s/Trash", xdg);
    else snprintf(out, cap, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "");
}

static int mkdirs(const char *path)
{
    char tmp[PATH_MAX];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++) {
        if (*p != '/') continue;
        *p = 0;
        mkdir(tmp, 0700);
        *p = '/';
    }
    return mkdir(tmp, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st; (void)type; (void)ftw;
    return remove(path);
}

static int remove_tree(const char *path)
{
    return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
}

/* Moves one path into the trash: info/NAME.trashinfo first (O_EXCL claims the name), then files/NAME. */
static int move_to_trash(const char *path)
{
    char trash[PATH_MAX], full[PATH_MAX], name[PATH_MAX], info[PATH_MAX], dest[PATH_MAX];
    struct stat st;
    if (lstat(path, &st) != 0) return errno;
    if (path[0] == '/') { if (join(full, path, "", "") != 0) return ENAMETOOLONG; }
    else {
        char cwd[PATH_MAX];
        if (!getcwd(cwd, sizeof cwd) || join(full, cwd, "/", path) != 0) return ENAMETOOLONG;
    }
    size_t len = strlen(full);
    while (len > 1 && full[len - 1] == '/') full[--len] = 0;
    const char *base = strrchr(full, '/') + 1;

    trash_dir(trash, sizeof trash);
    if (join(info, trash, "/files", "") != 0 || mkdirs(info) != 0) return EACCES;
    if (join(info, trash, "/info", "") != 0 || mkdirs(info) != 0) return EACCES;

    FILE *f = NULL;
    for (int i = 1; i < 10000 && !f; i++) {
        char suffix[16] = "";
        if (i > 1) snprintf(suffix, sizeof suffix, ".%d", i);
        if (join(name, base, suffix, "") != 0 || join(dest, trash, "/files/", name) != 0) return ENAMETOOLONG;
        if (lstat(dest, &st) == 0) continue;
        char infoName[PATH_MAX];
        if (join(infoName, name, ".trashinfo", "") != 0 || join(info, trash, "/info/", infoName) != 0) return ENAMETOOLONG;
        f = fopen(info, "wx");
    }
    if (!f) return EEXIST;

    char date[32];
    time_t now = time(NULL);
    strftime(date, sizeof date, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fputs("[Trash Info]\nPath=", f);
    for (const unsigned char *p = (const unsigned char *)full; *p; p++) {
        if ((*p >= 'A' && *p <= 'Z') || (*p >= 'a' && *p <= 'z') || (*p >= '0' && *p <= '9') || strchr("/-_.~", *p))
            fputc(*p, f);
        else
            fprintf(f, "%%%02X", *p);
    }
    fprintf(f, "\nDeletionDate=%s\n", date);
    fclose(f);

    if (rename(full, dest) != 0) {
        int err = errno;
        unlink(info);
        return err;
    }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    char path[PATH_MAX];
    int result = 0;
    if (!op || op->wFunc != FO_DELETE || !op->pFrom) return EINVAL;
    op->fAnyOperationsAborted = 0;
    for (const uint16_t *s = op->pFrom; *s;) {
        s = utf16_to_utf8(s, path, sizeof path);
        int err = (op->fFlags & FOF_ALLOWUNDO) ? move_to_trash(path) : (remove_tree(path) == 0 ? 0 : errno);
        if (err) result = err;
    }
    return result;
}

static int64_t rb_bytes;

static int sum_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)path; (void)ftw;
    if (type == FTW_F || type == FTW_SL) rb_bytes += st->st_size;
    return 0;
}

int32_t SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[PATH_MAX], entry[PATH_MAX];
    (void)root;
    if (!info || info->cbSize != sizeof(SHQUERYRBINFO)) return E_INVALIDARG;
    info->i64Size = 0;
    info->i64NumItems = 0;
    trash_dir(entry, sizeof entry);
    if (join(files, entry, "/files", "") != 0) return E_FAIL;
    DIR *d = opendir(files);
    if (!d) return S_OK;
    rb_bytes = 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (join(entry, files, "/", e->d_name) != 0) continue;
        nftw(entry, sum_entry, 16, FTW_PHYS);
        info->i64NumItems++;
    }
    closedir(d);
    info->i64Size = rb_bytes;
    return S_OK;
}

static int empty_dir(const char *dir)
{
    char entry[PATH_MAX];
    int failed = 0;
    DIR *d = opendir(dir);
    if (!d) return 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (join(entry, dir, "/", e->d_name) != 0 || remove_tree(entry) != 0) failed = 1;
    }
    closedir(d);
    return failed;
}

int32_t SHEmptyRecycleBinW(void *hwnd, const uint16_t *root, uint32_t flags)
{
    char trash[PATH_MAX], dir[PATH_MAX];
    (void)hwnd; (void)root; (void)flags;
    trash_dir(trash, sizeof trash);
    int failed = join(dir, trash, "/files", "") != 0 || empty_dir(dir);
    failed |= join(dir, trash, "/info", "") != 0 || empty_dir(dir);
    return failed ? E_FAIL : S_OK;
}

int32_t MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    char path[PATH_MAX], list[PATH_MAX];
    const char *state = getenv("STUBS_STATE");
    if (!existing || newName || !(flags & MOVEFILE_DELAY_UNTIL_REBOOT) || !state || !*state) return 0;
    utf16_to_utf8(existing, path, sizeof path);
    mkdirs(state);
    FILE *f = join(list, state, "/pending-deletes.txt", "") == 0 ? fopen(list, "a") : NULL;
    if (!f) return 0;
    fprintf(f, "%s\n", path);
    return fclose(f) == 0;
}
