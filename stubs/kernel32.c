/*
 * Stand-in for Windows' kernel32.dll under Mono only (mapped in ZalmeTix.exe.config): the four
 * calls Program.cs makes. CreateFile on \\.\PhysicalDriveN opens the stand-in machine's NVMe
 * SMART/health log for drive N, the 512-byte file PhysicalDriveN in the folder named by
 * STANDIN_MACHINE, and DeviceIoControl answers the storage protocol query with that log.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Program.cs loads no native library by name afterwards, so the folder is only accepted. */
int SetDllDirectory(const void *path)
{
    return 1;
}

/* Returns the open log as the handle, or -1 (INVALID_HANDLE_VALUE) where there is none. */
intptr_t CreateFile(const char *name, unsigned access, unsigned share, void *security,
                    unsigned disposition, unsigned flags, void *template_file)
{
    const char *prefix = "\\\\.\\PhysicalDrive", *dir = getenv("STANDIN_MACHINE");
    size_t n = strlen(prefix);
    char path[4096];
    if (dir == NULL || strncmp(name, prefix, n) != 0 || name[n] == '\0' || strspn(name + n, "0123456789") != strlen(name + n))
        return -1;
    snprintf(path, sizeof path, "%s/PhysicalDrive%s", dir, name + n);
    return open(path, O_RDONLY);
}

/* IOCTL_STORAGE_QUERY_PROPERTY: the log goes after the reply's 48-byte header. */
int DeviceIoControl(intptr_t handle, unsigned code, void *in, int in_size,
                    unsigned char *out, int out_size, int *returned, void *overlapped)
{
    if (code != 0x2D1400 || out_size < 48 + 512 || pread((int)handle, out + 48, 512, 0) != 512)
        return 0;
    *returned = 48 + 512;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
