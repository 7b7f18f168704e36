/*
 * Stand-in for the native media library (Video\WebRtcNativeLib.dll) that WebRtcNativeSharp calls.
 * It is not a WebRTC engine and moves no media over a network: the far end is simulated by handing
 * every video frame and audio block sent on a connection straight back through that connection's
 * receive callback. It keeps a table of connections by id, writes one line on stderr for each
 * call, answers CreateOffer with an offer and one host candidate, reports states through the
 * state callback, and fills GetStats from its own counters.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*ConnectionStateCallback)(int connectionState);
typedef void (*DescriptionCallback)(const char *type, const char *sdp);
typedef void (*IceCandidateCallback)(const char *sdpMid, int sdpMLineIndex, const char *sdp);
typedef void (*AudioCallback)(void *dataPtr, int length);

typedef struct {
    void *Data;
    int Size;
    int Width;
    int Height;
    uint32_t Timestamp;
    int Format;
} VideoFrame;

typedef void (*VideoCallback)(VideoFrame *videoFrame);

typedef struct {
    int MinPort;
    int MaxPort;
    const char *StunUrl;
    const char *Turn1Url, *Turn1Username, *Turn1Password;
    const char *Turn2Url, *Turn2Username, *Turn2Password;
    const char *Turn3Url, *Turn3Username, *Turn3Password;
} PeerConnectionConfig;

typedef struct {
    double Jitter;
    int PacketsLost;
    uint32_t PacketsReceived;
    double PacketsReceivedPerSecond;
    uint64_t BytesReceived;
    double BytesReceivedInBitsPerSecond;
    double JitterBufferDelay, JitterBufferDelayEmittedCountInMs;
    double JitterBufferTargetDelay, JitterBufferTargetDelayEmittedCountInMs;
    double JitterBufferMinimumDelay, JitterBufferMinimumDelayEmittedCountInMs;
    uint64_t JitterBufferEmittedCount;
    int Codec;
    uint64_t PacketsDiscarded;
    double LastPacketReceivedTimestamp;
    uint64_t TotalSamplesReceived;
    double TotalSamplesReceivedPerSecond;
    uint64_t ConcealedSamples;
    double ConcealedSamplesPerSecond;
    uint64_t SilentConcealedSamples;
    double SilentConcealedSamplesPerSecond;
} InboundAudioStats;

typedef struct {
    double Jitter;
    int PacketsLost;
    uint32_t PacketsReceived;
    double PacketsReceivedPerSecond;
    uint64_t BytesReceived;
    double BytesReceivedInBitsPerSecond;
    double JitterBufferDelay, JitterBufferDelayEmittedCountInMs;
    double JitterBufferTargetDelay, JitterBufferTargetDelayEmittedCountInMs;
    double JitterBufferMinimumDelay, JitterBufferMinimumDelayEmittedCountInMs;
    uint64_t JitterBufferEmittedCount;
    int Codec;
    int FramesReceived;
    uint32_t FrameWidth, FrameHeight;
    double FramesPerSecond;
    uint32_t FramesDropped, FirCount, PliCount, NackCount;
    uint64_t QpSum;
} InboundVideoStats;

typedef struct {
    uint32_t PacketsSent;
    double PacketsSentPerSecond;
    uint64_t BytesSent;
    double BytesSentInBitsPerSecond;
    uint64_t RetransmittedPacketsSent;
    double RetransmittedPacketsSendPerSecond;
    double TargetBitrate;
    int Codec;
} OutboundAudioStats;

typedef struct {
    uint32_t PacketsSent;
    double PacketsSentPerSecond;
    uint64_t BytesSent;
    double BytesSentInBitsPerSecond;
    uint64_t RetransmittedPacketsSent;
    double RetransmittedPacketsSendPerSecond;
    double TargetBitrate;
    int Codec;
    uint32_t FrameWidth, FrameHeight;
    double FramesPerSecond;
    uint32_t FramesSent, FirCount, PliCount, NackCount;
    uint64_t QpSum;
} OutboundVideoStats;

typedef struct Connection {
    struct Connection *next;
    char *id;
    ConnectionStateCallback onState;
    DescriptionCallback onDescription;
    IceCandidateCallback onCandidate;
    AudioCallback onAudio;
    VideoCallback onVideo;
    PeerConnectionConfig config; /* the ports; the strings are only traced */
    int scaleDownSend, scaleDownReceived, receiveFormat, iceCandidates, refreshRequests;
    uint32_t framesSent, framesReceived, widthSent, heightSent, widthReceived, heightReceived;
    uint64_t videoBytesSent, videoBytesReceived, audioBytesSent, audioBytesReceived;
    uint32_t audioPacketsSent, audioPacketsReceived;
} Connection;

static Connection *connections;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *text(const char *s) { return s ? s : "(null)"; }

/* Called with the lock held. */
static Connection *find(const char *id)
{
    for (Connection *c = connections; c; c = c->next)
        if (strcmp(c->id, id) == 0)
            return c;
    return NULL;
}

static void clear(void)
{
    pthread_mutex_lock(&lock);
    while (connections) {
        Connection *c = connections;
        connections = c->next;
        free(c->id);
        free(c);
    }
    pthread_mutex_unlock(&lock);
}

void Initialize(void) { fprintf(stderr, "Initialize\n"); clear(); }

void Dispose(void) { fprintf(stderr, "Dispose\n"); clear(); }

void CreateConnection(const char *id, ConnectionStateCallback onState, DescriptionCallback onDescription,
                      IceCandidateCallback onCandidate, AudioCallback onAudio, VideoCallback onVideo)
{
    fprintf(stderr, "CreateConnection %s\n", id);
    Connection *c = calloc(1, sizeof *c);
    c->id = strdup(id);
    c->onState = onState;
    c->onDescription = onDescription;
    c->onCandidate = onCandidate;
    c->onAudio = onAudio;
    c->onVideo = onVideo;
    pthread_mutex_lock(&lock);
    c->next = connections;
    connections = c;
    pthread_mutex_unlock(&lock);
}

void DisposeConnection(const char *id)
{
    fprintf(stderr, "DisposeConnection %s\n", id);
    pthread_mutex_lock(&lock);
    for (Connection **p = &connections; *p; p = &(*p)->next) {
        if (strcmp((*p)->id, id) == 0) {
            Connection *c = *p;
            *p = c->next;
            free(c->id);
            free(c);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
}

void SetConfiguration(const char *id, PeerConnectionConfig *config)
{
    fprintf(stderr, "SetConfiguration %s MinPort=%d MaxPort=%d StunUrl=%s Turn1=%s,%s,%s Turn2=%s,%s,%s Turn3=%s,%s,%s\n",
            id, config->MinPort, config->MaxPort, text(config->StunUrl),
            text(config->Turn1Url), text(config->Turn1Username), text(config->Turn1Password),
            text(config->Turn2Url), text(config->Turn2Username), text(config->Turn2Password),
            text(config->Turn3Url), text(config->Turn3Username), text(config->Turn3Password));
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    if (c)
        c->config = *config;
    pthread_mutex_unlock(&lock);
}

void CreateOffer(const char *id, int addAudio, int addVideo)
{
    fprintf(stderr, "CreateOffer %s addAudio=%d addVideo=%d\n", id, addAudio, addVideo);
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    Connection found = c ? *c : (Connection){0};
    pthread_mutex_unlock(&lock);
    if (!c)
        return;
    char sdp[512];
    int n = snprintf(sdp, sizeof sdp, "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
    int mid = 0;
    if (addAudio)
        n += snprintf(sdp + n, sizeof sdp - n, "m=audio 9 UDP/TLS/RTP/SAVPF 111\r\na=mid:%d\r\n", mid++);
    if (addVideo)
        n += snprintf(sdp + n, sizeof sdp - n, "m=video 9 UDP/TLS/RTP/SAVPF 96\r\na=mid:%d\r\n", mid++);
    char candidate[128];
    snprintf(candidate, sizeof candidate, "candidate:1 1 udp 2122260223 127.0.0.1 %d typ host",
             found.config.MinPort ? found.config.MinPort : 9);
    found.onState(1);
    found.onDescription("offer", sdp);
    found.onCandidate("0", 0, candidate);
}

void SetDescription(const char *id, const char *type, const char *sdp)
{
    fprintf(stderr, "SetDescription %s %s %zu bytes\n", id, type, strlen(sdp));
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    ConnectionStateCallback onState = c ? c->onState : NULL;
    pthread_mutex_unlock(&lock);
    if (onState && strcmp(type, "answer") == 0)
        onState(2);
}

void SetIceCandidate(const char *id, const char *sdpMid, int sdpMLineIndex, const char *candidate)
{
    fprintf(stderr, "SetIceCandidate %s %s %d %s\n", id, text(sdpMid), sdpMLineIndex, text(candidate));
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    if (c)
        c->iceCandidates++;
    pthread_mutex_unlock(&lock);
}

void SendAudio(const char *id, void *audioData, int bitsPerSample, int sampleRate, int numberOfChannels, int numberOfFrames)
{
    fprintf(stderr, "SendAudio %s %d bits %d Hz %d channels %d frames\n", id, bitsPerSample, sampleRate, numberOfChannels, numberOfFrames);
    int length = bitsPerSample / 8 * numberOfChannels * numberOfFrames;
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    AudioCallback onAudio = NULL;
    if (c) {
        onAudio = c->onAudio;
        c->audioPacketsSent++;
        c->audioBytesSent += length;
        c->audioPacketsReceived++;
        c->audioBytesReceived += length;
    }
    pthread_mutex_unlock(&lock);
    if (onAudio)
        onAudio(audioData, length);
}

void SendVideo(const char *id, void *data, int dataSize, int width, int height, int stride, int format)
{
    fprintf(stderr, "SendVideo %s %d bytes %dx%d stride %d format %d\n", id, dataSize, width, height, stride, format);
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    VideoCallback onVideo = NULL;
    VideoFrame frame = {data, dataSize, width, height, 0, format};
    if (c) {
        onVideo = c->onVideo;
        frame.Timestamp = ++c->framesSent;
        c->videoBytesSent += dataSize;
        c->widthSent = width;
        c->heightSent = height;
        c->framesReceived++;
        c->videoBytesReceived += dataSize;
        c->widthReceived = width;
        c->heightReceived = height;
    }
    pthread_mutex_unlock(&lock);
    if (onVideo)
        onVideo(&frame);
}

void GetStats(const char *id, InboundAudioStats *inboundAudio, InboundVideoStats *inboundVideo,
              OutboundAudioStats *outboundAudio, OutboundVideoStats *outboundVideo)
{
    fprintf(stderr, "GetStats %s\n", id);
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    if (c) {
        memset(inboundAudio, 0, sizeof *inboundAudio);
        memset(inboundVideo, 0, sizeof *inboundVideo);
        memset(outboundAudio, 0, sizeof *outboundAudio);
        memset(outboundVideo, 0, sizeof *outboundVideo);
        inboundAudio->PacketsReceived = c->audioPacketsReceived;
        inboundAudio->BytesReceived = c->audioBytesReceived;
        outboundAudio->PacketsSent = c->audioPacketsSent;
        outboundAudio->BytesSent = c->audioBytesSent;
        inboundVideo->FramesReceived = (int)c->framesReceived;
        inboundVideo->BytesReceived = c->videoBytesReceived;
        inboundVideo->FrameWidth = c->widthReceived;
        inboundVideo->FrameHeight = c->heightReceived;
        inboundVideo->PliCount = (uint32_t)c->refreshRequests;
        outboundVideo->FramesSent = c->framesSent;
        outboundVideo->BytesSent = c->videoBytesSent;
        outboundVideo->FrameWidth = c->widthSent;
        outboundVideo->FrameHeight = c->heightSent;
    }
    pthread_mutex_unlock(&lock);
}

void RequestRefreshFrame(const char *id)
{
    fprintf(stderr, "RequestRefreshFrame %s\n", id);
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    if (c)
        c->refreshRequests++;
    pthread_mutex_unlock(&lock);
}

#define KEEP(name, field)                                          \
    void name(const char *id, int value)                           \
    {                                                              \
        fprintf(stderr, #name " %s %d\n", id, value);              \
        pthread_mutex_lock(&lock);                                 \
        Connection *c = find(id);                                  \
        if (c)                                                     \
            c->field = value;                                      \
        pthread_mutex_unlock(&lock);                               \
    }

KEEP(ScaleDownSendVideo, scaleDownSend)
KEEP(ScaleDownReceivedVideo, scaleDownReceived)
KEEP(SetVideoReceiveFormat, receiveFormat)

void CloseConnection(const char *id)
{
    fprintf(stderr, "CloseConnection %s\n", id);
    pthread_mutex_lock(&lock);
    Connection *c = find(id);
    ConnectionStateCallback onState = c ? c->onState : NULL;
    pthread_mutex_unlock(&lock);
    if (onState)
        onState(5);
}
