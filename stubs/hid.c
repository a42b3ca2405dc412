/* Stand-in for hid.dll: the two calls USBMonitor makes, answered for the stand-in pad (see pad.h). */
#include "pad.h"

typedef struct { DWORD Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

void HidD_GetHidGuid(GUID *guid)
{
    *guid = pad_hid_guid;
}

BOOL HidD_GetAttributes(HANDLE device, HIDD_ATTRIBUTES *attributes)
{
    if (!pad_is_handle(device))
        return 0;
    attributes->VendorID = PAD_VID;
    attributes->ProductID = PAD_PID;
    attributes->VersionNumber = 0x0100;
    return 1;
}
