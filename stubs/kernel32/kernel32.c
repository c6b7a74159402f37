/*
 * Stand-in for the three kernel32.dll functions the reader's slot publisher and the GPU worker
 * import, so they run under Mono on Linux. Files are moved with rename(2). Mono hands errno back
 * as Marshal.GetLastWin32Error(), so each failure sets errno to the Win32 code the callers test.
 * Mono finds this library through the <dllmap> in dllmap.config.
 */
#include <errno.h>
#include <iconv.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MOVEFILE_REPLACE_EXISTING 0x1

static uint32_t error_mode;

/* Strings arrive as NUL-terminated UTF-16; returns a malloc'd UTF-8 copy or NULL. */
static char *utf8(const uint16_t *text)
{
    size_t units = 0, in, out;
    while (text[units]) units++;
    in = units * 2;
    out = units * 3 + 1;
    char *result = calloc(out, 1), *to = result, *from = (char *)text;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (result == NULL || cd == (iconv_t)-1 || iconv(cd, &from, &in, &to, &out) == (size_t)-1)
    {
        free(result);
        result = NULL;
    }
    if (cd != (iconv_t)-1) iconv_close(cd);
    return result;
}

/* Sets errno to the Win32 code for the current errno and returns FALSE. */
static int fail(void)
{
    switch (errno)
    {
        case EACCES: case EPERM: case EISDIR: errno = 5; break;
        case EBUSY: errno = 32; break;
        case ENOENT: errno = 2; break;
        case ENOTDIR: errno = 3; break;
        case EEXIST: errno = 183; break;
    }
    return 0;
}

static int exists(const char *path)
{
    struct stat info;
    return lstat(path, &info) == 0;
}

uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t previous = error_mode;
    error_mode = mode;
    return previous;
}

/* Puts replacement in place of an existing target; backup and flags are not used by the callers. */
int ReplaceFileW(const uint16_t *target, const uint16_t *replacement, const uint16_t *backup, uint32_t flags, void *exclude, void *reserved)
{
    char *to = utf8(target), *from = utf8(replacement);
    int ok = 0;
    if (to == NULL || from == NULL) errno = EINVAL;
    else if (!exists(to))
    {
        char *folder = strdup(to);
        errno = exists(dirname(folder)) ? ENOENT : ENOTDIR;
        free(folder);
    }
    else ok = rename(from, to) == 0;
    free(to);
    free(from);
    return ok ? 1 : fail();
}

int MoveFileExW(const uint16_t *source, const uint16_t *destination, uint32_t flags)
{
    char *from = utf8(source), *to = utf8(destination);
    int ok = 0;
    if (from == NULL || to == NULL) errno = EINVAL;
    else if (!(flags & MOVEFILE_REPLACE_EXISTING) && exists(to)) errno = EEXIST;
    else ok = rename(from, to) == 0;
    free(from);
    free(to);
    return ok ? 1 : fail();
}
