/*
 * Wraps one PeerConnection for a single line: hub-side offers, answers and ICE candidates are
 * converted into PeerConnection calls, and the connection's description, candidate and video
 * events are re-raised tagged with this line's index. Settings must be applied through
 * SetConfiguration before StartConnection for the ports and servers to shape the offer's
 * candidates.
 */
using System;
using System.Linq;
using CsWebRtcReceiver.Models;
using WebRtcNativeSharp;
using WebRtcNativeSharp.Models;

namespace CsWebRtcReceiver
{
    /// <summary>
    /// One line's WebRTC connection over a PeerConnection; every event carries the line index
    /// given to the constructor.
    /// </summary>
    public class WebRtcClient : IDisposable
    {
        /// <summary>
        /// Fixed at construction and attached to every event raised, so one handler can serve many
        /// lines.
        /// </summary>
        private readonly short _lineIndex;
        /// <summary>
        /// Owned by this object and released in Dispose.
        /// </summary>
        private readonly PeerConnection _peerConnection;

        public event Action<short, DescriptionEventArgs> Description;
        public event Action<short, IceCandidateEventArgs> IceCandidate;
        public event Action<short, VideoEventArgs> VideoReceived;

        public WebRtcClient(short lineIndex)
        {
            _lineIndex = lineIndex;
            _peerConnection = new PeerConnection();
            // The PeerConnection sender is dropped; listeners tell lines apart only by the index
            // passed as the first argument.
            _peerConnection.Description += (sender, e) => Description?.Invoke(_lineIndex, e);
            _peerConnection.IceCandidate += (sender, e) => IceCandidate?.Invoke(_lineIndex, e);
            _peerConnection.VideoReceived += (sender, e) => VideoReceived?.Invoke(_lineIndex, e);
        }

        public void StartConnection()
        {
            // The offer and then its ICE candidates come back through the Description and
            // IceCandidate events, not as a return value.
            _peerConnection.CreateOffer();
        }

        public void CloseConnection()
        {
            _peerConnection.CloseConnection();
        }

        public void SetDescription(RTCSessionDescriptionInit description)
        {
            _peerConnection.SetDescription(new DescriptionEventArgs { Type = description.Type, Sdp = description.Sdp });
        }

        public void SetIceCandidate(RTCIceCandidateInit iceCandidate)
        {
            // The candidate string moves into the Sdp field; SdpMid and SdpMLineIndex pass through
            // unchanged.
            _peerConnection.SetIceCandidate(new IceCandidateEventArgs { SdpMid = iceCandidate.SdpMid, SdpMLineIndex = iceCandidate.SdpMLineIndex, Sdp = iceCandidate.Candidate });
        }

        /// <summary>
        /// PeerConnectionConfig has room for three TURN servers; further ones are left out.
        /// </summary>
        public void SetConfiguration(HybridClientWebRtcSettings settings)
        {
            // A null list becomes empty, so every ElementAtOrDefault below yields null; with one
            // server only Turn1 is filled and Turn2 and Turn3 stay null.
            var turn = (settings.TurnServers ?? Enumerable.Empty<HybridClientWebRtcTurnServerSettings>()).ToList();
            _peerConnection.SetConfiguration(new PeerConnectionConfig
            {
                MinPort = settings.RtpPortRange?.MinPort ?? 0,
                MaxPort = settings.RtpPortRange?.MaxPort ?? 0,
                StunUrl = settings.StunServer,
                Turn1Url = turn.ElementAtOrDefault(0)?.Url,
                Turn1Username = turn.ElementAtOrDefault(0)?.Username,
                Turn1Password = turn.ElementAtOrDefault(0)?.Password,
                Turn2Url = turn.ElementAtOrDefault(1)?.Url,
                Turn2Username = turn.ElementAtOrDefault(1)?.Username,
                Turn2Password = turn.ElementAtOrDefault(1)?.Password,
                Turn3Url = turn.ElementAtOrDefault(2)?.Url,
                Turn3Username = turn.ElementAtOrDefault(2)?.Username,
                Turn3Password = turn.ElementAtOrDefault(2)?.Password
            });
        }

        public void SendVideo(IntPtr data, int dataSize, int width, int height, int stride, VideoFormatType format)
        {
            _peerConnection.SendVideo(data, dataSize, width, height, stride, format);
        }

        public WebRtcStats GetStats()
        {
            return _peerConnection.GetStats();
        }

        /// <summary>
        /// Disposes the wrapped PeerConnection; event subscriptions on this object are not removed.
        /// </summary>
        public void Dispose()
        {
            _peerConnection.Dispose();
        }
    }
}
