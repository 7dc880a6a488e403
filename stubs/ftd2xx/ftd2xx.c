/*
 * Stand-in for the FTDI D2XX driver (libftd2xx.so), for machines without the driver, the boards
 * and the radio chip. It is not the driver: it exports only the calls that FTD2XXNative declares
 * and plays two FT2232 boards with a TDA5230 chip behind each.
 *
 * Board 0, "TDA5230 USB Module", is driven directly: port A takes MPSSE commands that reach the
 * chip, and port B gets one byte for each chip interrupt. Board 1, "DAS JTAG over USB Uwlink",
 * has a module on port B that takes framed commands and answers them a few milliseconds later.
 *
 * Received telegrams: each line appended to the file that TDA5230_AIR names, while a board is
 * open, is one telegram of up to 16 bytes in hex. FTD2XX_TRACE set prints each FT_Write to
 * standard error.
 *
 * Build: gcc -shared -fPIC -o libftd2xx.so ftd2xx.c -lpthread -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint32_t FT_STATUS;
typedef void *FT_HANDLE;

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3,
       FT_INVALID_PARAMETER = 6 };

#define BOARDS 2
#define CHANNELS (BOARDS * 2)
#define QUEUE 4096

struct chip {
    uint8_t regs[256];
    uint8_t fifo[256];
    int fifo_len;
    uint8_t pending[8]; /* bytes that the next clock-in of port A returns */
    int pending_len;
};

struct channel {
    uintptr_t handle;   /* 0 while closed */
    uint8_t rx[QUEUE];
    int rx_len;
    void *event;
    uint32_t event_mask;
    uint8_t bit_mode, latency, word_length, stop_bits, parity;
    uint16_t flow, divisor;
    uint32_t baud, read_timeout, write_timeout;
    uint8_t pins_low[2], pins_high[2];
};

static const char *serials[BOARDS] = { "TDA00001", "UWL00001" };
static const char *descriptions[BOARDS] = { "TDA5230 USB Module", "DAS JTAG over USB Uwlink" };
static const int uwlink[BOARDS] = { 0, 1 };

static struct chip chips[BOARDS];
static struct channel channels[CHANNELS]; /* board * 2 + port */
static uintptr_t opens;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int watching;
static long air_offset; /* how much of the TDA5230_AIR file is heard */

/* ---- the chip ---- */

static void chip_reset(struct chip *c)
{
    memset(c, 0, sizeof *c);
}

static int chip_read_register(struct chip *c, uint8_t address)
{
    int value = c->regs[address];
    if (address == 0x04)
        c->regs[0x04] = 0;
    return value;
}

/* Takes count bytes out of the FIFO into out, zero past its end, and returns how many it had. */
static int chip_read_fifo(struct chip *c, uint8_t *out, int count)
{
    int n = c->fifo_len < count ? c->fifo_len : count;
    memset(out, 0, count);
    memcpy(out, c->fifo, n);
    memmove(c->fifo, c->fifo + n, c->fifo_len - n);
    c->fifo_len -= n;
    return n;
}

/* ---- delivery to a port, with the event set the way Mono needs it ---- */

/* The handle is a Mono wait handle; a thread attached to Mono sets it through corlib. */
static void set_event(void *event)
{
    void *(*get_root_domain)(void) = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *(*thread_attach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    void (*thread_detach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    void *(*get_corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*runtime_invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    if (!get_root_domain || !thread_attach || !thread_detach || !get_corlib || !class_from_name
        || !method_from_name || !runtime_invoke)
        return;

    void *thread = thread_attach(get_root_domain());
    void *klass = class_from_name(get_corlib(), "System.Threading", "NativeEventCalls");
    void *method = klass ? method_from_name(klass, "SetEvent_internal", 1) : NULL;
    if (method) {
        void *args[1] = { &event };
        runtime_invoke(method, NULL, args, NULL);
    }
    thread_detach(thread);
}

struct delivery {
    int channel;
    uintptr_t handle;
    useconds_t delay;
    int length;
    uint8_t bytes[32];
};

/* Runs on a thread of its own that ends after the call, so that Mono's attach does not last. */
static void *deliver_thread(void *arg)
{
    struct delivery *d = arg;
    struct channel *ch = &channels[d->channel];
    void *event = NULL;

    usleep(d->delay);
    pthread_mutex_lock(&lock);
    if (ch->handle == d->handle && ch->rx_len + d->length <= QUEUE) {
        memcpy(ch->rx + ch->rx_len, d->bytes, d->length);
        ch->rx_len += d->length;
        if (ch->event_mask & 1)
            event = ch->event;
    }
    pthread_mutex_unlock(&lock);
    if (event)
        set_event(event);
    free(d);
    return NULL;
}

/* Queues bytes on a port as its UART delivers them: a short pause, then the time on the wire. */
static void deliver(int channel, const uint8_t *bytes, int length)
{
    struct channel *ch = &channels[channel];
    struct delivery *d = calloc(1, sizeof *d);
    uint32_t bits = 1 + ch->word_length + (ch->stop_bits == 2 ? 2 : 1) + (ch->parity ? 1 : 0);
    pthread_t thread;

    d->channel = channel;
    d->handle = ch->handle;
    d->delay = 10000 + (useconds_t)((uint64_t)length * bits * 1000000 / ch->baud);
    d->length = length;
    memcpy(d->bytes, bytes, length);
    if (pthread_create(&thread, NULL, deliver_thread, d) == 0)
        pthread_detach(thread);
    else
        free(d);
}

/* ---- what the boards do with the bytes written to them ---- */

static void mpsse_write(int board, const uint8_t *b, int n)
{
    struct chip *c = &chips[board];
    struct channel *ch = &channels[board * 2];
    int i = 0;

    while (i < n) {
        int length = i + 2 < n ? (b[i + 1] | b[i + 2] << 8) + 1 : 0;
        switch (b[i]) {
        case 0x80:
        case 0x82:
            if (i + 2 >= n)
                return;
            memcpy(b[i] == 0x80 ? ch->pins_low : ch->pins_high, b + i + 1, 2);
            if (b[i] == 0x80 && (b[i + 2] & 0x10) && !(b[i + 1] & 0x10))
                chip_reset(c);
            i += 3;
            break;
        case 0x86:
            if (i + 2 >= n)
                return;
            ch->divisor = b[i + 1] | b[i + 2] << 8;
            i += 3;
            break;
        case 0x11: {
            const uint8_t *out = b + i + 3;
            if (i + 3 + length > n)
                return;
            c->pending_len = 0;
            if (out[0] == 0x02 && length >= 3) {
                c->regs[out[1]] = out[2];
            } else if (out[0] == 0x03 && length >= 2) {
                c->pending[0] = chip_read_register(c, out[1]);
                c->pending_len = 1;
            } else if (out[0] == 0x04) {
                c->pending[4] = chip_read_fifo(c, c->pending, 4);
                c->pending_len = 5;
            }
            i += 3 + length;
            break;
        }
        case 0x20:
            if (i + 2 >= n)
                return;
            for (int k = 0; k < length && ch->rx_len < QUEUE; k++)
                ch->rx[ch->rx_len++] = k < c->pending_len ? c->pending[k] : 0;
            c->pending_len = 0;
            i += 3;
            break;
        default:
            i++;
            break;
        }
    }
}

static void uwlink_write(int board, const uint8_t *b, int n)
{
    struct chip *c = &chips[board];
    int i = 0;

    while (i < n) {
        uint8_t answer[8] = { b[i], 0x01, 0x00 };
        int length = 3;
        switch (b[i]) {
        case 0xD1:
            if (i + 1 >= n)
                return;
            answer[2] = chip_read_register(c, b[i + 1]);
            i += 2;
            break;
        case 0xD2:
            if (i + 2 >= n)
                return;
            c->regs[b[i + 1]] = b[i + 2];
            i += 3;
            break;
        case 0xD3:
            chip_reset(c);
            i += 1;
            break;
        case 0xD4:
            answer[1] = 0x05;
            answer[6] = chip_read_fifo(c, answer + 2, 4);
            length = 7;
            i += 1;
            break;
        case 0xD6:
            if (i + 1 >= n || i + 2 + b[i + 1] * 2 > n)
                return;
            for (int k = 0; k < b[i + 1]; k++)
                c->regs[b[i + 2 + k * 2]] = b[i + 3 + k * 2];
            i += 2 + b[i + 1] * 2;
            break;
        default:
            i++;
            continue;
        }
        deliver(board * 2 + 1, answer, length);
    }
}

/* ---- telegrams over the air ---- */

static void receive_telegram(const char *line)
{
    uint8_t telegram[16];
    unsigned int value;
    int length = 0, used;

    while (length < 16 && sscanf(line, " %2x%n", &value, &used) == 1) {
        telegram[length++] = (uint8_t)value;
        line += used;
    }
    if (length == 0)
        return;

    for (int board = 0; board < BOARDS; board++) {
        struct chip *c = &chips[board];
        if (!channels[board * 2].handle && !channels[board * 2 + 1].handle)
            continue;
        if (c->fifo_len + length <= (int)sizeof c->fifo) {
            memcpy(c->fifo + c->fifo_len, telegram, length);
            c->fifo_len += length;
        }
        c->regs[0x04] |= 0x01;
        if (uwlink[board]) {
            uint8_t frame[20] = { 0xD5, 18 };
            frame[2] = chip_read_register(c, 0x04);
            frame[3] = chip_read_fifo(c, frame + 4, 16);
            deliver(board * 2 + 1, frame, sizeof frame);
        } else {
            uint8_t signal = 0x01;
            deliver(board * 2 + 1, &signal, 1);
        }
    }
}

/* Never attached to Mono: it only polls the file and hands lines on. */
static void *watch_air(void *arg)
{
    (void)arg;
    for (;;) {
        const char *path = getenv("TDA5230_AIR");
        struct stat st;
        usleep(20000);
        pthread_mutex_lock(&lock);
        if (path && stat(path, &st) == 0) {
            if (st.st_size < air_offset)
                air_offset = 0;
            if (st.st_size > air_offset) {
                FILE *f = fopen(path, "r");
                char line[256];
                if (f && fseek(f, air_offset, SEEK_SET) == 0) {
                    while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
                        air_offset += (long)strlen(line);
                        receive_telegram(line);
                    }
                }
                if (f)
                    fclose(f);
            }
        } else {
            air_offset = 0;
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

/* ---- the driver calls ---- */

static struct channel *find(FT_HANDLE handle)
{
    for (int i = 0; i < CHANNELS; i++)
        if (channels[i].handle && channels[i].handle == (uintptr_t)handle)
            return &channels[i];
    return NULL;
}

FT_STATUS FT_CreateDeviceInfoList(uint32_t *count)
{
    *count = CHANNELS;
    return FT_OK;
}

FT_STATUS FT_GetDeviceInfoDetail(uint32_t index, uint32_t *flags, uint32_t *type, uint32_t *id,
                                 uint32_t *location, char *serial, char *description, FT_HANDLE *handle)
{
    if (index >= CHANNELS)
        return FT_DEVICE_NOT_FOUND;
    pthread_mutex_lock(&lock);
    int board = index / 2;
    char port = 'A' + index % 2;
    *flags = channels[index].handle ? 1 : 0;
    *type = 4; /* FT_DEVICE_2232C */
    *id = 0x0403u << 16 | 0x6010;
    *location = 0x211 + board * 0x10 + index % 2;
    snprintf(serial, 16, "%s%c", serials[board], port);
    snprintf(description, 64, "%s %c", descriptions[board], port);
    *handle = (FT_HANDLE)channels[index].handle;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

FT_STATUS FT_OpenEx(const char *arg, uint32_t flags, FT_HANDLE *handle)
{
    FT_STATUS status = FT_DEVICE_NOT_FOUND;
    pthread_t thread;

    if (flags != 1)
        return FT_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < CHANNELS; i++) {
        char serial[16];
        snprintf(serial, sizeof serial, "%s%c", serials[i / 2], 'A' + i % 2);
        if (strcmp(arg, serial) != 0)
            continue;
        if (channels[i].handle) {
            status = FT_DEVICE_NOT_OPENED;
            break;
        }
        int any_open = 0;
        for (int k = 0; k < CHANNELS; k++)
            any_open |= channels[k].handle != 0;
        if (!any_open) { /* only lines appended from now on are heard */
            struct stat st;
            const char *path = getenv("TDA5230_AIR");
            air_offset = path && stat(path, &st) == 0 ? (long)st.st_size : 0;
        }
        memset(&channels[i], 0, sizeof channels[i]);
        channels[i].handle = ++opens * CHANNELS + i; /* a new value for every open */
        channels[i].baud = 9600;
        channels[i].word_length = 8;
        *handle = (FT_HANDLE)channels[i].handle;
        status = FT_OK;
        if (!watching && pthread_create(&thread, NULL, watch_air, NULL) == 0) {
            pthread_detach(thread);
            watching = 1;
        }
        break;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

/* Runs body on the open channel ch of handle, under the lock, or answers FT_INVALID_HANDLE. */
#define WITH_CHANNEL(handle, body)                    \
    do {                                              \
        pthread_mutex_lock(&lock);                    \
        struct channel *ch = find(handle);            \
        if (ch) { body; }                             \
        pthread_mutex_unlock(&lock);                  \
        return ch ? FT_OK : FT_INVALID_HANDLE;        \
    } while (0)

FT_STATUS FT_Close(FT_HANDLE handle)
{
    WITH_CHANNEL(handle, ch->handle = 0; ch->rx_len = 0; ch->event = NULL; ch->event_mask = 0);
}

FT_STATUS FT_ResetDevice(FT_HANDLE handle)
{
    WITH_CHANNEL(handle, );
}

FT_STATUS FT_Purge(FT_HANDLE handle, uint32_t mask)
{
    WITH_CHANNEL(handle, if (mask & 1) ch->rx_len = 0);
}

FT_STATUS FT_SetBitMode(FT_HANDLE handle, uint8_t mask, uint8_t mode)
{
    (void)mask;
    WITH_CHANNEL(handle, ch->bit_mode = mode);
}

FT_STATUS FT_SetBaudRate(FT_HANDLE handle, uint32_t baud)
{
    if (baud == 0)
        return 7; /* FT_INVALID_BAUD_RATE */
    WITH_CHANNEL(handle, ch->baud = baud);
}

FT_STATUS FT_SetDataCharacteristics(FT_HANDLE handle, uint8_t word_length, uint8_t stop_bits, uint8_t parity)
{
    WITH_CHANNEL(handle, ch->word_length = word_length; ch->stop_bits = stop_bits; ch->parity = parity);
}

FT_STATUS FT_SetFlowControl(FT_HANDLE handle, uint16_t flow, uint8_t xon, uint8_t xoff)
{
    (void)xon;
    (void)xoff;
    WITH_CHANNEL(handle, ch->flow = flow);
}

FT_STATUS FT_SetLatencyTimer(FT_HANDLE handle, uint8_t latency)
{
    WITH_CHANNEL(handle, ch->latency = latency);
}

FT_STATUS FT_SetTimeouts(FT_HANDLE handle, uint32_t read_timeout, uint32_t write_timeout)
{
    WITH_CHANNEL(handle, ch->read_timeout = read_timeout; ch->write_timeout = write_timeout);
}

FT_STATUS FT_SetEventNotification(FT_HANDLE handle, uint32_t mask, void *event)
{
    WITH_CHANNEL(handle, ch->event_mask = mask; ch->event = event);
}

FT_STATUS FT_GetStatus(FT_HANDLE handle, uint32_t *rx, uint32_t *tx, uint32_t *events)
{
    WITH_CHANNEL(handle, *rx = ch->rx_len; *tx = 0; *events = 0);
}

/* Waits, as the driver does, until count bytes are queued or the read timeout (in ms) runs out. */
FT_STATUS FT_Read(FT_HANDLE handle, uint8_t *buffer, uint32_t count, uint32_t *read)
{
    for (uint32_t waited = 0;; waited++) {
        pthread_mutex_lock(&lock);
        struct channel *ch = find(handle);
        int ready = !ch || (uint32_t)ch->rx_len >= count || waited >= ch->read_timeout;
        pthread_mutex_unlock(&lock);
        if (ready)
            break;
        usleep(1000);
    }
    WITH_CHANNEL(handle,
        uint32_t n = (uint32_t)ch->rx_len < count ? (uint32_t)ch->rx_len : count;
        memcpy(buffer, ch->rx, n);
        memmove(ch->rx, ch->rx + n, ch->rx_len - n);
        ch->rx_len -= n;
        *read = n);
}

FT_STATUS FT_Write(FT_HANDLE handle, const uint8_t *buffer, uint32_t count, uint32_t *written)
{
    WITH_CHANNEL(handle,
        int index = (int)(ch - channels);
        if (getenv("FTD2XX_TRACE")) {
            fprintf(stderr, "%c:", 'A' + index % 2);
            for (uint32_t k = 0; k < count; k++)
                fprintf(stderr, " %02X", buffer[k]);
            fprintf(stderr, "\n");
        }
        if (index % 2 == 0 && !uwlink[index / 2] && ch->bit_mode == 0x02)
            mpsse_write(index / 2, buffer, (int)count);
        else if (index % 2 == 1 && uwlink[index / 2])
            uwlink_write(index / 2, buffer, (int)count);
        *written = count);
}
