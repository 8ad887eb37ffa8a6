/*
 * Stand-in for Windows' kernel32 file-mapping calls that QuoteWriter makes, for Linux only.
 * A named mapping "<name>" is the POSIX shared-memory object "/<name>" (/dev/shm/<name>), so
 * other programs on the machine can open and read it. Built by the tests project into
 * libkernel32.dll.so, the name the .NET runtime probes for "kernel32.dll" on Linux.
 */
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_ITEMS 4096

/* A handle is an index + 1 into fds, never reused, so a closed handle stays invalid. */
static int fds[MAX_ITEMS];
static int handleCount;
static struct { void *address; size_t length; } views[MAX_ITEMS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* UTF-16 name to "/name" in UTF-8; 0 if it does not convert or fit. */
static int shmName(const uint16_t *name, char *out, size_t size)
{
    size_t inLeft = 0, outLeft = size - 2;
    while (name[inLeft])
        inLeft++;
    inLeft *= 2;
    char *in = (char *)name, *next = out + 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1)
        return 0;
    size_t result = iconv(cd, &in, &inLeft, &next, &outLeft);
    iconv_close(cd);
    out[0] = '/';
    *next = 0;
    return result != (size_t)-1;
}

static intptr_t addHandle(int fd)
{
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    if (handleCount < MAX_ITEMS)
    {
        fds[handleCount++] = fd;
        handle = handleCount;
    }
    pthread_mutex_unlock(&lock);
    if (handle == 0)
        close(fd);
    return handle;
}

static int handleFd(intptr_t handle)
{
    int fd = -1;
    pthread_mutex_lock(&lock);
    if (handle > 0 && handle <= handleCount)
        fd = fds[handle - 1];
    pthread_mutex_unlock(&lock);
    return fd;
}

/* Only pagefile-backed mappings (hFile INVALID_HANDLE_VALUE) are made, as QuoteWriter asks. */
intptr_t CreateFileMappingW(intptr_t hFile, void *securityAttrs, uint32_t protect,
    uint32_t maxSizeHigh, uint32_t maxSizeLow, const uint16_t *name)
{
    char path[1024];
    off_t size = (off_t)(((uint64_t)maxSizeHigh << 32) | maxSizeLow);
    struct stat st;
    if (name == NULL || !shmName(name, path, sizeof(path)))
        return 0;
    int fd = shm_open(path, O_CREAT | O_RDWR, 0666);
    if (fd < 0)
        return 0;
    if (fstat(fd, &st) != 0 || (st.st_size < size && ftruncate(fd, size) != 0))
    {
        close(fd);
        return 0;
    }
    return addHandle(fd);
}

/* The offset must be a multiple of the page size. */
void *MapViewOfFile(intptr_t hMapping, uint32_t access, uint32_t offHigh, uint32_t offLow, uint32_t nBytes)
{
    int fd = handleFd(hMapping);
    off_t offset = (off_t)(((uint64_t)offHigh << 32) | offLow);
    if (fd < 0)
        return NULL;
    void *address = mmap(NULL, nBytes, PROT_READ | PROT_WRITE, MAP_SHARED, fd, offset);
    if (address == MAP_FAILED)
        return NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ITEMS; i++)
    {
        if (views[i].address == NULL)
        {
            views[i].address = address;
            views[i].length = nBytes;
            pthread_mutex_unlock(&lock);
            return address;
        }
    }
    pthread_mutex_unlock(&lock);
    munmap(address, nBytes);
    return NULL;
}

uint32_t UnmapViewOfFile(void *address)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ITEMS; i++)
    {
        if (address != NULL && views[i].address == address)
        {
            size_t length = views[i].length;
            views[i].address = NULL;
            pthread_mutex_unlock(&lock);
            return munmap(address, length) == 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t CloseHandle(intptr_t handle)
{
    int fd = -1;
    pthread_mutex_lock(&lock);
    if (handle > 0 && handle <= handleCount)
    {
        fd = fds[handle - 1];
        fds[handle - 1] = -1;
    }
    pthread_mutex_unlock(&lock);
    return fd >= 0 && close(fd) == 0;
}
