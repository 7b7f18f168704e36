using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using WebRtcNativeSharp.Models;
using static CsVideoRx.CsSignalRVideoRxClient;

namespace CsVideoRx.Tests
{
    /// <summary>
    /// The hub stand-in on a free loopback port, driven with the lines its console takes, and a
    /// client configured and started on it as a host does, with the host's handlers.
    /// </summary>
    internal sealed class HubSession : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _hubOutput = new StringWriter();
        private WebApplication _hub = SignalingHub.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        private readonly IntPtr _frame = Marshal.AllocHGlobal(64 * 48 * 3 / 2);
        public readonly TestHost Client = TestSupport.NewClient();
        public readonly List<(int Type, int Line, uint Code, string Text)> Messages = new();
        public readonly List<RxVideoEventArgs> Frames = new();
        public string Url { get; }

        public HubSession()
        {
            Console.SetOut(_hubOutput);
            _hub.StartAsync().Wait();
            Url = _hub.Urls.First() + "/";
            Client.SendMsgHandler += (type, line, code, text) => { lock (Messages) Messages.Add((type, line, code, text)); };
            Client.RxVideoHandler += (sender, e) => { lock (Frames) Frames.Add(e); };
            Configure("3", "RxTest");
            Client.ReStartRxVideoClient(true);
            WaitForMessage("Running");
        }

        public void Configure(string mask, string clientName)
        {
            var parameters = new List<string> { Url, "StudioA", "0", "1", mask };
            Client.SetParameter(4, ref parameters, clientName, 0, false, out _);
        }

        /// <summary>Stops the hub and starts a new one on the same address.</summary>
        public void RestartHub()
        {
            _hub.StopAsync().Wait();
            lock (Console.Out) _hubOutput.GetStringBuilder().Clear();
            _hub = SignalingHub.Program.Build(new[] { "--urls", Url });
            _hub.StartAsync().Wait();
        }

        /// <summary>Types a line on the hub's console.</summary>
        public void Type(string line) => SignalingHub.Program.Send(_hub, line).Wait();

        /// <summary>What the hub has written on stdout so far.</summary>
        public string HubOutput
        {
            get { lock (Console.Out) return _hubOutput.ToString(); }
        }

        public void WaitForHub(string line)
        {
            TestSupport.WaitUntil(() => HubOutput.Contains(line));
        }

        public void WaitForMessage(string text)
        {
            TestSupport.WaitUntil(() => { lock (Messages) return Messages.Any(m => m.Text == text); });
        }

        /// <summary>Opens the line from the hub and waits for its offer.</summary>
        public void Open(int line)
        {
            Type($"Start {line}");
            WaitForHub($"Description [{line},{{\"type\":\"offer\"");
        }

        /// <summary>Sends one 64x48 I420 frame on the line; returns the frame that came back, if any.</summary>
        public RxVideoEventArgs Send(short line)
        {
            int count = Frames.Count;
            Client.SendVideo(line, _frame, 64 * 48 * 3 / 2, 64, 48, 64, VideoFormatType.I420);
            lock (Frames) return Frames.Count > count ? Frames.Last() : null;
        }

        public void Dispose()
        {
            // Stop ends a running client; the run then disposes its line and hub clients itself.
            Client.Stop(true);
            _hub.StopAsync().Wait();
            Console.SetOut(_console);
            Marshal.FreeHGlobal(_frame);
        }
    }
}
