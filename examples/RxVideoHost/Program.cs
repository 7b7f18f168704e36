/*
 * A console host that drives one receive client: it subscribes to the client's messages and
 * frames, configures and starts it from the command line, then maps each typed command to one
 * client call until input ends or "quit" is typed. The parameter list and the client name are kept
 * between commands, so each reconfiguration resends the whole list with only the changed field
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CsVideoRx;
using WebRtcNativeSharp.Models;

namespace RxVideoHost
{
    /// <summary>
    /// Does a host's part: creates the client, prints what it reports, configures and starts it
    /// from the arguments (hub address, device name, line mask), then calls it on typed commands.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The number passed sets how many lines the client keeps; stats for all lines come
            // back with one entry per line.
            var client = new CsSignalRVideoRxClient(16);
            client.SendMsgHandler += (type, line, code, text) => Console.WriteLine($"msg {type} {line} {code} {text}");
            client.RxVideoHandler += (sender, e) => Console.WriteLine($"frame line={e.LineIndex} {e.Width}x{e.Height} {e.Format} {e.VideoDataLength} bytes ndi={e.IsNdiOutput}");
            var parameters = new List<string> { args[0], args[1], "0", "1", args[2] };
            string clientName = "RxVideoHost";
            // Only type 4 applies the list; passing true for the flag would force video off
            // instead.
            client.SetParameter(4, ref parameters, clientName, 0, false, out _);
            client.ReStartRxVideoClient(true);

            string input;
            while ((input = Console.ReadLine()) != null && input != "quit")
            {
                var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A blank line yields an empty first word, which matches no case and is ignored.
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "send":
                        int width = int.Parse(words[2]), height = int.Parse(words[3]);
                        // For example, 64x48 gives 64*48*3/2 = 4608 bytes.
                        int size = width * height * 3 / 2; // I420
                        // Max keeps the allocation non-zero for a 0x0 frame, which is sent with
                        // size 0 and frees a reserved line.
                        IntPtr data = Marshal.AllocHGlobal(Math.Max(size, 1));
                        client.SendVideo(short.Parse(words[1]), data, size, width, height, width, VideoFormatType.I420);
                        Marshal.FreeHGlobal(data);
                        break;
                    case "reserve":
                        client.ReserveVideoStream(short.Parse(words[1]));
                        break;
                    case "free":
                        client.FreeVideoStream(short.Parse(words[1]));
                        break;
                    case "stats":
                        client.GetWebRtcStats(short.Parse(words[1]), out string json);
                        Console.WriteLine(json);
                        break;
                    case "lines":
                        // Replacing the mask while running resends the lines to the hub; mask "0"
                        // selects no lines and disconnects.
                        parameters[4] = words[1];
                        client.SetParameter(4, ref parameters, clientName, 0, false, out _);
                        break;
                    case "name":
                        clientName = words[1];
                        client.SetParameter(4, ref parameters, clientName, 0, false, out _);
                        break;
                    case "restart":
                        client.ReStartRxVideoClient(true);
                        break;
                    case "stop":
                        client.Stop(true);
                        break;
                }
            }
            // Stop comes before Dispose, so the run ends before the client is released.
            client.Stop(true);
            client.Dispose();
        }
    }
}
