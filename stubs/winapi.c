/*
 * Stand-in for the Windows libraries the program imports: kernel32's profile strings (real INI
 * files with Windows' rules) and file calls, hid.dll and setupapi.dll. Built as libkernel32.so
 * and linked as libhid.so and libsetupapi.so, so a handle from CreateFileW works in the HidD_
 * calls. Behind the HID calls is the stand-in unit (unit.c): one HID interface, the unit's
 * firmware (vendor 0x09AE, product 0x3016, feature reports {ID, count, data}) or its bootloader
 * (product 0x0008, 64-byte input and output reports).
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "unit.h"

/* ---- Profile strings ---- */

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++) if (*c == '\\') *c = '/';
    return p;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* Reads the whole file as lines; returns the count (0 for a missing file). */
static int read_lines(const char *file, char ***lines)
{
    char buffer[4096], *path = unix_path(file);
    FILE *f = fopen(path, "r");
    int n = 0;
    *lines = 0;
    free(path);
    if (!f) return 0;
    while (fgets(buffer, sizeof buffer, f)) {
        buffer[strcspn(buffer, "\r\n")] = 0;
        *lines = realloc(*lines, (n + 1) * sizeof **lines);
        (*lines)[n++] = strdup(buffer);
    }
    fclose(f);
    return n;
}

/* Index of the key's line in the section ([start, end) of the section body), or -1. */
static int find_key(char **lines, int n, const char *section, const char *key, int *start, int *end)
{
    int i, found = -1, in_section = 0;
    *start = *end = -1;
    for (i = 0; i < n; i++) {
        char copy[4096], *line, *eq;
        strncpy(copy, lines[i], sizeof copy - 1);
        copy[sizeof copy - 1] = 0;
        line = trim(copy);
        if (*line == '[') {
            char *close = strchr(line, ']');
            if (in_section) { *end = i; return found; }
            if (close) *close = 0;
            in_section = strcasecmp(trim(line + 1), section) == 0;
            if (in_section) *start = i + 1;
            continue;
        }
        if (!in_section || found >= 0 || !(eq = strchr(line, '='))) continue;
        *eq = 0;
        if (strcasecmp(trim(line), key) == 0) found = i;
    }
    if (in_section) *end = n;
    return found;
}

static void free_lines(char **lines, int n)
{
    while (n > 0) free(lines[--n]);
    free(lines);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char **lines, *value;
    int n = read_lines(file, &lines), start, end, i = find_key(lines, n, section, key, &start, &end);
    value = i >= 0 ? trim(strchr(lines[i], '=') + 1) : (char *)(def ? def : "");
    if (size > 0) {
        strncpy(ret, value, size - 1);
        ret[size - 1] = 0;
    }
    free_lines(lines, n);
    return size > 0 ? (int)strlen(ret) : 0;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char **lines, *path = unix_path(file);
    int n = read_lines(file, &lines), start, end, i = find_key(lines, n, section, key, &start, &end), j;
    FILE *f = fopen(path, "w");
    free(path);
    if (!f) { free_lines(lines, n); return 0; }
    for (j = 0; j < n; j++) {
        if (j == i) fprintf(f, "%s=%s\n", key, value);
        else fprintf(f, "%s\n", lines[j]);
        if (i < 0 && j + 1 == end) fprintf(f, "%s=%s\n", key, value);
    }
    if (start < 0) fprintf(f, "[%s]\n%s=%s\n", section, key, value);
    fclose(f);
    free_lines(lines, n);
    return 1;
}

/* ---- SetupAPI ---- */

typedef struct { unsigned char bytes[16]; } GUID;
static const GUID hid_guid = { { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

static const char *device_path(void)
{
    return unit_mode() == UNIT_USER ? "\\\\?\\hid#vid_09ae&pid_3016#unit" : "\\\\?\\hid#vid_09ae&pid_0008#boot";
}

void HidD_GetHidGuid(GUID *guid) { *guid = hid_guid; }
void *SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *parent, int flags) { return (void *)1; }
int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

int SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, int index, void *data)
{
    return index == 0 && memcmp(guid, &hid_guid, sizeof hid_guid) == 0;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, void *data, unsigned char *detail, int size, int *required, void *info)
{
    const char *path = device_path();
    int i, need = 4 + 2 * ((int)strlen(path) + 1);
    if (required) *required = need;
    if (!detail || size < need) return 0;
    for (i = 0; i <= (int)strlen(path); i++) {
        detail[4 + 2 * i] = (unsigned char)path[i];
        detail[5 + 2 * i] = 0;
    }
    return 1;
}

/* ---- Files and HID ---- */

#define HANDLE_BASE 0x4000
#define INVALID_HANDLE ((long)-1)
static unsigned char pending[64];
static int pending_length;

/* A handle names the unit as it was when opened; it fails once the unit changes mode. */
static int valid(long handle) { return handle == HANDLE_BASE + (long)unit_generation(); }

long CreateFileW(const unsigned short *name, unsigned access, int share, void *security, int disposition, int flags, void *template_file)
{
    const char *path = device_path();
    int i;
    for (i = 0; path[i] && name[i] == (unsigned char)path[i]; i++) ;
    return path[i] == 0 && name[i] == 0 ? HANDLE_BASE + (long)unit_generation() : INVALID_HANDLE;
}

int CloseHandle(long handle) { return 1; }

int HidD_GetAttributes(long handle, unsigned char *attributes)
{
    unsigned short ids[3] = { 0x09AE, unit_mode() == UNIT_USER ? 0x3016 : 0x0008, 0x0100 };
    if (!valid(handle)) return 0;
    memcpy(attributes + 4, ids, sizeof ids);
    return 1;
}

int HidD_GetPreparsedData(long handle, void **preparsed)
{
    *preparsed = (void *)(long)(unit_mode() + 1);
    return valid(handle);
}

int HidD_FreePreparsedData(void *preparsed) { return 1; }

int HidP_GetCaps(void *preparsed, unsigned short *caps)
{
    memset(caps, 0, 32 * sizeof *caps);
    if ((long)preparsed == UNIT_USER + 1) {
        caps[4] = 8;  /* FeatureReportByteLength */
        caps[30] = 1; /* NumberFeatureValueCaps */
    } else {
        caps[2] = caps[3] = 64; /* InputReportByteLength, OutputReportByteLength */
    }
    return 0x110000; /* HIDP_STATUS_SUCCESS */
}

int HidD_SetFeature(long handle, unsigned char *report, int length)
{
    return valid(handle) && length >= 2 && report[1] <= length - 2 && unit_set_report(report[0], report + 2, report[1]);
}

int HidD_GetFeature(long handle, unsigned char *report, int length)
{
    unsigned char data[64];
    int n;
    if (!valid(handle) || (n = unit_get_report(report[0], data)) < 0 || n > length - 2) return 0;
    report[1] = (unsigned char)n;
    memcpy(report + 2, data, n);
    return 1;
}

/* An output report {ID, cmd, count, addr low, high, upper, data...} goes to the bootloader. */
int WriteFile(long handle, const unsigned char *buffer, int length, int *written, void *overlapped)
{
    int write = (buffer[1] == 0x02 || buffer[1] == 0x05);
    if (!valid(handle) || length < 6) return 0;
    pending_length = unit_boot(buffer + 1, write ? buffer[2] : 0, pending + 1);
    pending[0] = 0;
    if (written) *written = length;
    return 1;
}

int ReadFile(long handle, unsigned char *buffer, int length, int *read, void *overlapped)
{
    if (!valid(handle) || pending_length < 0) return 0;
    memset(buffer, 0, length);
    memcpy(buffer, pending, pending_length + 1 < length ? pending_length + 1 : length);
    pending_length = -1;
    if (read) *read = length;
    return 1;
}
