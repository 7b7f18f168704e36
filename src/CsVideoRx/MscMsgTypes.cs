/*
 * Message type codes with explicit, gapped numeric values; changing a number changes which code a
 * message carries.
 */
namespace CsVideoRx
{
    // ReSharper disable once InconsistentNaming
    public enum MscMsgTypes
    {
        MSC_ERROR = 1,

        MSC_DEBUG_INFO = 10,

        MSC_RXVIDEO_TASK_STATE = 32,

        MSC_RXVIDEO_HUB_INFO = 128,
        MSC_API_STATE = 129,
        MSC_TX_VIDEO_POSSIBLE = 130,
        MSC_TX_VIDEO_RESERVED = 131,
    }
}
