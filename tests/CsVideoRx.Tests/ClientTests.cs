/*
 * Tests a running receive client against a test hub session: what the client announces to the hub,
 * how hub calls open, close and configure lines, how frames sent on a line come back to the host,
 * and how the run starts, stops, times out, restarts and reconnects. Most checks wait for text in
 * the hub's output or in the client's messages, because the client reacts asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using WebRtcNativeSharp.Models;
using Xunit;

namespace CsVideoRx.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Kept as ints so they can be compared with the Type of each recorded message.
        /// </summary>
        private const int LineState = (int)MsgType.WM_RX_MSG_TYPE_LINE_STATE;
        private const int LineReserved = (int)MsgType.WM_RX_MSG_TYPE_LINE_RESERVED;

        [Fact]
        public void StartAnnouncesNameAndLinesToTheHub()
        {
            using var session = new HubSession();
            session.WaitForHub("SetClientName [\"RxTest\"]");
            session.WaitForHub("UpdateLines [[0,1],\"StudioA\",1]");
            Assert.True(session.Client.Running);
        }

        [Fact]
        public void WithoutAddressTheClientDoesNotStart()
        {
            var client = TestSupport.NewClient();
            var messages = new List<string>();
            client.SendMsgHandler += (type, line, code, text) => messages.Add(text);
            // The address is empty, so the restart below only stops and never connects.
            var parameters = new List<string> { "", "StudioA", "0", "1", "3" };
            client.SetParameter(4, ref parameters, "RxTest", 0, false, out _);
            client.ReStartRxVideoClient(true);
            // Exactly one message is expected, so the stop must not also report a connection
            // attempt.
            Assert.Equal(new[] { "Stopping RxVideoClient task" }, messages);
            Assert.False(client.Running);
        }

        [Fact]
        public void AnOpenedLineOffersAndItsFramesReachTheHost()
        {
            using var session = new HubSession();
            session.Open(1);
            session.WaitForHub("IceCandidate [1,{\"candidate\":\"candidate:1 1 udp 2122260223 127.0.0.1 9 typ host\",\"sdpMid\":\"0\",\"sdpMLineIndex\":0");
            session.Type("IceCandidate 1 {\"candidate\":\"candidate:2 1 udp 1 127.0.0.1 5002 typ host\",\"sdpMid\":\"0\",\"sdpMLineIndex\":0}");

            Assert.Null(session.Send(0));
            var frame = session.Send(1);
            Assert.NotNull(frame);
            // 64*48*3/2 = 4608 bytes for an I420 frame.
            Assert.Equal((1, VideoFormatType.I420, 64, 48, 64 * 48 * 3 / 2, false), (frame.LineIndex, frame.Format, frame.Width, frame.Height, frame.VideoDataLength, frame.IsNdiOutput));
            // The chroma strides are half the luma stride: 64 / 2 = 32.
            Assert.Equal((64, 32, 32, 1L), (frame.StrideY, frame.StrideU, frame.StrideV, frame.Timestamp));
        }

        [Fact]
        public void NdiStreamShowsInTheLinesFrames()
        {
            using var session = new HubSession();
            session.Open(0);
            session.Type("SetNdiStream 0 true");
            // Polled because the NDI switch reaches the line's frames only after the hub call has
            // been processed.
            TestSupport.WaitUntil(() => session.Send(0).IsNdiOutput);
            session.Type("SetNdiStream 0 false");
            TestSupport.WaitUntil(() => !session.Send(0).IsNdiOutput);
        }

        [Fact]
        public void TxStateReachesTheHost()
        {
            using var session = new HubSession();
            session.Type("VideoRxStreamOpened 1");
            session.Type("VideoRxStreamBlocked 1");
            session.Type("VideoRxStreamReserved 1");
            session.WaitForMessage("TX Video reserved");
            var lineMessages = session.Messages.Where(m => m.Type == LineState || m.Type == LineReserved).Select(m => (m.Type, m.Line, m.Code));
            // Three hub calls produce four line messages, and both their order and their codes are
            // checked.
            Assert.Equal(new[] { (LineState, 1, 1u), (LineReserved, 1, 0u), (LineState, 1, 0u), (LineReserved, 1, 1u) }, lineMessages);
        }

        [Fact]
        public void AnEmptyFrameFreesAReservedLine()
        {
            using var session = new HubSession();
            session.Client.SendVideo(1, System.IntPtr.Zero, 0, 0, 0, 0, VideoFormatType.I420);
            session.Client.ReserveVideoStream(1);
            session.WaitForHub("ReserveVideoStream [1]");
            // The empty frame sent before the reservation freed nothing.
            Assert.DoesNotContain("FreeVideoStream", session.HubOutput);
            session.Client.SendVideo(1, System.IntPtr.Zero, 0, 0, 0, 0, VideoFormatType.I420);
            session.WaitForHub("FreeVideoStream [1]");
        }

        [Fact]
        public void WebRtcSettingsReachEveryLine()
        {
            using var session = new HubSession();
            session.Type("SetWebRtcSettings {\"stunServer\":\"stun:127.0.0.1:3478\",\"rtpPortRange\":{\"minPort\":40000,\"maxPort\":40100},\"turnServers\":[{\"url\":\"turn:127.0.0.1:3478\",\"username\":\"u\",\"password\":\"p\"}]}");
            session.Open(0);
            session.Open(5);
            // Both lines use port 40000, the bottom of the configured range, so settings received
            // before a line opened still apply to it.
            session.WaitForHub("IceCandidate [0,{\"candidate\":\"candidate:1 1 udp 2122260223 127.0.0.1 40000 typ host\"");
            session.WaitForHub("IceCandidate [5,{\"candidate\":\"candidate:1 1 udp 2122260223 127.0.0.1 40000 typ host\"");
        }

        [Fact]
        public void ChangesWhileRunningReachTheHubAndAnEmptyMaskDisconnects()
        {
            using var session = new HubSession();
            session.Configure("5", "Renamed");
            session.WaitForHub("UpdateLines [[0,2],\"StudioA\",1]");
            session.WaitForHub("SetClientName [\"Renamed\"]");
            // Mask 0 selects no lines, which disconnects the hub and ends the run.
            session.Configure("0", "Renamed");
            TestSupport.WaitUntil(() => !session.Client.Running);
            // The closed connection ends the run.
            session.WaitForMessage("Not running");
        }

        [Fact]
        public void HangUpDropsTheLinesFrames()
        {
            using var session = new HubSession();
            session.Open(0);
            Assert.NotNull(session.Send(0));
            session.Type("HangUp 0");
            // Polled because the hang-up takes effect asynchronously.
            TestSupport.WaitUntil(() => session.Send(0) == null);
        }

        [Fact]
        public void StopEndsTheRun()
        {
            using var session = new HubSession();
            session.Client.Stop(true);
            session.WaitForMessage("Stopping");
            session.WaitForMessage("Not running");
            TestSupport.WaitUntil(() => !session.Client.Running);
        }

        [Fact]
        public void TenMinutesWithoutAFrameStopTheRun()
        {
            using var session = new HubSession();
            // Makes the last frame look old enough that the run stops for lack of frames.
            session.Client.AgeLastFrame();
            session.WaitForMessage("Not running");
            Assert.False(session.Client.Running);
        }

        [Fact]
        public async Task ARestartWhileStillConnectingStartsOnTheNewAddress()
        {
            using var session = new HubSession();
            // A server that takes the connection and never answers keeps the client starting.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var accepted = silent.AcceptTcpClientAsync();
            var parameters = new List<string> { $"http://{silent.LocalEndpoint}/", "StudioA", "0", "1", "3" };
            session.Client.SetParameter(4, ref parameters, "RxTest", 0, false, out _);
            session.Client.ReStartRxVideoClient(true);
            // Waits up to five seconds until the client has connected to the silent server and is
            // still starting.
            using var connection = await accepted.WaitAsync(TimeSpan.FromSeconds(5));

            session.Configure("3", "RxTest");
            // The restart is issued while the first run is still connecting, and the run must end
            // up on the session's hub URL.
            session.Client.ReStartRxVideoClient(true);
            connection.Close();
            silent.Stop();
            TestSupport.WaitUntil(() => session.Client.Running && session.Client.Url == session.Url);
        }

        [Fact]
        public void AReconnectSendsNameAndLinesAgain()
        {
            using var session = new HubSession();
            // After the hub comes back, name and lines must be announced again without a new call
            // from the host.
            session.RestartHub();
            session.WaitForHub("SetClientName [\"RxTest\"]");
            session.WaitForHub("UpdateLines [[0,1],\"StudioA\",1]");
            session.WaitForMessage("Connection (re)connected");
        }
    }
}
