/* Stands in for the modem lines of a serial port: a pty has none, and Mono's SerialPort sets DTR and
 * RTS when it opens a port. Preloaded (LD_PRELOAD) into the program, it lets TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC succeed where the descriptor refuses them; every other call goes through.
 * Build: gcc -shared -fPIC -O2 -o modemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_list list;
    va_start(list, request);
    void *argument = va_arg(list, void *);
    va_end(list);
    int result = real(fd, request, argument);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && argument) *(int *)argument = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return result;
}
