/* Stand-in for the gamepad (VID 0x353F, PID 0x812B) and the Windows HID calls that reach it.
 * Shared by hid.c, setupapi.c and kernel32.c, built as libhid.so, libsetupapi.so and libkernel32.so,
 * which Mono loads for "hid.dll", "setupapi.dll" and "kernel32.dll" from the program's folder.
 * The pad is plugged in unless the environment variable PAD_STANDIN_UNPLUGGED is set to 1. */
#ifndef PAD_H
#define PAD_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define PAD_VID 0x353F
#define PAD_PID 0x812B
#define PAD_REPORT_LENGTH 65
#define PAD_MAGIC 0x50414431u

/* GUID_DEVINTERFACE_HID */
static const GUID pad_hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

/* The device path handed out by setupapi and accepted by CreateFileW. */
static const char pad_device_path[] = "\\\\?\\HID#VID_353F&PID_812B#7&standin&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

/* What a handle from CreateFileW points to: the opened pad and its pending answer report. */
struct pad_handle {
    uint32_t magic;
    int answer_ready;
    uint8_t answer[PAD_REPORT_LENGTH];
};

static int pad_plugged(void)
{
    const char *unplugged = getenv("PAD_STANDIN_UNPLUGGED");
    return !(unplugged && strcmp(unplugged, "1") == 0);
}

static int pad_is_handle(HANDLE h)
{
    return h && h != INVALID_HANDLE_VALUE && ((struct pad_handle *)h)->magic == PAD_MAGIC;
}

#endif
