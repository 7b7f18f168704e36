namespace CsVideoRx
{
    /// <summary>
    /// Message types the host gets through SendMsg; the numbers are the fixed control-channel
    /// values of MscMsgTypes.
    /// </summary>
    public enum MsgType
    {
        WM_RX_MSG_TYPE_LOG = (int)MscMsgTypes.MSC_DEBUG_INFO,
        WM_RX_MSG_TYPE_VIDEO_RX_CLIENT = (int)MscMsgTypes.MSC_RXVIDEO_TASK_STATE,
        WM_RX_MSG_TYPE_LINE_STATE = (int)MscMsgTypes.MSC_TX_VIDEO_POSSIBLE,
        WM_RX_MSG_TYPE_LINE_RESERVED = (int)MscMsgTypes.MSC_TX_VIDEO_RESERVED,
    }
}
