/*
 * Writes every native chat event to the console by overriding the base class's empty virtual
 * handlers. The base class's static bridge methods forward each native callback to whichever
 * instance last called Login. After any login result, it registers a fixed set of user ids for
 * online-state updates.
 */
using System;
using ZNChatApi;

namespace ZNChatApi
{
    /// <summary>
    /// 聊天管理
    /// </summary>
    class IMChatManager : ChatApIInterface
    {
        public override void OnNetEventCallBack(NetEvent net_event)
        {
            Console.WriteLine("OnNetEventCallBack 网络事件 =  {0}", net_event);
        }

        public override void OnLoginCallBack(LoginResult ls, string des)
        {
            Console.WriteLine("OnNetEventCallBack 登陆返回 =  {0} , {1}", ls, des);
            // Runs on both success and failure, since ls is never checked; the ids go to native
            // code as one comma-separated string, matching the "id1,id2,id3" format.
            InitUsersForOnlineState("2,3,4,5");
        }

        public override void OnRecvMsgCallBack(string des)
        {
            Console.WriteLine("OnRecvMsgCallBack 接收到消息 =  {0} ", des);
        }
        public override void OnSendMsgCallBack(string to_id, string msg_type, int is_send_ok, int msg_id, string send_time)
        {
            Console.WriteLine("OnSendMsgCallBack 发送消息是否成功通知 =  {0} ", is_send_ok);
        }
        public override void OnSendFilePercentCallBack(double percent, int msg_id)
        {
            Console.WriteLine("OnSendFilePercentCallBack 发送文件百分比 =  {0} ", percent);
        }
        public override void OnRecvFilePercentCallBack(double percent, string file_id)
        {
            Console.WriteLine("OnRecvFilePercentCallBack 接收文件百分比 =  {0} ", percent);
        }
        public override void OnRecvFileEndCallBack(string file_id, FileTransmitEvent result_code)
        {
            // result_code is a raw native int cast to the enum, so a code with no matching member
            // prints as its number.
            Console.WriteLine("OnRecvFileEndCallBack 接收文件结束通知 =  {0} ", result_code);
        }
        public override void OnUpdateOnlineState(string states_str)
        {
            Console.WriteLine("OnUpdateOnlineState 在线状态信息 =  {0} ", states_str);
        }

    }
}
