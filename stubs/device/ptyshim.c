/* Stand-in help for mono 6.8 on Linux: SerialPort.Open() sets the modem lines with ioctl(TIOCMGET/
 * TIOCMSET/TIOCMBIS/TIOCMBIC), which a pseudo-terminal refuses (ENOTTY). Loaded with LD_PRELOAD, this
 * answers those calls with success on a pseudo-terminal, so the device simulator's port can be opened.
 * Build: gcc -shared -fPIC -O2 -o libptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR;
        return 0;
    }
    return result;
}
