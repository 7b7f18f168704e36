/*
 * Wraps one VideoFrame; its Data is still an unmanaged pointer, not copied pixels.
 */
namespace WebRtcNativeSharp.Models
{
    public class VideoEventArgs
    {
        public VideoFrame Frame { get; set; }
    }
}
