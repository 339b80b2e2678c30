/* Stand-in for a real serial adapter's modem lines: an LD_PRELOAD library for running the
 * program on pseudo-terminals. Mono's SerialPort.Open sets DTR and RTS with TIOCMGET/TIOCMSET,
 * which a pty refuses ("Inappropriate ioctl for device"). Here those modem-line requests succeed
 * on a pty (reading back no lines set). Closing the port flushes its output (tcflush TCOFLUSH),
 * which on a pty drops bytes the other end has not read yet, where a serial adapter would already
 * have sent them; on a pty that flush is skipped. Every other call is passed through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136-143; the masters are /dev/ptmx (5:2). */
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    return (major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) ||
           (major(st.st_rdev) == 5 && minor(st.st_rdev) == 2);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS ||
                   request == TIOCMBIC) && is_pty(fd)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}

int tcflush(int fd, int queue)
{
    static int (*real_tcflush)(int, int);

    if (!real_tcflush)
        real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    if (is_pty(fd) && queue != TCIFLUSH)
        return queue == TCOFLUSH ? 0 : real_tcflush(fd, TCIFLUSH);
    return real_tcflush(fd, queue);
}
