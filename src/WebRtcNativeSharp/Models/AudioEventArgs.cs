/*
 * Carries 16-bit samples, with Size stored separately from Data.Length.
 */
namespace WebRtcNativeSharp.Models
{
    public class AudioEventArgs
    {
        public short[] Data { get; set; }
        public int Size { get; set; }
    }
}
