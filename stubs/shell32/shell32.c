/*
 * Stand-in for the Windows shell's SHGetFileInfo (shell32.dll), which Mono cannot load here.
 * It knows no registered file types and no icons: for SHGFI_TYPENAME it gives the file's
 * extension upper-cased and " File" (weld_cell.rslib gives "RSLIB File"), as the shell does
 * for an unregistered extension; it never returns an icon.
 * Built by the library's project into libshell32.so beside the assembly.
 */
#include <ctype.h>
#include <stdint.h>
#include <string.h>

#define SHGFI_TYPENAME 1024u

/* The shell's SHFILEINFO; ByValTStr strings are marshalled as 8-bit chars under Mono. */
typedef struct {
    void *hIcon;
    int iIcon;
    unsigned int dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

intptr_t SHGetFileInfo(const char *path, unsigned int attributes, SHFILEINFO *info, unsigned int size, unsigned int flags)
{
    const char *name, *dot;
    size_t n = 0;

    (void)attributes;
    if (info == NULL || size < sizeof(SHFILEINFO))
        return 0;
    info->hIcon = NULL;
    if (!(flags & SHGFI_TYPENAME) || path == NULL)
        return 0;
    for (name = path; *path != '\0'; path++)
        if (*path == '/' || *path == '\\')
            name = path + 1;
    dot = strrchr(name, '.');
    if (dot == NULL || dot[1] == '\0')
        return 0;
    for (dot++; *dot != '\0' && n < sizeof(info->szTypeName) - 6; dot++)
        info->szTypeName[n++] = (char)toupper((unsigned char)*dot);
    strcpy(info->szTypeName + n, " File");
    return 1;
}
