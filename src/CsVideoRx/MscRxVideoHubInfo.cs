/*
 * Single-member enum, so TASK_STATE has the value 0.
 */
namespace CsVideoRx
{
    public enum MscRxVideoHubInfo
    {
        TASK_STATE,
    }
}
