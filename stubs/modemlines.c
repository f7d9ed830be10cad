/* Stand-in for a serial device's modem lines (DTR, RTS...), preloaded with LD_PRELOAD: a pseudo-terminal
   has none, so where TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC fails with ENOTTY it answers as a device
   with no lines set would. Every other call is left alone. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
	{
		real_ioctl = dlsym(RTLD_NEXT, "ioctl");
	}
	int result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
		{
			*(int *)arg = 0;
		}
		return 0;
	}
	return result;
}
