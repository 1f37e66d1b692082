/*
 * Stand-in for a serial cable's modem-control lines (DTR, RTS). A pseudo-terminal has none, so
 * Mono's SerialPort.Open() with DtrEnable or RtsEnable fails on it with "Inappropriate ioctl for
 * device". Loaded with LD_PRELOAD, this passes every ioctl to the real one and turns only that
 * ENOTTY on TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC into success.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
        return 0;
    return rc;
}
