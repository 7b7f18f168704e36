/*
 * Frame descriptor handed over by native code. Data points at unmanaged pixel memory, so copying
 * this struct copies only the pointer.
 */
using System;

namespace WebRtcNativeSharp.Models
{
    public struct VideoFrame
    {
        public IntPtr Data { get; set; }
        public int Size { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public uint Timestamp { get; set; }
        public VideoFormatType Format { get; set; }
    }
}
