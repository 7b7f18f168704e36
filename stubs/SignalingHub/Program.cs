// Stand-in for the product's signalling hub server, which is not part of this project: a SignalR
// hub at /hybridVideoWebRtcSignalingHub that writes every client call as one line on stdout,
// answers an offer on its line as the far end, and sends each line typed on its standard input
// to every connected client.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SignalingHub
{
    public class VideoSignalingHub : Hub
    {
        private static void Log(string method, params object[] arguments)
        {
            Console.WriteLine($"{method} {JsonSerializer.Serialize(arguments)}");
        }

        public void SetClientName(string clientName) => Log(nameof(SetClientName), clientName);

        public void UpdateLines(short[] lineIndices, string deviceName, int studio) => Log(nameof(UpdateLines), lineIndices, deviceName, studio);

        public void ReserveVideoStream(short lineIndex) => Log(nameof(ReserveVideoStream), lineIndex);

        public void FreeVideoStream(short lineIndex) => Log(nameof(FreeVideoStream), lineIndex);

        public void IceCandidate(short lineIndex, JsonElement candidate) => Log(nameof(IceCandidate), lineIndex, candidate);

        public async Task Description(short lineIndex, JsonElement description)
        {
            Log(nameof(Description), lineIndex, description);
            if (description.GetProperty("type").GetString() == "offer")
            {
                await Clients.Caller.SendAsync("Description", lineIndex, new { type = "answer", sdp = description.GetProperty("sdp").GetString() });
            }
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = Build(args);
            await app.StartAsync();
            // Reads the typed lines on a thread of their own, so that Ctrl+C or a kill ends the hub while stdin is open.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Send(app, line).Wait();
                }
            }) { IsBackground = true }.Start();
            await app.WaitForShutdownAsync();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSignalR();
            // A client reconnects while the hub stops; its connection would hold the stop for the default 30 s.
            builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));
            // Keeps stdout to the hub calls and the address the hub listens on.
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            app.MapHub<VideoSignalingHub>("/hybridVideoWebRtcSignalingHub");
            return app;
        }

        /// <summary>
        /// Sends one typed line, `Method arg...`, to every client: a whole number goes as a number,
        /// true/false as a bool, and from a `{` to the end of the line one JSON object.
        /// </summary>
        public static Task Send(WebApplication app, string line)
        {
            int brace = line.IndexOf('{');
            var words = (brace < 0 ? line : line.Substring(0, brace)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return Task.CompletedTask;
            }
            var arguments = words.Skip(1).Select(word => long.TryParse(word, out long number) ? number : bool.TryParse(word, out bool flag) ? flag : (object)word).ToList();
            if (brace >= 0)
            {
                arguments.Add(JsonDocument.Parse(line.Substring(brace)).RootElement);
            }
            return app.Services.GetRequiredService<IHubContext<VideoSignalingHub>>().Clients.All.SendCoreAsync(words[0], arguments.ToArray());
        }
    }
}
