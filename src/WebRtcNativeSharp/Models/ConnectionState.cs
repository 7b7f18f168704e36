/*
 * Connection states whose int values run 0 (New) to 5 (Closed).
 */
namespace WebRtcNativeSharp.Models
{
    public enum ConnectionState
    {
        New,
        Connecting,
        Connected,
        Disconnected,
        Failed,
        Closed
    }
}
