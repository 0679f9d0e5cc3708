/* Stand-in for Windows' setupapi (built as libsetupapi.so), holding only the functions the library
 * calls. The device interfaces present are the entries of the folder named by the environment
 * variable DEVICE_INTERFACES_DIR, read afresh by each SetupDiGetClassDevsW; a path handed out is the
 * entry's full path in UTF-16. No variable or no folder means no devices. The class GUID and the
 * flags are not looked at. */
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

typedef struct {
    size_t count;
    char **paths;
} device_info_set;

void *SetupDiGetClassDevsW(const void *class_guid, const uint16_t *enumerator, void *hwnd_parent, uint32_t flags)
{
    device_info_set *set = calloc(1, sizeof *set);
    const char *dir = getenv("DEVICE_INTERFACES_DIR");
    DIR *d = dir ? opendir(dir) : NULL;
    struct dirent *entry;
    if (!d)
        return set;
    while ((entry = readdir(d)) != NULL) {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
            continue;
        set->paths = realloc(set->paths, (set->count + 1) * sizeof *set->paths);
        set->paths[set->count] = malloc(strlen(dir) + strlen(entry->d_name) + 2);
        sprintf(set->paths[set->count++], "%s/%s", dir, entry->d_name);
    }
    closedir(d);
    return set;
}

/* The entry's index is kept in the Reserved member (offset 24) of SP_DEVICE_INTERFACE_DATA. */
int SetupDiEnumDeviceInterfaces(void *set, void *device_info_data, const void *class_guid, uint32_t index, uint8_t *interface_data)
{
    if (index >= ((device_info_set *)set)->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    *(uint64_t *)(interface_data + 24) = index;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: a 4-byte cbSize, then DevicePath. */
int SetupDiGetDeviceInterfaceDetailW(void *set, const uint8_t *interface_data, uint8_t *detail, uint32_t detail_size, uint32_t *required_size, void *device_info_data)
{
    const char *path = ((device_info_set *)set)->paths[*(const uint64_t *)(interface_data + 24)];
    size_t in_left = strlen(path) + 1, out_size = in_left * 4, out_left = out_size;
    char *utf16 = malloc(out_size), *in = (char *)path, *out = utf16;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    uint32_t needed = 4 + (uint32_t)(out_size - out_left);
    int ok = 0;
    if (required_size)
        *required_size = needed;
    if (!detail || detail_size < needed)
        errno = ERROR_INSUFFICIENT_BUFFER;
    else {
        memcpy(detail + 4, utf16, needed - 4);
        ok = 1;
    }
    free(utf16);
    return ok;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    device_info_set *s = set;
    for (size_t i = 0; i < s->count; i++)
        free(s->paths[i]);
    free(s->paths);
    free(s);
    return 1;
}
