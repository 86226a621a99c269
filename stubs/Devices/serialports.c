// Stand-in for the serial ports of a machine, for a program loaded with LD_PRELOAD: each entry of
// the folder SERIAL_PORTS_DIR (a link NAME to a device's pseudo-terminal, e.g. COM8 ->
// /dev/pts/5) is listed as a serial port in /sys/class/tty, exists as /dev/NAME, and opens by the
// names NAME and /dev/NAME. A pseudo-terminal has no modem lines: setting or reading them
// (RTS, DTR) succeeds here with no effect instead of failing. A port in exclusive mode opens once.
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)

static DIR *s_ttyDir, *s_portsDir;

// The path in SERIAL_PORTS_DIR that stands for a path, or the path itself.
static const char *map(const char *path, char *buffer)
{
    const char *dir = getenv("SERIAL_PORTS_DIR"), *name = NULL;
    struct stat st;
    if (!dir || !path)
        return path;
    // /sys/class/tty/NAME and /sys/class/tty/NAME/device/tty are folders.
    if (!strncmp(path, "/sys/class/tty/", 15))
    {
        size_t length = strcspn(path + 15, "/");
        if (path[15 + length] && strcmp(path + 15 + length, "/device/tty"))
            return path;
        snprintf(buffer, PATH_MAX, "%s/%.*s", dir, (int)length, path + 15);
        return lstat(buffer, &st) == 0 ? dir : path;
    }
    if (!strncmp(path, "/dev/", 5) && !strchr(path + 5, '/'))
        name = path + 5;
    else if (!strchr(path, '/'))
        name = path;
    if (!name || !*name)
        return path;
    snprintf(buffer, PATH_MAX, "%s/%s", dir, name);
    return lstat(buffer, &st) == 0 ? buffer : path;
}

// A serial port opens once, as on the machine the program runs on: the exclusive mode it asks for
// (TIOCEXCL), which the system lets root pass, refuses a second open here with EBUSY.
static dev_t s_exclusive[16];

// The slot holding a device number, or a free slot for 0.
static dev_t *slot(dev_t device)
{
    for (int i = 0; i < 16; i++)
        if (s_exclusive[i] == device)
            return &s_exclusive[i];
    return NULL;
}

static dev_t device(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) ? st.st_rdev : 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    REAL(ioctl);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    int result = real(fd, request, arg);
    dev_t *s;
    if (result == 0 && (request == TIOCEXCL || request == TIOCNXCL) && device(fd)
        && (s = slot(request == TIOCEXCL ? 0 : device(fd))))
        *s = request == TIOCEXCL ? device(fd) : 0;
    if (result < 0 && errno == ENOTTY && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

DIR *opendir(const char *path)
{
    REAL(opendir);
    DIR *dir = real(path);
    if (dir && getenv("SERIAL_PORTS_DIR") && !strcmp(path, "/sys/class/tty"))
    {
        s_ttyDir = dir;
        s_portsDir = real(getenv("SERIAL_PORTS_DIR"));
    }
    return dir;
}

// The ports come after the system's own entries.
struct dirent64 *readdir64(DIR *dir)
{
    REAL(readdir64);
    struct dirent64 *entry = real(dir);
    while (!entry && dir == s_ttyDir && s_portsDir && (entry = real(s_portsDir)) && entry->d_name[0] == '.')
        entry = NULL;
    return entry;
}

int closedir(DIR *dir)
{
    REAL(closedir);
    if (dir == s_ttyDir && s_portsDir)
    {
        real(s_portsDir);
        s_ttyDir = s_portsDir = NULL;
    }
    return real(dir);
}

int __xstat64(int version, const char *path, struct stat64 *st)
{
    REAL(__xstat64);
    char buffer[PATH_MAX];
    return real(version, map(path, buffer), st);
}

int __lxstat64(int version, const char *path, struct stat64 *st)
{
    REAL(__lxstat64);
    char buffer[PATH_MAX];
    return real(version, map(path, buffer), st);
}

int open64(const char *path, int flags, ...)
{
    REAL(open64);
    char buffer[PATH_MAX];
    va_list args;
    va_start(args, flags);
    int mode = va_arg(args, int);
    va_end(args);
    int fd = real(map(path, buffer), flags, mode);
    if (fd >= 0 && device(fd) && slot(device(fd)))
    {
        close(fd);
        errno = EBUSY;
        return -1;
    }
    return fd;
}
