/* Stand-in for kernel32.dll: Win32 events on pthreads, and GlobalFree on the C heap. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef struct { pthread_mutex_t lock; pthread_cond_t changed; int manualReset, signaled; } Event;

void *CreateEventW(void *attributes, int manualReset, int initialState, const uint16_t *name)
{
    Event *e = malloc(sizeof *e);
    if (!e) return NULL;
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->changed, NULL);
    e->manualReset = manualReset; e->signaled = initialState;
    return e;
}

int SetEvent(void *handle)
{
    Event *e = handle;
    if (!e) return 0;
    pthread_mutex_lock(&e->lock);
    e->signaled = 1;
    pthread_cond_broadcast(&e->changed);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

/* WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102, WAIT_FAILED = 0xFFFFFFFF; INFINITE = 0xFFFFFFFF. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    Event *e = handle;
    if (!e) return 0xFFFFFFFFu;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    uint32_t result = 0;
    pthread_mutex_lock(&e->lock);
    while (!e->signaled)
    {
        if (milliseconds == 0xFFFFFFFFu) pthread_cond_wait(&e->changed, &e->lock);
        else if (pthread_cond_timedwait(&e->changed, &e->lock, &until) == ETIMEDOUT) { result = 0x102; break; }
    }
    if (result == 0 && !e->manualReset) e->signaled = 0;
    pthread_mutex_unlock(&e->lock);
    return result;
}

int CloseHandle(void *handle)
{
    Event *e = handle;
    if (!e) return 0;
    pthread_cond_destroy(&e->changed);
    pthread_mutex_destroy(&e->lock);
    free(e);
    return 1;
}

void *GlobalFree(void *memory)
{
    free(memory);
    return NULL;
}
