/* Stand-in for Teledyne e2v's libioxrayusb: the XRay_* entry points that IntraoralSensorBehavior.AcquireE2V and
   AppDelegate call, behaving like one connected Demoniac sensor, a Demoniac 900 (1368x1896) or, with
   GALNEZO_E2V_SENSOR=600 in the environment, a Demoniac 600 (1050x1580). Armed, it is exposed 1 s later and
   delivers raw little-endian 16-bit counts (more X-ray, higher count) over a dark level; a loaded correction file
   (<serial>.raw: the sensor's dark image, full size, 16-bit little-endian) is subtracted, and binning halves the size.
   GALNEZO_NO_DEVICE=1 in the environment: no sensor is connected. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "teeth.h"

#define XRAY_ERR_NONE 0
#define XRAY_BAD -1
#define XRAY_ERR_INVALID_HANDLE -1
#define XRAY_ERR_INVALID_PARAM -2
#define XRAY_ERR_DEVICE_USED_BY_SAME_PROCESS -6
#define XRAY_ERR_FILE_ACCESS -8
#define XRAY_ERR_USB_DEVICE_NOT_CONNECTED -11
#define XRAY_ERR_TIMED_OUT -13
#define XRAY_ERR_INVALID_MODE -14
#define SENSOR_900 1
#define SENSOR_600 2

typedef struct {
    char pcDeviceName[260];
    char pcModelName[32];
    unsigned char LinkSpeedUsb, cInUse;
    int eSensorType;
} XRay_DEVICE_INFO;

typedef struct {
    int nIntegerMode, nIntegrationTime, nBiningMode, nTriggerMode, nTriggeringLevel, nChainOffsetSelection;
    int nManualChainOffset, nAutoRearm, nGain, nReserved[8];
} XRay_PARAM_DEMONIAC;

typedef struct {
    unsigned short usWidth, usHeight;
    unsigned char pcChipNumber[3], pcChipVersion[1], pcClientCode[2], pcClientVar[2], pcSerialNumber[4], pcID[4];
    unsigned char pcLaserUnicID[8], pcUserName[16], pcSpare1[16], pcSpare2[32];
} XRay_SENSOR_INFO;

static struct {
    int type, width, height, open, binned, armed;
    unsigned char serial[4];
    char name[64];
    unsigned short *correction, *image;
    struct timespec armed_at;
} sensor;
static int last_error;

static int fail(int error) { last_error = error; return XRAY_BAD; }
static int connected(void)
{
    const char *none = getenv("GALNEZO_NO_DEVICE");
    return !(none && strcmp(none, "1") == 0);
}
static int width(void) { return sensor.width >> sensor.binned; }
static int height(void) { return sensor.height >> sensor.binned; }

int XRay_InitLib(void)
{
    const char *size = getenv("GALNEZO_E2V_SENSOR");
    int six = size && strcmp(size, "600") == 0;
    sensor.type = six ? SENSOR_600 : SENSOR_900;
    sensor.width = six ? 1050 : 1368;
    sensor.height = six ? 1580 : 1896;
    memcpy(sensor.serial, six ? "\x00\x12\xD6\x87" : "\x00\xBC\x61\x4E", 4);
    snprintf(sensor.name, sizeof sensor.name, "e2v Demoniac %s %02X%02X%02X%02X", six ? "600" : "900",
        sensor.serial[0], sensor.serial[1], sensor.serial[2], sensor.serial[3]);
    return XRAY_ERR_NONE;
}

int XRay_TerminateLib(void)
{
    free(sensor.correction);
    free(sensor.image);
    memset(&sensor, 0, sizeof sensor);
    return XRAY_ERR_NONE;
}

int XRay_GetLastError(void) { return last_error; }

int XRay_SearchDevices(char *list, int *count, unsigned flags)
{
    if (*count < 1) return fail(XRAY_ERR_INVALID_PARAM);
    *count = connected() && (flags & sensor.type) ? 1 : 0;
    if (*count) strcpy(list, sensor.name);
    return XRAY_ERR_NONE;
}

int XRay_OpenDevice(const char *name, void **device)
{
    if (!connected() || strcmp(name, sensor.name) != 0) return fail(XRAY_ERR_USB_DEVICE_NOT_CONNECTED);
    if (sensor.open) return fail(XRAY_ERR_DEVICE_USED_BY_SAME_PROCESS);
    sensor.open = 1;
    sensor.binned = sensor.armed = 0;
    free(sensor.correction);
    sensor.correction = NULL;
    *device = &sensor;
    return XRAY_ERR_NONE;
}

int XRay_GetDeviceInfo(const char *name, XRay_DEVICE_INFO *info)
{
    if (!connected() || strcmp(name, sensor.name) != 0) return fail(XRAY_ERR_USB_DEVICE_NOT_CONNECTED);
    memset(info, 0, sizeof *info);
    strcpy(info->pcDeviceName, sensor.name);
    strcpy(info->pcModelName, sensor.type == SENSOR_600 ? "Demoniac 600" : "Demoniac 900");
    info->LinkSpeedUsb = 1;
    info->cInUse = (unsigned char)sensor.open;
    info->eSensorType = sensor.type == SENSOR_600 ? 2 : 1;
    return XRAY_ERR_NONE;
}

static int opened(void *device) { return device == &sensor && sensor.open; }

int XRay_CloseDevice(void *device)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    sensor.open = sensor.armed = 0;
    return XRAY_ERR_NONE;
}

int XRay_SetParameters(void *device, const XRay_PARAM_DEMONIAC *parameters, int sensor_type)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    if (sensor_type != (sensor.type == SENSOR_600 ? 2 : 1) || parameters->nBiningMode < 0 || parameters->nBiningMode > 1)
        return fail(XRAY_ERR_INVALID_PARAM);
    sensor.binned = parameters->nBiningMode;
    return XRAY_ERR_NONE;
}

/* The size of the images in the mode set. */
int XRay_GetSensorInfo(void *device, XRay_SENSOR_INFO *info)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    memset(info, 0, sizeof *info);
    info->usWidth = (unsigned short)width();
    info->usHeight = (unsigned short)height();
    memcpy(info->pcSerialNumber, sensor.serial, 4);
    return XRAY_ERR_NONE;
}

int XRay_LoadCorrectionImageFile(void *device, const char *path)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    size_t size = (size_t)sensor.width * sensor.height;
    unsigned short *dark = malloc(size * 2);
    FILE *file = fopen(path, "rb");
    int read = file && fread(dark, 2, size, file) == size && fgetc(file) == EOF;
    if (file) fclose(file);
    if (!read) { free(dark); return fail(XRAY_ERR_FILE_ACCESS); }
    free(sensor.correction);
    sensor.correction = dark;
    return XRAY_ERR_NONE;
}

int XRay_ArmDevice(void *device, int mode)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    clock_gettime(CLOCK_MONOTONIC, &sensor.armed_at);
    sensor.armed = 1;
    free(sensor.image);
    sensor.image = NULL;
    return XRAY_ERR_NONE;
}

int XRay_DisarmDevice(void *device)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    sensor.armed = 0;
    return XRAY_ERR_NONE;
}

/* A full-size pixel as read out: dark level (with a column pattern) plus the dose, less the correction image. */
static int readout(int x, int y)
{
    int value = 1000 + (x % 16) * 8 + (255 - teeth_pixel(x, y, sensor.width, sensor.height)) * 180;
    if (sensor.correction) value -= sensor.correction[y * sensor.width + x];
    return value < 0 ? 0 : value;
}

int XRay_WaitForImage(void *device, int timeout)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    if (!sensor.armed) return fail(XRAY_ERR_INVALID_MODE);
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    long remaining = 1000 - ((now.tv_sec - sensor.armed_at.tv_sec) * 1000 + (now.tv_nsec - sensor.armed_at.tv_nsec) / 1000000);
    if (remaining > timeout) { usleep(timeout * 1000); return fail(XRAY_ERR_TIMED_OUT); }
    if (remaining > 0) usleep(remaining * 1000);
    sensor.armed = 0;
    free(sensor.image);
    sensor.image = malloc((size_t)width() * height() * 2);
    int step = 1 << sensor.binned;
    for (int y = 0; y < height(); y++)
        for (int x = 0; x < width(); x++) {
            int sum = 0;
            for (int dy = 0; dy < step; dy++)
                for (int dx = 0; dx < step; dx++) sum += readout(x * step + dx, y * step + dy);
            sensor.image[y * width() + x] = (unsigned short)(sum / (step * step));
        }
    return XRAY_ERR_NONE;
}

int XRay_GetImageFileSize(void *device, int *size)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    if (!sensor.image) return fail(XRAY_ERR_INVALID_MODE);
    *size = width() * height() * 2;
    return XRAY_ERR_NONE;
}

/* The image as raw little-endian 16-bit pixels, no header; no contextual data is kept. */
int XRay_GetImageFile(void *device, unsigned char *buffer, int size, void *context, int context_size)
{
    if (!opened(device)) return fail(XRAY_ERR_INVALID_HANDLE);
    if (!sensor.image) return fail(XRAY_ERR_INVALID_MODE);
    if (size < width() * height() * 2) return fail(XRAY_ERR_INVALID_PARAM);
    for (int i = 0; i < width() * height(); i++) {
        buffer[i * 2] = sensor.image[i] & 0xFF;
        buffer[i * 2 + 1] = sensor.image[i] >> 8;
    }
    return XRAY_ERR_NONE;
}
