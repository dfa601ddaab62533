/*
 * A stand-in for Windows's Audio Compression Manager (msacm32.dll), so that NAudio can open and
 * decode MP3 files under Mono: the program reads the channel count that NAudio takes from the MP3
 * frame header, then decodes the sound to write it as AIFF. Decoding is handed to Debian's
 * libmpg123. Only the functions called from opening an MP3 to disposing of it are here; the build
 * makes it into libMsacm32.so beside NAudio.dll when not on Windows.
 */
#include <stdint.h>
#include <stdlib.h>
#include <mpg123.h>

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

typedef struct
{
    uint32_t cbStruct;
    uint32_t fdwStatus;
    uintptr_t dwUser;
    uint8_t *pbSrc;
    uint32_t cbSrcLength;
    uint32_t cbSrcLengthUsed;
    uintptr_t dwSrcUser;
    uint8_t *pbDst;
    uint32_t cbDstLength;
    uint32_t cbDstLengthUsed;
    uintptr_t dwDstUser;
} ACMSTREAMHEADER;

/* What a stream handle points at: the byte rates of both formats, for acmStreamSize, and the
   MP3 decoder that the source frames are fed to. */
typedef struct
{
    uint32_t sourceBytesPerSec;
    uint32_t destBytesPerSec;
    mpg123_handle *decoder;
} STREAM;

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_INVALPARAM 11
#define WAVE_FORMAT_PCM 1
#define ACM_STREAMSIZEF_DESTINATION 1
#define ACM_STREAMCONVERTF_START 0x10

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
    opened->decoder = mpg123_new(NULL, NULL);
    mpg123_format_none(opened->decoder);
    mpg123_format(opened->decoder, dest->nSamplesPerSec, dest->nChannels == 1 ? MPG123_MONO : MPG123_STEREO,
                  MPG123_ENC_SIGNED_16);
    mpg123_open_feed(opened->decoder);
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

/* The buffers need no preparing: both are only read and written in acmStreamConvert. */
uint32_t acmStreamPrepareHeader(void *stream, ACMSTREAMHEADER *header, uint32_t flags)
{
    return MMSYSERR_NOERROR;
}

uint32_t acmStreamUnprepareHeader(void *stream, ACMSTREAMHEADER *header, uint32_t flags)
{
    return MMSYSERR_NOERROR;
}

/* Feeds the whole source buffer to the decoder and writes what it decodes into the destination. A
   new start, as after repositioning, forgets the frames fed before. */
uint32_t acmStreamConvert(void *stream, ACMSTREAMHEADER *header, uint32_t flags)
{
    STREAM *opened = stream;
    size_t decoded;
    int result;
    if (opened == NULL || header == NULL)
        return MMSYSERR_INVALPARAM;
    if (flags & ACM_STREAMCONVERTF_START)
        mpg123_open_feed(opened->decoder);
    header->cbDstLengthUsed = 0;
    result = mpg123_feed(opened->decoder, header->pbSrc, header->cbSrcLength);
    while ((result == MPG123_OK || result == MPG123_NEW_FORMAT) && header->cbDstLengthUsed < header->cbDstLength)
    {
        result = mpg123_read(opened->decoder, header->pbDst + header->cbDstLengthUsed,
                             header->cbDstLength - header->cbDstLengthUsed, &decoded);
        header->cbDstLengthUsed += decoded;
    }
    header->cbSrcLengthUsed = header->cbSrcLength;
    return result == MPG123_OK || result == MPG123_NEED_MORE ? MMSYSERR_NOERROR : MMSYSERR_ERROR;
}

uint32_t acmStreamClose(void *stream, uint32_t flags)
{
    if (stream != NULL)
        mpg123_delete(((STREAM *)stream)->decoder);
    free(stream);
    return MMSYSERR_NOERROR;
}
