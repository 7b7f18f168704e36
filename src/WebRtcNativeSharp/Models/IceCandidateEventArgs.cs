/*
 * Holds a candidate's mid, m-line index and SDP, mirroring IceCandidateCallback's parameters.
 */
namespace WebRtcNativeSharp.Models
{
    public class IceCandidateEventArgs
    {
        public string SdpMid { get; set; }
        public int SdpMLineIndex { get; set; }
        public string Sdp { get; set; }
    }
}
