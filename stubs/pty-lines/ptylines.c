/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS, CTS, DSR, CD) on a pty.
 *
 * The modem stand-ins sit on socat pty pairs, and a pty has no modem-control lines: the kernel answers
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY. Mono's SerialPort.Open sets DTR and RTS through those
 * ioctls and fails on a pty ("Inappropriate ioctl for device"). Preloaded into the server
 * (LD_PRELOAD=<this library>), it keeps the line states per descriptor for ptys, as a UART would,
 * with CTS, DSR and CD always up (a modem is attached); every other ioctl goes to libc.
 *
 *   gcc -shared -fPIC -O2 -o libptylines.so ptylines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY || fd < 0 || fd >= 1024 || !isatty(fd))
        return rc;
    int *bits = (int *)arg;
    switch (request) {
    case TIOCMGET:
        *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
        lines[fd] = *bits & (TIOCM_DTR | TIOCM_RTS);
        return 0;
    case TIOCMBIS:
        lines[fd] |= *bits & (TIOCM_DTR | TIOCM_RTS);
        return 0;
    case TIOCMBIC:
        lines[fd] &= ~*bits;
        return 0;
    }
    errno = ENOTTY;
    return rc;
}
