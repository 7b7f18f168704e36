/*
 * Tests the native PeerConnection binding directly: offers and their candidates and state changes,
 * the order of events when calls follow each other quickly, frames and audio that loop back only
 * under given conditions, the counters reported in stats, the maximum buffer size, and the
 * client's JSON stats for one line or for all lines. xUnit creates a new instance for every test,
 * so each test gets a fresh connection and a fresh frame buffer, both released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WebRtcNativeSharp;
using WebRtcNativeSharp.Models;
using Xunit;

namespace CsVideoRx.Tests
{
    public class NativeLibraryTests : IDisposable
    {
        private readonly PeerConnection _connection = new PeerConnection();
        /// <summary>
        /// 64*48*3/2 = 4608 bytes, one 64x48 I420 frame, shared by the video tests.
        /// </summary>
        private readonly IntPtr _frame = Marshal.AllocHGlobal(64 * 48 * 3 / 2);

        public void Dispose()
        {
            _connection.Dispose();
            Marshal.FreeHGlobal(_frame);
        }

        /// <summary>
        /// Opens an offer and blocks until its description arrives, so frames sent afterwards are
        /// looped back; TrySetResult ignores any later descriptions.
        /// </summary>
        private void Offer()
        {
            var offered = new TaskCompletionSource<DescriptionEventArgs>();
            _connection.Description += (sender, e) => offered.TrySetResult(e);
            _connection.CreateOffer();
            TestSupport.Wait(offered);
        }

        [Fact]
        public void OfferGivesDescriptionCandidateAndStates()
        {
            var offered = new TaskCompletionSource<DescriptionEventArgs>();
            var candidate = new TaskCompletionSource<IceCandidateEventArgs>();
            var states = new List<ConnectionState>();
            _connection.Description += (sender, e) => offered.TrySetResult(e);
            _connection.IceCandidate += (sender, e) => candidate.TrySetResult(e);
            _connection.ConnectionStateChange += (sender, state) => { lock (states) states.Add(state); };

            // With these arguments the offer has a video section and no audio section.
            _connection.CreateOffer(false, true);
            var offer = TestSupport.Wait(offered);
            Assert.Equal("offer", offer.Type);
            Assert.Contains("m=video", offer.Sdp);
            Assert.DoesNotContain("m=audio", offer.Sdp);
            Assert.StartsWith("candidate:1 1 udp", TestSupport.Wait(candidate).Sdp);

            TestSupport.WaitUntil(() => { lock (states) return states.Contains(ConnectionState.Connecting); });
            // Feeding the offer back as the answer is enough to reach Connected.
            _connection.SetDescription(new DescriptionEventArgs { Type = "answer", Sdp = offer.Sdp });
            TestSupport.WaitUntil(() => { lock (states) return states.Contains(ConnectionState.Connected); });
            _connection.CloseConnection();
            TestSupport.WaitUntil(() => { lock (states) return states.Contains(ConnectionState.Closed); });
        }

        [Fact]
        public void CallsAndTheirEventsKeepTheirOrder()
        {
            var states = new List<ConnectionState>();
            var closed = new ManualResetEventSlim();
            _connection.ConnectionStateChange += (sender, state) =>
            {
                // The handler of the first state is slow; the close must not overtake it.
                if (state == ConnectionState.Connecting) closed.Wait(500);
                lock (states) states.Add(state);
                if (state == ConnectionState.Closed) closed.Set();
            };
            _connection.CreateOffer();
            _connection.CloseConnection();
            TestSupport.WaitUntil(() => { lock (states) return states.Count == 2; });
            // Closed must come after Connecting even though the Connecting handler blocks for up
            // to 500 ms.
            Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Closed }, states);
        }

        [Fact]
        public void FramesComeBackOnlyWhileAnOfferIsOpen()
        {
            var frames = new List<VideoFrame>();
            _connection.VideoReceived += (sender, e) => frames.Add(e.Frame);

            // No offer is open yet, so the frame is dropped.
            _connection.SendI420Video(_frame, 64 * 48 * 3 / 2, 64, 48, 64);
            Assert.Empty(frames);

            Offer();
            _connection.SendNV12Video(_frame, 64 * 48 * 3 / 2, 64, 48, 64);
            var frame = Assert.Single(frames);
            // The returned frame carries the same pointer and size that were sent, and reports the
            // format it was sent in.
            Assert.Equal((_frame, 64 * 48 * 3 / 2, 64, 48, VideoFormatType.NV12), (frame.Data, frame.Size, frame.Width, frame.Height, frame.Format));

            _connection.CloseConnection();
            // 64*48*2 = 6144 bytes for I422; after the close it is not looped back.
            _connection.SendI422Video(_frame, 64 * 48 * 2, 64, 48, 64);
            Assert.Single(frames);
        }

        [Fact]
        public void AudioOfTheRightLengthComesBack()
        {
            var sizes = new List<int>();
            _connection.AudioReceived += (sender, e) => sizes.Add(e.Size);
            _connection.SendAudio(new byte[960]);
            _connection.SendAudio(new short[480]);
            _connection.SendAudio(new byte[100]);
            _connection.SendAudio(new short[100]);
            // 960 bytes and 480 shorts are the same 960 bytes and both return; the 100-element
            // buffers return nothing.
            Assert.Equal(new[] { 960, 960 }, sizes);
        }

        [Fact]
        public void StatsCountWhatWasSentReceivedAndRequested()
        {
            Offer();
            _connection.SendI420Video(_frame, 64 * 48 * 3 / 2, 64, 48, 64);
            _connection.SendAudio(new byte[960]);
            _connection.RequestRefreshFrame();
            var stats = _connection.GetStats();
            Assert.Equal((1u, 64u, 48u), (stats.OutboundVideoStats.FramesSent, stats.OutboundVideoStats.FrameWidth, stats.OutboundVideoStats.FrameHeight));
            // 4608 received bytes match the one 64x48 I420 frame; the refresh request counts as
            // one PLI.
            Assert.Equal((1, 4608ul, 1u), (stats.InboundVideoStats.FramesReceived, stats.InboundVideoStats.BytesReceived, stats.InboundVideoStats.PliCount));
            Assert.Equal((1u, 960ul), (stats.OutboundAudioStats.PacketsSent, stats.OutboundAudioStats.BytesSent));
            Assert.Equal((1u, 960ul), (stats.InboundAudioStats.PacketsReceived, stats.InboundAudioStats.BytesReceived));
        }

        [Fact]
        public void MaxVideoBufferHoldsOneFullHdI420Frame()
        {
            // 1920*1080*3/2 = 3,110,400 bytes.
            Assert.Equal(1920 * 1080 * 3 / 2, _connection.GetMaxVideoBufferSize());
        }

        [Fact]
        public void WebRtcStatsForOneLineAndForAllLines()
        {
            // A client with fewer lines, made before the other, keeps its own line count.
            var small = new CsSignalRVideoRxClient(4);
            GC.SuppressFinalize(small);
            var client = TestSupport.NewClient();
            client.SendVideo(2, _frame, 64 * 48 * 3 / 2, 64, 48, 64, VideoFormatType.I420);

            // For a single line the JSON has separate outbound and inbound objects.
            Assert.True(client.GetWebRtcStats(2, out string json));
            var line = JsonDocument.Parse(json).RootElement;
            Assert.Equal(1, line.GetProperty("outbound").GetProperty("FramesSent").GetInt32());
            Assert.Equal(64, line.GetProperty("inbound").GetProperty("FrameWidth").GetInt32());

            // -1 asks for all lines as one array, one element per line.
            Assert.True(client.GetWebRtcStats(-1, out json));
            var lines = JsonDocument.Parse(json).RootElement;
            Assert.Equal(16, lines.GetArrayLength());
            Assert.Equal(1, lines[2].GetProperty("FramesReceived").GetInt32());
            Assert.Equal(0, lines[3].GetProperty("FramesReceived").GetInt32());
            client.Dispose();

            Assert.True(small.GetWebRtcStats(-1, out json));
            // The four-line client still reports four entries after the sixteen-line one was
            // created and disposed.
            Assert.Equal(4, JsonDocument.Parse(json).RootElement.GetArrayLength());
            small.Dispose();
        }
    }
}
