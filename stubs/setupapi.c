/* Stand-in for setupapi.dll: enumerates the HID interfaces, which are the stand-in pad when it is plugged in (see pad.h). */
#include <errno.h>
#include "pad.h"

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

/* A device information set: the HID interfaces present when it was made. */
struct device_set { int count; };

HANDLE SetupDiGetClassDevsW(const GUID *class_guid, const WCHAR *enumerator, HANDLE parent, DWORD flags)
{
    struct device_set *set = malloc(sizeof *set);
    set->count = memcmp(class_guid, &pad_hid_guid, sizeof(GUID)) == 0 && pad_plugged() ? 1 : 0;
    return set;
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *info, const GUID *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    if ((int)index >= ((struct device_set *)set)->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD cbSize followed by the UTF-16 device path. */
BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, SP_DEVICE_INTERFACE_DATA *data, void *detail, DWORD size, DWORD *required, void *info)
{
    DWORD length = (DWORD)strlen(pad_device_path) + 1;
    DWORD needed = 4 + length * sizeof(WCHAR);
    if (required)
        *required = needed;
    if (!detail || size < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    WCHAR *path = (WCHAR *)((char *)detail + 4);
    for (DWORD i = 0; i < length; i++)
        path[i] = (WCHAR)(unsigned char)pad_device_path[i];
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set)
{
    free(set);
    return 1;
}
