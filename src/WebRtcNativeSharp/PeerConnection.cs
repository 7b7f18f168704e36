/*
 * Wraps one native WebRTC connection, addressed by a random 20-letter id made in the constructor
 * and passed to every native call. Native callbacks arrive through delegates held in fields, so
 * they stay reachable while native code may call them. Signaling callbacks, plus the offer,
 * description, candidate and close calls, are queued through RunInOrder so they run one at a time.
 * Audio and video callbacks raise their events directly on the calling thread instead. A counter
 * raised by CreateOffer and lowered by CloseConnection gates both closing and video delivery.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using WebRtcNativeSharp.Models;
using WebRtcNativeSharp.Pinvoke;

namespace WebRtcNativeSharp
{
    public class PeerConnection : IDisposable
    {
        private const int MAX_VIDEO_WIDTH = 1920;
        private const int MAX_VIDEO_HEIGHT = 1080;
        private const int AUDIO_SEND_BUFFER_SIZE = 48000 / 1000 * 2 * 10; // (48 kHz) / (1000 ms / sec) * (2 bytes per sample) * (10 ms per frame) = 960 bytes each 10 ms

        private readonly string _id;
        private readonly AudioEventArgs _audioReceiveEventArgs;
        private readonly VideoEventArgs _videoReceiveEventArgs;
        private readonly WebRtcLib.ConnectionStateCallback _connectionStateCallback;
        private readonly WebRtcLib.DescriptionCallback _descriptionCallback;
        private readonly WebRtcLib.IceCandidateCallback _iceCandidateCallback;
        private readonly WebRtcLib.AudioCallback _audioCallback;
        private readonly WebRtcLib.VideoCallback _videoCallback;
        private readonly int _maxVideoBufferSize;
        private IntPtr _audioSendBufferPtr;
        /// <summary>
        /// Shared by both SendAudio overloads and Dispose, so the unmanaged buffer cannot be freed
        /// during a copy or native send. Once Dispose sets the pointer to zero, later sends are
        /// dropped.
        /// </summary>
        private readonly object _audioSendBufferPtrLock = new object();

        public event EventHandler<ConnectionState> ConnectionStateChange;
        public event EventHandler<DescriptionEventArgs> Description;
        public event EventHandler<IceCandidateEventArgs> IceCandidate;
        public event EventHandler<AudioEventArgs> AudioReceived;
        public event EventHandler<VideoEventArgs> VideoReceived;

        private bool _disposed = false;
        /// <summary>
        /// Raised only by CreateOffer and lowered only by CloseConnection, never below zero. While
        /// it is zero, CloseConnection does nothing and OnVideo drops frames. A connection set up
        /// only through SetDescription therefore delivers no video.
        /// </summary>
        private int _connectCounter;
        /// <summary>
        /// The native calls that run on the thread pool, and the events raised from native
        /// callbacks, run one after another in the order they were made, so a candidate never
        /// overtakes the description made before it.
        /// </summary>
        private Task _ordered = Task.CompletedTask;
        private readonly object _orderedLock = new object();

        public PeerConnection()
        {
            _connectCounter = 0;
            // Twenty characters from A to Z give 26^20 possible ids. This same id is passed to
            // every WebRtcLib call.
            _id = RandomStringGenerator.NextString(20);
            _audioReceiveEventArgs = new AudioEventArgs()
            {
                Data = new short[48000 / 1000 * 2 * 10 / 2] // (48 kHz) / (1000 ms / sec) * (2 bytes per sample) * (10 ms per frame) / (2 bytes per sample) = 480 samples each 10 ms
            };
            _videoReceiveEventArgs = new VideoEventArgs();
            _connectionStateCallback = new WebRtcLib.ConnectionStateCallback(OnConnectionStateChange);
            _descriptionCallback = new WebRtcLib.DescriptionCallback(OnDescription);
            _iceCandidateCallback = new WebRtcLib.IceCandidateCallback(OnIceCandidate);
            _audioCallback = new WebRtcLib.AudioCallback(OnAudio);
            _videoCallback = new WebRtcLib.VideoCallback(OnVideo);
            // The 960-byte send buffer is allocated once and reused for every SendAudio call until
            // Dispose frees it.
            _audioSendBufferPtr = Marshal.AllocHGlobal(AUDIO_SEND_BUFFER_SIZE);
            // Width is passed as the Y stride and half the width as both chroma strides: 1920*1080 +
            // (960+960)*540 = 3,110,400 bytes.
            _maxVideoBufferSize = I420DataSize(MAX_VIDEO_HEIGHT, MAX_VIDEO_WIDTH, MAX_VIDEO_WIDTH / 2, MAX_VIDEO_WIDTH / 2);

            // Every delegate and buffer is set up before this call, so callbacks from native code
            // find their fields already initialized.
            WebRtcLib.CreateConnection(_id, _connectionStateCallback, _descriptionCallback, _iceCandidateCallback, _audioCallback, _videoCallback);
            Trace.TraceInformation("PeerConnection.PeerConnection(): {0}", _id);
        }

        public void SetConfiguration(PeerConnectionConfig config)
        {
            WebRtcLib.SetConfiguration(_id, ref config);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Trace.TraceInformation("PeerConnection.Dispose(disposing:{1}): {0}", _id, (disposing ? "True" : "False"));

                // Unmanaged memory and the native connection are released only on the disposing
                // path. The _disposed flag makes a second Dispose call do nothing.
                if (disposing)
                {
                    lock (_audioSendBufferPtrLock)
                    {
                        if (_audioSendBufferPtr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(_audioSendBufferPtr);
                            _audioSendBufferPtr = IntPtr.Zero;
                        }
                    }
                    WebRtcLib.DisposeConnection(_id);
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Each action is chained onto the previous task with ContinueWith on the thread pool. The
        /// default continuation runs whether the previous action finished or threw, so one failing
        /// action does not stop later ones, and its exception stays on that task. The lock makes
        /// reading and replacing _ordered a single step when callers and native callbacks queue at
        /// the same time.
        /// </summary>
        private void RunInOrder(Action action)
        {
            lock (_orderedLock)
            {
                _ordered = _ordered.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        public void CreateOffer(bool addAudio = true, bool addVideo = true)
        {
            // The counter is raised at once, before the queued native call runs, so OnVideo
            // accepts frames as soon as the offer is queued.
            _connectCounter++;
            RunInOrder(() => { WebRtcLib.CreateOffer(_id, addAudio, addVideo); });
        }

        public void SetDescription(DescriptionEventArgs description)
        {
            RunInOrder(() => { WebRtcLib.SetDescription(_id, description.Type, description.Sdp); });
        }

        public void SetIceCandidate(IceCandidateEventArgs iceCandidate)
        {
            RunInOrder(() => { WebRtcLib.SetIceCandidate(_id, iceCandidate.SdpMid, iceCandidate.SdpMLineIndex, iceCandidate.Sdp); });
        }

        public void SendAudio(byte[] data)
        {
            // Only exactly 960 bytes, one 10 ms frame, is sent; any other length is dropped
            // without error. The 480 passed on matches the number of 16-bit samples in those
            // bytes.
            if (data.Length != AUDIO_SEND_BUFFER_SIZE) return;

            lock (_audioSendBufferPtrLock)
            {
                if (_audioSendBufferPtr != IntPtr.Zero)
                {
                    Marshal.Copy(data, 0, _audioSendBufferPtr, AUDIO_SEND_BUFFER_SIZE);
                    WebRtcLib.SendAudio(_id, _audioSendBufferPtr, 16, 48000, 1, 480);
                }
            }
        }

        public void SendAudio(short[] data)
        {
            // 480 shorts make 960 bytes. This Marshal.Copy overload counts elements, so
            // data.Length (480) fills the whole buffer.
            if (data.Length * 2 != AUDIO_SEND_BUFFER_SIZE) return;

            lock (_audioSendBufferPtrLock)
            {
                if (_audioSendBufferPtr != IntPtr.Zero)
                {
                    Marshal.Copy(data, 0, _audioSendBufferPtr, data.Length);
                    WebRtcLib.SendAudio(_id, _audioSendBufferPtr, 16, 48000, 1, 480);
                }
            }
        }

        internal void SendVideo(IntPtr data, int dataSize, int width, int height, int stride, VideoFormatType format)
        {
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, format);
        }

        public void SendI420Video(IntPtr data, int dataSize, int width, int height, int stride)
        {
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.I420);
        }

        public void SendNV12Video(IntPtr data, int dataSize, int width, int height, int stride)
        {
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.NV12);
        }

        public void SendI422Video(IntPtr data, int dataSize, int width, int height, int stride)
        {
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.I422);
        }

        /// <summary>
        /// The four stats structures start empty and are filled by the native call through ref.
        /// </summary>
        public WebRtcStats GetStats()
        {
            var inboundAudio = new InboundAudioStats();
            var inboundVideo = new InboundVideoStats();
            var outboundAudio = new OutboundAudioStats();
            var outboundVideo = new OutboundVideoStats();
            WebRtcLib.GetStats(_id, ref inboundAudio, ref inboundVideo, ref outboundAudio, ref outboundVideo);
            return new WebRtcStats
            {
                InboundAudioStats = inboundAudio,
                InboundVideoStats = inboundVideo,
                OutboundAudioStats = outboundAudio,
                OutboundVideoStats = outboundVideo
            };
        }

        public void RequestRefreshFrame()
        {
            WebRtcLib.RequestRefreshFrame(_id);
        }

        public void ScaleDownSendVideo(bool set)
        {
            WebRtcLib.ScaleDownSendVideo(_id, set);
        }

        public void ScaleDownReceivedVideo(bool set)
        {
            WebRtcLib.ScaleDownReceivedVideo(_id, set);
        }

        public void SetVideoReceiveFormat(VideoFormatType format)
        {
            WebRtcLib.SetVideoReceiveFormat(_id, format);
        }

        public void CloseConnection()
        {
            // Calls beyond the number of CreateOffer calls are skipped. For example, two
            // CloseConnection calls after one CreateOffer queue one native close and trace one
            // skip.
            if (_connectCounter <= 0)
            {
                Trace.TraceInformation("Skipped PeerConnection.CloseConnection(): {0}", _id);
                return;
            }

            _connectCounter--;
            Trace.TraceInformation("PeerConnection.CloseConnection(): {0}", _id);
            RunInOrder(() => { WebRtcLib.CloseConnection(_id); });
        }

        public int GetMaxVideoBufferSize()
        {
            return _maxVideoBufferSize;
        }

        /// <summary>
        /// Chroma rows are rounded up for odd heights: height 5 with strides 4, 2 and 2 gives 4*5 +
        /// (2+2)*3 = 32 bytes.
        /// </summary>
        static int I420DataSize(int height, int strideY, int strideU, int strideV)
        {
            return strideY * height + (strideU + strideV) * ((height + 1) / 2);
        }
        
        #region Handlers

        /// <summary>
        /// State changes, descriptions and candidates join the same queue as the native calls.
        /// Subscribers see them in arrival order, and only after earlier queued native calls have
        /// finished.
        /// </summary>
        private void OnConnectionStateChange(int connectionState)
        {
            RunInOrder(() => { ConnectionStateChange?.Invoke(this, (ConnectionState)connectionState); });
        }

        private void OnDescription(string type, string sdp)
        {
            // Each callback gets a new args object, so queued events do not share state with later
            // callbacks.
            var eventArgs = new DescriptionEventArgs() { Type = type, Sdp = sdp };
            RunInOrder(() => { Description?.Invoke(this, eventArgs); });
        }

        private void OnIceCandidate(string sdpMid, int sdpMLineIndex, string sdp)
        {
            var eventArgs = new IceCandidateEventArgs() { SdpMid = sdpMid, SdpMLineIndex = sdpMLineIndex, Sdp = sdp };
            RunInOrder(() => { IceCandidate?.Invoke(this, eventArgs); });
        }

        private void OnAudio(IntPtr dataPtr, int size)
        {
            // Size is in bytes; anything above 960 is dropped, and a smaller size copies only its
            // size / 2 samples from dataPtr.
            if (size > _audioReceiveEventArgs.Data.Length * 2) return; // 2 bytes each sample

            // The same Data array and args object are reused for every callback, so a subscriber
            // must copy the samples before returning. Size holds bytes, not samples: 960 bytes
            // gives Size 960 and 480 samples, while 959 bytes copies 479 samples.
            Marshal.Copy(dataPtr, _audioReceiveEventArgs.Data, 0, size / 2);
            _audioReceiveEventArgs.Size = size;

            // Keep synchronous call here, if async count of AudioReceived events can be higher as count channel OnAudio calls and channel callback is not done on time
            AudioReceived?.Invoke(this, _audioReceiveEventArgs);
        }

        private void OnVideo(ref VideoFrame frame)
        {
            // Frames that arrive while the counter is zero are dropped, including those after
            // CloseConnection brings it back to zero.
            if (_connectCounter <= 0) return;

            // The args object is shared across frames, so its Frame is overwritten on every call.
            _videoReceiveEventArgs.Frame = frame;

            // Keep synchronous call here, because frame buffer got later NULL in SendI420 of WebRTCDataChannel
            VideoReceived?.Invoke(this, _videoReceiveEventArgs);
        }
        #endregion Handlers
    }
}
