/*
 * Stand-in of the BioSmart palm vein reader's native SDK, built as libpalmveinsdk5.so beside the
 * service: only the functions BioSmart.UsbPalmVeinReader calls. It takes the parameters the
 * reader sets, and an enrolment waits for the palm, takes its image and makes the template
 * (32 x 32 block contrasts) and its quality from it; pbpvssdk5_cancel ends a waiting enrolment.
 */
#include "sensor.h"

#define TEMPLATE 1024

struct reader
{
	volatile int cancelled;
	int scanners, registers;
};

struct template
{
	unsigned id, user_id;
	int size, quality;
	unsigned char *data;
};

int pbpvssdk5_init_library(struct reader **handle)
{
	*handle = calloc(1, sizeof **handle);
	return *handle ? 0 : 1;
}

/* The parameter ids are powers of two up to 0x20, which selects what an enrolment registers. */
int pbpvssdk5_set_parameter(struct reader *reader, int id, const int *value)
{
	if (id == 0x20)
		reader->registers = *value;
	return id > 0 && id <= 0x20 && (id & (id - 1)) == 0 ? 0 : 1;
}

int pbpvssdk5_init_scanners(struct reader *reader)
{
	reader->scanners = 1;
	return 0;
}

int pbpvssdk5_uninit(struct reader **handle)
{
	free(*handle);
	*handle = NULL;
	return 0;
}

int pbpvssdk5_template_size(void)
{
	return TEMPLATE;
}

int pbpvssdk5_enroll_palm(struct reader *reader, struct template *t)
{
	unsigned char image[128 * 128];
	reader->cancelled = 0;
	if (!reader->scanners || t->size < TEMPLATE)
		return 1;
	if (!sensor_wait(&reader->cancelled))
		return 2;
	sensor_image(sensor_touch(), image, 128, 128);
	sensor_features(image, 128, 128, t->data, 32, 32);
	t->quality = sensor_quality(t->data, TEMPLATE);
	return 0;
}

int pbpvssdk5_cancel(struct reader *reader)
{
	reader->cancelled = 1;
	return 0;
}
