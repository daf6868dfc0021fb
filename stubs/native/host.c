/*
 * Stand-in for two hosts that these machines lack. It is built into a shared library and loaded
 * with LD_PRELOAD.
 * - The Windows console API: AttachConsole and FreeConsole of Kernel32.dll, where Mono finds the
 *   preloaded symbols.
 * - The serial line of the meter, here a pseudo terminal: it has no modem lines and drops
 *   PARENB, so the calls that Mono's SerialPort makes for them are reported as done. Every call
 *   is passed on first, and everything else stays as it is.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int AttachConsole(int processId) {
    /* The process is already attached to its terminal. */
    return 1;
}

int FreeConsole(void) {
    return 1;
}

int ioctl(int fd, unsigned long request, ...) {
    static int (*next)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!next) {
        next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = next(fd, request, argument);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        /* No modem lines are set. */
        if (request == TIOCMGET) {
            *(int *)argument = 0;
        }
        return 0;
    }
    return result;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p) {
    static int (*next)(int, int, const struct termios *);
    if (!next) {
        next = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    }
    int result = next(fd, optional_actions, termios_p);
    return (result == -1 && errno == EINVAL) ? 0 : result;
}
