/*
 * Stand-in of the Anviz fingerprint scanner's native SDK, built as libAvzScanner.so beside the
 * service: only the functions Anviz.UsbFingerPrintReader calls. The finger is on the sensor for
 * two polls of AvzGetImage in every four; the features are 16 x 16 block contrasts of the image,
 * the match level compares them, and the BMP files are written from the images.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "sensor.h"

#define WIDTH 280
#define HEIGHT 280
#define BIN_WIDTH 296
#define BIN_HEIGHT 256
#define FEATURE 256

static unsigned polls;

uint16_t AvzFindDevice(char *name)
{
	strcpy(name, "Anviz stand-in");
	return 1;
}

uint32_t AvzOpenDevice(int16_t id, uint32_t hwnd)
{
	return id == 0 ? 0 : 1;
}

void AvzCloseDevice(int16_t id)
{
}

void AvzCloseLED(int16_t id)
{
}

void AvzGetImage(int16_t id, unsigned char *image, uint16_t *status)
{
	static struct touch t;
	unsigned phase = polls++ % 4;
	if (phase == 2)
		t = sensor_touch();
	*status = phase >= 2;
	if (*status)
		sensor_image(t, image, WIDTH, HEIGHT);
}

int AvzProcess(unsigned char *image, unsigned char *feature, unsigned char *bin, uint8_t thin, uint8_t draw, uint16_t rate)
{
	sensor_features(image, WIDTH, HEIGHT, feature, 16, 16);
	for (int y = 0; y < BIN_HEIGHT; ++y)
		for (int x = 0; x < BIN_WIDTH; ++x)
			bin[y * BIN_WIDTH + x] = image[(y * HEIGHT / BIN_HEIGHT) * WIDTH + x * WIDTH / BIN_WIDTH] > 128 ? 255 : 0;
	return sensor_quality(feature, FEATURE) > 0 ? 0 : 1;
}

/* An 8-bit grey BMP, rows bottom-up (both widths are multiples of 4). */
static uint16_t save_bmp(const char *name, const unsigned char *pixels, int width, int height)
{
	FILE *file = fopen(name, "wb");
	if (!file)
		return 1;
	uint32_t offset = 14 + 40 + 1024, size = offset + width * height;
	unsigned char header[54] = { 'B', 'M' };
	memcpy(header + 2, &size, 4);
	memcpy(header + 10, &offset, 4);
	uint32_t info[10] = { 40, (uint32_t)width, (uint32_t)height, 1 | (8 << 16), 0, (uint32_t)(width * height), 2835, 2835, 256, 0 };
	memcpy(header + 14, info, 40);
	fwrite(header, 1, sizeof header, file);
	for (int i = 0; i < 256; ++i) {
		unsigned char grey[4] = { i, i, i, 0 };
		fwrite(grey, 1, 4, file);
	}
	for (int y = height - 1; y >= 0; --y)
		fwrite(pixels + y * width, 1, width, file);
	return fclose(file) == 0 ? 0 : 1;
}

uint16_t AvzSaveHueBMPFile(const char *name, const unsigned char *raw)
{
	return save_bmp(name, raw, WIDTH, HEIGHT);
}

uint16_t AvzSaveClrBMPFile(const char *name, const unsigned char *raw)
{
	return save_bmp(name, raw, BIN_WIDTH, BIN_HEIGHT);
}

/* Both features in one block, four bits of each a byte. */
uint16_t AvzPackFeature(const unsigned char *feature1, const unsigned char *feature2, unsigned char *buffer)
{
	for (int i = 0; i < FEATURE; ++i)
		buffer[i] = (feature1[i] & 0xF0) | (feature2[i] >> 4);
	return FEATURE;
}

/* 0, a match, when the features differ on average by no more than level 9 down to 1 allows. */
int32_t AvzMatch(const unsigned char *feature1, const unsigned char *feature2, uint16_t level, uint16_t rotate)
{
	int difference = 0;
	for (int i = 0; i < FEATURE; ++i)
		difference += abs(feature1[i] - feature2[i]);
	return difference / FEATURE <= 3 * (10 - level) ? 0 : 1;
}
