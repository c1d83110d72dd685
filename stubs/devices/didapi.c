/* Stand-in for Planmeca's Didapi library (/usr/local/lib/Didapi): the entry points that DigitalPanCephBehavior
   and IntraoralSensorBehavior call, behaving like a connected ProMax (panoramic and cephalometric sensors) and a
   ProSensor intraoral sensor. Grabbing is armed at once and exposed 1 s later; save_image writes the grabbed
   picture as an uncompressed 8-bit TIFF. GALNEZO_NO_DEVICE=1 in the environment: no device is connected.
   GALNEZO_NO_EXPOSURE=1: the armed device is never exposed and reports a grab time-out after 1 s. A patient left
   selected in a session that was not exited keeps the X-ray unit busy: initialize fails until exit. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "teeth.h"

#define DIDAPI_OK 1
#define DIDAPI_DEV_NOT_PRESENT 2
#define DIDAPI_NOT_INITIALIZED 3
#define DIDAPI_GRAB_TIMEOUT 5
#define DIDAPI_GRAB_NOT_READY 7
#define DIDAPI_GRAB_BUSY 8
#define DIDAPI_BAD_PARAM_INDEX 10
#define DIDAPI_BAD_PARAM_VALUE 11
#define DIDAPI_FILE_NOT_OPENED 16
#define DIDAPI_NO_IMAGE_DATA 24
#define DIDAPI_XRAY_BUSY 29
#define DIDAPI_TIFF 3
#define DIDAPI_PTAG_BINNING 108

static const struct { short type; const char *name; short width, height, pixel_size; } devices[] = {
    { 1, "ProMax Pan", 1400, 700, 96 },
    { 2, "ProMax Ceph", 1000, 800, 144 },
    { 3, "ProSensor", 1000, 750, 15 }
};

static int initialized, selected = -1, binning = 1, grabbing, patient;
static struct timespec armed_at;
static unsigned char *image;
static int image_width, image_height;

static double seconds_since(struct timespec start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - start.tv_sec) + (now.tv_nsec - start.tv_nsec) / 1e9;
}

static int device_count(void)
{
    const char *none = getenv("GALNEZO_NO_DEVICE");
    return none && strcmp(none, "1") == 0 ? 0 : 3;
}

short DIDAPI_initialize(short *versnr)
{
    if (patient) return DIDAPI_XRAY_BUSY;
    initialized = 1;
    *versnr = 410;
    return DIDAPI_OK;
}

short DIDAPI_inquire_devices(short index, char *type_id, short *dev_type, short *hw_revision, short *sw_revision, short *max_mode, short *max_prog)
{
    if (!initialized) return DIDAPI_NOT_INITIALIZED;
    if (index < 0 || index >= device_count()) return DIDAPI_DEV_NOT_PRESENT;
    snprintf(type_id, 62, "%s", devices[index].name);
    *dev_type = devices[index].type;
    *hw_revision = 2;
    *sw_revision = 410;
    *max_mode = 1;
    *max_prog = 1;
    return DIDAPI_OK;
}

short DIDAPI_select_device(short index)
{
    if (index < 0 || index >= device_count()) return DIDAPI_DEV_NOT_PRESENT;
    selected = index;
    binning = 1;
    return DIDAPI_OK;
}

short DIDAPI_set_Dparam(int tag, double value)
{
    if (tag != DIDAPI_PTAG_BINNING) return DIDAPI_BAD_PARAM_INDEX;
    if (value != 1 && value != 2) return DIDAPI_BAD_PARAM_VALUE;
    binning = (int)value;
    return DIDAPI_OK;
}

short DIDAPI_patient_selected(short flag)
{
    if (selected < 0) return DIDAPI_DEV_NOT_PRESENT;
    patient = flag;
    return DIDAPI_OK;
}

/* The size of the image in the mode set; the pixel size is the sensor's own, whatever the binning. */
short DIDAPI_inquire_image(short mode, short prog, short calibration, short *width, short *height, short *pixel_h, short *pixel_v, short *depth, short *scan_dir)
{
    if (selected < 0) return DIDAPI_DEV_NOT_PRESENT;
    *width = devices[selected].width / binning;
    *height = devices[selected].height / binning;
    *pixel_h = *pixel_v = devices[selected].pixel_size;
    *depth = 8;
    *scan_dir = 0;
    return DIDAPI_OK;
}

short DIDAPI_init_grabbing(short calibration)
{
    if (selected < 0) return DIDAPI_DEV_NOT_PRESENT;
    clock_gettime(CLOCK_MONOTONIC, &armed_at);
    grabbing = 1;
    return DIDAPI_OK;
}

/* Armed and waiting for the exposure (GRAB_BUSY) for 1 s, then the image is ready to read (OK), or the grab timed out. */
short DIDAPI_get_device_status(short *scan_len)
{
    const char *no_exposure = getenv("GALNEZO_NO_EXPOSURE");
    if (!grabbing) return DIDAPI_GRAB_NOT_READY;
    *scan_len = 0;
    if (seconds_since(armed_at) < 1) return DIDAPI_GRAB_BUSY;
    return no_exposure && strcmp(no_exposure, "1") == 0 ? DIDAPI_GRAB_TIMEOUT : DIDAPI_OK;
}

short DIDAPI_finish_grabbing(void)
{
    if (!grabbing || seconds_since(armed_at) < 1) return DIDAPI_NO_IMAGE_DATA;
    grabbing = 0;
    image_width = devices[selected].width / binning;
    image_height = devices[selected].height / binning;
    free(image);
    image = malloc((size_t)image_width * image_height);
    for (int y = 0; y < image_height; y++)
        for (int x = 0; x < image_width; x++)
            /* The intraoral sensor reads out across the teeth: the caller turns its image upright. */
            image[y * image_width + x] = devices[selected].type == 3
                ? teeth_pixel(y, x, image_height, image_width)
                : teeth_pixel(x, y, image_width, image_height);
    return DIDAPI_OK;
}

static void put16(FILE *file, unsigned value) { fputc(value & 0xFF, file); fputc(value >> 8 & 0xFF, file); }
static void put32(FILE *file, unsigned value) { put16(file, value & 0xFFFF); put16(file, value >> 16); }
static void entry(FILE *file, unsigned tag, unsigned type, unsigned value)
{
    put16(file, tag); put16(file, type); put32(file, 1);
    if (type == 3) { put16(file, value); put16(file, 0); } else put32(file, value);
}

/* A baseline little-endian TIFF: one IFD of nine entries, then the pixels as one strip. */
short DIDAPI_save_image(const char *filename, short *os_error, short format)
{
    if (!image) return DIDAPI_NO_IMAGE_DATA;
    if (format != DIDAPI_TIFF) return DIDAPI_BAD_PARAM_VALUE;
    FILE *file = fopen(filename, "wb");
    if (!file) { *os_error = (short)errno; return DIDAPI_FILE_NOT_OPENED; }
    unsigned pixels = 8 + 2 + 9 * 12 + 4;
    fwrite("II*\0", 1, 4, file); put32(file, 8);
    put16(file, 9);
    entry(file, 256, 4, image_width);        /* ImageWidth */
    entry(file, 257, 4, image_height);       /* ImageLength */
    entry(file, 258, 3, 8);                  /* BitsPerSample */
    entry(file, 259, 3, 1);                  /* Compression: none */
    entry(file, 262, 3, 1);                  /* PhotometricInterpretation: black is zero */
    entry(file, 273, 4, pixels);             /* StripOffsets */
    entry(file, 277, 3, 1);                  /* SamplesPerPixel */
    entry(file, 278, 4, image_height);       /* RowsPerStrip */
    entry(file, 279, 4, image_width * image_height); /* StripByteCounts */
    put32(file, 0);
    fwrite(image, 1, (size_t)image_width * image_height, file);
    *os_error = 0;
    return fclose(file) == 0 ? DIDAPI_OK : DIDAPI_FILE_NOT_OPENED;
}

void DIDAPI_exit(void)
{
    free(image);
    image = NULL;
    initialized = grabbing = patient = 0;
    selected = -1;
    binning = 1;
}
