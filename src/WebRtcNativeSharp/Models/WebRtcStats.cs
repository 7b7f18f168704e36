/*
 * Structs that native code fills through GetStats, one per direction and media kind, plus
 * WebRtcStats bundling the four. Every field is a double, an integer or an int-backed enum, so the
 * structs are blittable and are written in place through the ref parameters. Property order and
 * types must match the native layout exactly: reordering or retyping one field shifts every field
 * after it.
 */
namespace WebRtcNativeSharp.Models
{
    /// <summary>
    /// GetStats fills the four parts through separate refs rather than through this struct.
    /// </summary>
    public struct WebRtcStats
    {
        public InboundAudioStats InboundAudioStats { get; set; }
        public OutboundAudioStats OutboundAudioStats { get; set; }
        public InboundVideoStats InboundVideoStats { get; set; }
        public OutboundVideoStats OutboundVideoStats { get; set; }
    }

    public struct InboundAudioStats
    {
        public double Jitter { get; set; }
        /// <summary>
        /// Signed, unlike the unsigned received count that follows; the native field must be a
        /// signed 32-bit value too.
        /// </summary>
        public int PacketsLost { get; set; }

        public uint PacketsReceived { get; set; }
        public double PacketsReceivedPerSecond { get; set; }
        public ulong BytesReceived { get; set; }
        public double BytesReceivedInBitsPerSecond { get; set; }
        public double JitterBufferDelay { get; set; }
        public double JitterBufferDelayEmittedCountInMs { get; set; }
        public double JitterBufferTargetDelay { get; set; }
        public double JitterBufferTargetDelayEmittedCountInMs { get; set; }
        public double JitterBufferMinimumDelay { get; set; }
        public double JitterBufferMinimumDelayEmittedCountInMs { get; set; }
        public ulong JitterBufferEmittedCount { get; set; }
        /// <summary>
        /// The enum marshals as a 4-byte int after the ulong at offset 88, landing at 96. Under
        /// default packing, 4 bytes of padding follow it, so PacketsDiscarded starts at 104.
        /// </summary>
        public AudioCodec Codec { get; set; }
        public ulong PacketsDiscarded { get; set; }   
        public double LastPacketReceivedTimestamp { get; set; }
        public ulong TotalSamplesReceived { get; set; }
        public double TotalSamplesReceivedPerSecond { get; set; }
        public ulong ConcealedSamples { get; set; }
        public double ConcealedSamplesPerSecond { get; set; }
        public ulong SilentConcealedSamples { get; set; }
        public double SilentConcealedSamplesPerSecond { get; set; }
    }

    /// <summary>
    /// UNKNOWN is 0, so a default-initialized stats struct reports an unknown codec.
    /// </summary>
    public enum AudioCodec
    {
        UNKNOWN,
        G711,
        G722,
        OPUS,
        RED,
    }

    public struct InboundVideoStats
    {
        public double Jitter { get; set; }
        public int PacketsLost { get; set; }
        public uint PacketsReceived { get; set; }
        public double PacketsReceivedPerSecond { get; set; }
        public ulong BytesReceived { get; set; }
        public double BytesReceivedInBitsPerSecond { get; set; }
        public double JitterBufferDelay { get; set; }
        public double JitterBufferDelayEmittedCountInMs { get; set; }
        public double JitterBufferTargetDelay { get; set; }
        public double JitterBufferTargetDelayEmittedCountInMs { get; set; }
        public double JitterBufferMinimumDelay { get; set; }
        public double JitterBufferMinimumDelayEmittedCountInMs { get; set; }
        public ulong JitterBufferEmittedCount { get; set; }
        /// <summary>
        /// Codec sits at offset 96 and FramesReceived at 100, sharing one 8-byte slot. Unlike the
        /// inbound audio struct, no padding follows the codec here.
        /// </summary>
        public VideoCodec Codec { get; set; }
        public int FramesReceived { get; set; }
        public uint FrameWidth { get; set; }
        public uint FrameHeight { get; set; }
        public double FramesPerSecond { get; set; }
        public uint FramesDropped { get; set; }
        public uint FirCount { get; set; }
        public uint PliCount { get; set; }
        public uint NackCount { get; set; }
        public ulong QpSum { get; set; }
    }

    /// <summary>
    /// UNKNOWN is 0, as with AudioCodec. Values follow declaration order and must match the native
    /// numbering.
    /// </summary>
    public enum VideoCodec
    {
        UNKNOWN,
        VP8,
        VP9,
        H264,
    }

    public struct OutboundAudioStats
    {
        /// <summary>
        /// Outbound audio and video share their first eight fields in the same order. A uint comes
        /// first and then a double, so under default packing 4 bytes of padding sit between
        /// PacketsSent and PacketsSentPerSecond.
        /// </summary>
        public uint PacketsSent { get; set; }
        public double PacketsSentPerSecond { get; set; }
        public ulong BytesSent { get; set; }
        public double BytesSentInBitsPerSecond { get; set; }
        public ulong RetransmittedPacketsSent { get; set; }
        public double RetransmittedPacketsSendPerSecond { get; set; }
        public double TargetBitrate { get; set; }
        public AudioCodec Codec { get; set; }
    }

    public struct OutboundVideoStats
    {
        public uint PacketsSent { get; set; }
        public double PacketsSentPerSecond { get; set; }
        public ulong BytesSent { get; set; }
        public double BytesSentInBitsPerSecond { get; set; }
        public ulong RetransmittedPacketsSent { get; set; }
        public double RetransmittedPacketsSendPerSecond { get; set; }
        public double TargetBitrate { get; set; }
        public VideoCodec Codec { get; set; }
        /// <summary>
        /// Codec ends at offset 60, so the two frame-size uints fill 60 to 68, and FramesPerSecond
        /// is padded out to 72.
        /// </summary>
        public uint FrameWidth { get; set; }
        public uint FrameHeight { get; set; }
        public double FramesPerSecond { get; set; }
        public uint FramesSent { get; set; }
        public uint FirCount { get; set; }
        public uint PliCount { get; set; }
        public uint NackCount { get; set; }
        public ulong QpSum { get; set; }
    }
}
