/*
 * Connects to a SignalR hub and relays WebRTC signaling for a set of numbered lines in both
 * directions. The constructor builds the hub URL, sets the TLS options of the HTTP handler and
 * binds each hub message to a private handler. Those handlers update the per-line state array and
 * then raise the matching public event. Outgoing calls such as descriptions, ICE candidates and
 * stream reservations go through InvokeAsync on the same connection, so Connect has to finish
 * before any of them can be sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CsWebRtcReceiver.Models;
using Microsoft.AspNetCore.SignalR.Client;
using WebRtcNativeSharp.Models;

namespace CsVideoRx
{
    public class SignalRClient
    {
        private readonly HubConnection _connection;
        /// <summary>
        /// One entry per line index, sized by the constructor's maxWebRtcClients. The hub handlers
        /// write it and the Is… queries read it, so it is the only local record of what the hub
        /// last reported for each line.
        /// </summary>
        private LineStateInfo[] _lineInfoState;
        public HubConnection Connection => _connection;

        #region State Helpers
        /// <summary>
        /// All six helpers share the same guard: an index at or past the array length reads as
        /// false and a write to it is ignored. A hub message for a line beyond maxWebRtcClients
        /// therefore changes no state, but its handler still raises the event.
        /// </summary>
        public bool IsNdiStreaming(int lineIndex)
        {
            return _lineInfoState is not null && lineIndex < _lineInfoState.Length && _lineInfoState[lineIndex].NdiStreamingActive;
        }
        private void SetNdiStreaming(int lineIndex, bool set)
        {
            if (_lineInfoState is not null && lineIndex < _lineInfoState.Length)
            {
                _lineInfoState[lineIndex].NdiStreamingActive = set;
            }
        }
        public bool IsVideoTxStreamingPossible(int lineIndex)
        {
            return _lineInfoState is not null && lineIndex < _lineInfoState.Length && _lineInfoState[lineIndex].VideoTxStreamingPossible;
        }
        private void SetVideoTxStreamingPossible(int lineIndex, bool possible)
        {
            if (_lineInfoState is not null && lineIndex < _lineInfoState.Length)
            {
                _lineInfoState[lineIndex].VideoTxStreamingPossible = possible;
            }
        }
        public bool IsVideoTxStreamingReserved(int lineIndex)
        {
            return _lineInfoState is not null && lineIndex < _lineInfoState.Length && _lineInfoState[lineIndex].ReservedVideoTxStream;
        }
        private void SetVideoTxStreamingReserved(int lineIndex, bool reserved)
        {
            if (_lineInfoState is not null && lineIndex < _lineInfoState.Length)
            {
                _lineInfoState[lineIndex].ReservedVideoTxStream = reserved;
            }
        }
        #endregion State Helpers

        /// <summary>
        /// Nothing is sent here; the connection is only built and its handlers registered. Connect
        /// must be called before any hub call, and the handlers are in place before the first
        /// message can arrive.
        /// </summary>
        public SignalRClient(string url, int maxWebRtcClients)
        {
            _lineInfoState = new LineStateInfo[maxWebRtcClients];
            if (_lineInfoState is not null)
            {
                // Each slot is filled before use so the helpers can read and write its flags
                // directly.
                for(int lineIndex = 0; lineIndex < maxWebRtcClients; lineIndex++)
                {
                    _lineInfoState[lineIndex] = new LineStateInfo();
                }
            }

            var signalREndPoint = new Uri(new Uri(url), "hybridVideoWebRtcSignalingHub");
            Console.WriteLine($"*******\n\nsignalREndPoint : {signalREndPoint}\n\n*******");

            _connection = new HubConnectionBuilder()
                .WithUrl(signalREndPoint, opts =>
                {
                    // Create a custom validation callback for the Http client
                    opts.HttpMessageHandlerFactory = message =>
                    {
                        // Only an HttpClientHandler gets the certificate callback and protocol
                        // settings; any other handler type is returned unchanged.
                        if (message is HttpClientHandler clientHandler)
                        {
                            // Add validation logic for the server certificate
                            clientHandler.ServerCertificateCustomValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
                            {
                                // Accept only certificates without validation errors
                                return sslPolicyErrors == SslPolicyErrors.None;
                            };

                            // Specify allowed protocols
                            var protocols = new List<SslProtocols>
                            {
                                SslProtocols.Tls,
                                SslProtocols.Tls11,
                                SslProtocols.Tls12,
                                SslProtocols.Tls13
                            };

                            // Try to use the max of tls protocols
                            var maxSslProtocols = SslProtocols.None;
                            // Starts from the union of all four versions, Tls | Tls11 | Tls12 |
                            // Tls13.
                            foreach (var protocol in protocols)
                            {
                                maxSslProtocols |= protocol;
                            }
                            // Each NotSupportedException drops the oldest remaining version and
                            // rebuilds the union, e.g. Tls | Tls11 | Tls12 | Tls13 becomes Tls11 |
                            // Tls12 | Tls13 and then Tls12 | Tls13. Once all four are removed the
                            // set is None, and the loop ends without assigning SslProtocols.
                            while (maxSslProtocols != SslProtocols.None)
                            {
                                try
                                {
                                    clientHandler.SslProtocols = maxSslProtocols;
                                    break;
                                }
                                catch (NotSupportedException)
                                {
                                    protocols.RemoveAt(0);
                                    maxSslProtocols = SslProtocols.None;
                                    foreach(var protocol in protocols)
                                    {
                                        maxSslProtocols |= protocol;
                                    }
                                }
                            }
                        }
                        // The same handler instance is handed back to SignalR, now carrying the
                        // callback and protocol set.
                        return message;
                    };
                })
                .WithAutomaticReconnect()
                .Build();

            // Each hub method name is bound with the argument types the hub sends. HangUp surfaces
            // as the Stop event, and the three VideoRxStream messages drive the VideoTx state and
            // events.
            _connection.On<short>("Start", OnStart);
            _connection.On<short>("HangUp", OnHangUp);
            _connection.On<short, bool>("SetNdiStream", OnSetNdiStream);
            _connection.On<short, RTCSessionDescriptionInit>("Description", OnWebRtcDescription);
            _connection.On<short, RTCIceCandidateInit>("IceCandidate", OnWebRtcIceCandidate);
            _connection.On<short>("VideoRxStreamOpened", OnVideoRxStreamOpened);
            _connection.On<short>("VideoRxStreamBlocked", OnVideoRxStreamBlocked);
            _connection.On<short>("VideoRxStreamReserved", OnVideoRxStreamReserved);
            _connection.On<HybridClientWebRtcSettings>("SetWebRtcSettings", OnSetWebRtcSettings);
        }

        ~SignalRClient()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // DisposeAsync is started but not awaited, so Dispose returns before the
                // connection has finished shutting down.
                _ = _connection.DisposeAsync();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public async Task Connect()
        {
            // StartAsync throws if the first connection attempt fails. WithAutomaticReconnect only
            // retries after a connection has been established, so that first failure reaches the
            // caller.
            await _connection.StartAsync();
            Trace.TraceInformation("SignalR client connected!");
        }

        public async Task Disconnect()
        {
            // Exceptions from StopAsync are traced and not rethrown, so callers of Disconnect see
            // it complete normally.
            try
            {
                await _connection.StopAsync();
                Trace.TraceInformation("SignalR client disconnected!");
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        public async Task UpdateLines(IEnumerable<short> lineIndices, string deviceName, int studio)
        {
            // lineIndices is enumerated once for the trace text and again when SignalR serializes
            // it for the hub call.
            Trace.TraceInformation("SignalRClient.UpdateLines(lineIndices: {0}, deviceName: {1}, studio: {2})", string.Join(",", lineIndices), deviceName, studio);
            await _connection.InvokeAsync("UpdateLines", lineIndices, deviceName, studio);
        }

        public async Task SetClientName(string clientName)
        {
            Trace.TraceInformation("SignalRClient.SetClientName(clientName: {0})", clientName);
            await _connection.InvokeAsync("SetClientName", clientName);
        }

        public event Action<short> Start;
        public event Action<short> Stop;
        public event Action<short,bool> NdiStreamingStateChange;
        public event Action<short, RTCSessionDescriptionInit> Description;
        public event Action<short, RTCIceCandidateInit> IceCandidate;
        public event Action<short, bool> VideoTxStreamingPossible;
        public event Action<short, bool> VideoTxStreamReserved;
        public event Action<HybridClientWebRtcSettings> SetWebRtcSettings;

        /// <summary>
        /// The local reserved flag is set before the hub call, so it already reads true while the
        /// call is pending and stays true if the call throws. A later VideoRxStreamOpened from the
        /// hub clears it.
        /// </summary>
        public async Task ReserveVideoStream(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.ReserveVideoStream(lineIndex: {0})", lineIndex);
            SetVideoTxStreamingReserved(lineIndex, true);
            await _connection.InvokeAsync("ReserveVideoStream", lineIndex);
        }

        /// <summary>
        /// Unlike ReserveVideoStream, the flag is cleared only after the hub call returns. A call
        /// that throws leaves the line marked reserved.
        /// </summary>
        public async Task FreeVideoStream(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.FreeVideoStream(lineIndex: {0})", lineIndex);
            await _connection.InvokeAsync("FreeVideoStream", lineIndex);
            SetVideoTxStreamingReserved(lineIndex, false);
        }

        public async Task SendDescription(short lineIndex, RTCSessionDescriptionInit description)
        {
            // Only the description type goes to the trace, not the SDP text.
            Trace.TraceInformation("SignalRClient.SendDescription(lineIndex: {0}, description: {1})", lineIndex, description.Type);
            await _connection.InvokeAsync("Description", lineIndex, description);
        }

        public async Task SendIceCandidate(short lineIndex, RTCIceCandidateInit candidate)
        {
            Trace.TraceInformation("SignalRClient.SendIceCandidate(lineIndex: {0}, candidate: {1})", lineIndex, candidate.Candidate);
            await _connection.InvokeAsync("IceCandidate", lineIndex, candidate);
        }
        #region Handlers

        /// <summary>
        /// Each handler below traces the call, updates local state where it has any, and raises its
        /// event. The null-conditional invoke skips events that have no subscribers.
        /// </summary>
        private void OnStart(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.OnStart(lineIndex: {0})", lineIndex);
            Start?.Invoke(lineIndex);
        }
        private void OnHangUp(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.OnHangUp(lineIndex: {0})", lineIndex);
            Stop?.Invoke(lineIndex);
        }
        /// <summary>
        /// This handler writes no trace line. State is stored before the event fires, so a
        /// subscriber calling IsNdiStreaming sees the new value.
        /// </summary>
        private void OnSetNdiStream(short lineIndex, bool ndiStreamingActive)
        {
            SetNdiStreaming(lineIndex, ndiStreamingActive);
            NdiStreamingStateChange?.Invoke(lineIndex, ndiStreamingActive);
        }
        private void OnWebRtcDescription(short lineIndex, RTCSessionDescriptionInit description)
        {
            Trace.TraceInformation("SignalRClient.OnWebRtcDescription(lineIndex: {0}, description: {1})", lineIndex, description.Type);
            Description?.Invoke(lineIndex, description);
        }

        private void OnWebRtcIceCandidate(short lineIndex, RTCIceCandidateInit iceCandidate)
        {
            Trace.TraceInformation("SignalRClient.OnWebRtcIceCandidate(lineIndex: {0}, candidate: {1})", lineIndex, iceCandidate.Candidate);
            IceCandidate?.Invoke(lineIndex, iceCandidate);
        }
        /// <summary>
        /// Local state is updated first, then VideoTxStreamingPossible(true) and
        /// VideoTxStreamReserved(false) are raised in that order. Subscribers of either event
        /// therefore find both flags already updated.
        /// </summary>
        private void OnVideoRxStreamOpened(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.OnVideoRxStreamOpened(lineIndex: {0})", lineIndex);
            SetVideoTxStreamingPossible(lineIndex, true);
            SetVideoTxStreamingReserved(lineIndex, false);
            VideoTxStreamingPossible?.Invoke(lineIndex, true);
            VideoTxStreamReserved?.Invoke(lineIndex, false);
        }
        /// <summary>
        /// Blocking clears only the possible flag. A reservation stays recorded until an Opened
        /// message or FreeVideoStream clears it.
        /// </summary>
        private void OnVideoRxStreamBlocked(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.OnVideoRxStreamBlocked(lineIndex: {0})", lineIndex);
            SetVideoTxStreamingPossible(lineIndex, false);
            VideoTxStreamingPossible?.Invoke(lineIndex, false);
        }
        /// <summary>
        /// A reservation reported by the hub sets the same flag that ReserveVideoStream sets
        /// locally, so the two sources cannot be told apart afterwards.
        /// </summary>
        private void OnVideoRxStreamReserved(short lineIndex)
        {
            Trace.TraceInformation("SignalRClient.OnVideoRxStreamReserved(lineIndex: {0})", lineIndex);
            SetVideoTxStreamingReserved(lineIndex, true);
            VideoTxStreamReserved?.Invoke(lineIndex, true);
        }
        /// <summary>
        /// The settings object is passed on as received; this class keeps no copy of it.
        /// </summary>
        private void OnSetWebRtcSettings(HybridClientWebRtcSettings webRtcSettings)
        {
            Trace.TraceInformation("SignalRClient.OnSetWebRtcSettings(...)");
            SetWebRtcSettings?.Invoke(webRtcSettings);
        }
        #endregion Handlers
    }
}
