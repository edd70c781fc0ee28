/*
 * Stands in for a serial cable between the service and an instrument: with it preloaded
 * (LD_PRELOAD), one end of a socat pty pair can be opened as a serial port by Mono's SerialPort.
 * A pty has no modem-control lines and takes no parity or stop-bit settings, both of which
 * SerialPort sets when it opens a port. On a pty only, the modem-control requests succeed (no line
 * is set) and the parity and stop bits asked for are kept and reported back, not applied; the
 * bytes pass unchanged. Every other call goes to the C library as it is.
 * Build: gcc -shared -fPIC -o serial_line.so serial_line.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

#define LINE_BITS (PARENB | PARODD | CMSPAR | CSTOPB)
#define MAX_FD 1024

/* The parity and stop bits last set on each pty descriptor. */
static tcflag_t line_bits[MAX_FD];

/* Unix98 pty slaves (/dev/pts/N) have the majors 136 to 143. */
static int is_pty(int fd)
{
    struct stat st;
    return fd >= 0 && fd < MAX_FD && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*next)(int, int, const struct termios *);
    if (next == NULL)
        next = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    if (!is_pty(fd))
        return next(fd, actions, settings);

    struct termios applied = *settings;
    line_bits[fd] = settings->c_cflag & LINE_BITS;
    applied.c_cflag &= ~LINE_BITS;
    return next(fd, actions, &applied);
}

int tcgetattr(int fd, struct termios *settings)
{
    static int (*next)(int, struct termios *);
    if (next == NULL)
        next = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    int result = next(fd, settings);
    if (result == 0 && is_pty(fd))
        settings->c_cflag |= line_bits[fd];
    return result;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (next == NULL)
        next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = next(fd, request, arg);
    if (result == -1 && errno == ENOTTY && is_pty(fd)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        result = 0;
    }
    return result;
}
