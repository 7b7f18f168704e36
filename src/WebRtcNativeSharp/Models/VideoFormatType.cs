/*
 * Pixel formats that cross to native code as int: I420 0, NV12 1, I422 2.
 */
namespace WebRtcNativeSharp.Models
{
    public enum VideoFormatType
    {
        I420,
        NV12,
        I422
    }
}
