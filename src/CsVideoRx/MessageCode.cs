namespace CsVideoRx
{
    /// <summary>
    /// Codes the host gets with each SendMsg, next to the message type.
    /// </summary>
    public enum MessageCode
    {
        MC_INFO_LOG_MESSAGE,
        MC_INFO_RX_CLIENT_INFO,
        MC_INFO_RX_CLIENT_STARTED,
        MC_INFO_RX_CLIENT_STOPPED,
        MC_INFO_RX_CLIENT_CLOSED,
        MC_INFO_RX_CLIENT_RECONNECTED,
        MC_INFO_RX_CLIENT_START_REQUEST,
        MC_INFO_RX_CLIENT_START_CANCEL,
        MC_INFO_RX_CLIENT_START_ERROR,
        MC_INFO_RX_CLIENT_STOP_REQUEST,
        MC_INFO_RX_CLIENT_STOP_CANCEL,
        MC_STATE_NOT_RUNNING,
        MC_ERROR_RX_CLIENT_CLOSED,
        MC_ERROR_RX_CLIENT_CONNECT_MCS,
        MC_ERROR_WEBRTC_DLL_NOT_LOADED,
    }
}
