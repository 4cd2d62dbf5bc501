/*
 * Stand-in for the sensor devices of the sensor driver (\\.\ESMTHERM, \\.\VOLTFAN, \\.\ESMWATER) that
 * ESM.AS.Provider.WS's Win32ApiAccessor opens with CreateFile and reads with DeviceIoControl. It is a plain device
 * stand-in: no hardware is read. Each request reads the state file $ESM_SENSOR_STATE (default
 * $EsmDir/sensors.txt), which a user or test edits; one line per sensor:
 *     kind id ioctl reading low high [Name=Value ...]
 * e.g. "temp 0 0x81063C40 45 0 0 Location=CPU1". The device answers an IOCTL code with the reading and
 * limits of its line, as the driver's raw units (temperature in degrees C, fan and voltage raw, leak 0/1);
 * a code with no line, or with "-" as its reading, is "not implemented" (ERROR_NOT_SUPPORTED). The
 * Name=Value pairs are the driver installer's registry description, written by stubs/sensors (SensorSetup).
 * A device exists while the state file does. A device handle is a file descriptor (of the state file), as
 * every handle of this library is, so shm.c's CloseHandle closes it.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_FUNCTION 1
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122
#define MAX_HANDLE 4096

/* The device type (the high word of the IOCTL codes it serves) of each open device handle. */
static unsigned int device_of_handle[MAX_HANDLE];

/* RasValue of ESM.AS.Provider.WS */
struct ras_value {
    int current_value;
    int limit_low;
    int limit_high;
};

static const struct { const char *name; unsigned int device_type; } devices[] = {
    { "ESMTHERM", 0x8106 }, { "VOLTFAN", 0x810C }, { "ESMWATER", 0x810D }
};

static const char *state_path(char *path, size_t size)
{
    const char *file = getenv("ESM_SENSOR_STATE");
    if (file != NULL && *file != '\0') {
        return file;
    }
    snprintf(path, size, "%s/sensors.txt", getenv("EsmDir") ? getenv("EsmDir") : ".");
    return path;
}

void *CreateFileA(const char *name, unsigned int access, unsigned int share, void *security,
                  unsigned int creation, unsigned int flags, void *template_file)
{
    char path[4096];
    size_t i;
    int fd;
    for (i = 0; name != NULL && strncmp(name, "\\\\.\\", 4) == 0 && i < sizeof devices / sizeof devices[0]; i++) {
        if (strcasecmp(name + 4, devices[i].name) == 0) {
            fd = open(state_path(path, sizeof path), O_RDONLY);
            if (fd >= 0 && fd < MAX_HANDLE) {
                device_of_handle[fd] = devices[i].device_type;
                return (void *)(intptr_t)fd;
            }
            if (fd >= 0) {
                close(fd);
            }
        }
    }
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)-1;
}

int DeviceIoControl(void *handle, unsigned int code, void *in, unsigned int in_size, void *out,
                    unsigned int out_size, unsigned int *returned, void *overlapped)
{
    intptr_t fd = (intptr_t)handle;
    char path[4096], line[1024], kind[32], reading[32];
    unsigned int line_code;
    struct ras_value value;
    int found = 0;
    FILE *state;

    if (fd < 0 || fd >= MAX_HANDLE || device_of_handle[fd] == 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if ((code >> 16) != device_of_handle[fd]) {
        errno = ERROR_INVALID_FUNCTION;
        return 0;
    }
    if (out_size < sizeof value) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    if ((state = fopen(state_path(path, sizeof path), "r")) == NULL) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    while (!found && fgets(line, sizeof line, state) != NULL) {
        if (line[0] != '#' && sscanf(line, "%31s %*d %x %31s %d %d", kind, &line_code, reading,
                                     &value.limit_low, &value.limit_high) == 5 && line_code == code
            && sscanf(reading, "%d", &value.current_value) == 1) {
            found = 1;
        }
    }
    fclose(state);
    if (!found) {
        errno = ERROR_NOT_SUPPORTED;
        return 0;
    }
    memcpy(out, &value, sizeof value);
    if (returned != NULL) {
        *returned = sizeof value;
    }
    return 1;
}
