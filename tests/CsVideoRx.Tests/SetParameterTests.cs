/*
 * Tests how SetParameter applies the host's parameter list: which call type applies the list and
 * which only takes the name, how the config flag forces video off, how mask -1 expands to all 32
 * lines, and how the JSON converter writes non-finite doubles.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CsVideoRx;
using Xunit;

namespace CsVideoRx.Tests
{
    public class SetParameterTests
    {
        /// <summary>
        /// Address, device name, two fixed values and the line mask, in the order the client reads
        /// them.
        /// </summary>
        private static List<string> Parameters(string address, string mask) => new List<string> { address, "StudioA", "0", "1", mask };

        [Fact]
        public void OnlyType4AppliesTheParametersEveryTypeTheClientName()
        {
            var configured = TestSupport.NewClient();
            var parameters = Parameters("http://127.0.0.1:5000/", "3");
            configured.SetParameter(4, ref parameters, "Host", 0, false, out bool modified);
            Assert.True(configured.ShouldBeRunning);
            Assert.True(modified);
            Assert.Equal("Host", configured.ClientName);

            var other = TestSupport.NewClient();
            // Type 1 leaves the run off and reports nothing modified, but still takes the client
            // name.
            other.SetParameter(1, ref parameters, "Host", 0, false, out modified);
            Assert.False(other.ShouldBeRunning);
            Assert.False(modified);
            Assert.Equal("Host", other.ClientName);
        }

        [Fact]
        public void ConfigDialogIndexForcesVideoOff()
        {
            var client = TestSupport.NewClient();
            var parameters = Parameters("http://127.0.0.1:5000/", "3");
            // With the flag set, even type 4 leaves video off and reports nothing modified.
            client.SetParameter(4, ref parameters, "Host", 0, true, out bool modified);
            Assert.False(client.ShouldBeRunning);
            Assert.False(modified);
        }

        [Fact]
        public void MaskMinusOneSelectsAll32Lines()
        {
            // A port nothing listens on: the run takes the mask, then fails to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees a port nothing listens on, so the connection attempt
            // fails after the mask is applied.
            listener.Stop();
            var client = TestSupport.NewClient();
            var parameters = Parameters($"http://127.0.0.1:{port}/", "-1");
            client.SetParameter(4, ref parameters, "Host", 0, false, out _);
            client.ReStartRxVideoClient(true);
            Assert.Equal(32, client.Lines.Count);
            Assert.Equal(31, client.Lines[31]);
        }

        [Fact]
        public void DoubleConverterWritesNonFiniteValuesAsStrings()
        {
            var options = new JsonSerializerOptions { Converters = { new DoubleConverter() } };
            // JSON numbers cannot hold NaN or infinities, so they are written as strings while
            // finite values stay numbers.
            Assert.Equal("[1.5,\"NaN\",\"Infinity\",\"-Infinity\"]", JsonSerializer.Serialize(new[] { 1.5, double.NaN, double.PositiveInfinity, double.NegativeInfinity }, options));
        }
    }
}
