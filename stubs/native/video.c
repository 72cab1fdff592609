/* Stand-in for the engine's native video-texture renderer (Dll.path, a DirectShow renderer on Windows): the video file
   is decoded with FFmpeg's libraries, and each status check writes the frame due at the time played so far, as
   A8R8G8B8 (BGRA bytes), into the texture's pixels. The video loops at its end. The exports keep plain names; the
   Mono config maps the decorated C++ names of the C# imports onto them. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libswscale/swscale.h>

typedef struct
{
    AVFormatContext *format;
    AVCodecContext *decoder;
    AVStream *stream;
    AVPacket *packet;
    AVFrame *next, *shown;    /* next: decoded ahead, not due yet; shown: the current picture */
    struct SwsContext *sws;
    int ahead, playing;
    double start, position, length;   /* clock time of the video's time 0, time reached when paused, loop length */
} Renderer;

/* The C# code keeps a renderer in an int: a handle is a slot number + 1. */
static Renderer *renderers[64];

static Renderer *Get(void *handle)
{
    return renderers[(intptr_t)handle - 1];
}

static double Now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static double FrameTime(Renderer *r, AVFrame *frame)
{
    int64_t first = r->stream->start_time == AV_NOPTS_VALUE ? 0 : r->stream->start_time;
    return (frame->best_effort_timestamp - first) * av_q2d(r->stream->time_base);
}

/* Decodes the next frame of the video stream into r->next; 0 on success, an error at the end of the file. */
static int DecodeNext(Renderer *r)
{
    for (;;)
    {
        int e = avcodec_receive_frame(r->decoder, r->next);
        if (e != AVERROR(EAGAIN))
            return e;
        if (av_read_frame(r->format, r->packet) < 0)
        {
            avcodec_send_packet(r->decoder, NULL);
            continue;
        }
        if (r->packet->stream_index == r->stream->index)
            avcodec_send_packet(r->decoder, r->packet);
        av_packet_unref(r->packet);
    }
}

static void Release(Renderer *r)
{
    sws_freeContext(r->sws);
    av_frame_free(&r->next);
    av_frame_free(&r->shown);
    av_packet_free(&r->packet);
    avcodec_free_context(&r->decoder);
    avformat_close_input(&r->format);
    free(r);
}

/* Opens the file and decodes its first frame; 0 when it holds no decodable video. */
void *CreateTextureVideoRender(const char *path)
{
    Renderer *r = calloc(1, sizeof *r);
    const AVCodec *codec;
    int slot = 0, i;
    while (slot < 64 && renderers[slot])
        slot++;
    r->packet = av_packet_alloc();
    r->next = av_frame_alloc();
    r->shown = av_frame_alloc();
    if (slot == 64 || avformat_open_input(&r->format, path, NULL, NULL) < 0 || avformat_find_stream_info(r->format, NULL) < 0
        || (i = av_find_best_stream(r->format, AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0)) < 0)
    {
        Release(r);
        return NULL;
    }
    r->stream = r->format->streams[i];
    r->decoder = avcodec_alloc_context3(codec);
    if (avcodec_parameters_to_context(r->decoder, r->stream->codecpar) < 0 || avcodec_open2(r->decoder, codec, NULL) < 0
        || DecodeNext(r) < 0)
    {
        Release(r);
        return NULL;
    }
    r->ahead = 1;
    renderers[slot] = r;
    return (void *)(intptr_t)(slot + 1);
}

int GetTextureVideoRenderWidth(void *handle)
{
    return Get(handle)->decoder->width;
}

int GetTextureVideoRenderHeight(void *handle)
{
    return Get(handle)->decoder->height;
}

/* Validate runs the video (the C# constructor calls it once the texture exists); Invalidate pauses it. */
void ValidateTextureVideoRender(void *handle)
{
    Renderer *r = Get(handle);
    if (!r->playing)
        r->start = Now() - r->position;
    r->playing = 1;
}

void InvalidateTextureVideoRender(void *handle)
{
    Renderer *r = Get(handle);
    if (r->playing)
        r->position = Now() - r->start;
    r->playing = 0;
}

/* Brings the current picture up to the time played: every frame due is decoded; past the end, the video starts over. */
void PrepareTextureVideoRender(void *handle)
{
    Renderer *r = Get(handle);
    double t = r->playing ? Now() - r->start : r->position;
    for (;;)
    {
        while (r->ahead && FrameTime(r, r->next) <= t)
        {
            av_frame_unref(r->shown);
            av_frame_move_ref(r->shown, r->next);
            if (!(r->ahead = DecodeNext(r) == 0))
                r->length = FrameTime(r, r->shown) + (r->stream->avg_frame_rate.num ? av_q2d(av_inv_q(r->stream->avg_frame_rate)) : 0);
        }
        if (r->ahead || r->length <= 0 || t < r->length)
            return;
        double skip = r->length * floor(t / r->length);
        t -= skip;
        if (r->playing)
            r->start += skip;
        else
            r->position = t;
        av_seek_frame(r->format, r->stream->index, r->stream->start_time == AV_NOPTS_VALUE ? 0 : r->stream->start_time, AVSEEK_FLAG_BACKWARD);
        avcodec_flush_buffers(r->decoder);
        r->ahead = DecodeNext(r) == 0;
    }
}

/* texture: the texture's level-0 pixels (the stand-in texture's UnmanagedComPointer), pitch width * 4. */
void CheckTextureVideoRenderStatus(void *handle, void *texture)
{
    Renderer *r = Get(handle);
    uint8_t *pixels[4] = { texture };
    int pitch[4] = { r->decoder->width * 4 };
    if (!r->shown->data[0])
        return;
    r->sws = sws_getCachedContext(r->sws, r->shown->width, r->shown->height, r->shown->format,
        r->decoder->width, r->decoder->height, AV_PIX_FMT_BGRA, SWS_BILINEAR, NULL, NULL, NULL);
    sws_scale(r->sws, (const uint8_t *const *)r->shown->data, r->shown->linesize, 0, r->shown->height, pixels, pitch);
}

void DisposeTextureVideoRender(void *handle)
{
    Release(Get(handle));
    renderers[(intptr_t)handle - 1] = NULL;
}
