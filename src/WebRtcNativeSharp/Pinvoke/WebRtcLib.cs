/*
 * Static facade over a native media DLL, where every operation names its connection by an id
 * string. Nothing here tracks which ids exist, so the native library alone decides what an
 * unknown, closed or disposed id does. Each wrapper returns void. Results come back only through
 * the delegates given to CreateConnection and through the structs GetStats fills by ref. The
 * wrappers add tracing on lifecycle calls and otherwise forward arguments unchanged.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WebRtcNativeSharp.Models;

namespace WebRtcNativeSharp.Pinvoke
{

    /// <summary>
    /// Thin wrapper over the native media library. Every call but the connection-state,
    /// description, candidate, audio and video delegates goes through NativeMethods. Initialize
    /// and CreateConnection let the exception of a missing DLL reach their caller; every other
    /// wrapper swallows any exception, leaving no signal beyond the trace line.
    /// </summary>
    internal static class WebRtcLib
    {

        /// <summary>
        /// P/Invoke binds the DLL at first use, so when this is the first call, a missing or
        /// misplaced file surfaces here.
        /// </summary>
        public static void Initialize()
        {
            Trace.TraceInformation($"WebRtcLib.Initialize()");
            NativeMethods.Initialize();
        }

        /// <summary>
        /// Forwards to the native Dispose entry point. Errors are discarded, so shutdown continues
        /// even when the library cannot be loaded.
        /// </summary>
        public static void Terminate()
        {
            Trace.TraceInformation($"WebRtcLib.Terminate()");
            try
            {
                NativeMethods.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The five delegates are marshaled as function pointers, and marshaling does not keep them
        /// alive. The caller must hold a reference to each until native code stops calling back;
        /// otherwise the garbage collector may collect one while native code still holds its
        /// pointer.
        /// </summary>
        public static void CreateConnection(string connectionId,
            ConnectionStateCallback connectionStateCallback,
            DescriptionCallback descriptionCallback,
            IceCandidateCallback candidateCallback,
            AudioCallback audioCallback,
            VideoCallback videoCallback)
        {
            Trace.TraceInformation($"WebRtcLib.CreateConnection(connectionId:{connectionId})");
            NativeMethods.CreateConnection(
                connectionId,
                connectionStateCallback,
                descriptionCallback,
                candidateCallback,
                audioCallback,
                videoCallback);
        }

        public static void DisposeConnection(string connectionId)
        {
            Trace.TraceInformation($"WebRtcLib.DisposeConnection(connectionId:{connectionId})");
            try
            {
                NativeMethods.DisposeConnection(connectionId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The struct's strings are marshaled as temporary ANSI buffers that are freed after the
        /// call returns, so native code must copy any string it keeps.
        /// </summary>
        public static void SetConfiguration(string connectionId, ref PeerConnectionConfig config)
        {
            try
            {
                NativeMethods.SetConfiguration(connectionId, ref config);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// bool parameters marshal by default as 4-byte Win32 BOOL values, so the native signature
        /// must take a 32-bit boolean.
        /// </summary>
        public static void CreateOffer(string connectionId, bool addAudio, bool addVideo)
        {
            try
            {
                NativeMethods.CreateOffer(connectionId, addAudio, addVideo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// id, type and sdp are converted with DllImport's default ANSI charset into temporary
        /// buffers that last only for the call.
        /// </summary>
        public static void SetDescription(string connectionId, string type, string sdp)
        {
            try
            {
                NativeMethods.SetDescription(connectionId, type, sdp);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Argument order (mid, index, candidate) matches IceCandidateCallback, so values from that
        /// callback map one to one onto these parameters.
        /// </summary>
        public static void SetIceCandidate(string connectionId, string sdpMid, int sdpMLineIndex, string candidate)
        {
            try
            {
                NativeMethods.SetIceCandidate(connectionId, sdpMid, sdpMLineIndex, candidate);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The pointer passes through untouched. The memory behind it must stay valid and unmoved,
        /// pinned if it is managed, until the call returns.
        /// </summary>
        public static void SendAudio(string id, IntPtr audioData, int bitsPerSample, int sampleRate,
            int numberOfChannels, int numberOfFrames)
        {
            try
            {
                NativeMethods.SendAudio(id, audioData, bitsPerSample, sampleRate, numberOfChannels, numberOfFrames);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// data, dataSize and stride go to native code unchecked, and the buffer must stay valid
        /// and unmoved for the duration of the call.
        /// </summary>
        public static void SendVideo(string id, IntPtr data, int dataSize, int width, int height, int stride,
            VideoFormatType format)
        {
            try
            {
                NativeMethods.SendVideo(id, data, dataSize, width, height, stride, format);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The four structs are blittable, so they are pinned and native code writes straight into
        /// the caller's storage. If the call fails before reaching native code, they keep whatever
        /// values the caller passed in.
        /// </summary>
        public static void GetStats(string id, ref InboundAudioStats inboundAudio, ref InboundVideoStats inboundVideo,
            ref OutboundAudioStats outboundAudio, ref OutboundVideoStats outboundVideo)
        {
            try
            {
                NativeMethods.GetStats(id, ref inboundAudio, ref inboundVideo, ref outboundAudio, ref outboundVideo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// set crosses as a 4-byte BOOL, as in CreateOffer.
        /// </summary>
        public static void ScaleDownSendVideo(string id, bool set)
        {
            try
            {
                NativeMethods.ScaleDownSendVideo(id, set);
            }
            catch (Exception)
            {
            }
        }
        
        public static void ScaleDownReceivedVideo(string id, bool set)
        {
            try
            {
                NativeMethods.ScaleDownReceivedVideo(id, set);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// The enum crosses as its int value; the same enum type appears in VideoFrame.Format on
        /// frames delivered to VideoCallback.
        /// </summary>
        public static void SetVideoReceiveFormat(string id, VideoFormatType format)
        {
            try
            {
                NativeMethods.SetVideoReceiveFormat(id, format);
            }
            catch (Exception)
            {
            }
        }

        public static void RequestRefreshFrame(string connectionId)
        {
            try
            {
                NativeMethods.RequestRefreshFrame(connectionId);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// A distinct native entry point from DisposeConnection. This wrapper does not call that
        /// one, so a caller who needs both must make both calls.
        /// </summary>
        public static void CloseConnection(string connectionId)
        {
            Trace.TraceInformation($"WebRtcLib.CloseConnection(connectionId:{connectionId})");
            try
            {
                NativeMethods.CloseConnection(connectionId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// All sixteen imports share the same relative DLL path and StdCall, so moving or renaming
        /// the library means changing every attribute alike. No EntryPoint is given, so each export
        /// is looked up by its method name.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void Initialize();
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void Dispose();
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void CreateConnection(
                string id,
                ConnectionStateCallback connectionStateCallback,
                DescriptionCallback descriptionCallback,
                IceCandidateCallback iceCandidateCallback,
                AudioCallback audioCallback,
                VideoCallback videoCallback);
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void DisposeConnection(string id);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void SetConfiguration(string id, ref PeerConnectionConfig config);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void CreateOffer(string id, bool addAudio,bool addVideo);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void SetDescription(string id, string type, string sdp);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void SetIceCandidate(string id, string sdpMid, int sdpMLineIndex, string candidate);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void SendAudio(string id, IntPtr audioData, int bitsPerSample, int sampleRate,
                int numberOfChannels, int numberOfFrames);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void SendVideo(string id, IntPtr data, int dataSize, int width, int height,
                int stride, VideoFormatType format);

            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void GetStats(string id, ref InboundAudioStats inboundAudio,
                ref InboundVideoStats inboundVideo, ref OutboundAudioStats outboundAudio,
                ref OutboundVideoStats outboundVideo);
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void RequestRefreshFrame(string id);
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void ScaleDownSendVideo(string id, bool set);
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void ScaleDownReceivedVideo(string id, bool set);
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void SetVideoReceiveFormat(string id, VideoFormatType format);
            
            [DllImport("Video\\WebRtcNativeLib.dll", CallingConvention = CallingConvention.StdCall)]
            internal static extern void CloseConnection(string id);

        }

        /// <summary>
        /// Callbacks run on whichever native thread invokes them, so handlers must not assume the
        /// thread that made the call. The state arrives as a raw int, not as ConnectionState.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ConnectionStateCallback(int connectionState);

        /// <summary>
        /// Reverse marshaling copies the native ANSI strings into new managed strings before the
        /// handler runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DescriptionCallback(string type, string sdp);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void IceCandidateCallback(string sdpMid, int sdpMLineIndex, string sdp);

        /// <summary>
        /// dataPtr is a raw native pointer with a length beside it. The handler gets no managed
        /// copy, so any data kept past the callback must be copied out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AudioCallback(IntPtr dataPtr, int length);

        /// <summary>
        /// The frame arrives by ref, as a pointer to the native struct, and its Data field is still
        /// a raw pointer to pixel memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VideoCallback(ref VideoFrame videoFrame);

    }
}
