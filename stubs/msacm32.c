/*
 * A stand-in for Windows's Audio Compression Manager (msacm32.dll), so that NAudio can open MP3
 * files under Mono, where the program only reads the channel count that NAudio takes from the
 * MP3 frame header. It converts nothing. Only the four functions called from opening an MP3 to
 * disposing of it are here; the build makes it into libMsacm32.so beside NAudio.dll when not on
 * Windows.
 */
#include <stdint.h>
#include <stdlib.h>

#pragma pack(push, 2)
typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

/* What a stream handle points at: the byte rates of both formats, for acmStreamSize. */
typedef struct
{
    uint32_t sourceBytesPerSec;
    uint32_t destBytesPerSec;
} STREAM;

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALPARAM 11
#define WAVE_FORMAT_PCM 1
#define ACM_STREAMSIZEF_DESTINATION 1

/* Suggests 16-bit PCM with the source's rate and channels. */
uint32_t acmFormatSuggest(void *driver, const WAVEFORMATEX *source, WAVEFORMATEX *dest,
                          uint32_t destSize, uint32_t flags)
{
    if (source == NULL || dest == NULL || destSize < sizeof(WAVEFORMATEX))
        return MMSYSERR_INVALPARAM;
    dest->wFormatTag = WAVE_FORMAT_PCM;
    dest->nChannels = source->nChannels;
    dest->nSamplesPerSec = source->nSamplesPerSec;
    dest->wBitsPerSample = 16;
    dest->nBlockAlign = (uint16_t)(dest->nChannels * 2);
    dest->nAvgBytesPerSec = dest->nSamplesPerSec * dest->nBlockAlign;
    dest->cbSize = 0;
    return MMSYSERR_NOERROR;
}

uint32_t acmStreamOpen(void **stream, void *driver, const WAVEFORMATEX *source,
                       const WAVEFORMATEX *dest, void *filter, uintptr_t callback,
                       uintptr_t instance, uint32_t flags)
{
    STREAM *opened;
    if (stream == NULL || source == NULL || dest == NULL)
        return MMSYSERR_INVALPARAM;
    opened = malloc(sizeof(STREAM));
    opened->sourceBytesPerSec = source->nAvgBytesPerSec ? source->nAvgBytesPerSec : 1;
    opened->destBytesPerSec = dest->nAvgBytesPerSec ? dest->nAvgBytesPerSec : 1;
    *stream = opened;
    return MMSYSERR_NOERROR;
}

/* Scales a size by the ratio of the two byte rates, rounding up. */
uint32_t acmStreamSize(void *stream, uint32_t inputSize, uint32_t *outputSize, uint32_t flags)
{
    const STREAM *opened = stream;
    uint64_t from, to;
    if (opened == NULL || outputSize == NULL)
        return MMSYSERR_INVALPARAM;
    from = (flags & ACM_STREAMSIZEF_DESTINATION) ? opened->destBytesPerSec : opened->sourceBytesPerSec;
    to = (flags & ACM_STREAMSIZEF_DESTINATION) ? opened->sourceBytesPerSec : opened->destBytesPerSec;
    *outputSize = (uint32_t)((inputSize * to + from - 1) / from);
    return MMSYSERR_NOERROR;
}

uint32_t acmStreamClose(void *stream, uint32_t flags)
{
    free(stream);
    return MMSYSERR_NOERROR;
}
