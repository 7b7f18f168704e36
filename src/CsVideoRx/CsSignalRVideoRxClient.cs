/*
 * Receives video over WebRTC for a configured number of lines, with signaling carried by a
 * SignalRClient, and hands each received frame to subscribers of RxVideoHandler. SetParameter or
 * ReStartRxVideoClient lead to StartRxVideoClient and SafeRunAsync, which launch RunAsync.
 * RunAsync connects, sends the client name and line list, then waits on the Canceling event until
 * Stop, a changed server address or a closed connection sets it, and finally disposes the
 * SignalRClient and every WebRtcClient. Signaling events from the server are routed by line index
 * to the matching WebRtcClient, and the descriptions and ICE candidates each client produces go
 * back through the SignalRClient. A one-minute timer stops the run when no frame has arrived for
 * ten minutes, and status and errors leave through SendMsg as numeric codes plus text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Diagnostics;

using WebRtcNativeSharp.Models;
using CsWebRtcReceiver;
using CsWebRtcReceiver.Models;
using Timer = System.Timers.Timer;


namespace CsVideoRx
{
    /// <summary>
    /// Instances own the native WebRTC library lifetime: the constructor may initialize it through
    /// CreateWebRtcClients, and the finalizer terminates it when it was initialized.
    /// </summary>
    public class CsSignalRVideoRxClient
    {
        /// <summary>
        /// Taken only around the assignment of _task in SafeRunAsync; it is a separate object from
        /// _lock, which guards the state fields read by the property accessors.
        /// </summary>
        private readonly object _lockTask = new object();
        private readonly object _lock = new object();
        /// <summary>
        /// Task of the latest RunAsync; Stop and SafeRunAsync wait on it for up to one second, and
        /// RunAsync awaits it when the previous run was told to end.
        /// </summary>
        private Task _task;

        /// <summary>
        /// Upper bound for every per-line loop and index check; the constructor overwrites this
        /// default with its argument.
        /// </summary>
        private short _maxWebRtcClients = 16;
        /// <summary>
        /// Updated on each delivered frame and by ReStartRxVideoClient; compared against
        /// _videoRxTimeout.
        /// </summary>
        protected DateTime _lastVideoRxTime;
        /// <summary>
        /// 1000 * 10 * 1 * 60 = 600000 ms, which is ten minutes without a frame.
        /// </summary>
        protected readonly long _videoRxTimeout = 1000 * 10 * 1 * 60;
        /// <summary>
        /// Fires OnTimeoutVideoRx every minute while a run is connected; RunAsync and the
        /// Reconnected handler start it, while the Closed handler and the run cleanup stop it.
        /// </summary>
        protected Timer _timerTimeoutVideoRx = new Timer();


        /// <summary>
        /// Example: with the last frame at time t, this returns false up to t + 599.999 s and true
        /// from t + 600 s on.
        /// </summary>
        public bool IsLastVideoRxTimeout()
        {
            return ((DateTime.UtcNow - _lastVideoRxTime).TotalMilliseconds >= _videoRxTimeout);
        }


        /// <summary>
        /// Set only when WebRtcLib.Initialize succeeds; the finalizer calls Terminate only in that
        /// case.
        /// </summary>
        public bool WebRtcLibInitialized { get; private set; }





        private bool _running; // guarded by _lock
        /// <summary>
        /// True from the point RunAsync has connected and sent its name and lines, or a reconnect
        /// has finished, until the run ends or the connection closes.
        /// </summary>
        public bool Running
        {
            get
            {
                bool tmpRunning = false;
                lock (_lock)
                {
                    tmpRunning = _running;
                }
                return tmpRunning;
            }
            protected set
            {
                lock (_lock)
                {
                    _running = value;
                }
            }
        }

        private bool _starting; // guarded by _lock
        /// <summary>
        /// Reports true only in the window where a run has claimed the start but has not yet
        /// connected; once _running is set it reads false, even before _starting is cleared.
        /// </summary>
        public bool Starting
        {
            get
            {
                bool tmpStarting = false;
                bool tmpRunning = false;
                lock (_lock)
                {
                    tmpStarting = _starting;
                    tmpRunning = _running;
                }
                return (tmpStarting && !tmpRunning);
            }
            protected set
            {
                lock (_lock)
                {
                    _starting = value;
                }
            }
        }

        /// <summary>
        /// Atomic check-and-claim under _lock: it sets _starting and returns true only when no run
        /// is starting or running, so of two RunAsync calls racing here only one proceeds and the
        /// other returns false.
        /// </summary>
        public bool SetStartingOrLeave()
        {
            bool wasRunningOrStarting = false;
            lock (_lock)
            {
                wasRunningOrStarting = (_starting || _running);
                if (!wasRunningOrStarting)
                {
                    _starting = true;
                }
            }
            return !wasRunningOrStarting;
        }

        /// <summary>
        /// True only when video is enabled, the server address and device name are non-empty, and a
        /// frame has arrived within the last ten minutes.
        /// </summary>
        public bool ShouldBeRunning {
            get
            {
                return (_enableVideo && !string.IsNullOrEmpty(_sMcsApiAddress) && !string.IsNullOrEmpty(_sMcsDeviceName) && !IsLastVideoRxTimeout());
            }
        }


        /// <summary>
        /// Bit n set means line n is wanted; Lines expands it and SetLineFlags sends it.
        /// </summary>
        private UInt32 _lineFlags; // guarded by _lock
        public UInt32 LineFlags
        {
            get
            {
                UInt32 tmpLineFlags = 0;
                lock (_lock)
                {
                    tmpLineFlags = _lineFlags;
                }
                return tmpLineFlags;
            }
            protected set
            {
                lock (_lock)
                {
                    _lineFlags = value;
                }
            }
        }

        /// <summary>
        /// Expands LineFlags into the indices of its set bits, lowest first; for example 0x00000005
        /// gives [0, 2], and 0 gives an empty list, which SetLineFlags treats as a reason to
        /// disconnect while running.
        /// </summary>
        public List<short> Lines
        {
            get
            {
                var currentFlags = LineFlags;
                var lines = new List<short>();
                for (short i = 0; i < 32; i++)
                {
                    if ((currentFlags & (1u << i)) != 0)
                    {
                        lines.Add(i);
                    }
                }
                return lines;
            }
        }

        protected string _url; // guarded by _lock
        /// <summary>
        /// Address of the current run, stored by RunAsync and compared in IsModifiedApiAccess.
        /// </summary>
        public string Url
        {
            get
            {
                string tmpUrl;
                lock (_lock)
                {
                    tmpUrl = _url;
                }
                return tmpUrl;
            }
            protected set
            {
                lock (_lock)
                {
                    _url = value;
                }
            }
        }

        protected string _clientName; // guarded by _lock
        public string ClientName
        {
            get
            {
                string tmpClientName;
                lock (_lock)
                {
                    tmpClientName = _clientName;
                }
                return tmpClientName;
            }
            protected set
            {
                lock (_lock)
                {
                    _clientName = value;
                }
            }
        }

        /// <summary>
        /// Device of the current run, stored by RunAsync and compared in IsModifiedApiAccess.
        /// </summary>
        protected string _deviceName; // guarded by _lock
        public string DeviceName
        {
            get
            {
                string tmpDeviceName;
                lock (_lock)
                {
                    tmpDeviceName = _deviceName;
                }
                return tmpDeviceName;
            }
            protected set
            {
                lock (_lock)
                {
                    _deviceName = value;
                }
            }
        }

        protected int _studioIndex; // guarded by _lock
        /// <summary>
        /// One-based view of _studioIndex: index 0 reads as Studio 1, and the constructor's -1
        /// reads as 0; setting Studio 3 stores index 2. This one-based value is what UpdateLines
        /// receives.
        /// </summary>
        public int Studio
        {
            get
            {
                int displayNumber = 0;
                lock (_lock)
                {
                    displayNumber = _studioIndex + 1;
                }
                return displayNumber;
            }
            set
            {
                lock (_lock)
                {
                    _studioIndex = value - 1;
                }
            }
        }

        /// <summary>
        /// Raw zero-based value, written by SetParameter and RunAsync.
        /// </summary>
        public int StudioIndex
        {
            get
            {
                return _studioIndex;
            }
            set
            {
                _studioIndex = value;
            }
        }



        /// <summary>
        /// Manual-reset, so once set it stays set until the next RunAsync resets it; RunAsync uses
        /// WaitOne(0) on it to tell whether the previous run was told to end.
        /// </summary>
        public ManualResetEvent Canceling { get; set; }

        /// <summary>
        /// Custom add and remove over private events let RemoveAllRxVideoHandler drop every
        /// subscriber by nulling the backing field.
        /// </summary>
        private event RxVideoEventHandler _RxVideoHandler;
        public event RxVideoEventHandler RxVideoHandler
        {
            add
            {
                _RxVideoHandler += value;
            }
            remove
            {
                _RxVideoHandler -= value;
            }
        }

        /// <summary>
        /// Clears both event lists; afterwards frames are discarded and SendMsg does nothing. With
        /// no RxVideoHandler, _lastVideoRxTime also stops being refreshed.
        /// </summary>
        public void RemoveAllRxVideoHandler()
        {
            _RxVideoHandler = null;
            _SendMsgHandler = null;
        }

        private event RxVideoSendMsgEventHandler _SendMsgHandler;
        public event RxVideoSendMsgEventHandler SendMsgHandler
        {
            add
            {
                _SendMsgHandler += value;
            }
            remove
            {
                _SendMsgHandler -= value;
            }
        }

        /// <summary>
        /// Stored by SetParameter when nType is 4 and read by StartRxVideoClient and
        /// ShouldBeRunning.
        /// </summary>
        protected string _sMcsApiAddress; // guarded by _lock
        protected string _sMcsDeviceName; // guarded by _lock
        protected bool _acceptInsecureCertificates; // guarded by _lock
        protected bool _enableVideo; // guarded by _lock
        protected UInt32 _csLineMask; // guarded by _lock


        /// <summary>
        /// Exists only while a run is active: RunAsync creates it, and its cleanup disposes it and
        /// sets it to null, which is why the public methods below check it for null first.
        /// </summary>
        protected SignalRClient _signalRClient;
        /// <summary>
        /// One client per line, indexed by line number; each is constructed with its own index and
        /// reports its events with it.
        /// </summary>
        private WebRtcClient[] _webRtcClient;

        /// <summary>
        /// maxWebRtcClients also sets _maxWebRtcClients, which bounds all of this instance's per-line
        /// loops and index checks.
        /// </summary>
        public CsSignalRVideoRxClient(short maxWebRtcClients)
        {
            _task = null;

            Canceling = new ManualResetEvent(false);

            WebRtcLibInitialized = false;

            _running = false;
            _lineFlags = 0;

            _url = null;
            _deviceName = null;
            _clientName = null;
            // -1 makes Studio read as 0 until a studio is set.
            _studioIndex = -1;

            // The timer is configured but left disabled; only a connected run starts it.
            _timerTimeoutVideoRx.Elapsed += new ElapsedEventHandler(OnTimeoutVideoRx);
            _timerTimeoutVideoRx.Interval = 60 * 1000; // once per minute
            _timerTimeoutVideoRx.AutoReset = true;
            _timerTimeoutVideoRx.Enabled = false;

            // Starting the clock at construction keeps IsLastVideoRxTimeout false for the first
            // ten minutes.
            _lastVideoRxTime = DateTime.UtcNow;


            _webRtcClient = null;

            _maxWebRtcClients = maxWebRtcClients;

            // If native initialization fails here, _webRtcClient stays null and every per-line
            // handler returns early.
            CreateWebRtcClients(maxWebRtcClients);
            _signalRClient = null;
        }

        /// <summary>
        /// Closes and unhooks every client and releases the native library; unlike Dispose, it does
        /// not call Dispose on the clients or touch the timer.
        /// </summary>
        ~CsSignalRVideoRxClient() {
            System.Diagnostics.Trace.TraceInformation("~CsSignalRVideoRxClient()");
            if (_webRtcClient != null) {
                for (short n = 0; n < _maxWebRtcClients; n++) {
                    if (_webRtcClient[n] != null) {
                        _webRtcClient[n].CloseConnection();
                        _webRtcClient[n].Description -= OnLocalWebRtcDescription;
                        _webRtcClient[n].IceCandidate -= OnLocalWebRtcIceCandidate;
                        _webRtcClient[n].VideoReceived -= OnVideoReceivedFromWebRtc;
                    }
                    _webRtcClient[n] = null; // explicit finalize WebRtcClient
                }
            }
            if (_signalRClient != null) {
                _signalRClient.Start -= OnStart;
                _signalRClient.Stop -= OnStop;
                _signalRClient.Description -= OnRemoteDescription;
                _signalRClient.IceCandidate -= OnRemoteIceCandidate;
                _signalRClient.VideoTxStreamingPossible -= OnRemoteTxStreamingPossible;
                _signalRClient.VideoTxStreamReserved -= OnRemoteTxStreamReserved;
                _signalRClient.SetWebRtcSettings -= OnRemoteSetWebRtcSettings;
                _signalRClient = null; // explicit finalize SignalRClient
            }
            if (WebRtcLibInitialized) {
                WebRtcNativeSharp.Pinvoke.WebRtcLib.Terminate();
            }
        }

        /// <summary>
        /// Does work only when disposing is true: it unhooks each client's events before disposing
        /// it, drops the SignalRClient handlers, then disposes the timer and clears all
        /// subscribers. It neither sets Canceling nor terminates the native library.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Trace.TraceInformation("CsSignalRVideoRxClient.Dispose(disposing:{0})", disposing? "True":"False");
                if (_webRtcClient != null)
                {
                    for (short n = 0; n < _maxWebRtcClients; n++)
                    {
                        if (_webRtcClient[n] != null)
                        {
                            _webRtcClient[n].CloseConnection();
                            _webRtcClient[n].Description -= OnLocalWebRtcDescription;
                            _webRtcClient[n].IceCandidate -= OnLocalWebRtcIceCandidate;
                            _webRtcClient[n].VideoReceived -= OnVideoReceivedFromWebRtc;
                            _webRtcClient[n].Dispose();
                        }
                        _webRtcClient[n] = null;
                    }
                }
                if (_signalRClient != null)
                {
                    _signalRClient.Start -= OnStart;
                    _signalRClient.Stop -= OnStop;
                    _signalRClient.Description -= OnRemoteDescription;
                    _signalRClient.IceCandidate -= OnRemoteIceCandidate;
                    _signalRClient.VideoTxStreamingPossible -= OnRemoteTxStreamingPossible;
                    _signalRClient.VideoTxStreamReserved -= OnRemoteTxStreamReserved;
                    _signalRClient.SetWebRtcSettings -= OnRemoteSetWebRtcSettings;
                    _signalRClient = null;
                }

                _timerTimeoutVideoRx.Dispose();

                RemoveAllRxVideoHandler();
            }
        }


        /// <summary>
        /// GC.SuppressFinalize is not called, so the finalizer still runs later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }



        /// <summary>
        /// Initializes the native library at most once per instance and, on success, assigns a new
        /// array of clientCount clients whose events are wired to this instance. A count of zero or
        /// less, or a failed init, leaves _webRtcClient null, and the return value says whether
        /// clients exist. Both calls in this class pass _maxWebRtcClients, so the array length
        /// matches the bound of the per-line loops.
        /// </summary>
        public bool CreateWebRtcClients(int clientCount)
        {
            Trace.TraceInformation("CsSignalRVideoRxClient.CreateWebRtcClients(clientCount:{0})", clientCount.ToString());
            if (clientCount > 0) {
                if (!WebRtcLibInitialized)
                {
                    try
                    {
                        // A missing native library makes Initialize throw.
                        WebRtcNativeSharp.Pinvoke.WebRtcLib.Initialize();
                        WebRtcLibInitialized = true;
                    }
                    catch (Exception)
                    {
                        // usually fails if there are missing support dlls
                        WebRtcLibInitialized = false;
                    }
                }

                if (WebRtcLibInitialized)
                {
                    _webRtcClient = new WebRtcClient[clientCount];
                    // the lineIndex is important for WebRtcClient.Handle -> track configurtion
                    for (short n = 0; n < clientCount; n++)    // 0-31
                    {
                        _webRtcClient[n] = new WebRtcClient(n);
                        _webRtcClient[n].Description += OnLocalWebRtcDescription;
                        _webRtcClient[n].IceCandidate += OnLocalWebRtcIceCandidate;
                        _webRtcClient[n].VideoReceived += OnVideoReceivedFromWebRtc;
                    }
                }
                else
                {
                    _webRtcClient = null;
                }
            }
            else
            {
                _webRtcClient = null;
            }
            return _webRtcClient != null;
        }

        public void SendVideo(Int16 lineIndex, IntPtr data, Int32 dataSize, Int32 width, Int32 height, Int32 stride, VideoFormatType format)
        {
            if (_webRtcClient == null)
            {
                return;
            }
            if ((lineIndex < _maxWebRtcClients)) 
            {
                if (dataSize == 0)
                {
                    // client sends empty packet
                    if (_signalRClient != null && _signalRClient.IsVideoTxStreamingReserved(lineIndex))
                    {
                        this.FreeVideoStream(lineIndex);
                    }
                }
                else
                {
                    if (_webRtcClient[lineIndex] != null)
                    {
                        _webRtcClient[lineIndex].SendVideo(data, dataSize, width, height, stride, format);
                    }
                }
            }
        }

        /// <summary>
        /// Writes indented JSON into jsonResult. A negative lineIndex collects only the inbound
        /// stats of every existing client into a list, and a valid lineIndex gives one object with
        /// outbound and inbound fields. Returns true only when serialization succeeds; on a
        /// serialization error jsonResult holds the exception text, and with no clients or an
        /// unknown line it stays empty.
        /// </summary>
        public bool GetWebRtcStats(Int16 lineIndex, out string jsonResult)
        {
            jsonResult = "";
            if (_webRtcClient != null) {
                // https://docs.microsoft.com/en-us/dotnet/standard/serialization/system-text-json-how-to?pivots=dotnet-5-0
                // https://docs.microsoft.com/en-us/dotnet/standard/serialization/system-text-json-converters-how-to?pivots=dotnet-5-0

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new DoubleConverter() }
                };
                if (lineIndex < 0)
                {
                    // return stats for all lines
                    var statsList = new List<InboundVideoStats>(_maxWebRtcClients);
                    for (int n = 0; n < _maxWebRtcClients; n++)
                    {
                        if (_webRtcClient[n] != null)
                        {
                            var stats = _webRtcClient[n].GetStats();
                            statsList.Add(stats.InboundVideoStats);
                        }
                    }
                    try
                    {
                        jsonResult = JsonSerializer.Serialize(statsList, options);
                        return true;
                    }
                    catch (Exception ex2)
                    {
                        jsonResult = ex2.ToString();
                    }
                } else if ((lineIndex < _maxWebRtcClients) && (_webRtcClient[lineIndex] != null))
                {
                    var stats = _webRtcClient[lineIndex].GetStats();
                    try
                    {
                        var obj = new { outbound = stats.OutboundVideoStats, inbound = stats.InboundVideoStats };
                        jsonResult = JsonSerializer.Serialize(obj, options);
                        return true;
                    }
                    catch (Exception ex2)
                    {
                        jsonResult = ex2.ToString();
                    }

                }

            }
            return false;
        }

        /// <summary>
        /// Forwards an SDP produced by one line's WebRtcClient to the server, tagged with that
        /// line; it is dropped when no run is active.
        /// </summary>
        private void OnLocalWebRtcDescription(Int16 lineIndex, DescriptionEventArgs e)
        {
            if (_signalRClient == null)
            {
                return;
            }
            var rtcSessionDescriptionInit = new RTCSessionDescriptionInit {
                Type = e.Type,
                Sdp = e.Sdp
            };
            _signalRClient.SendDescription(lineIndex, rtcSessionDescriptionInit);
        }

        /// <summary>
        /// Maps a local ICE candidate to the signaling shape: the candidate text comes from e.Sdp,
        /// and the username fragment is always sent empty.
        /// </summary>
        private void OnLocalWebRtcIceCandidate(Int16 lineIndex, IceCandidateEventArgs e)
        {
            if (_signalRClient == null)
            {
                return;
            }
            var rtcICECandidateInit = new RTCIceCandidateInit
            {
                SdpMid = e.SdpMid,
                SdpMLineIndex = e.SdpMLineIndex,
                Candidate = e.Sdp,
                UsernameFragment = ""
            };
            _signalRClient.SendIceCandidate(lineIndex, rtcICECandidateInit);
        }


        /// <summary>
        /// The server asks a line to open its peer connection; indices at or above
        /// _maxWebRtcClients are ignored.
        /// </summary>
        private void OnStart(Int16 lineIndex) {
            if (_webRtcClient == null)
            {
                return;
            }
            Trace.TraceInformation("CsSignalRVideoRxClient.OnStart(lineIndex:{0})", lineIndex.ToString());
            if (lineIndex < _maxWebRtcClients)
            {
                if (_webRtcClient[lineIndex] != null)
                {
                    _webRtcClient[lineIndex].StartConnection();
                }
            }
        }

        /// <summary>
        /// The server asks a line to close its peer connection; the client object stays in its slot
        /// for a later OnStart.
        /// </summary>
        private void OnStop(Int16 lineIndex)
        {
            if (_webRtcClient == null)
            {
                return;
            }
            Trace.TraceInformation("CsSignalRVideoRxClient.OnStop(lineIndex:{0})", lineIndex.ToString());
            if (lineIndex < _maxWebRtcClients)
            {
                if (_webRtcClient[lineIndex] != null)
                {
                    _webRtcClient[lineIndex].CloseConnection();
                }
            }
        }

        /// <summary>
        /// Hands a remote SDP from the server to the WebRtcClient of that line.
        /// </summary>
        private void OnRemoteDescription(Int16 lineIndex, RTCSessionDescriptionInit description)
        {
            if (_webRtcClient == null)
            {
                return;
            }
            if (lineIndex < _maxWebRtcClients)
            {
                if (_webRtcClient[lineIndex] != null)
                {
                    _webRtcClient[lineIndex].SetDescription(description);
                }
            }
        }


        private void OnRemoteIceCandidate(Int16 lineIndex, RTCIceCandidateInit iceCandidate)
        {
            if (_webRtcClient == null)
            {
                return;
            }
            if (lineIndex < _maxWebRtcClients)
            {
                if (_webRtcClient[lineIndex] != null)
                {
                    _webRtcClient[lineIndex].SetIceCandidate(iceCandidate);
                }
            }
        }

        /// <summary>
        /// Turns the server's per-line flag into a line-state message with the line index as nMsg:
        /// uCode 1 with "TX Video possible", or 0 with "TX Video locked".
        /// </summary>
        private void OnRemoteTxStreamingPossible(Int16 lineIndex, bool allow)
        {
            SendMsg((int)MsgType.WM_RX_MSG_TYPE_LINE_STATE, lineIndex, (uint) (allow?1:0), (allow?"TX Video possible":"TX Video locked"));
        }

        /// <summary>
        /// Same shape for the reservation state: uCode 1 when reserved, 0 when free.
        /// </summary>
        private void OnRemoteTxStreamReserved(Int16 lineIndex, bool reserved)
        {
            SendMsg((int)MsgType.WM_RX_MSG_TYPE_LINE_RESERVED, lineIndex, (uint) (reserved?1:0), (reserved ? "TX Video reserved" : "TX Video free"));
        }

        /// <summary>
        /// Server-wide settings apply to every line's client alike.
        /// </summary>
        private void OnRemoteSetWebRtcSettings(HybridClientWebRtcSettings webRtcSettings)
        {
            if (_webRtcClient == null)
            {
                return;
            }
            // set settings to all WebRtc clients
            for (short clientLine = 0; clientLine < _maxWebRtcClients; clientLine++)
            {
                if (_webRtcClient[clientLine] != null)
                {
                    _webRtcClient[clientLine].SetConfiguration(webRtcSettings);
                }
            }
        }



        /// <summary>
        /// Wraps a received frame in RxVideoEventArgs and raises RxVideoHandler. The strides come
        /// from the width: a 1280-wide frame gives StrideY 1280 and StrideU and StrideV 640 each.
        /// The eleven-argument constructor is the pointer form, so subscribers get VideoDataPtr and
        /// VideoDataLength rather than a byte array. IsNdiOutput is false whenever no run is
        /// active. _lastVideoRxTime advances only when a subscriber exists, so with none the
        /// ten-minute timeout still stops the run.
        /// </summary>
        private void OnVideoReceivedFromWebRtc(Int16 lineIndex, VideoEventArgs e)
        {
            if (_RxVideoHandler != null)
            {
                bool bSendsToNdi = _signalRClient != null && _signalRClient.IsNdiStreaming(lineIndex);
                _RxVideoHandler(this, new RxVideoEventArgs(lineIndex, bSendsToNdi, e.Frame.Format, e.Frame.Width, e.Frame.Height, e.Frame.Width, e.Frame.Width / 2, e.Frame.Width / 2, e.Frame.Data, e.Frame.Size, e.Frame.Timestamp));
                _lastVideoRxTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Virtual hook for status output: a subclass can redirect it, and without a subscriber
        /// messages are dropped.
        /// </summary>
        public virtual void SendMsg(int nMsgType, int nMsg, uint uCode, string strMessage)
        {
            if (_SendMsgHandler != null)
            {
                _SendMsgHandler(nMsgType, nMsg, uCode, strMessage);
            }
        }



        /// <summary>
        /// Compares against the address and device stored by the last RunAsync; before any run both
        /// are null, so any non-null pair counts as modified.
        /// </summary>
        public bool IsModifiedApiAccess(String url, String deviceName)
        {
            bool bModified = false;
            lock (_lock)
            {
                bModified = ((deviceName != _deviceName) || (url != _url));
            }
            return bModified;
        }



        /// <summary>
        /// Stores the name locally and sends it to the server, and forceSet resends an unchanged
        /// name. Without an active run it returns before storing anything, so the name is neither
        /// saved nor sent.
        /// </summary>
        public async Task SetClientName(string newClientName, bool forceSet = false)
        {
            if (_signalRClient == null)
            {
                return;
            }
            var currentClientName = this.ClientName;
            if (forceSet || (currentClientName != newClientName))
            {
                this.ClientName = newClientName;
                if (Running)
                {
                    await _signalRClient.SetClientName(newClientName);
                }
                else
                {
                    await _signalRClient.SetClientName(newClientName);
                }
            }
        }

        /// <summary>
        /// Stores the new mask and sends the resulting line list with DeviceName and the one-based
        /// Studio. While running, an empty mask disconnects instead; while not running, an empty
        /// mask sends nothing. Example: running with flags 0x3 sends lines [0, 1], and changing to
        /// 0 calls Disconnect. Without an active SignalRClient it does nothing.
        /// </summary>
        public async Task SetLineFlags(UInt32 newLineFlags, bool forceSet = false)
        {
            if (_signalRClient == null)
            {
                return;
            }
            var currentLineFlags = this.LineFlags;
            if (forceSet || (currentLineFlags != newLineFlags))
            {
                this.LineFlags = newLineFlags;
                if (Running)
                {
                    if (Lines.Count > 0)
                    {
                        await _signalRClient.UpdateLines(Lines.ToArray(), _deviceName, this.Studio);
                    }
                    else
                    {
                        await _signalRClient.Disconnect();
                    }
                }
                else
                {
                    if (Lines.Count > 0)
                    {
                        await _signalRClient.UpdateLines(Lines.ToArray(), _deviceName, this.Studio);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server to reserve the line's transmit stream; this is a no-op without an active
        /// run.
        /// </summary>
        public void ReserveVideoStream(Int16 lineIndex)
        {
            if (_signalRClient == null)
            {
                return;
            }
            _signalRClient.ReserveVideoStream(lineIndex);
        }

        /// <summary>
        /// Releases the line's transmit stream; SendVideo also reaches this on an empty packet.
        /// </summary>
        public void FreeVideoStream(Int16 lineIndex)
        {
            if (_signalRClient == null)
            {
                return;
            }
            _signalRClient.FreeVideoStream(lineIndex);
        }


        /// <summary>
        /// Parameters is read by position: [0] server address, [1] device name, [2]
        /// accept-insecure-certificates flag, [3] enable-video flag, [4] line mask; flags and mask
        /// are parsed as integers, and missing or unparsable entries read as false or 0. The client
        /// name is always stored, the rest only when nType is 4. isModifiedApiAccess reports that
        /// video is enabled and the address or device differs from the running connection.
        /// </summary>
        public void SetParameter(int nType, ref List<string> Parameters, string clientName, int studioIndex, bool isConfigDialogIndex, out bool isModifiedApiAccess)
        {
            var paramCount = Parameters.Count;
            bool acceptInsecureCertificates = false;
            bool enableVideo = false;
            bool changedClientName = false;
            bool changedFlags = false;
            bool changedStudioIndex = false;
            UInt32 csLineMask = 0;
            isModifiedApiAccess = false;
            int iValue;
            if ((paramCount > 2) && Int32.TryParse(Parameters[2], out iValue))
            {
                acceptInsecureCertificates = (iValue != 0);
            }
            if ((paramCount > 3) && Int32.TryParse(Parameters[3], out iValue))
            {
                enableVideo = (iValue != 0);
            }
            if ((paramCount > 4) && Int32.TryParse(Parameters[4], out iValue))
            {
                csLineMask = (UInt32)iValue;
            }
            // Compared before the nType check, so a differing index counts as changed even when
            // nType is not 4 and nothing is stored.
            if (this.StudioIndex != studioIndex) {
                changedStudioIndex = true;
            }
            if (this.ClientName != clientName)
            {
                changedClientName = true;
            }
            this.ClientName = clientName;

            if (nType == 4)
            {
                _sMcsApiAddress = ((paramCount > 0) ? Parameters[0] : "");
                _sMcsDeviceName = ((paramCount > 1) ? Parameters[1] : "");
                _acceptInsecureCertificates = acceptInsecureCertificates;
                // A config-dialog instance never enables video, whatever Parameters[3] says.
                _enableVideo = (isConfigDialogIndex ? false : enableVideo);
                changedFlags = (_csLineMask != csLineMask);
                _csLineMask = csLineMask;
                _studioIndex = studioIndex;
            }
            // Only checked when video is enabled; with video off this stays false.
            isModifiedApiAccess = ((_enableVideo == true) && IsModifiedApiAccess(_sMcsApiAddress, _sMcsDeviceName));
            // Without an address change, mask or studio changes go to the live connection here;
            // with one, nothing is sent here, and the next StartRxVideoClient sends name and flags
            // itself.
            if (Running && !isModifiedApiAccess && (changedFlags||changedStudioIndex))
            {
                SetLineFlags(_csLineMask, true);
            }
            if (Running && !isModifiedApiAccess && changedClientName)
            {
                SetClientName(clientName, true);
            }
        }


        /// <summary>
        /// Runs on a timer thread every minute while connected; after ten minutes without a frame
        /// it requests a stop without waiting.
        /// </summary>
        private void OnTimeoutVideoRx(System.Object source, ElapsedEventArgs e)
        {
            if (IsLastVideoRxTimeout())
            {
                Stop(false);
            }
        }


        /// <summary>
        /// Starts a new run when none is running or the address or device changed, then resends
        /// name and mask with forceSet; those two calls return at once when no SignalRClient
        /// exists. An empty address or device stops any run instead. Both strings must be non-null
        /// here, because their Length is read.
        /// </summary>
        public void StartRxVideoClient()
        {
            if ((_sMcsApiAddress.Length > 0) && (_sMcsDeviceName.Length > 0))
            {
                if (!Running || IsModifiedApiAccess(_sMcsApiAddress, _sMcsDeviceName))
                {
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_LOG, 0, (uint)MessageCode.MC_INFO_LOG_MESSAGE, "Starting RxVideoClient task");
                    SafeRunAsync(_sMcsApiAddress, _sMcsDeviceName, _clientName, _studioIndex, _csLineMask);
                }
                SetClientName(_clientName, true);
                SetLineFlags(_csLineMask, true);
            }
            else
            {
                SendMsg((int)MsgType.WM_RX_MSG_TYPE_LOG, 0, (uint)MessageCode.MC_INFO_LOG_MESSAGE, "Stopping RxVideoClient task");
                Stop(false);
            }
        }

        /// <summary>
        /// Sets Canceling, which releases RunAsync from its wait so it disconnects and cleans up;
        /// with bWait it blocks for up to one second on the task. Does nothing when no run is
        /// starting or running.
        /// </summary>
        public void Stop(bool bWait)
        {
            if (Running || Starting)
            {
                SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_STOP_REQUEST, "Stop the (old) Task");
                Canceling.Set();
                if (bWait && (_task != null))
                {
                    _task.Wait(1000);
                }
                SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_STOP_CANCEL, "Killed by Stop");
            }
        }

        // ReStartRxVideoReceiveClient are updated informations like IP, UDID, LineFlags
        public bool ReStartRxVideoClient(bool isForceRestart)
        {
            // Force: a running or starting run is stopped with a one-second wait before the new
            // start.
            if (isForceRestart)
            {
                if (Running || Starting) {
                    // cancel existing client
                    Stop(true);
                }
                // starts client if there is minimum one licensed line
                _lastVideoRxTime = DateTime.UtcNow;
                StartRxVideoClient();
            } else { // make a trial to start the client
                // starts client if there is minimum one licensed line
                // check if there is already an running client 
                _lastVideoRxTime = DateTime.UtcNow; // check if a client restart is necessary
                if (!Running && !Starting)
                {
                    StartRxVideoClient();
                }
            }
            // Reports the state at return; Running is set only after connect, name and lines have
            // completed, so this can still be false just after a start.
            return Running;
        }

        /// <summary>
        /// Launches RunAsync and keeps its task in _task. If a run is active with the same address
        /// and device, it returns false and starts nothing; if they changed, it cancels that run
        /// and waits up to a second first. RunAsync itself then waits for the old task when it sees
        /// Canceling set, and leaves at once if another run still holds the start claim.
        /// </summary>
        public bool SafeRunAsync(String url, String deviceName, String clientName, int studioIndex, UInt32 lineFlags = 0)
        {
            if (Running)
            {
                if (IsModifiedApiAccess(url, deviceName))
                {
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_START_REQUEST, "Kill the old Task");
                    Canceling.Set();
                    if (_task != null) {
                        _task.Wait(1000);
                    }
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_START_CANCEL, "Killed by Cancel");
                }
                else
                {
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_START_ERROR, "CS Api not modified -> do nothing :-)");
                    return false;
                }
            }
            lock (_lockTask)
            {
                _task = RunAsync(url, deviceName, clientName, studioIndex, lineFlags);
            }
            return true;
        }


        /// <summary>
        /// Lifetime of one connection: claim the start, create the SignalRClient and wire its
        /// events, connect, send name and lines, mark Running, block until Canceling is set,
        /// disconnect, and in every case finish with a cleanup that disposes the SignalRClient and
        /// all WebRtcClients. Every exception is caught and reported through SendMsg, so the task
        /// completes normally.
        /// </summary>
        protected async Task RunAsync(string url, string deviceName, string clientName, int studioIndex, UInt32 lineFlags = 0) {
            // _task is still the previous run here (SafeRunAsync sets it when this returns). A run
            // that was told to end finishes its cleanup first, which would otherwise dispose the
            // clients of this run.
            if ((_task != null) && Canceling.WaitOne(0))
            {
                await _task;
            }
            if (!SetStartingOrLeave())
            {
                // Already running (leave)
                return;
            }
            // Reset here, before connecting, so a Stop made while starting or right after Running
            // is set is kept.
            Canceling.Reset();
            String strLog = "starting (" + url + "," + deviceName + "," + clientName + "," + studioIndex.ToString() + "," + lineFlags.ToString() + ")";
            SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_INFO, strLog);
            try {
                // sets the initial studioIndex
                StudioIndex = studioIndex;
                // sets the initial lineFlags
                LineFlags = lineFlags;


                // Created before Url and DeviceName are stored, so IsModifiedApiAccess still
                // compares against the previous run's values until the assignments below.
                _signalRClient = new SignalRClient(url, _maxWebRtcClients);
                // This local copy lets the Closed handler recognise its own client after
                // _signalRClient has moved on to a later run.
                var signalRClient = _signalRClient;
                // On close, the run is told to end, an empty line list is sent to release the lines
                // and the state is cleared. If that send throws, the timer is left running. A close
                // raised after a later run has started leaves that run alone.
                _signalRClient.Connection.Closed += async (error) =>
                {
                    if (_signalRClient == signalRClient)
                    {
                        Canceling.Set();
                        try
                        {
                            await signalRClient.UpdateLines(new List<Int16>().ToArray(), this.DeviceName, this.Studio);

                            SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_CLOSED, "Connection closed");
                            this.Running = false;
                            this.Starting = false;
                            _timerTimeoutVideoRx.Stop();
                        }
                        catch (Exception ex)
                        {
                            SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_RX_CLIENT_CLOSED, "Error on Connection close");
                            SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_RX_CLIENT_CLOSED, ex.Message);
                            this.Running = false;
                            this.Starting = false;
                        }
                    }
                };
                // send new clientName and deviceName on reconncet
                // see https://docs.microsoft.com/de-de/aspnet/core/signalr/dotnet-client?view=aspnetcore-5.0
                _signalRClient.Connection.Reconnected += async (error) =>
                {
                    // Reads the field, not the local copy, so a reconnect after the cleanup has
                    // nulled it only logs a failure.
                    if (_signalRClient != null)
                    {
                        await _signalRClient.SetClientName(this.ClientName);
                        await _signalRClient.UpdateLines(this.Lines.ToArray(), this.DeviceName, this.Studio);
                        this.Running = true;
                        this.Starting = false;
                        _timerTimeoutVideoRx.Start();
                        SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_RECONNECTED, "Connection (re)connected");
                    }
                    else
                    {
                        SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_RECONNECTED, "Connection reconnect failed. SignalR client not available!");
                    }
                };
                _signalRClient.Start += OnStart;
                _signalRClient.Stop += OnStop;
                _signalRClient.Description += OnRemoteDescription;
                _signalRClient.IceCandidate += OnRemoteIceCandidate;
                _signalRClient.VideoTxStreamingPossible += OnRemoteTxStreamingPossible;
                _signalRClient.VideoTxStreamReserved += OnRemoteTxStreamReserved;
                _signalRClient.SetWebRtcSettings += OnRemoteSetWebRtcSettings;

                // Stored only now, after the new client exists; IsModifiedApiAccess compares
                // against these.
                this.Url = url;
                this.DeviceName = deviceName;
                this.ClientName = clientName;
                this.StudioIndex = studioIndex;

                // The cleanup at the end of every run sets _webRtcClient to null, so each run
                // after the first builds fresh clients here, while the first run uses the ones
                // made by the constructor.
                if (!WebRtcLibInitialized || _webRtcClient == null)
                {
                    CreateWebRtcClients(_maxWebRtcClients);
                }

                if (WebRtcLibInitialized)
                {
                    // start signal client:
                    // 1. connect to WES
                    // 2. set client name (MCS URL and Device ID)
                    // 3. send the new lines information of the MCS device

                    await _signalRClient.Connect();
                    await _signalRClient.SetClientName(clientName);
                    await _signalRClient.UpdateLines(this.Lines.ToArray(), deviceName, this.Studio);
                    this.Running = true;
                    this.Starting = false;
                    _timerTimeoutVideoRx.Start();
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_STARTED, "Running");

                    // wait for cancel
                    // Blocks the calling thread, not only the task, until Stop or a restart sets
                    // Canceling.
                    Canceling.WaitOne();

                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_INFO_RX_CLIENT_STOPPED, "Stopping");

                    // tell WES to stop MCR:
                    await _signalRClient.Disconnect();

                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (int)MessageCode.MC_STATE_NOT_RUNNING, "Not running");

                    // Starting was cleared when Running was set, so only Running needs resetting;
                    // the cleanup clears Starting again in any case.
                    this.Running = false;
                } else {
                    // Without the native library nothing connects, and the run goes straight to
                    // cleanup.
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_WEBRTC_DLL_NOT_LOADED, "WebRTC dll not loaded");
                    this.Running = false;
                }
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                // The exception's HResult becomes the message code, and the inner message is
                // appended when present.
                if (httpEx.InnerException != null)
                {
                    var msg =  httpEx.Message + " " + httpEx.InnerException.Message;
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)httpEx.HResult, msg);
                } else {
                    SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)httpEx.HResult, httpEx.Message);
                }
                this.Running = false;
                this.Starting = false;
            } catch (Exception ex) {
                SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_RX_CLIENT_CONNECT_MCS, "Failed to connect to Website");
                SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_RX_CLIENT_CONNECT_MCS, ex.Message);
                this.Running = false;
                this.Starting = false;
            }

            // Runs after the normal path and after either catch, because the catch blocks do not
            // rethrow.
            if (true) // cleanup on exit (also on exceptions)
            {
                this.Starting = false;
                _timerTimeoutVideoRx.Stop();

                Trace.TraceInformation("CsSignalRVideoRxClient.RunAsync: Disposing SignalRClient");
                if (_signalRClient != null)
                {
                    try
                    {
                        _signalRClient.Dispose();
                    }
                    catch (Exception exSignal)
                    {
                        SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_RX_CLIENT_CLOSED, "Failed to dispose the connection");
                        SendMsg((int)MsgType.WM_RX_MSG_TYPE_VIDEO_RX_CLIENT, 0, (uint)MessageCode.MC_ERROR_RX_CLIENT_CLOSED, exSignal.Message);
                    }
                }
                _signalRClient = null;

                Trace.TraceInformation("CsSignalRVideoRxClient.RunAsync: Disposing WebRTCClients");
                if (_webRtcClient != null)
                {
                    for (short n = 0; n < _maxWebRtcClients; n++)
                    {
                        if (_webRtcClient[n] != null)
                        {
                            // The slot is cleared before Dispose, so per-line handlers, which
                            // check their slot for null, skip this client from then on.
                            var tmp_webRtcClient = _webRtcClient[n];
                            _webRtcClient[n] = null;
                            tmp_webRtcClient.Dispose();
                        }
                    }
                }
                _webRtcClient = null;
                Trace.TraceInformation("CsSignalRVideoRxClient.RunAsync: Done");
            }
        }

        /// <summary>
        /// Frame payload in one of two forms, a managed byte array or a native pointer with an
        /// explicit length; the form used decides what GetVideoDataArray and GetVideoDataPtr
        /// report.
        /// </summary>
        public class RxVideoEventArgs : EventArgs
        {
            public byte[] VideoData { get; private set; }
            /// <summary>
            /// Base64 view of VideoData, so it carries data only for arguments built from a byte
            /// array.
            /// </summary>
            public string Base64StrVideoData
            {
                get
                {
                    return Convert.ToBase64String(VideoData);
                }
                private set
                {
                    VideoData = Convert.FromBase64String(value);
                }

            }
            public IntPtr VideoDataPtr { get; private set; }

            private int _videoDataLength;
            /// <summary>
            /// Array length in the byte-array form, stored size in the pointer form; for example, a
            /// 100-byte array reports 100 even though _videoDataLength was set to 0.
            /// </summary>
            public int VideoDataLength
            {
                get
                {
                    if (VideoData == null)
                    {
                        return _videoDataLength;
                    }
                    return VideoData.Length;
                }
                private set
                {
                    _videoDataLength = value;
                }
            }


            public Int16 LineIndex { get; private set; }

            public long Timestamp { get; private set; }

            public bool IsNdiOutput { get; private set; }

            public VideoFormatType Format { get; private set; }
            public int Width { get; private set; }
            public int Height { get; private set; }
            public int StrideY { get; private set; }
            public int StrideU { get; private set; }
            public int StrideV { get; private set; }

            public RxVideoEventArgs(Int16 lineIndex, bool isNdiOutput, VideoFormatType format, Int32 width, Int32 height, Int32 strideY, Int32 strideU, Int32 strideV, byte[] videoData, long timestamp)
            {
                Format = format;
                VideoData = videoData;
                VideoDataPtr = IntPtr.Zero;
                _videoDataLength = 0;
                LineIndex = lineIndex;
                Timestamp = timestamp;
                IsNdiOutput = isNdiOutput;
                Width = width;
                Height = height;
                StrideY = strideY;
                StrideU = strideU;
                StrideV = strideV;
            }

            public RxVideoEventArgs(Int16 lineIndex, bool isNdiOutput, VideoFormatType format, Int32 width, Int32 height, Int32 strideY, Int32 strideU, Int32 strideV, IntPtr videoDataPtr, Int32 videoDataSize, long timestamp)
            {
                Format = format;
                VideoData = null;
                VideoDataPtr = videoDataPtr;
                VideoDataLength = videoDataSize;
                LineIndex = lineIndex;
                Timestamp = timestamp;
                IsNdiOutput = isNdiOutput;
                Width = width;
                Height = height;
                StrideY = strideY;
                StrideU = strideU;
                StrideV = strideV;
            }

            /// <summary>
            /// Returns false for the pointer form, where videoData comes back null.
            /// </summary>
            public bool GetVideoDataArray(out byte[] videoData, out long timestamp)
            {
                videoData = this.VideoData;
                timestamp = this.Timestamp;
                return (videoData != null);
            }

            /// <summary>
            /// Always returns true; in the byte-array form the pointer is IntPtr.Zero and the
            /// length is the array's length.
            /// </summary>
            public bool GetVideoDataPtr(out IntPtr videoDataPtr, out int videoDataLength, out long timestamp) {
                videoDataPtr = this.VideoDataPtr;
                videoDataLength = this.VideoDataLength;
                timestamp = this.Timestamp;
                return true;
            }
        }
        /// <summary>
        /// Raised once per received frame, with this client as sender.
        /// </summary>
        public delegate void RxVideoEventHandler(object sender, RxVideoEventArgs e);
        /// <summary>
        /// Same parameters as SendMsg, which forwards them unchanged.
        /// </summary>
        public delegate void RxVideoSendMsgEventHandler(int nMsgType, int nMsg, uint uCode, string strMessage);
    }
}
