// Stand-in for a machine's audio devices, as NAudio reaches them through Windows' audio libraries
// dsound.dll and winmm.dll (it is built once and loaded under both names): the DirectSound device
// list (the primary driver, without a GUID, then the devices below) and the waveOut functions of
// WaveOutEvent. waveOut device N is the device listed N+1, and -1 (the mapper) the primary driver.
// A device plays a written buffer at once: it marks it done and counts its bytes; on close it prints
// the device number, the format and the bytes it was given, to standard output or, when AUDIO_LOG
// names a file, at that file's end.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;

static const struct { Guid guid; const char *description, *module; } s_devices[] = {
    {{0x3e4a7b10, 0x5c21, 0x4d8e, {0x9a, 0x10, 0x2b, 0x6f, 0x01, 0xc3, 0x7d, 0x01}}, "Speakers (High Definition Audio Device)", "{0.0.0.00000000}.{3e4a7b10-5c21-4d8e-9a10-2b6f01c37d01}"},
    {{0x3e4a7b10, 0x5c21, 0x4d8e, {0x9a, 0x10, 0x2b, 0x6f, 0x01, 0xc3, 0x7d, 0x02}}, "Headphones (High Definition Audio Device)", "{0.0.0.00000000}.{3e4a7b10-5c21-4d8e-9a10-2b6f01c37d02}"},
    {{0x8f2d6c44, 0x1b07, 0x4e59, {0xb3, 0x2a, 0x70, 0x94, 0xe5, 0x1d, 0x60, 0x03}}, "Line Out (USB Audio CODEC)", "{0.0.0.00000000}.{8f2d6c44-1b07-4e59-b32a-7094e51d6003}"},
};
#define DEVICES (int)(sizeof s_devices / sizeof s_devices[0])

int DirectSoundEnumerateA(int (*callback)(const Guid *, const char *, const char *, void *), void *context)
{
    if (callback(NULL, "Primary Sound Driver", "", context))
        for (int i = 0; i < DEVICES && callback(&s_devices[i].guid, s_devices[i].description, s_devices[i].module, context); i++)
            ;
    return 0;
}

// WAVEFORMATEX, WAVEHDR and MMTIME as winmm takes them.
typedef struct __attribute__((packed)) { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t blockAlign, bits; } Format;
typedef struct { void *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } Header;
typedef struct { uint32_t type, bytes; } Time;
enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10, INVALHANDLE = 5, BADDEVICEID = 2, NOMEM = 7, UNPREPARED = 34, TIME_BYTES = 4 };

// Open devices; a handle is a slot's address, and stays one after the close.
typedef struct { int open, device; Format format; uint64_t bytes; } WaveOut;
static WaveOut s_open[16];
#define OPEN(h) if (!(h) || !(h)->open) return INVALHANDLE

int waveOutOpen(void **handle, uintptr_t device, const Format *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if ((int)device < -1 || (int)device >= DEVICES)
        return BADDEVICEID;
    for (int i = 0; i < 16; i++)
        if (!s_open[i].open)
        {
            s_open[i].open = 1, s_open[i].device = (int)device, s_open[i].format = *format, s_open[i].bytes = 0;
            *handle = &s_open[i];
            return 0;
        }
    return NOMEM;
}

int waveOutPrepareHeader(WaveOut *h, Header *header, uint32_t size) { OPEN(h); header->flags |= PREPARED; return 0; }
int waveOutUnprepareHeader(WaveOut *h, Header *header, uint32_t size) { OPEN(h); header->flags &= ~PREPARED; return 0; }

int waveOutWrite(WaveOut *h, Header *header, uint32_t size)
{
    OPEN(h);
    if (!(header->flags & PREPARED))
        return UNPREPARED;
    h->bytes += header->length;
    header->flags = (header->flags & ~INQUEUE) | DONE;
    return 0;
}

int waveOutGetPosition(WaveOut *h, Time *time, uint32_t size) { OPEN(h); time->type = TIME_BYTES, time->bytes = (uint32_t)h->bytes; return 0; }
int waveOutReset(WaveOut *h) { OPEN(h); return 0; }

int waveOutClose(WaveOut *h)
{
    OPEN(h);
    const char *name = getenv("AUDIO_LOG");
    FILE *out = name ? fopen(name, "a") : stdout;
    if (out)
    {
        fprintf(out, "waveOut device %d (%s): format %u, channels %u, %u Hz, %u bits, %llu bytes\n", h->device,
                h->device < 0 ? "Primary Sound Driver" : s_devices[h->device].description, h->format.tag,
                h->format.channels, h->format.rate, h->format.bits, (unsigned long long)h->bytes);
        out == stdout ? fflush(out) : fclose(out);
    }
    h->open = 0;
    return 0;
}
