/*
 * The sensor that the native SDK stand-ins share (libAvzScanner.so, libfingerprintsdk5.so,
 * libpalmveinsdk5.so): no device, but a finger or palm that is put on it, pressed a little harder
 * or softer and a few pixels off each time, and taken off again. Its images are ridges under an
 * elliptic print whose contrast follows the pressure; the SDKs' features, match levels, templates
 * and qualities are computed from those images.
 */
#include <math.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

struct touch
{
	double pressure, dx, dy;
};

static double sensor_random(double low, double high)
{
	static int seeded;
	if (!seeded) {
		srand((unsigned)time(NULL) ^ (unsigned)getpid());
		seeded = 1;
	}
	return low + (high - low) * rand() / (double)RAND_MAX;
}

/* The finger or palm is put on again: another pressure and position. */
static struct touch sensor_touch(void)
{
	struct touch t = { sensor_random(0.5, 1.0), sensor_random(-3, 3), sensor_random(-3, 3) };
	return t;
}

/* One byte a pixel, width x height. */
static void sensor_image(struct touch t, unsigned char *image, int width, int height)
{
	for (int y = 0; y < height; ++y) {
		for (int x = 0; x < width; ++x) {
			double u = (x - width / 2.0 - t.dx) / (width * 0.42), v = (y - height / 2.0 - t.dy) / (height * 0.45);
			double print = 1 - u * u - v * v;
			double ridge = sin(0.7 * (x - t.dx) + 0.3 * (y - t.dy));
			int pixel = 128 + (int)(120 * t.pressure * (print > 0 ? print : 0) * ridge + sensor_random(-5, 5));
			image[y * width + x] = pixel < 0 ? 0 : pixel > 255 ? 255 : pixel;
		}
	}
}

/* The mean contrast |pixel - 128| of each of blocks_x x blocks_y blocks, scaled to a byte. */
static void sensor_features(const unsigned char *image, int width, int height, unsigned char *features, int blocks_x, int blocks_y)
{
	int bw = width / blocks_x, bh = height / blocks_y;
	for (int by = 0; by < blocks_y; ++by) {
		for (int bx = 0; bx < blocks_x; ++bx) {
			int sum = 0;
			for (int y = by * bh; y < (by + 1) * bh; ++y)
				for (int x = bx * bw; x < (bx + 1) * bw; ++x)
					sum += abs(image[y * width + x] - 128);
			int feature = 2 * sum / (bw * bh);
			features[by * blocks_x + bx] = feature > 255 ? 255 : feature;
		}
	}
}

/* 0 to 100: how strong the print's contrast is against a full press. */
static int sensor_quality(const unsigned char *features, int count)
{
	int sum = 0;
	for (int i = 0; i < count; ++i)
		sum += features[i];
	int quality = sum / count;
	return quality > 100 ? 100 : quality;
}

/* Waits, as a person does, until the finger or palm is on the sensor; 0 when cancelled. */
static int sensor_wait(volatile int *cancelled)
{
	for (int i = 0; i < 10; ++i) {
		if (*cancelled)
			return 0;
		usleep(100000);
	}
	return !*cancelled;
}
