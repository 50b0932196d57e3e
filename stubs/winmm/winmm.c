/*
 * STAND-IN for Windows' winmm.dll (wave-out sound) - for running MxScout under Mono on Linux.
 * Not the real thing: no sound is made. It implements only the six calls src/Core/WaveOutSink.cs
 * makes (waveOutOpen, waveOutPrepareHeader, waveOutUnprepareHeader, waveOutWrite, waveOutReset,
 * waveOutClose), with CALLBACK_NULL (no callback, no event: the program polls WHDR_DONE).
 *
 * - "Plays" PCM in real time: a thread marks each written buffer WHDR_DONE once its play time
 *   (bytes / nAvgBytesPerSec) has passed, buffers back to back as a sound card would.
 * - The samples of every buffer that played to its end are appended to the WAV file named by
 *   MXSCOUT_WAVE_OUT (none written when unset). The file is started afresh at the first open in
 *   a process and appended to by later opens of the same format; its header is fixed up after
 *   every buffer, so it is valid at any moment. Buffers dropped by waveOutReset are not written;
 *   silence between buffers (underruns) is not written either.
 *
 * Build: gcc -shared -fPIC -o stubs/lib/libwinmm.so stubs/winmm/winmm.c -lpthread
 * Mono finds it for [DllImport("winmm.dll")] when stubs/lib is on LD_LIBRARY_PATH.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define MMSYSERR_INVALFLAG   10
#define MMSYSERR_INVALPARAM  11
#define WAVERR_BADFORMAT     32
#define WAVERR_STILLPLAYING  33
#define WAVERR_UNPREPARED    34

#define WHDR_DONE     0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE  0x10

#define WAVE_FORMAT_QUERY 0x0001
#define CALLBACK_TYPEMASK 0x00070000

typedef struct {              /* same layout as Windows' (and the C# struct, Sequential) */
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;   /* used here as the queue link, as the driver may */
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    WAVEFORMATEX fmt;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
    int stop;
    WAVEHDR *head, *tail;     /* queued buffers, head playing */
    struct timespec head_end; /* when the head buffer has played */
    int head_started;
    struct timespec last_end; /* end of the last buffer played, for back-to-back timing */
} Device;

/* ---- the WAV file (one per process, shared by all open devices) ---- */
static pthread_mutex_t file_mu = PTHREAD_MUTEX_INITIALIZER;
static FILE *wav;
static WAVEFORMATEX wav_fmt;
static uint32_t wav_data;      /* bytes of sample data in the file */
static int wav_started;        /* the file was created in this process */

static void put16(unsigned char *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }
static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static void wav_header(void)
{
    unsigned char h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + wav_data); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); put16(h + 20, wav_fmt.wFormatTag); put16(h + 22, wav_fmt.nChannels);
    put32(h + 24, wav_fmt.nSamplesPerSec); put32(h + 28, wav_fmt.nAvgBytesPerSec);
    put16(h + 32, wav_fmt.nBlockAlign); put16(h + 34, wav_fmt.wBitsPerSample);
    memcpy(h + 36, "data", 4); put32(h + 40, wav_data);
    fseek(wav, 0, SEEK_SET);
    fwrite(h, 1, 44, wav);
    fseek(wav, 0, SEEK_END);
    fflush(wav);
}

/* Called at open: starts the file at the first open, or anew when the format changes. */
static void wav_open(const WAVEFORMATEX *f)
{
    const char *path = getenv("MXSCOUT_WAVE_OUT");
    if (!path || !*path) return;
    pthread_mutex_lock(&file_mu);
    int same = wav_started && memcmp(&wav_fmt, f, 16) == 0;
    if (!same) {
        if (wav) fclose(wav);
        wav = fopen(path, "w+b");
        wav_fmt = *f;
        wav_data = 0;
        wav_started = 1;
        if (wav) wav_header();
        else fprintf(stderr, "winmm stand-in: cannot write %s: %s\n", path, strerror(errno));
    }
    pthread_mutex_unlock(&file_mu);
}

static void wav_append(const char *data, uint32_t n)
{
    pthread_mutex_lock(&file_mu);
    if (wav && n) {
        fwrite(data, 1, n, wav);
        wav_data += n;
        wav_header();
    }
    pthread_mutex_unlock(&file_mu);
}

/* ---- timing ---- */
static void add_ms(struct timespec *t, double ms)
{
    long long ns = t->tv_nsec + (long long)(ms * 1e6);
    t->tv_sec += ns / 1000000000LL;
    t->tv_nsec = ns % 1000000000LL;
}
static int before(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

static void mark_done(WAVEHDR *h)
{
    /* the program reads dwFlags from another thread without a lock */
    __atomic_and_fetch(&h->dwFlags, ~(uint32_t)WHDR_INQUEUE, __ATOMIC_SEQ_CST);
    __atomic_or_fetch(&h->dwFlags, (uint32_t)WHDR_DONE, __ATOMIC_SEQ_CST);
}

/* The "sound card": plays the head buffer for its length, then marks it done. */
static void *player(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->mu);
    while (!d->stop) {
        if (!d->head) { pthread_cond_wait(&d->cv, &d->mu); continue; }
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (!d->head_started) {
            /* back to back with the previous buffer, or from now after an underrun */
            d->head_end = before(&now, &d->last_end) ? d->last_end : now;
            add_ms(&d->head_end, d->head->dwBufferLength * 1000.0 / d->fmt.nAvgBytesPerSec);
            d->head_started = 1;
        }
        if (before(&now, &d->head_end)) {
            pthread_cond_timedwait(&d->cv, &d->mu, &d->head_end);
            continue;
        }
        WAVEHDR *h = d->head;
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        d->head_started = 0;
        d->last_end = d->head_end;
        wav_append(h->lpData, h->dwBufferLength);
        mark_done(h);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

/* ---- the API ---- */
int waveOutOpen(Device **phwo, uint32_t dev, const WAVEFORMATEX *f,
                uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    (void)dev; (void)cb; (void)inst;
    if (!f) return MMSYSERR_INVALPARAM;
    if (f->wFormatTag != 1 || f->nChannels < 1 || f->nAvgBytesPerSec == 0 || f->nBlockAlign == 0)
        return WAVERR_BADFORMAT;
    if (flags & CALLBACK_TYPEMASK) return MMSYSERR_INVALFLAG; /* only CALLBACK_NULL here */
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!phwo) return MMSYSERR_INVALPARAM;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    memcpy(&d->fmt, f, 16);
    d->fmt.cbSize = 0;
    pthread_mutex_init(&d->mu, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    wav_open(&d->fmt);
    if (pthread_create(&d->thread, NULL, player, d) != 0) { free(d); return MMSYSERR_NOMEM; }
    *phwo = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR) || !h->lpData) return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (__atomic_load_n(&h->dwFlags, __ATOMIC_SEQ_CST) & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    __atomic_and_fetch(&h->dwFlags, ~(uint32_t)WHDR_PREPARED, __ATOMIC_SEQ_CST);
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->mu);
    h->dwFlags = (h->dwFlags & ~(uint32_t)WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

int waveOutReset(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    /* stop at once: every queued buffer goes back to the program, marked done, unplayed */
    for (WAVEHDR *h = d->head, *n; h; h = n) { n = h->lpNext; mark_done(h); }
    d->head = d->tail = NULL;
    d->head_started = 0;
    clock_gettime(CLOCK_MONOTONIC, &d->last_end);
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    if (d->head) { pthread_mutex_unlock(&d->mu); return WAVERR_STILLPLAYING; }
    d->stop = 1;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    pthread_mutex_destroy(&d->mu);
    pthread_cond_destroy(&d->cv);
    free(d);
    return MMSYSERR_NOERROR;
}
