/* Stand-in for the serial line: loaded with LD_PRELOAD, it lets Mono's SerialPort open a pty.
   Mono sets DTR and RTS on open; a pty has no modem lines, so those ioctls fail. Here they succeed. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	void *arg;
	int ret;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	ret = real_ioctl(fd, request, arg);
	if (ret < 0 && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET))
		return 0;
	return ret;
}
