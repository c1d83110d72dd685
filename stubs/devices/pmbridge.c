/* Stand-in for Planmeca's libPmBridge, through which the Acquisition Agent drives a running Planmeca Romexis: only
 * the entry points the agent calls. This Romexis holds one patient. An imaging module opened with DxSelectRmxModule
 * takes one new image half a second later (a 2-D image; module 5 a 3-D volume, module 7 a 3-D model), which the
 * export calls write as a generated BMP, or as a binary STL when the path asks for one.
 * Build: gcc -shared -fPIC -o /usr/local/lib/libPmBridge pmbridge.c */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define MAX_IMAGES 64

static char patient[256];               /* the patient's ID, "" until one is inserted */
static int image_types[MAX_IMAGES];     /* the exposure type of each image; image i has the ID 1001 + i */
static short image_count;
static int module_type;                 /* the exposure type that the open module will take, 0 if none */
static struct timespec module_opened;

static double seconds_since(struct timespec start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - start.tv_sec) + (now.tv_nsec - start.tv_nsec) / 1e9;
}

static int find_image(int id)
{
    return id > 1000 && id <= 1000 + image_count ? id - 1001 : -1;
}

static void put32(uint8_t *at, uint32_t value)
{
    for (int i = 0; i < 4; i++)
        at[i] = (uint8_t)(value >> (8 * i));
}

/* A 24-bit BMP of a row of teeth, bright on dark, moved along by the image's ID. */
static short write_bmp(const char *path, int id)
{
    enum { width = 400, height = 300, row = (width * 3 + 3) & ~3 };
    uint8_t header[54] = { 'B', 'M' }, line[row];
    FILE *file = fopen(path, "wb");
    if (!file)
        return 14;
    put32(header + 2, sizeof header + row * height);
    put32(header + 10, sizeof header);
    put32(header + 14, 40);
    put32(header + 18, width);
    put32(header + 22, height);
    header[26] = 1;
    header[28] = 24;
    put32(header + 34, row * height);
    fwrite(header, 1, sizeof header, file);
    for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
            double u = ((x + id * 37) % 100) / 100.0 - 0.5, v = (y - height / 2.0) / (height * 0.4);
            uint8_t grey = u * u / 0.16 + v * v < 1 ? 215 : 30 + 50 * y / height;
            memset(line + 3 * x, grey, 3);
        }
        fwrite(line, 1, row, file);
    }
    fclose(file);
    return 0;
}

/* A binary STL of an octahedron whose size follows the image's ID. */
static short write_stl(const char *path, int id)
{
    uint8_t header[84] = "Romexis model";
    FILE *file = fopen(path, "wb");
    if (!file)
        return 14;
    put32(header + 80, 8);
    fwrite(header, 1, sizeof header, file);
    float r = 5 + id % 5;
    for (int face = 0; face < 8; face++) {
        float sx = face & 1 ? -1 : 1, sy = face & 2 ? -1 : 1, sz = face & 4 ? -1 : 1;
        float a[3] = { sx * r, 0, 0 }, b[3] = { 0, sy * r, 0 }, c[3] = { 0, 0, sz * r };
        float normal[3] = { sx * 0.57735f, sy * 0.57735f, sz * 0.57735f };
        int outward = sx * sy * sz > 0;
        fwrite(normal, 4, 3, file);
        fwrite(a, 4, 3, file);
        fwrite(outward ? b : c, 4, 3, file);
        fwrite(outward ? c : b, 4, 3, file);
        fwrite("\0", 1, 2, file);
    }
    fclose(file);
    return 0;
}

unsigned long DxStart(void)
{
    return 0;
}

short DxExit(void)
{
    return 0;
}

short DxSelectPatient(const char *id, short *count)
{
    if (!patient[0] || strcmp(id, patient) != 0)
        return 3;
    if (module_type && seconds_since(module_opened) >= 0.5 && image_count < MAX_IMAGES) {
        image_types[image_count++] = module_type;
        module_type = 0;
    }
    *count = image_count;
    return 0;
}

short DxInsertPatient(const char *id, const char *family_name, const char *first_name, const char *birth_date, const char *doctor)
{
    snprintf(patient, sizeof patient, "%s", id);
    image_count = 0;
    printf("Romexis: patient %s %s, %s, born %s\n", id, family_name, first_name, birth_date);
    fflush(stdout);
    return 0;
}

short DxUpdatePatient_Ex(const char *id, const char *family_name, const char *first_name, const char *birth_date, const char *doctor, const char *gender)
{
    return strcmp(id, patient) == 0 ? 0 : 3;
}

short DxDeselectPatient(void)
{
    return 0;
}

short DxSetWindowPlacement(unsigned int placement)
{
    return 0;
}

short DxSelectRmxModule(int module)
{
    module_type = module == 7 ? 8 : module == 5 ? 5 : 1;
    clock_gettime(CLOCK_MONOTONIC, &module_opened);
    return 0;
}

/* params[0] is the image's ID, params[1] its exposure type; the mask (1..32) marks one tooth, moving on per image. */
short DxInquireImage(short index, int64_t *params, short *tooth_mask)
{
    if (index < 0 || index >= image_count)
        return 2;
    memset(params, 0, 20 * sizeof *params);
    memset(tooth_mask, 0, 33 * sizeof *tooth_mask);
    params[0] = 1001 + index;
    params[1] = image_types[index];
    tooth_mask[1 + index % 32] = 1;
    return 0;
}

short DxGetImageByID(int id, short convert_to_8bit, short enhance, short file_format, const char *path)
{
    if (find_image(id) < 0)
        return 2;
    size_t length = strlen(path);
    return length > 4 && strcmp(path + length - 4, ".stl") == 0 ? write_stl(path, id) : write_bmp(path, id);
}

short DxGetOverviewImageByID(int id, short file_format, const char *path)
{
    return find_image(id) < 0 ? 2 : write_bmp(path, id);
}

short DxOpenImage(short index, int id)
{
    if (find_image(id) < 0)
        return 2;
    printf("Romexis opened image %d of patient %s\n", id, patient);
    fflush(stdout);
    return 0;
}
