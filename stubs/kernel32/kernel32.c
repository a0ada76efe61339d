/* Stand-in for the few kernel32.dll functions that DorsaDex imports (see README): the real work is
   done with POSIX calls, so Mono finds the imports when this library is preloaded (LD_PRELOAD). */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* CreateFileW: opens an existing file or folder; the handle is its descriptor, -1 on failure. */
intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *templ) {
    char path[4096]; size_t o = 0;
    for (; *name && o + 4 < sizeof path; name++) { /* UTF-16 to UTF-8 */
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (name[1] - 0xDC00); name++; }
        if (c < 0x80) path[o++] = c;
        else if (c < 0x800) { path[o++] = 0xC0 | c >> 6; path[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[o++] = 0xE0 | c >> 12; path[o++] = 0x80 | (c >> 6 & 63); path[o++] = 0x80 | (c & 63); }
        else { path[o++] = 0xF0 | c >> 18; path[o++] = 0x80 | (c >> 12 & 63); path[o++] = 0x80 | (c >> 6 & 63); path[o++] = 0x80 | (c & 63); }
    }
    path[o] = 0;
    return open(path, O_RDONLY | O_CLOEXEC);
}

/* GetFinalPathNameByHandleW: the descriptor's real path in UTF-16; the needed size when the buffer is short, 0 on failure. */
uint32_t GetFinalPathNameByHandleW(intptr_t h, uint16_t *out, uint32_t length, uint32_t flags) {
    char link[64], path[4096]; uint16_t wide[4096]; uint32_t n = 0;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    ssize_t len = readlink(link, path, sizeof path - 1); if (len <= 0) return 0;
    for (ssize_t i = 0; i < len; n++) { /* UTF-8 to UTF-16 */
        unsigned char b = path[i]; uint32_t c; int extra = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        c = extra ? b & (0x3F >> extra) : b; i++;
        while (extra-- && i < len) c = c << 6 | (path[i++] & 63);
        if (c >= 0x10000) { wide[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        wide[n] = c;
    }
    if (n + 1 > length) return n + 1;
    memcpy(out, wide, n * 2); out[n] = 0; return n;
}

static void put64(uint8_t *p, uint64_t v) { memcpy(p, &v, 8); }

/* DeviceIoControl: FSCTL_QUERY_USN_JOURNAL (the file system's id) and FSCTL_READ_FILE_USN_DATA
   (a version 2 record: file id and a USN taken from the change time); every other code fails. */
int DeviceIoControl(intptr_t h, uint32_t code, void *in, int insize, uint8_t *out, int outsize, int *returned, void *ov) {
    struct stat st; *returned = 0;
    if (fstat((int)h, &st) != 0) return 0;
    if (code == 0x000900f4 && outsize >= 56) { memset(out, 0, 56); put64(out, (uint64_t)st.st_dev + 1); *returned = 56; return 1; }
    if (code == 0x000900eb && outsize >= 64) {
        memset(out, 0, 64); out[0] = 64; out[4] = 2; put64(out + 8, st.st_ino);
        put64(out + 24, (uint64_t)st.st_ctim.tv_sec * 1000000000u + st.st_ctim.tv_nsec); *returned = 64; return 1;
    }
    return 0;
}

typedef struct { uint32_t attr, created[2], access[2], write[2], volume, size_high, size_low, links, index_high, index_low; } info_t;
static void filetime(uint32_t *t, struct timespec ts) { uint64_t v = (uint64_t)ts.tv_sec * 10000000u + ts.tv_nsec / 100 + 116444736000000000ull; t[0] = (uint32_t)v; t[1] = v >> 32; }

/* GetFileInformationByHandle: BY_HANDLE_FILE_INFORMATION from fstat. */
int GetFileInformationByHandle(intptr_t h, info_t *info) {
    struct stat st; if (fstat((int)h, &st) != 0) return 0;
    info->attr = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    filetime(info->created, st.st_ctim); filetime(info->access, st.st_atim); filetime(info->write, st.st_mtim);
    info->volume = (uint32_t)st.st_dev; info->size_high = (uint64_t)st.st_size >> 32; info->size_low = (uint32_t)st.st_size;
    info->links = st.st_nlink; info->index_high = (uint64_t)st.st_ino >> 32; info->index_low = (uint32_t)st.st_ino;
    return 1;
}
