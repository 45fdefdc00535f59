/*
 * Stand-in for the native IPCLibrary.dll that IPCClient and IPCService call through DllImport.
 * The original library cannot be had here; this replacement carries the bytes between two
 * processes over a Unix domain stream socket named after the IPC name (Linux abstract
 * namespace). It offers only the five calls the code makes. Mono loads it as libIPCLibrary.so.
 *
 * Timeouts of reads and writes are in microseconds: -1 blocks, 0 returns at once. Their result
 * is true (1) only on a timeout.
 */
#include <errno.h>
#include <poll.h>
#include <stddef.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <sys/un.h>
#include <unistd.h>

#define MAX_HANDLES 256

typedef struct {
    int used;
    int fd;
    int size;
    int reported;      /* readable was reported and nothing has been read since */
    int errorReported; /* the peer's close was reported */
} Slot;

static Slot slots[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static long long now_ms(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return (long long)tv.tv_sec * 1000 + tv.tv_usec / 1000;
}

static socklen_t make_address(const char *name, struct sockaddr_un *addr)
{
    memset(addr, 0, sizeof(*addr));
    addr->sun_family = AF_UNIX;
    snprintf(addr->sun_path + 1, sizeof(addr->sun_path) - 1, "welrano.net.ipc.%s", name);
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + strlen(addr->sun_path + 1));
}

static Slot *get_slot(unsigned int h)
{
    if (h == 0 || h > MAX_HANDLES || !slots[h - 1].used)
        return NULL;
    return &slots[h - 1];
}

/* poll timeout in ms from a timeout in microseconds */
static int poll_ms(int timeoutMicroSec)
{
    return timeoutMicroSec < 0 ? -1 : (timeoutMicroSec + 999) / 1000;
}

/* The creator listens and waits up to initTimeoutMS for its peer; the other side retries
 * connecting for up to initTimeoutMS. Returns a handle, or 0 with *error set. */
unsigned int CreateIPC(const char *name, int size, int creator, int initTimeoutMS, int *error)
{
    struct sockaddr_un addr;
    socklen_t len = make_address(name, &addr);
    long long deadline = now_ms() + initTimeoutMS;
    int fd = -1;

    if (creator) {
        int listener = socket(AF_UNIX, SOCK_STREAM, 0);
        struct pollfd pfd;
        if (listener >= 0 && bind(listener, (struct sockaddr *)&addr, len) == 0 && listen(listener, 1) == 0) {
            int ready;
            long long left;
            pfd.fd = listener;
            pfd.events = POLLIN;
            /* a signal (the runtime's own, say) cuts the wait short: wait out the rest */
            do {
                left = deadline - now_ms();
                ready = poll(&pfd, 1, left > 0 ? (int)left : 0);
            } while (ready < 0 && errno == EINTR);
            if (ready == 1)
                fd = accept(listener, NULL, NULL);
        }
        if (listener >= 0)
            close(listener);
    } else {
        do {
            fd = socket(AF_UNIX, SOCK_STREAM, 0);
            if (fd >= 0 && connect(fd, (struct sockaddr *)&addr, len) == 0)
                break;
            if (fd >= 0)
                close(fd);
            fd = -1;
            usleep(50000);
        } while (now_ms() < deadline);
    }

    if (fd < 0) {
        *error = 1;
        return 0;
    }

    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!slots[i].used) {
            slots[i].used = 1;
            slots[i].fd = fd;
            slots[i].size = size > 0 ? size : 10240;
            slots[i].reported = 0;
            slots[i].errorReported = 0;
            pthread_mutex_unlock(&lock);
            *error = 0;
            return (unsigned int)(i + 1);
        }
    }
    pthread_mutex_unlock(&lock);
    close(fd);
    *error = 1;
    return 0;
}

/* Closes the handle; the peer then sees its end closed. */
void DeleteIPC(unsigned int h)
{
    pthread_mutex_lock(&lock);
    Slot *s = get_slot(h);
    if (s != NULL) {
        shutdown(s->fd, SHUT_RDWR);
        close(s->fd);
        s->used = 0;
    }
    pthread_mutex_unlock(&lock);
}

int WriteToIPC(unsigned int h, const unsigned char *buffer, int startIndex, int bytesToWrite, int *bytesWritten, int *closed, int timeout)
{
    pthread_mutex_lock(&lock);
    Slot *s = get_slot(h);
    int fd = s != NULL ? s->fd : -1;
    pthread_mutex_unlock(&lock);

    *bytesWritten = 0;
    *closed = 0;
    if (fd < 0) {
        *closed = 1;
        return 0;
    }

    while (*bytesWritten < bytesToWrite) {
        struct pollfd pfd = { fd, POLLOUT, 0 };
        if (poll(&pfd, 1, poll_ms(timeout)) == 0)
            return 1;
        ssize_t n = send(fd, buffer + startIndex + *bytesWritten, bytesToWrite - *bytesWritten, MSG_NOSIGNAL | MSG_DONTWAIT);
        if (n < 0 && (errno == EAGAIN || errno == EINTR))
            continue;
        if (n <= 0) {
            *closed = 1;
            return 0;
        }
        *bytesWritten += (int)n;
    }
    return 0;
}

/* Delivers at most the size given to CreateIPC. */
int ReadIPCData(unsigned int h, unsigned char *buffer, int *sizeRead, int *closed, int timeout)
{
    pthread_mutex_lock(&lock);
    Slot *s = get_slot(h);
    int fd = s != NULL ? s->fd : -1;
    int size = s != NULL ? s->size : 0;
    pthread_mutex_unlock(&lock);

    *sizeRead = 0;
    *closed = 0;
    if (fd < 0) {
        *closed = 1;
        return 0;
    }

    struct pollfd pfd = { fd, POLLIN, 0 };
    int ready = poll(&pfd, 1, poll_ms(timeout));
    ssize_t n = ready > 0 ? recv(fd, buffer, size, MSG_DONTWAIT) : -1;

    pthread_mutex_lock(&lock);
    if (get_slot(h) == s)
        s->reported = 0;
    pthread_mutex_unlock(&lock);

    if (ready == 0 || (n < 0 && (errno == EAGAIN || errno == EINTR)))
        return 1;
    if (n <= 0)
        *closed = 1;
    else
        *sizeRead = (int)n;
    return 0;
}

/* Blocks until some handle of this process has data (operation 1, Read) or its peer has closed
 * (operation 0, Error), and sets *h to that handle. */
void WaitForIOReadiness(unsigned int *h, unsigned char *operation, int *bytesTransferred)
{
    for (;;) {
        struct pollfd fds[MAX_HANDLES];
        unsigned int handles[MAX_HANDLES];
        int count = 0;

        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_HANDLES; i++) {
            if (slots[i].used && !slots[i].reported && !slots[i].errorReported) {
                fds[count].fd = slots[i].fd;
                fds[count].events = POLLIN;
                fds[count].revents = 0;
                handles[count++] = (unsigned int)(i + 1);
            }
        }
        pthread_mutex_unlock(&lock);

        int ready = count > 0 ? poll(fds, count, 100) : usleep(100000);
        if (ready < 0 && errno == EINTR && count == 0) {
            /* Interrupted with no handle left (the runtime is stopping this thread): return,
             * reporting no handle, so the thread can leave the native call. */
            *h = 0;
            *operation = 0;
            *bytesTransferred = 0;
            return;
        }
        if (ready <= 0)
            continue;

        for (int i = 0; i < count; i++) {
            if (fds[i].revents == 0)
                continue;

            pthread_mutex_lock(&lock);
            Slot *s = get_slot(handles[i]);
            if (s == NULL || s->fd != fds[i].fd || s->reported || s->errorReported) {
                pthread_mutex_unlock(&lock);
                continue;
            }
            int available = 0;
            ioctl(s->fd, FIONREAD, &available);
            if (available > 0) {
                s->reported = 1;
                *operation = 1;
                *bytesTransferred = available;
            } else {
                s->errorReported = 1;
                *operation = 0;
                *bytesTransferred = 0;
            }
            *h = handles[i];
            pthread_mutex_unlock(&lock);
            return;
        }
    }
}
