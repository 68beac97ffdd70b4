/* Stand-in for the sound device: winmm's waveOut functions that WaveOutput calls, built as libwinmm.so,
   which Mono loads for "winmm.dll". No sound is made: a thread takes the queued buffers in order, in real
   time at the opened format's byte rate, and marks each done. Where MOVIESEED_WAVE_DUMP names a file,
   each played buffer's bytes are appended to it. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#pragma pack(push, 1)
typedef struct { uint16_t tag, channels; uint32_t rate, byte_rate; uint16_t align, bits, size; } WAVEFORMATEX;
typedef struct { uint32_t type, bytes, extra; } MMTIME;
#pragma pack(pop)
typedef struct WAVEHDR { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct WAVEHDR *next; uintptr_t reserved; } WAVEHDR;
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, TIME_BYTES = 4 };

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEHDR *queue[256];
    int head, count, paused, closing;
    double byte_rate, into; /* seconds played of the head buffer */
    uint64_t played;        /* bytes of finished buffers since the last reset */
} Device;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void *play(void *arg) {
    Device *d = arg;
    double last = now();
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        double t = now(), step = t - last;
        last = t;
        if (d->count == 0 || d->paused) {
            struct timespec until; clock_gettime(CLOCK_REALTIME, &until);
            until.tv_nsec += 5000000; if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
            pthread_cond_timedwait(&d->wake, &d->lock, &until);
            last = now();
            continue;
        }
        WAVEHDR *h = d->queue[d->head];
        d->into += step;
        if (d->into * d->byte_rate >= h->length) {
            d->into -= h->length / d->byte_rate;
            const char *dump = getenv("MOVIESEED_WAVE_DUMP");
            FILE *f = dump && *dump ? fopen(dump, "ab") : NULL;
            if (f) { fwrite(h->data, 1, h->length, f); fclose(f); }
            d->played += h->length;
            h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
            d->head = (d->head + 1) % 256;
            if (--d->count == 0) d->into = 0;
            continue;
        }
        pthread_mutex_unlock(&d->lock);
        struct timespec pause = { 0, 2000000 };
        nanosleep(&pause, NULL);
        pthread_mutex_lock(&d->lock);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

uint32_t waveOutOpen(Device **out, uint32_t id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    (void)id; (void)callback; (void)instance; (void)flags;
    if (format->tag != 1 || format->byte_rate == 0) return 32; /* WAVERR_BADFORMAT */
    Device *d = calloc(1, sizeof *d);
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->byte_rate = format->byte_rate;
    pthread_create(&d->thread, NULL, play, d);
    *out = d;
    return 0;
}

uint32_t waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size) { (void)d; (void)size; h->flags |= WHDR_PREPARED; return 0; }
uint32_t waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size) {
    (void)size;
    pthread_mutex_lock(&d->lock);
    int busy = (h->flags & WHDR_INQUEUE) != 0;
    if (!busy) h->flags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return busy ? 33 : 0; /* WAVERR_STILLPLAYING */
}

uint32_t waveOutWrite(Device *d, WAVEHDR *h, uint32_t size) {
    (void)size;
    pthread_mutex_lock(&d->lock);
    if (d->count == 256) { pthread_mutex_unlock(&d->lock); return 1; }
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[(d->head + d->count++) % 256] = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static uint32_t set_paused(Device *d, int paused) {
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}
uint32_t waveOutPause(Device *d) { return set_paused(d, 1); }
uint32_t waveOutRestart(Device *d) { return set_paused(d, 0); }

uint32_t waveOutReset(Device *d) {
    pthread_mutex_lock(&d->lock);
    for (; d->count > 0; d->count--, d->head = (d->head + 1) % 256)
        d->queue[d->head]->flags = (d->queue[d->head]->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->played = 0;
    d->into = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveOutGetPosition(Device *d, MMTIME *time, uint32_t size) {
    (void)size;
    pthread_mutex_lock(&d->lock);
    double bytes = d->played + (d->count ? d->into * d->byte_rate : 0);
    pthread_mutex_unlock(&d->lock);
    time->type = TIME_BYTES;
    time->bytes = (uint32_t)bytes;
    return 0;
}

uint32_t waveOutClose(Device *d) {
    pthread_mutex_lock(&d->lock);
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return 0;
}
