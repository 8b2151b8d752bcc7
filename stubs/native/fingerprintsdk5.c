/*
 * Stand-in of the BioSmart fingerprint reader's native SDK, built as libfingerprintsdk5.so beside
 * the service: only the functions BioSmart.UsbFingerPrintReader calls. An enrolment waits for the
 * finger, takes its image and makes the 384-byte template (24 x 16 block contrasts) and its
 * quality from it; fpsdk5_cancel ends a waiting enrolment with an error.
 */
#include "sensor.h"

#define TEMPLATE 384

struct reader
{
	volatile int cancelled;
};

int fpsdk5_init_library(struct reader **handle)
{
	*handle = calloc(1, sizeof **handle);
	return *handle ? 0 : 1;
}

int fpsdk5_uninit(struct reader **handle)
{
	free(*handle);
	*handle = NULL;
	return 0;
}

int fpsdk5_enroll_quality(struct reader *reader, unsigned char *templ, int *quality)
{
	unsigned char image[96 * 64];
	reader->cancelled = 0;
	if (!sensor_wait(&reader->cancelled))
		return 2;
	sensor_image(sensor_touch(), image, 96, 64);
	sensor_features(image, 96, 64, templ, 24, 16);
	*quality = sensor_quality(templ, TEMPLATE);
	return 0;
}

int fpsdk5_cancel(struct reader *reader)
{
	reader->cancelled = 1;
	return 0;
}
