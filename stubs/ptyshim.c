/*
 * Stand-in for the modem lines of a real serial port, preloaded (LD_PRELOAD) into the service:
 * a pseudo-terminal has no DTR/RTS lines, so the modem-line ioctls fail on it and Mono's
 * SerialPort.Open gives up. Where such an ioctl fails, this reports success, so the service
 * opens its end of a socat pty pair as it would open a USB reader's port.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *argument = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real_ioctl(fd, request, argument);
	if (result < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)argument = TIOCM_DTR | TIOCM_RTS;
		return 0;
	}
	return result;
}
