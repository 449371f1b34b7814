/*
 * Result codes: 1 for a send that failed by timeout, 2 for Receive.
 */
namespace ZNNetWord2
{
    public enum ReturnEnum : int
    {
        /// <summary>
        /// 发送失败,超时
        /// </summary>
        SendTimeOut = 1,
        Receive = 2,
    }
}
