/*
 * Per-line state flags: streaming output active, video transmit possible, and transmit stream
 * reserved.
 */
namespace CsVideoRx
{
    public class LineStateInfo
    {
        public bool NdiStreamingActive { get; set; }
        public bool VideoTxStreamingPossible { get; set; }
        public bool ReservedVideoTxStream { get; set; }

        public LineStateInfo() {
        }
    }
}
