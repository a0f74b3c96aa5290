/* Stand-in for Windows' kernel32 DOS device calls, DefineDosDevice and QueryDosDevice.
 * It keeps a table of DOS device names and their targets in process memory.
 * The build compiles it as kernel32.dll.so. */
#include <stdlib.h>
#include <string.h>

#define DDD_REMOVE_DEFINITION 0x00000002

struct dos_device {
    char *name;
    char *target;
    struct dos_device *next;
};

static struct dos_device *devices;

static struct dos_device **find(const char *name)
{
    struct dos_device **device = &devices;
    while (*device && strcmp((*device)->name, name) != 0)
        device = &(*device)->next;
    return device;
}

int DefineDosDevice(unsigned int flags, const char *name, const char *target)
{
    struct dos_device **device = find(name);
    if (flags & DDD_REMOVE_DEFINITION) {
        struct dos_device *removed = *device;
        if (!removed)
            return 0;
        *device = removed->next;
        free(removed->name);
        free(removed->target);
        free(removed);
        return 1;
    }
    if (!target)
        return 0;
    if (!*device) {
        *device = calloc(1, sizeof(struct dos_device));
        (*device)->name = strdup(name);
    }
    free((*device)->target);
    (*device)->target = strdup(target);
    return 1;
}

unsigned int QueryDosDevice(const char *name, char *buffer, unsigned int size)
{
    struct dos_device *device = *find(name);
    size_t length;
    if (size == 0)
        return 0;
    buffer[0] = '\0';
    if (!device)
        return 0;
    length = strlen(device->target);
    if (length >= size)
        length = size - 1;
    memcpy(buffer, device->target, length);
    buffer[length] = '\0';
    return (unsigned int)length;
}
