/* Stand-in for kernel32.dll: CreateFileW opens the stand-in pad (see pad.h), and WriteFile/ReadFile
 * carry the reports that KeyConfigDeviceManager's doc comment lays out. The pad keeps its key slots
 * in pad_memory.bin beside this library: KEY_SLOTS records of 7 bytes (Valid, KeyIndex, ConfigType,
 * TargetKeycode, MouseButton, TurboEnable, MacroGroup), so they outlive the program like the pad's memory. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include "pad.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define KEY_SLOTS 16
#define RECORD_SIZE 7
#define CMD_WRITE_KEY 0x01
#define CMD_READ_KEY 0x02

static void memory_path(char *path)
{
    Dl_info info;
    char self[PATH_MAX];
    dladdr((void *)memory_path, &info);
    snprintf(self, sizeof self, "%s", info.dli_fname);
    snprintf(path, PATH_MAX, "%s/pad_memory.bin", dirname(self));
}

static void load_memory(uint8_t memory[KEY_SLOTS][RECORD_SIZE])
{
    char path[PATH_MAX];
    memory_path(path);
    memset(memory, 0, KEY_SLOTS * RECORD_SIZE);
    FILE *f = fopen(path, "rb");
    if (f) {
        fread(memory, RECORD_SIZE, KEY_SLOTS, f);
        fclose(f);
    }
}

static void save_memory(uint8_t memory[KEY_SLOTS][RECORD_SIZE])
{
    char path[PATH_MAX];
    memory_path(path);
    FILE *f = fopen(path, "wb");
    if (f) {
        fwrite(memory, RECORD_SIZE, KEY_SLOTS, f);
        fclose(f);
    }
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template_file)
{
    size_t i = 0;
    while (pad_device_path[i] && name[i] == (WCHAR)(unsigned char)pad_device_path[i])
        i++;
    if (!pad_plugged() || pad_device_path[i] || name[i]) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    struct pad_handle *pad = calloc(1, sizeof *pad);
    pad->magic = PAD_MAGIC;
    return pad;
}

/* One output report: run its command on the slots and make the answer report ready for ReadFile. */
BOOL WriteFile(HANDLE file, const uint8_t *report, DWORD length, DWORD *written, void *overlapped)
{
    if (!pad_is_handle(file) || !pad_plugged()) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (length != PAD_REPORT_LENGTH || report[0] != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    struct pad_handle *pad = file;
    uint8_t memory[KEY_SLOTS][RECORD_SIZE];
    uint8_t command = report[1], slot = report[4];
    load_memory(memory);
    memset(pad->answer, 0, PAD_REPORT_LENGTH);
    pad->answer[1] = command;
    if (slot >= KEY_SLOTS) {
        pad->answer[2] = 0x01;
    } else if (command == CMD_WRITE_KEY) {
        memset(memory[slot], 0, RECORD_SIZE);
        if (report[3] == 0xAA)
            memcpy(memory[slot], report + 3, RECORD_SIZE);
        save_memory(memory);
        memcpy(pad->answer + 3, memory[slot], RECORD_SIZE);
    } else if (command == CMD_READ_KEY) {
        memcpy(pad->answer + 3, memory[slot], RECORD_SIZE);
    } else {
        pad->answer[2] = 0x02;
    }
    pad->answer_ready = 1;
    *written = length;
    return 1;
}

BOOL ReadFile(HANDLE file, uint8_t *report, DWORD length, DWORD *read, void *overlapped)
{
    struct pad_handle *pad = file;
    if (!pad_is_handle(file) || !pad->answer_ready || length < PAD_REPORT_LENGTH) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    memcpy(report, pad->answer, PAD_REPORT_LENGTH);
    pad->answer_ready = 0;
    *read = PAD_REPORT_LENGTH;
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    if (!pad_is_handle(handle)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    ((struct pad_handle *)handle)->magic = 0;
    free(handle);
    return 1;
}
