/*
 * Stand-in for the modem lines of the radio's USB serial cable. A pseudo-terminal has no DTR or
 * RTS, so it refuses the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls with ENOTTY, and Mono's
 * SerialPort.Open() fails. Preloaded (LD_PRELOAD), this library answers those four requests
 * itself when the real call fails with ENOTTY, keeping the line bits per file descriptor.
 * Build: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_bits[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= 1024)
        return result;

    int *bits = arg;
    switch (request) {
    case TIOCMGET: *bits = modem_bits[fd]; return 0;
    case TIOCMSET: modem_bits[fd] = *bits; return 0;
    case TIOCMBIS: modem_bits[fd] |= *bits; return 0;
    case TIOCMBIC: modem_bits[fd] &= ~*bits; return 0;
    default: return result;
    }
}
