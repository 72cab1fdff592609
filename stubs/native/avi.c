/* Stand-in for Video for Windows (avifil32.dll, msvfw32.dll) and the user32 SetRect / gdi32 BitBlt calls of the
   screen capture: AVI files are written through FFmpeg's libavformat, as uncompressed 24-bit DIB frames; BitBlt
   copies with cairo, which Mono's device contexts draw with. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <cairo.h>
#include <libavformat/avformat.h>

#define FOURCC(a, b, c, d) ((uint32_t)(a) | (uint32_t)(b) << 8 | (uint32_t)(c) << 16 | (uint32_t)(d) << 24)
#define AVIERR(n) ((int)(0x80044000u + (n)))  /* MAKE_AVIERR: 102 bad format, 110 file write, 111 file open, 113 no compressor */

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct
{
    uint32_t fccType, fccHandler, dwFlags, dwCaps;
    uint16_t wPriority, wLanguage;
    uint32_t dwScale, dwRate, dwStart, dwLength, dwInitialFrames, dwSuggestedBufferSize, dwQuality, dwSampleSize;
    RECT rcFrame;
    uint32_t dwEditCount, dwFormatChangeCount;
    char szName[64];
} AVISTREAMINFOA;
typedef struct { uint32_t fccType, fccHandler; } AVICOMPRESSOPTIONS;  /* leading fields: the ones read here */
typedef struct
{
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage;
} BITMAPINFOHEADER;

typedef struct { int refs, header; AVFormatContext *ctx; } AviFile;
/* A compressed stream made by AVIMakeCompressedStream wraps its source (uncompressed: same AVStream). */
typedef struct AviStream { int refs; AviFile *file; struct AviStream *source; AVStream *st; AVRational rate; } AviStream;

uint32_t VideoForWindowsVersion(void)
{
    return 0x010A0000;
}

void AVIFileInit(void)
{
}

void AVIFileExit(void)
{
}

/* Files are opened to be written: the capture creates them. */
int AVIFileOpenA(AviFile **ppfile, const char *name, uint32_t mode, void *handler)
{
    AviFile *f = calloc(1, sizeof *f);
    *ppfile = NULL;
    if (avformat_alloc_output_context2(&f->ctx, NULL, "avi", name) < 0 || avio_open(&f->ctx->pb, name, AVIO_FLAG_WRITE) < 0)
    {
        avformat_free_context(f->ctx);
        free(f);
        return AVIERR(111);
    }
    f->refs = 1;
    *ppfile = f;
    return 0;
}

static uint32_t FileRelease(AviFile *f)
{
    if (--f->refs)
        return f->refs;
    if (f->header)
        av_write_trailer(f->ctx);
    avio_closep(&f->ctx->pb);
    avformat_free_context(f->ctx);
    free(f);
    return 0;
}

uint32_t AVIFileRelease(AviFile *f)
{
    return FileRelease(f);
}

int AVIFileCreateStreamA(AviFile *f, AviStream **pps, AVISTREAMINFOA *info)
{
    AviStream *s = calloc(1, sizeof *s);
    s->st = avformat_new_stream(f->ctx, NULL);
    s->rate = (AVRational){ info->dwScale, info->dwRate };
    s->st->time_base = s->rate;
    s->st->avg_frame_rate = av_inv_q(s->rate);
    s->st->codecpar->codec_type = AVMEDIA_TYPE_VIDEO;
    s->st->codecpar->width = info->rcFrame.right - info->rcFrame.left;
    s->st->codecpar->height = info->rcFrame.bottom - info->rcFrame.top;
    s->refs = 1;
    s->file = f;
    f->refs++;
    *pps = s;
    return 0;
}

uint32_t AVIStreamRelease(AviStream *s)
{
    if (--s->refs)
        return s->refs;
    if (s->source)
        AVIStreamRelease(s->source);
    else
        FileRelease(s->file);
    free(s);
    return 0;
}

/* No dialog: every stream is given "Full Frames (Uncompressed)", as if the user had chosen it and pressed OK. */
int AVISaveOptions(void *hwnd, uint32_t flags, int count, AviStream **streams, AVICOMPRESSOPTIONS **options)
{
    for (int i = 0; i < count; i++)
    {
        options[i]->fccType = FOURCC('v', 'i', 'd', 's');
        options[i]->fccHandler = FOURCC('D', 'I', 'B', ' ');
    }
    return 1;
}

int AVIMakeCompressedStream(AviStream **pps, AviStream *source, AVICOMPRESSOPTIONS *options, void *handler)
{
    AviStream *s;
    *pps = NULL;
    if (options->fccHandler != FOURCC('D', 'I', 'B', ' ') && options->fccHandler != 0)
        return AVIERR(113);
    s = malloc(sizeof *s);
    *s = *source;
    s->refs = 1;
    s->source = source;
    source->refs++;
    *pps = s;
    return 0;
}

/* The format is a BITMAPINFOHEADER of 24-bit BI_RGB frames; it completes the stream, so the file header is written. */
int AVIStreamSetFormat(AviStream *s, int position, BITMAPINFOHEADER *bi, int size)
{
    AVCodecParameters *par = s->st->codecpar;
    AVDictionary *options = NULL;
    int e;
    if (bi->biBitCount != 24 || bi->biCompression != 0)
        return AVIERR(102);
    par->codec_id = AV_CODEC_ID_RAWVIDEO;
    par->codec_tag = 0;
    par->format = AV_PIX_FMT_BGR24;
    par->bits_per_coded_sample = 24;
    par->width = bi->biWidth;
    par->height = abs(bi->biHeight);
    /* A positive height is a bottom-up DIB: its rows are stored as given and the file says so, as Windows' do. */
    av_dict_set(&options, "flipped_raw_rgb", bi->biHeight > 0 ? "1" : "0", 0);
    e = avformat_write_header(s->file->ctx, &options);
    av_dict_free(&options);
    if (e < 0)
        return AVIERR(110);
    s->file->header = 1;
    return 0;
}

/* One call writes `samples` frames held in buffer: a whole DIB image, rows padded to 4 bytes. Flag 0x10 is AVIIF_KEYFRAME. */
int AVIStreamWrite(AviStream *s, int start, int samples, void *buffer, int size, uint32_t flags, int *written, int *bytes)
{
    AVPacket *pkt = av_packet_alloc();
    int e = av_new_packet(pkt, size);
    if (e == 0)
    {
        memcpy(pkt->data, buffer, size);
        pkt->stream_index = s->st->index;
        pkt->pts = pkt->dts = av_rescale_q(start, s->rate, s->st->time_base);
        pkt->duration = av_rescale_q(samples, s->rate, s->st->time_base);
        if (flags & 0x10)
            pkt->flags |= AV_PKT_FLAG_KEY;
        e = av_write_frame(s->file->ctx, pkt);
    }
    av_packet_free(&pkt);
    if (e < 0)
        return AVIERR(110);
    if (written)
        *written = samples;
    if (bytes)
        *bytes = size;
    return 0;
}

int SetRect(RECT *r, int left, int top, int right, int bottom)
{
    r->left = left;
    r->top = top;
    r->right = right;
    r->bottom = bottom;
    return 1;
}

/* Mono's HDCs are libgdiplus graphics objects (GdipGetDC hands out the graphics itself), whose leading fields are the
   backend and the cairo context. The copy is SRCCOPY, the capture's one operation: the source's cairo target surface
   is painted into the destination's. */
typedef struct { int backend; cairo_t *ct; } GpGraphics;

int BitBlt(GpGraphics *dest, int x, int y, int width, int height, GpGraphics *source, int xSource, int ySource, uint32_t rop)
{
    cairo_t *cr;
    /* The window is painted through other surfaces than the source's: cairo reads it again, not what it read last. */
    cairo_surface_mark_dirty(cairo_get_target(source->ct));
    cr = cairo_create(cairo_get_target(dest->ct));
    cairo_set_operator(cr, CAIRO_OPERATOR_SOURCE);
    cairo_set_source_surface(cr, cairo_get_target(source->ct), x - xSource, y - ySource);
    cairo_rectangle(cr, x, y, width, height);
    cairo_fill(cr);
    cairo_destroy(cr);
    return 1;
}
