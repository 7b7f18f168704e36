/*
 * Plain settings classes grouping a STUN server, an RTP port range (minimum and maximum port) and
 * any number of TURN servers, each with a URL and credentials. The properties are simple get/set
 * members with no checks.
 */
using System.Collections.Generic;

namespace WebRtcNativeSharp.Models;

public class HybridClientWebRtcSettings
{
    public string StunServer { get; set; }
    public HybridClientWebRtcRtpPortRangeSettings RtpPortRange { get; set; }
    public IEnumerable<HybridClientWebRtcTurnServerSettings> TurnServers { get; set; }
}

public class HybridClientWebRtcRtpPortRangeSettings
{
    public int MinPort { get; set; }
    public int MaxPort { get; set; }
}

public class HybridClientWebRtcTurnServerSettings
{
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}
