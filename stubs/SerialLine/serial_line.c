/*
 * Stands in for the line hardware of a serial port (modem control lines, parity) that a pty lacks, so that
 * Mono's System.IO.Ports.SerialPort can open one end of a socat pty pair as its COM port at 115200 8E1.
 * Mono sets DTR/RTS with TIOCMGET/TIOCMSET, which a pty refuses (ENOTTY), and asks for even parity, which a
 * pty cannot hold (the kernel drops PARENB, and glibc's tcsetattr then reports EINVAL).
 * For pty file descriptors only: TIOCMGET answers as a line with no modem signals, TIOCMSET/TIOCMBIS/TIOCMBIC
 * are accepted, and tcsetattr sets everything but the parity bits. All else passes through unchanged.
 * Build: gcc -shared -fPIC -O2 -o serial_line.so serial_line.c -ldl      Use: LD_PRELOAD=<path>/serial_line.so mono ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

static int is_pty(int fd)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    /* Unix98 pty slaves (/dev/pts/N) have majors 136-143; the master /dev/ptmx is 5:2. */
    return (major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) || (major(st.st_rdev) == 5 && minor(st.st_rdev) == 2);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && is_pty(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    if (termios_p && (termios_p->c_cflag & PARENB) && is_pty(fd)) {
        struct termios line = *termios_p;
        line.c_cflag &= ~(PARENB | PARODD | CMSPAR);
        return real_tcsetattr(fd, optional_actions, &line);
    }
    return real_tcsetattr(fd, optional_actions, termios_p);
}
