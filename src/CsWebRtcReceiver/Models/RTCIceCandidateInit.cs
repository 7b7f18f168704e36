namespace CsWebRtcReceiver.Models
{
    /// <summary>
    /// An ICE candidate as it travels as JSON over the hub; Candidate holds the candidate line.
    /// </summary>
    public class RTCIceCandidateInit
    {
        public string Candidate { get; set; }
        public string SdpMid { get; set; }
        public int SdpMLineIndex { get; set; }
        public string UsernameFragment { get; set; }
    }
}
