/*
 * Stand-in for kernel32.dll's named shared memory (CreateFileMappingA on the paging file,
 * MapViewOfFile, UnmapViewOfFile, CloseHandle), SetDllDirectory and GetLastError, for the
 * assemblies that P/Invoke kernel32 through a <dllmap> to libesmkernel32.so.
 *
 * A named section is a POSIX shared memory object, "/esm-<hash of $EsmDir>-<name>", so every
 * process of one installation that opens the same name sees the same memory (the WMI host and a
 * client), and installations (a test run and the agent) do not meet. The object starts with a
 * header holding the creator's process id and the count of open handles: the object is removed
 * when its last handle is closed, and a section whose creator has gone is taken as new and
 * zeroed, as Windows drops a section with its last handle. A handle is a file descriptor, so
 * CloseHandle closes any handle this library gives out.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_ADDRESS 487
#define FILE_MAP_WRITE 0x2
#define HEADER 64

static __thread unsigned int last_error;

struct header { int32_t owner; int32_t handles; };

/* Views mapped by this process, to know the length munmap needs, and mapping handles with their
 * object names. */
struct view { char *base; size_t length; struct view *next; };
struct mapping { int fd; char path[256]; struct mapping *next; };
static struct view *views;
static struct mapping *mappings;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

int CloseHandle(void *handle);

static int fail(unsigned int error)
{
    last_error = error;
    return 0;
}

static unsigned int error_of_errno(void)
{
    return errno == EACCES ? ERROR_ACCESS_DENIED : errno == ENOMEM || errno == ENOSPC ? ERROR_NOT_ENOUGH_MEMORY
        : errno == EBADF ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER;
}

unsigned int GetLastError(void)
{
    return last_error;
}

int SetDllDirectoryA(const char *path)
{
    /* Native stand-ins are found through <dllmap>, not through a DLL search path. */
    last_error = 0;
    return 1;
}

int SetDllDirectoryW(const uint16_t *path)
{
    return SetDllDirectoryA(NULL);
}

void *CreateFileMappingA(intptr_t file, void *attributes, unsigned int protect,
                         unsigned int size_high, unsigned int size_low, const char *name)
{
    char path[256];
    uint64_t size = ((uint64_t)size_high << 32) | size_low;
    uint32_t hash = 2166136261u;
    const char *dir = getenv("EsmDir");
    struct stat st;
    struct header header = { 0, 0 };
    struct mapping *mapping;
    int fd, i;

    if (file != -1 || name == NULL || size == 0)
    {
        return (void *)(intptr_t)fail(ERROR_INVALID_PARAMETER);
    }
    for (; dir != NULL && *dir; dir++)
    {
        hash = (hash ^ (unsigned char)*dir) * 16777619u;
    }
    snprintf(path, sizeof path, "/esm-%08x-%s", hash, name);
    for (i = 1; path[i]; i++)
    {
        if (path[i] == '/' || path[i] == '\\')
        {
            path[i] = '_';
        }
    }
    mapping = malloc(sizeof *mapping);
    fd = shm_open(path, O_RDWR | O_CREAT, 0600);
    if (fd == 0)
    {
        /* 0 would read as a failed call */
        fd = fcntl(0, F_DUPFD, 1);
        close(0);
    }
    if (fd < 0 || mapping == NULL)
    {
        free(mapping);
        return (void *)(intptr_t)fail(fd < 0 ? error_of_errno() : ERROR_NOT_ENOUGH_MEMORY);
    }
    flock(fd, LOCK_EX);
    fstat(fd, &st);
    if (st.st_size >= HEADER)
    {
        pread(fd, &header, sizeof header, 0);
    }
    if (header.owner <= 0 || (kill(header.owner, 0) != 0 && errno == ESRCH))
    {
        header.owner = getpid();
        header.handles = 0;
        last_error = ftruncate(fd, 0) != 0 || ftruncate(fd, HEADER + size) != 0 ? error_of_errno() : 0;
    }
    else
    {
        /* Windows keeps the size of an existing section; growing it lets a bigger view fit. */
        last_error = (uint64_t)st.st_size < HEADER + size && ftruncate(fd, HEADER + size) != 0 ? error_of_errno() : ERROR_ALREADY_EXISTS;
    }
    header.handles++;
    if ((last_error == 0 || last_error == ERROR_ALREADY_EXISTS) && pwrite(fd, &header, sizeof header, 0) != sizeof header)
    {
        last_error = error_of_errno();
    }
    if (last_error != 0 && last_error != ERROR_ALREADY_EXISTS)
    {
        close(fd);
        free(mapping);
        return NULL;
    }
    flock(fd, LOCK_UN);
    mapping->fd = fd;
    strcpy(mapping->path, path);
    pthread_mutex_lock(&views_lock);
    mapping->next = mappings;
    mappings = mapping;
    pthread_mutex_unlock(&views_lock);
    return (void *)(intptr_t)fd;
}

void *MapViewOfFile(void *mapping, unsigned int access, unsigned int offset_high,
                    unsigned int offset_low, size_t bytes)
{
    int fd = (int)(intptr_t)mapping;
    uint64_t offset = ((uint64_t)offset_high << 32) | offset_low;
    struct stat st;
    struct view *view;
    size_t length;
    char *base;

    if (fstat(fd, &st) != 0 || st.st_size < HEADER)
    {
        return (void *)(intptr_t)fail(ERROR_INVALID_HANDLE);
    }
    length = bytes != 0 ? HEADER + offset + bytes : (size_t)st.st_size;
    if (length > (uint64_t)st.st_size || offset >= (uint64_t)st.st_size - HEADER)
    {
        return (void *)(intptr_t)fail(ERROR_ACCESS_DENIED);
    }
    base = mmap(NULL, length, (access & FILE_MAP_WRITE) ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED, fd, 0);
    view = malloc(sizeof *view);
    if (base == MAP_FAILED || view == NULL)
    {
        if (base != MAP_FAILED)
        {
            munmap(base, length);
        }
        free(view);
        return (void *)(intptr_t)fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    view->base = base;
    view->length = length;
    pthread_mutex_lock(&views_lock);
    view->next = views;
    views = view;
    pthread_mutex_unlock(&views_lock);
    last_error = 0;
    return base + HEADER + offset;
}

int UnmapViewOfFile(const void *address)
{
    struct view **link, *view = NULL;

    pthread_mutex_lock(&views_lock);
    for (link = &views; *link != NULL; link = &(*link)->next)
    {
        if ((const char *)address >= (*link)->base + HEADER && (const char *)address < (*link)->base + (*link)->length)
        {
            view = *link;
            *link = view->next;
            break;
        }
    }
    pthread_mutex_unlock(&views_lock);
    if (view == NULL)
    {
        return fail(ERROR_INVALID_ADDRESS);
    }
    munmap(view->base, view->length);
    free(view);
    last_error = 0;
    return 1;
}

/* Windows closes a process's handles when it ends; sections left open at exit are closed here. */
__attribute__((destructor)) static void close_mappings(void)
{
    while (mappings != NULL)
    {
        CloseHandle((void *)(intptr_t)mappings->fd);
    }
}

int CloseHandle(void *handle)
{
    int fd = (int)(intptr_t)handle;
    struct mapping **link, *mapping = NULL;
    struct header header;

    pthread_mutex_lock(&views_lock);
    for (link = &mappings; *link != NULL; link = &(*link)->next)
    {
        if ((*link)->fd == fd)
        {
            mapping = *link;
            *link = mapping->next;
            break;
        }
    }
    pthread_mutex_unlock(&views_lock);
    if (mapping != NULL)
    {
        /* the last handle removes the section */
        flock(fd, LOCK_EX);
        if (pread(fd, &header, sizeof header, 0) == sizeof header && --header.handles <= 0)
        {
            shm_unlink(mapping->path);
        }
        else
        {
            pwrite(fd, &header, sizeof header, 0);
        }
        free(mapping);
    }
    if (close(fd) != 0)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    last_error = 0;
    return 1;
}
