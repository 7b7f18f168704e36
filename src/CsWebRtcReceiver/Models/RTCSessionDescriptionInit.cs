namespace CsWebRtcReceiver.Models
{
    /// <summary>
    /// A session description as it travels as JSON over the hub.
    /// </summary>
    public class RTCSessionDescriptionInit
    {
        public string Type { get; set; }
        public string Sdp { get; set; }
    }
}
