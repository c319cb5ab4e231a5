/*
 * Stand-in for the one kernel32.dll entry that ScanAiBridge.Prepare calls (SetDllDirectory), so
 * the program runs under Mono on Linux. App.config maps kernel32.dll's SetDllDirectory here.
 * Like the Windows call, it takes a UTF-16 folder (NULL restores the default search) and fails
 * for a folder that does not exist. The folder is only remembered: Mono finds the ONNX Runtime's
 * native libraries beside the managed assembly that Prepare loads from that same folder.
 */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

static char directory[4096];

int SetDllDirectoryW(const uint16_t *path)
{
    char utf8[sizeof directory];
    size_t length = 0;
    struct stat info;
    if (path == NULL) { directory[0] = 0; return 1; }
    for (; *path; path++) {
        uint32_t code = *path;
        if (code >= 0xD800 && code < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            code = 0x10000 + ((code - 0xD800) << 10) + (*++path - 0xDC00);
        if (length + 4 >= sizeof utf8) return 0;
        if (code < 0x80) utf8[length++] = (char)code;
        else if (code < 0x800) { utf8[length++] = (char)(0xC0 | code >> 6); utf8[length++] = (char)(0x80 | (code & 0x3F)); }
        else if (code < 0x10000) { utf8[length++] = (char)(0xE0 | code >> 12); utf8[length++] = (char)(0x80 | (code >> 6 & 0x3F)); utf8[length++] = (char)(0x80 | (code & 0x3F)); }
        else { utf8[length++] = (char)(0xF0 | code >> 18); utf8[length++] = (char)(0x80 | (code >> 12 & 0x3F)); utf8[length++] = (char)(0x80 | (code >> 6 & 0x3F)); utf8[length++] = (char)(0x80 | (code & 0x3F)); }
    }
    utf8[length] = 0;
    if (stat(utf8, &info) != 0 || !S_ISDIR(info.st_mode)) return 0;
    memcpy(directory, utf8, length + 1);
    return 1;
}
