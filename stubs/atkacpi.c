/* Stand-in for the ASUS ACPI driver (\\.\ATKACPI) and the laptop's BIOS behind it, for machines
 * without them. Built as a shared library and loaded with LD_PRELOAD under Mono, which sends
 * AsusAcpi.cs's kernel32 calls to the process: it exports CreateFileW, DeviceIoControl and
 * CloseHandle and answers the DSTS / DEVS / INIT calls the way the BIOS does.
 *
 * Environment: ATKACPI_ABSENT (set: no device), ATKACPI_CPU_TEMP / ATKACPI_GPU_TEMP (fixed
 * temperatures, else they drift with the clock), ATKACPI_STATE (file that keeps the mode and the
 * active curves between runs, else atkacpi-state in the temp folder).
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define IOCTL_ATKACPI 0x22240C
#define DSTS 0x53545344
#define DEVS 0x53564544
#define INIT 0x54494E49
#define ID_CPU_TEMP 0x00120094
#define ID_GPU_TEMP 0x00120097
#define ID_CPU_FAN 0x00110013
#define ID_GPU_FAN 0x00110014
#define ID_CPU_CURVE 0x00110024
#define ID_GPU_CURVE 0x00110025
#define ID_MODE 0x00120075
#define PRESENT 0x00010000u

static void *const handle = (void *)0xA7C;
static const int top_rpm[2] = { 5800, 5400 };

/* Factory curves by selector (0 Balanced, 1 Silent, 2 Turbo) and fan: 8 temperatures, 8 duties. */
static const uint8_t factory[3][2][16] = {
    { { 40, 50, 60, 70, 75, 80, 85, 95, 10, 20, 30, 40, 50, 60, 70, 85 },
      { 40, 50, 60, 68, 74, 80, 86, 95, 10, 18, 28, 38, 48, 60, 72, 85 } },
    { { 45, 55, 65, 70, 75, 80, 90, 100, 0, 0, 15, 25, 35, 45, 55, 65 },
      { 45, 55, 65, 70, 75, 80, 90, 100, 0, 0, 12, 22, 32, 42, 52, 62 } },
    { { 35, 45, 55, 65, 70, 75, 80, 90, 25, 35, 45, 55, 65, 75, 90, 100 },
      { 35, 45, 55, 63, 70, 76, 82, 90, 25, 35, 45, 55, 65, 78, 90, 100 } },
};

/* What the BIOS keeps: the mode number (0 Balanced, 1 Turbo, 2 Silent) and each fan's active curve. */
static struct { uint8_t mode; uint8_t curve[2][16]; } state;

static int selector_of(int mode) { return mode == 0 ? 0 : 3 - mode; }

static const char *state_path(void)
{
    static char path[4096];
    const char *p = getenv("ATKACPI_STATE");
    if (p && *p) return p;
    const char *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/atkacpi-state", tmp && *tmp ? tmp : "/tmp");
    return path;
}

static void select_mode(int mode)
{
    state.mode = (uint8_t)mode;
    memcpy(state.curve, factory[selector_of(mode)], sizeof state.curve);
}

static void load(void)
{
    FILE *f = fopen(state_path(), "rb");
    if (!f || fread(&state, sizeof state, 1, f) != 1 || state.mode > 2) select_mode(0);
    if (f) fclose(f);
}

static void save(void)
{
    FILE *f = fopen(state_path(), "wb");
    if (!f) return;
    fwrite(&state, sizeof state, 1, f);
    fclose(f);
}

static int temperature(int gpu)
{
    const char *fixed = getenv(gpu ? "ATKACPI_GPU_TEMP" : "ATKACPI_CPU_TEMP");
    if (fixed && *fixed) return atoi(fixed);
    int step = (int)(time(NULL) / 15 % 40);   /* one degree every 15 s, up 20 then down 20 */
    return (gpu ? 44 : 52) + (step < 20 ? step : 40 - step);
}

/* The duty a curve asks at a temperature: linear between points, flat outside them. */
static int duty_at(const uint8_t *c, int t)
{
    if (t <= c[0]) return c[8];
    for (int i = 1; i < 8; i++)
        if (t <= c[i]) return c[7 + i] + (c[8 + i] - c[7 + i]) * (t - c[i - 1]) / (c[i] - c[i - 1]);
    return c[15];
}

static int curve_ok(const uint8_t *c)
{
    for (int i = 0; i < 8; i++)
        if (c[8 + i] > 100 || (i > 0 && c[i] <= c[i - 1])) return 0;
    return 1;
}

static uint32_t status(uint32_t id, uint32_t arg, uint8_t *out)
{
    switch (id) {
    case ID_CPU_TEMP: case ID_GPU_TEMP:
        return PRESENT | (uint32_t)temperature(id == ID_GPU_TEMP);
    case ID_CPU_FAN: case ID_GPU_FAN: {
        int fan = id == ID_GPU_FAN;
        return PRESENT | (uint32_t)(duty_at(state.curve[fan], temperature(fan)) * top_rpm[fan] / 100 / 100);
    }
    case ID_CPU_CURVE: case ID_GPU_CURVE: {
        uint32_t head = 0;   /* the answer is the curve itself; its first 4 bytes stand as the result */
        if (arg <= 2) {
            memcpy(out, factory[arg][id == ID_GPU_CURVE], 16);
            memcpy(&head, out, 4);
        }
        return head;
    }
    }
    return 0;
}

static uint32_t set(uint32_t id, const uint8_t *data, uint32_t size)
{
    uint32_t value;
    memcpy(&value, data, 4);
    if (id == ID_MODE && value <= 2) {
        select_mode((int)value);
        return 1;
    }
    if ((id == ID_CPU_CURVE || id == ID_GPU_CURVE) && size >= 16 && curve_ok(data)) {
        memcpy(state.curve[id == ID_GPU_CURVE], data, 16);
        return 1;
    }
    return 0;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    static const char device[] = "\\\\.\\ATKACPI";
    size_t i = 0;
    while (device[i] && name[i] == (uint16_t)device[i]) i++;
    if (device[i] || name[i] || getenv("ATKACPI_ABSENT")) {
        errno = 2;   /* ERROR_FILE_NOT_FOUND */
        return (void *)-1;
    }
    return handle;
}

int DeviceIoControl(void *h, uint32_t code, const uint8_t *in, uint32_t in_size, uint8_t *out,
                    uint32_t out_size, uint32_t *returned, void *overlapped)
{
    uint32_t function, size, id = 0, arg = 0;
    if (h != handle || code != IOCTL_ATKACPI || in_size < 8) {
        errno = 1;   /* ERROR_INVALID_FUNCTION */
        return 0;
    }
    memcpy(&function, in, 4);
    memcpy(&size, in + 4, 4);
    if (size > in_size - 8) size = in_size - 8;
    if (size >= 4) memcpy(&id, in + 8, 4);
    if (size >= 8) memcpy(&arg, in + 12, 4);
    uint32_t need = function == DSTS && (id == ID_CPU_CURVE || id == ID_GPU_CURVE) ? 16 : 4;
    if (out_size < need) {
        errno = 122;   /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    memset(out, 0, out_size);
    load();
    uint32_t result = 0;
    if (function == INIT) result = 1;
    else if (function == DSTS && size >= 4) result = status(id, arg, out);
    else if (function == DEVS && size >= 8) {
        result = set(id, in + 12, size - 4);
        save();
    }
    memcpy(out, &result, 4);
    *returned = need;
    return 1;
}

int CloseHandle(void *h)
{
    return h == handle;
}
