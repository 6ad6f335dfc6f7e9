/* Stand-in for the Windows calls outside WMI and PDH (kernel32, user32, shcore, tbs, bthprops and
 * gdi32's D3DKMT), which Linux lacks: only the entry points NativeMethods, DriveTemps and
 * GpuSensors import, with the struct layouts they declare, so the program runs here against a
 * made-up PC. Readings come from a text file named by LANMELIO_WINDOWS, one a line:
 *     Available memory = 14495514624
 * ('#' starts a comment line). The file is re-read at every call, so readings may change while
 * the program runs; a reading the file doesn't hold fails the way Windows fails. The exe's .config
 * maps each DLL name to this library on non-Windows builds. Strings cross as UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define ERROR_INVALID_PARAMETER     87
#define ERROR_INSUFFICIENT_BUFFER   122
#define TBS_E_TPM_NOT_FOUND         0x8028400Fu
#define E_INVALIDARG                0x80070057u
#define STATUS_INVALID_PARAMETER    0xC000000Du
#define STATUS_BUFFER_TOO_SMALL     0xC0000023u
#define STATUS_NOT_SUPPORTED        0xC00000BBu
#define DRIVE_HANDLE                0x57D00000      /* + drive number; far above any file descriptor */
#define MONITOR_HANDLE              0x10000         /* + display number */
#define ADAPTER_HANDLE              0x40000000u     /* + adapter number */

/* The value of the line "name = value" (name without case), trimmed, into out; 0 when absent. */
static int text(const char *name, char *out, size_t size)
{
    const char *file = getenv("LANMELIO_WINDOWS");
    FILE *f = file ? fopen(file, "r") : NULL;
    char line[1024];
    int found = 0;
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f))
    {
        char *start = line, *eq = strchr(line, '='), *end;
        while (*start == ' ' || *start == '\t') start++;
        if (*start == '#' || eq == NULL) continue;
        for (end = eq; end > start && (end[-1] == ' ' || end[-1] == '\t'); end--) ;
        *end = 0;
        if (strcasecmp(start, name) != 0) continue;
        for (start = eq + 1; *start == ' ' || *start == '\t'; start++) ;
        for (end = start + strlen(start); end > start && (unsigned char)end[-1] <= ' '; end--) ;
        *end = 0;
        snprintf(out, size, "%s", start);
        found = 1;
    }
    fclose(f);
    return found;
}

static int number(const char *name, double *v)
{
    char s[64];
    if (!text(name, s, sizeof s)) return 0;
    *v = strtod(s, NULL);
    return 1;
}

/* The line "Display 2 size" and the like. */
static int field(const char *what, int n, const char *name, char *out, size_t size)
{
    char full[64];
    snprintf(full, sizeof full, "%s %d %s", what, n, name);
    return text(full, out, size);
}

static int numbered(const char *what, int n, const char *name, double *v)
{
    char full[64];
    snprintf(full, sizeof full, "%s %d %s", what, n, name);
    return number(full, v);
}

/* How many of "what 1 name", "what 2 name" … the file holds. */
static int count(const char *what, const char *name)
{
    char s[64];
    int n = 0;
    while (field(what, n + 1, name, s, sizeof s)) n++;
    return n;
}

static void to_utf16(const char *s, uint16_t *out, size_t units)
{
    size_t i;
    for (i = 0; i + 1 < units && s[i]; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}

/* The number after prefix in a UTF-16 name such as \\.\DISPLAY2, or -1. */
static int suffix(const uint16_t *w, const char *prefix)
{
    char s[64];
    size_t i, n = strlen(prefix);
    for (i = 0; i + 1 < sizeof s && w[i]; i++) s[i] = w[i] < 128 ? (char)w[i] : '?';
    s[i] = 0;
    return strncasecmp(s, prefix, n) == 0 && s[n] >= '0' && s[n] <= '9' ? atoi(s + n) : -1;
}

static uint64_t ms(clockid_t clock)
{
    struct timespec t;
    clock_gettime(clock, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* ---- kernel32 ------------------------------------------------------------------------------ */

/* The file's uptime counts on from when this library first answered; without it, this machine's. */
uint64_t GetTickCount64(void)
{
    static uint64_t start;
    double up;
    if (!start) start = ms(CLOCK_MONOTONIC);
    if (!number("Uptime", &up)) return ms(CLOCK_BOOTTIME);
    return (uint64_t)up + ms(CLOCK_MONOTONIC) - start;
}

typedef struct { uint32_t Length, MemoryLoad; uint64_t TotalPhys, AvailPhys, rest[5]; } memory_status;

int GlobalMemoryStatusEx(memory_status *m)
{
    double total, avail;
    if (m->Length != sizeof *m || !number("Total memory", &total) || !number("Available memory", &avail)) return 0;
    m->TotalPhys = (uint64_t)total;
    m->AvailPhys = (uint64_t)avail;
    return 1;
}

typedef struct { uint8_t AcLine, BatteryFlag, Percent, SystemStatus; int32_t LifeTime, FullLifeTime; } power_status;

/* 255 is Windows' "unknown" for each byte it can't say. */
int GetSystemPowerStatus(power_status *p)
{
    double v;
    memset(p, 0, sizeof *p);
    p->AcLine = number("AC line", &v) ? (uint8_t)v : 255;
    p->BatteryFlag = number("Battery flag", &v) ? (uint8_t)v : 255;
    p->Percent = number("Battery charge", &v) ? (uint8_t)v : 255;
    p->LifeTime = p->FullLifeTime = -1;
    return 1;
}

int GetFirmwareType(int *type)
{
    double v;
    if (!number("Firmware type", &v)) return 0;
    *type = (int)v;
    return 1;
}

int CloseHandle(void *handle)
{
    return handle != NULL && handle != (void *)-1;
}

/* \\.\PhysicalDriveN opens when the file has "Drive N model"; nothing else exists here. */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
    uint32_t creation, uint32_t flags, void *template_file)
{
    char model[260];
    int n = suffix(name, "\\\\.\\PhysicalDrive");
    if (n < 0 || !field("Drive", n, "model", model, sizeof model)) return (void *)-1;
    return (void *)(intptr_t)(DRIVE_HANDLE + n);
}

/* Only IOCTL_STORAGE_QUERY_PROPERTY for StorageDeviceTemperatureProperty, answered from "Drive N
 * temperature" (and warning, critical) with a STORAGE_TEMPERATURE_DATA_DESCRIPTOR holding one
 * STORAGE_TEMPERATURE_INFO; a drive without a temperature doesn't support the query. */
int DeviceIoControl(void *device, uint32_t code, const int32_t *in, int32_t inSize,
    uint8_t *out, int32_t outSize, int32_t *returned, void *overlapped)
{
    int n = (int)((intptr_t)device - DRIVE_HANDLE);
    double temp, warn = 0, crit = 0;
    int16_t v;
    uint16_t one = 1;
    *returned = 0;
    if (code != 0x2D1400 || inSize < 12 || in[0] != 52 || in[1] != 0 || outSize < 40) return 0;
    if (!numbered("Drive", n, "temperature", &temp)) return 0;
    numbered("Drive", n, "warning", &warn);
    numbered("Drive", n, "critical", &crit);
    memset(out, 0, 40);
    out[0] = out[4] = 40;                                   /* Version and Size */
    v = (int16_t)crit; memcpy(out + 8, &v, 2);
    v = (int16_t)warn; memcpy(out + 10, &v, 2);
    memcpy(out + 12, &one, 2);                              /* InfoCount */
    v = (int16_t)temp; memcpy(out + 26, &v, 2);             /* TemperatureInfo[0].Temperature */
    *returned = 40;
    return 1;
}

/* ---- user32, shcore: displays "Display N …", N from 1; source and target id are N - 1 ---------- */

typedef struct { uint32_t low; int32_t high; } luid;
typedef struct
{
    luid sourceAdapter; uint32_t sourceId, sourceModeIndex, sourceFlags;
    luid targetAdapter; uint32_t targetId, targetModeIndex, outputTechnology, rotation, scaling;
    uint32_t refreshNumerator, refreshDenominator, scanLineOrdering, targetAvailable, targetFlags, flags;
} path_info;                                                                    /* 72 bytes */
typedef struct { int32_t infoType; uint32_t id; luid adapter; int32_t width, height, pixelFormat, x, y; uint8_t rest[28]; } mode_info;
typedef struct { int32_t type, size; luid adapter; uint32_t id; } device_info_header;

/* "2880x1800" or "0,0" (two numbers with any separator). */
static int pair(int n, const char *name, int *a, int *b)
{
    char s[64], *end;
    if (!field("Display", n, name, s, sizeof s)) return 0;
    *a = (int)strtol(s, &end, 10);
    *b = (int)strtol(end + (*end != 0), NULL, 10);
    return 1;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes)
{
    *paths = *modes = (uint32_t)count("Display", "size");
    return 0;
}

int QueryDisplayConfig(uint32_t flags, uint32_t *paths, path_info *path, uint32_t *modes, mode_info *mode, void *topology)
{
    int i, n = count("Display", "size");
    if (*paths < (uint32_t)n || *modes < (uint32_t)n) return ERROR_INSUFFICIENT_BUFFER;
    for (i = 0; i < n; i++)
    {
        double hz = 0, tech = 0;
        numbered("Display", i + 1, "refresh", &hz);
        numbered("Display", i + 1, "output", &tech);
        memset(&path[i], 0, sizeof path[i]);
        path[i].sourceId = path[i].targetId = path[i].sourceModeIndex = (uint32_t)i;
        path[i].outputTechnology = (uint32_t)tech;
        path[i].refreshNumerator = (uint32_t)(hz * 1000 + 0.5);
        path[i].refreshDenominator = 1000;
        path[i].targetAvailable = 1;
        memset(&mode[i], 0, sizeof mode[i]);
        mode[i].infoType = 1;                               /* DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE */
        mode[i].id = (uint32_t)i;
        pair(i + 1, "size", &mode[i].width, &mode[i].height);
        pair(i + 1, "position", &mode[i].x, &mode[i].y);
    }
    *paths = *modes = (uint32_t)n;
    return 0;
}

/* GET_SOURCE_NAME (1): the GDI name \\.\DISPLAYn; GET_TARGET_NAME (2): the monitor's EDID name
 * and device path. */
int DisplayConfigGetDeviceInfo(device_info_header *h)
{
    char s[260];
    int n = (int)h->id + 1;
    double tech = 0;
    if (n > count("Display", "size")) return ERROR_INVALID_PARAMETER;
    if (h->type == 1 && h->size == 84)
    {
        snprintf(s, sizeof s, "\\\\.\\DISPLAY%d", n);
        to_utf16(s, (uint16_t *)(h + 1), 32);
        return 0;
    }
    if (h->type != 2 || h->size != 420) return ERROR_INVALID_PARAMETER;
    memset(h + 1, 0, 420 - sizeof *h);
    numbered("Display", n, "output", &tech);
    ((uint32_t *)(h + 1))[1] = (uint32_t)tech;              /* outputTechnology, after flags */
    if (!field("Display", n, "name", s, sizeof s)) s[0] = 0;
    to_utf16(s, (uint16_t *)((char *)h + 36), 64);
    if (!field("Display", n, "path", s, sizeof s)) s[0] = 0;
    to_utf16(s, (uint16_t *)((char *)h + 164), 128);
    return 0;
}

/* The i-th of "Display N modes = 2880x1800@120 1920x1200@60 …" for \\.\DISPLAYN. */
int EnumDisplaySettingsW(const uint16_t *device, int i, uint8_t *dm)
{
    char s[1024], *p = s;
    int32_t w, h, hz;
    if (i < 0 || !field("Display", suffix(device, "\\\\.\\DISPLAY"), "modes", s, sizeof s)) return 0;
    for (; i > 0 && p; i--) p = strchr(p + 1, ' ');
    if (p == NULL || sscanf(p, " %dx%d@%d", &w, &h, &hz) != 3) return 0;
    memcpy(dm + 172, &w, 4);
    memcpy(dm + 176, &h, 4);
    memcpy(dm + 184, &hz, 4);
    return 1;
}

typedef struct { int32_t x, y; } point;

/* The display whose desktop rectangle holds the point; flags 0 (MONITOR_DEFAULTTONULL) only. */
void *MonitorFromPoint(point pt, uint32_t flags)
{
    int n, x, y, w, h;
    for (n = 1; pair(n, "size", &w, &h); n++)
        if (pair(n, "position", &x, &y) && pt.x >= x && pt.x < x + w && pt.y >= y && pt.y < y + h)
            return (void *)(intptr_t)(MONITOR_HANDLE + n);
    return NULL;
}

/* The thread's awareness: DPI_AWARENESS_CONTEXT_UNAWARE (-1) until it sets another. */
static __thread intptr_t awareness = -1;

void *SetThreadDpiAwarenessContext(void *context)
{
    intptr_t old = awareness;
    awareness = (intptr_t)context;
    return (void *)old;
}

/* "Display N scale" in percent; a thread that isn't per-monitor aware (-3, -4) sees 96 dpi. */
uint32_t GetDpiForMonitor(void *monitor, int type, uint32_t *dpiX, uint32_t *dpiY)
{
    double scale;
    if (!numbered("Display", (int)((intptr_t)monitor - MONITOR_HANDLE), "scale", &scale)) return E_INVALIDARG;
    *dpiX = *dpiY = awareness == -3 || awareness == -4 ? (uint32_t)(scale * 96 / 100 + 0.5) : 96;
    return 0;
}

/* ---- tbs, bthprops ------------------------------------------------------------------------- */

typedef struct { uint32_t structVersion, tpmVersion, interfaceType, impRevision; } tpm_device_info;

uint32_t Tbsi_GetDeviceInfo(uint32_t size, tpm_device_info *info)
{
    double v;
    if (size < sizeof *info) return 0x80284005u;            /* TBS_E_BAD_PARAMETER */
    if (!number("TPM version", &v)) return TBS_E_TPM_NOT_FOUND;
    memset(info, 0, sizeof *info);
    info->structVersion = 1;
    info->tpmVersion = (uint32_t)v;
    return 0;
}

void *BluetoothFindFirstRadio(const int32_t *params, void **radio)
{
    double n;
    *radio = NULL;
    if (*params != 4 || !number("Bluetooth radios", &n) || n < 1) return NULL;
    *radio = (void *)(intptr_t)0xB7001;
    return (void *)(intptr_t)0xB7000;
}

int BluetoothFindRadioClose(void *find)
{
    return find != NULL;
}

/* ---- gdi32 (D3DKMT): adapters "GPU N …", N from 1 --------------------------------------------- */

typedef struct { uint32_t handle; luid id; uint32_t sources; int32_t precisePresentRegions; } adapter_info;
typedef struct { uint32_t count; adapter_info *adapters; } enum_adapters2;
typedef struct { uint32_t adapter; int32_t type; void *data; uint32_t size; } query_adapter_info;

int D3DKMTEnumAdapters2(enum_adapters2 *e)
{
    int i, n = count("GPU", "LUID");
    if (e->adapters == NULL || e->count < (uint32_t)n)
    {
        e->count = (uint32_t)n;
        return e->adapters == NULL ? 0 : (int)STATUS_BUFFER_TOO_SMALL;
    }
    for (i = 0; i < n; i++)
    {
        char s[64];
        uint64_t v;
        field("GPU", i + 1, "LUID", s, sizeof s);
        v = strtoull(s, NULL, 0);
        memset(&e->adapters[i], 0, sizeof e->adapters[i]);
        e->adapters[i].handle = ADAPTER_HANDLE + i + 1;
        e->adapters[i].id.low = (uint32_t)v;
        e->adapters[i].id.high = (int32_t)(v >> 32);
    }
    e->count = (uint32_t)n;
    return 0;
}

/* ADAPTERREGISTRYINFO (8): the name; ADAPTERTYPE (15): the type bits; ADAPTERPERFDATA (62): fan
 * (RPM), power and temperature (tenths of a percent and of a degree), 0 where not reported. */
int D3DKMTQueryAdapterInfo(query_adapter_info *q)
{
    int n = (int)(q->adapter - ADAPTER_HANDLE);
    char s[260];
    double v = 0;
    uint32_t *perf = q->data;
    if (n < 1 || n > count("GPU", "LUID")) return (int)STATUS_INVALID_PARAMETER;
    switch (q->type)
    {
    case 8:
        if (q->size < 4 * 260 * 2) return (int)STATUS_INVALID_PARAMETER;
        memset(q->data, 0, q->size);
        if (field("GPU", n, "name", s, sizeof s)) to_utf16(s, q->data, 260);
        return 0;
    case 15:
        if (q->size != 4) return (int)STATUS_INVALID_PARAMETER;
        if (!numbered("GPU", n, "type", &v)) return (int)STATUS_NOT_SUPPORTED;
        *perf = (uint32_t)v;
        return 0;
    case 62:
        if (q->size != 64) return (int)STATUS_INVALID_PARAMETER;
        memset(perf + 1, 0, 60);
        if (numbered("GPU", n, "fan", &v)) perf[12] = (uint32_t)v;
        if (numbered("GPU", n, "power", &v)) perf[13] = (uint32_t)(v * 10 + 0.5);
        if (numbered("GPU", n, "temperature", &v)) perf[14] = (uint32_t)(v * 10 + 0.5);
        return 0;
    }
    return (int)STATUS_INVALID_PARAMETER;
}

int D3DKMTCloseAdapter(const uint32_t *adapter)
{
    return *adapter > ADAPTER_HANDLE ? 0 : (int)STATUS_INVALID_PARAMETER;
}
