/* Stand-in for Dexis' libFusionMacWrapper: the fuseMac_* entry points that FusionWrapper calls, behaving like one
   connected Dexis Platinum sensor (1300x1700, 650x850 binned). Its correction path must hold a file named after
   the sensor's serial number, or SetCorrectionPath answers 79. Armed, it is exposed 1 s later: the callback gets
   XRAY_DETECTED (112), then IMAGE_READY (113), and the image is read as 8-bit grey.
   GALNEZO_NO_DEVICE=1 in the environment: no sensor is connected. */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "teeth.h"

#define FIAPI_OK 0
#define FIAPI_ERROR 1
#define FIAPI_NO_CORRECTION_FILES 79
#define FIWM_XRAY_DETECTED 112
#define FIWM_IMAGE_READY 113
#define DEVICE_ID 1
#define SERIAL "FP1234567"

typedef unsigned (*callback_fn)(unsigned event, unsigned param);

typedef struct {
    unsigned char devId, port;
    char name[256], sn[256];
} CAMERA_INFO_TS;

static callback_fn callback;
static int corrected, binned, width, height;
static volatile int armed;
static unsigned char *image;
static pthread_t exposure;

unsigned fuseMac_Initialize(callback_fn function)
{
    callback = function;
    return FIAPI_OK;
}

unsigned fuseMac_Enumerate(CAMERA_INFO_TS *list, unsigned max, int *count)
{
    const char *none = getenv("GALNEZO_NO_DEVICE");
    *count = none && strcmp(none, "1") == 0 ? 0 : 1;
    if (*count && max > 0) {
        memset(list, 0, sizeof *list);
        list->devId = DEVICE_ID;
        strcpy(list->name, "DEXIS Platinum");
        strcpy(list->sn, SERIAL);
    }
    return FIAPI_OK;
}

unsigned fuseMac_SetCorrectionPath(unsigned char device, const char *path)
{
    if (device != DEVICE_ID) return FIAPI_ERROR;
    DIR *folder = opendir(path);
    struct dirent *file;
    corrected = 0;
    while (folder && (file = readdir(folder)) != NULL)
        corrected |= strncmp(file->d_name, SERIAL, strlen(SERIAL)) == 0;
    if (folder) closedir(folder);
    return corrected ? FIAPI_OK : FIAPI_NO_CORRECTION_FILES;
}

static void *expose(void *unused)
{
    for (int i = 0; i < 10; i++) {
        usleep(100000);
        if (!armed) return NULL;
    }
    callback(FIWM_XRAY_DETECTED, 0);
    width = binned ? 650 : 1300;
    height = binned ? 850 : 1700;
    unsigned char *pixels = malloc((size_t)width * height);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) pixels[y * width + x] = teeth_pixel(x, y, width, height);
    image = pixels;
    callback(FIWM_IMAGE_READY, 0);
    return NULL;
}

/* binning: 0 = 1x1, 1 = 2x2. */
unsigned fuseMac_Arm(unsigned char device, unsigned integration_time, unsigned binning)
{
    if (device != DEVICE_ID || !corrected || armed || binning > 1) return FIAPI_ERROR;
    free(image);
    image = NULL;
    binned = (int)binning;
    armed = 1;
    return pthread_create(&exposure, NULL, expose, NULL) == 0 ? FIAPI_OK : FIAPI_ERROR;
}

unsigned fuseMac_Disarm(unsigned char device)
{
    if (device != DEVICE_ID || !armed) return FIAPI_ERROR;
    armed = 0;
    pthread_join(exposure, NULL);
    return FIAPI_OK;
}

unsigned fuseMac_GetImageWidth(unsigned char device, unsigned *value)
{
    *value = image ? (unsigned)width : 0;
    return image && device == DEVICE_ID ? FIAPI_OK : FIAPI_ERROR;
}

unsigned fuseMac_GetImageHeight(unsigned char device, unsigned *value)
{
    *value = image ? (unsigned)height : 0;
    return image && device == DEVICE_ID ? FIAPI_OK : FIAPI_ERROR;
}

unsigned fuseMac_GetImage(unsigned char device, unsigned char *buffer, unsigned w, unsigned h)
{
    if (device != DEVICE_ID || !image || w != (unsigned)width || h != (unsigned)height) return FIAPI_ERROR;
    memcpy(buffer, image, (size_t)w * h);
    return FIAPI_OK;
}
