/* Stand-in support, not part of the program: an LD_PRELOAD library that lets Mono's SerialPort open
   a pseudo-terminal (the TC10 stand-in in tc10-device.py). Mono sets DTR and RTS on Open, which a
   pseudo-terminal refuses with ENOTTY; this answers those modem-line calls with success (TIOCMGET:
   no lines set) and passes every other call through unchanged.
   Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
	static int (*real)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *argument = va_arg(args, void *);
	va_end(args);
	if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real(fd, request, argument);
	if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET) *(int *)argument = 0;
		return 0;
	}
	return result;
}
