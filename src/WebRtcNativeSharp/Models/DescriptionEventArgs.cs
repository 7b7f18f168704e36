/*
 * Holds the type and SDP strings, mirroring DescriptionCallback's two parameters.
 */
using System;

namespace WebRtcNativeSharp.Models
{
    public class DescriptionEventArgs
    {
        public string Type { get; set; }
        public string Sdp { get; set; }
    }
}
