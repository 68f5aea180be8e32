/* Stand-in for the modem lines (DTR, RTS) that Mono's SerialPort.Open gets and sets (TIOCMGET,
   TIOCMSET) and a pseudo-terminal lacks. Preloaded by stubs/preload, this ioctl calls the real one,
   and only when the device refuses those two with ENOTTY keeps the lines in a variable. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
    {
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    int ret = real(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = lines;
        }
        else
        {
            lines = *(int *)arg;
        }
        return 0;
    }
    return ret;
}
