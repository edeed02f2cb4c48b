/*
 * Stand-in for the board's USB serial adapter lines: an LD_PRELOAD library for the pseudo-terminal
 * of stubs/board/board.py. A pseudo-terminal has no RTS or DTR, and .NET's SerialPort throws
 * "Inappropriate ioctl for device" when it sets them. Where the real call fails with ENOTTY or
 * EINVAL, TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed (TIOCMGET reads no line set);
 * everything else goes to the real ioctl unchanged.
 *
 * gcc -shared -fPIC -o ptyrts.so ptyrts.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = realIoctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
