/* Stand-in for the modem lines of a real UART, for the vision-board stand-in's pseudo-terminal.
 * Mono's SerialPort.Open reads the modem lines with ioctl TIOCMGET, which Linux answers with ENOTTY
 * on a pty. Loaded with LD_PRELOAD, this answers TIOCMGET and TIOCMSET as a UART with its lines low
 * would, wherever the real call says ENOTTY, and passes every other call through.
 * Build: gcc -shared -fPIC -o modem_lines.so modem_lines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
