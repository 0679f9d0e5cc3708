/* Stand-in for Windows' kernel32 (built as libkernel32.so), holding only the functions the library
 * calls, with a device interface that is a plain file: each run of bytes appended to it is what the
 * device sends, and deleting the file removes the device. An overlapped ReadFile answers
 * ERROR_IO_PENDING; GetOverlappedResult waits until as many bytes as asked follow what was read
 * before, and fails the read once CancelIoEx has come or the file has been deleted. Errors are
 * Windows' codes in errno, which the library's SetLastError = true imports read. */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_FOUND 1168
#define ERROR_IO_PENDING 997
#define ERROR_OPERATION_ABORTED 995
#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct {
    int fd;
    off_t position;     /* bytes already read */
    void *buffer;       /* the pending read, if any */
    uint32_t size;
    volatile int pending;
    volatile int cancelled;
} file_handle;

/* True, with ERROR_INVALID_HANDLE as the last error, for a handle CreateFileW never gave. */
static int invalid(void *handle)
{
    if (handle != INVALID_HANDLE_VALUE && handle != NULL)
        return 0;
    errno = ERROR_INVALID_HANDLE;
    return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    size_t length = 0;
    while (name[length])
        length++;
    size_t in_left = (length + 1) * 2, out_left = (length + 1) * 4;
    char *path = malloc(out_left), *in = (char *)name, *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    int fd = open(path, O_RDWR);
    free(path);
    if (fd < 0) {
        errno = errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
        return INVALID_HANDLE_VALUE;
    }
    file_handle *handle = calloc(1, sizeof *handle);
    handle->fd = fd;
    return handle;
}

int CloseHandle(void *object)
{
    if (invalid(object))
        return 0;
    close(((file_handle *)object)->fd);
    free(object);
    return 1;
}

int ReadFile(void *file, void *buffer, uint32_t size, uint32_t *bytes_read, void *overlapped)
{
    file_handle *handle = file;
    if (invalid(file))
        return 0;
    handle->buffer = buffer;
    handle->size = size;
    handle->cancelled = 0;
    handle->pending = 1;
    errno = ERROR_IO_PENDING;
    return 0;
}

/* Always waits, as the library asks it to. */
int GetOverlappedResult(void *file, void *overlapped, uint32_t *bytes_transferred, int wait)
{
    file_handle *handle = file;
    struct stat st;
    if (invalid(file))
        return 0;
    for (;;) {
        if (handle->cancelled) {
            handle->pending = 0;
            errno = ERROR_OPERATION_ABORTED;
            return 0;
        }
        if (fstat(handle->fd, &st) != 0 || st.st_nlink == 0) {
            handle->pending = 0;
            errno = ERROR_DEVICE_NOT_CONNECTED;
            return 0;
        }
        if (st.st_size - handle->position >= handle->size
            && pread(handle->fd, handle->buffer, handle->size, handle->position) == (ssize_t)handle->size) {
            handle->position += handle->size;
            handle->pending = 0;
            if (bytes_transferred)
                *bytes_transferred = handle->size;
            return 1;
        }
        usleep(5000);
    }
}

/* Cancels the read pending on the handle; with none pending there is nothing to cancel. */
int CancelIoEx(void *file, void *overlapped)
{
    file_handle *handle = file;
    if (invalid(file) || !handle->pending) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    handle->cancelled = 1;
    return 1;
}
