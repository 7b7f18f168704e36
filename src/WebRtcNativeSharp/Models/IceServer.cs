/*
 * Defines an ICE server description, its TLS certificate policy, and the flat configuration struct
 * that SetConfiguration hands by ref to the native library. Only PeerConnectionConfig carries an
 * explicit layout attribute.
 */
using System.Runtime.InteropServices;

namespace WebRtcNativeSharp.Models
{
    public struct IceServer
    {
        public string uri { get; set; }
        public string[] urls { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public TlsCertPolicy tls_cert_policy { get; set; }
        public string hostname { get; set; }
        public string[] tls_alpn_protocols { get; set; }
        public string[] tls_elliptic_curves { get; set; }
    }

    /// <summary>
    /// The enum is int-backed, so kTlsCertPolicySecure is 0 and the no-check policy is 1. A default
    /// IceServer therefore has the secure value.
    /// </summary>
    public enum TlsCertPolicy : int
    {
        kTlsCertPolicySecure,
        kTlsCertPolicyInsecureNoCheck,
    }

    /// <summary>
    /// Sequential layout with ANSI strings, so property order must match the native struct. TURN
    /// servers sit in three fixed slots rather than a list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct PeerConnectionConfig
    {
        public int MinPort { get; set; }
        public int MaxPort { get; set; }
        public string StunUrl { get; set; }
        public string Turn1Url { get; set; }
        public string Turn1Username { get; set; }
        public string Turn1Password { get; set; }
        public string Turn2Url { get; set; }
        public string Turn2Username { get; set; }
        public string Turn2Password { get; set; }
        public string Turn3Url { get; set; }
        public string Turn3Username { get; set; }
        public string Turn3Password { get; set; }
    };
}
