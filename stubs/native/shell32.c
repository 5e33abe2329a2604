/* Stand-in for Windows' shell32.dll, for running the pane under Mono (loaded as libshell32.so).
   SHFileOperation really moves and copies files and whole folders into the destination folder,
   and deletes with FOF_ALLOWUNDO into the freedesktop trash (~/.local/share/Trash); it returns 0
   on success and a Windows error code when it fails. SHObjectProperties prints which page of
   which object it would show. ExtractIconEx extracts nothing. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    intptr_t hwnd;
    unsigned int wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    intptr_t hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_MOVE 1
#define FO_COPY 2
#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183

/* UTF-16 to UTF-8; returns the number of UTF-16 units read, up to the terminating zero. */
static size_t utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t i = 0, o = 0;
    for (; in[i] && o + 5 < size; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return i;
}

static const char *base_name(const char *path)
{
    static char name[4096];
    snprintf(name, sizeof name, "%s", path);
    size_t length = strlen(name);
    while (length > 1 && name[length - 1] == '/') name[--length] = 0;
    const char *slash = strrchr(name, '/');
    return slash ? slash + 1 : name;
}

static int exists(const char *path)
{
    struct stat info;
    return lstat(path, &info) == 0;
}

static int copy_tree(const char *from, const char *to)
{
    struct stat info;
    if (lstat(from, &info) != 0) return -1;
    if (S_ISDIR(info.st_mode)) {
        if (mkdir(to, info.st_mode & 07777) != 0) return -1;
        DIR *dir = opendir(from);
        if (!dir) return -1;
        struct dirent *entry;
        int result = 0;
        while (result == 0 && (entry = readdir(dir))) {
            if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, "..")) continue;
            char child_from[4096], child_to[4096];
            snprintf(child_from, sizeof child_from, "%s/%s", from, entry->d_name);
            snprintf(child_to, sizeof child_to, "%s/%s", to, entry->d_name);
            result = copy_tree(child_from, child_to);
        }
        closedir(dir);
        return result;
    }
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buffer[65536];
    size_t count;
    int result = in && out ? 0 : -1;
    while (result == 0 && (count = fread(buffer, 1, sizeof buffer, in)) > 0)
        if (fwrite(buffer, 1, count, out) != count) result = -1;
    if (in) fclose(in);
    if (out) fclose(out);
    if (result == 0) chmod(to, info.st_mode & 07777);
    return result;
}

static int remove_tree(const char *path)
{
    struct stat info;
    if (lstat(path, &info) != 0) return -1;
    if (S_ISDIR(info.st_mode)) {
        DIR *dir = opendir(path);
        if (!dir) return -1;
        struct dirent *entry;
        while ((entry = readdir(dir))) {
            if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, "..")) continue;
            char child[4096];
            snprintf(child, sizeof child, "%s/%s", path, entry->d_name);
            remove_tree(child);
        }
        closedir(dir);
        return rmdir(path);
    }
    return unlink(path);
}

static int move_tree(const char *from, const char *to)
{
    if (rename(from, to) == 0) return 0;
    if (errno != EXDEV || copy_tree(from, to) != 0) return -1;
    return remove_tree(from);
}

static int make_dirs(const char *path)
{
    char partial[4096];
    snprintf(partial, sizeof partial, "%s", path);
    for (char *slash = strchr(partial + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        mkdir(partial, 0700);
        *slash = '/';
    }
    return mkdir(partial, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

/* The freedesktop trash: the item goes to files/, and info/ records where it came from. */
static int move_to_trash(const char *path)
{
    const char *home = getenv("HOME");
    char files[4096], info[4096], target[4096], record[4096], full[4096];
    snprintf(files, sizeof files, "%s/.local/share/Trash/files", home ? home : "");
    snprintf(info, sizeof info, "%s/.local/share/Trash/info", home ? home : "");
    if (make_dirs(files) != 0 || make_dirs(info) != 0) return -1;
    const char *name = base_name(path);
    snprintf(target, sizeof target, "%s/%s", files, name);
    snprintf(record, sizeof record, "%s/%s.trashinfo", info, name);
    for (int n = 2; exists(target) || exists(record); n++) {
        snprintf(target, sizeof target, "%s/%s.%d", files, name, n);
        snprintf(record, sizeof record, "%s/%s.%d.trashinfo", info, name, n);
    }
    if (!realpath(path, full)) return -1;
    if (move_tree(path, target) != 0) return -1;
    FILE *out = fopen(record, "w");
    if (out) {
        char date[32];
        time_t now = time(NULL);
        strftime(date, sizeof date, "%Y-%m-%dT%H:%M:%S", localtime(&now));
        fprintf(out, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", full, date);
        fclose(out);
    }
    return 0;
}

int SHFileOperation(SHFILEOPSTRUCTW *operation)
{
    char source[4096], folder[4096], target[4096];
    operation->fAnyOperationsAborted = 0;
    if (operation->wFunc != FO_DELETE) {
        if (!operation->pTo) return ERROR_FILE_NOT_FOUND;
        utf16_to_utf8(operation->pTo, folder, sizeof folder);
    }
    /* pFrom is a list of names, each ended by a zero, the list by a second zero. */
    for (const uint16_t *from = operation->pFrom; from && *from; ) {
        from += utf16_to_utf8(from, source, sizeof source) + 1;
        if (!exists(source)) return ERROR_FILE_NOT_FOUND;
        if (operation->wFunc == FO_DELETE) {
            int result = operation->fFlags & FOF_ALLOWUNDO ? move_to_trash(source) : remove_tree(source);
            if (result != 0) return ERROR_ACCESS_DENIED;
            continue;
        }
        snprintf(target, sizeof target, "%s/%s", folder, base_name(source));
        if (exists(target)) return ERROR_ALREADY_EXISTS;
        int result = operation->wFunc == FO_MOVE ? move_tree(source, target) : copy_tree(source, target);
        if (result != 0) return ERROR_ACCESS_DENIED;
    }
    return 0;
}

int SHObjectProperties(intptr_t hwnd, unsigned int type, const uint16_t *name, const uint16_t *page)
{
    char object[4096], page_name[256];
    utf16_to_utf8(name ? name : (const uint16_t *)L"", object, sizeof object);
    utf16_to_utf8(page ? page : (const uint16_t *)L"", page_name, sizeof page_name);
    printf("shell32 stand-in: would show the %s page of the properties of %s\n", page_name, object);
    fflush(stdout);
    return 1;
}

unsigned int ExtractIconEx(const uint16_t *file, int index, intptr_t *large, intptr_t *small, unsigned int count)
{
    return 0;
}
