/*
 * Stand-in for the modem lines of a real serial port, loaded with LD_PRELOAD.
 *
 * A pseudo-terminal has no DTR or RTS line: the TIOCM* ioctls fail there with ENOTTY, and
 * SerialPort.DtrEnable throws. This ioctl calls the real one, and only where a TIOCM* request
 * failed with ENOTTY it keeps the line word itself (one per process), returns 0, and after each
 * change writes the word as decimal text to /tmp/ptsN.lines, N being the fd's pseudo-terminal
 * number. The instrument's stand-in reads that file to see DTR. On a real port nothing changes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines;

static void publish(int fd)
{
    const char *name = ttyname(fd);
    char path[64];
    FILE *file;

    if (name == NULL || strncmp(name, "/dev/pts/", 9) != 0)
        return;
    snprintf(path, sizeof path, "/tmp/pts%s.lines", name + 9);
    file = fopen(path, "w");
    if (file == NULL)
        return;
    fprintf(file, "%d\n", lines);
    fclose(file);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real == NULL)
        real = (int (*)(int, unsigned long, ...)) dlsym(RTLD_NEXT, "ioctl");
    rc = real(fd, request, arg);
    if (rc != -1 || errno != ENOTTY)
        return rc;
    switch (request)
    {
    case TIOCMGET:
        *(int *) arg = lines;
        return 0;
    case TIOCMSET:
        lines = *(int *) arg;
        break;
    case TIOCMBIS:
        lines |= *(int *) arg;
        break;
    case TIOCMBIC:
        lines &= ~*(int *) arg;
        break;
    default:
        return rc;
    }
    publish(fd);
    return 0;
}
