using System;
using System.Runtime.InteropServices;

namespace ZNChatApi
{
    /// <summary>
    /// C#聊天库对项目组提供的接口
    /// </summary>
    public class ChatApIInterface
    {
        /// <summary>
        /// 网络事件
        /// </summary>
        public enum NetEvent
        {
            /// <summary>
            /// 连接服务器中
            /// </summary>
            NetConnecting,

            /// <summary>
            /// 连接服务器成功
            /// </summary>
            NetConnected,

            /// <summary>
            /// 连接服务器失败
            /// </summary>
            NetDisConnected,
            NetHaveEdgeOut = 3
        }

        /// <summary>
        /// 登陆结果
        /// </summary>
        public enum LoginResult
        {
            /// <summary>
            /// 登陆服务器失败
            /// </summary>
            LoginFailed,

            /// <summary>
            /// 登陆服务器成功
            /// </summary>
            LoginSuccess
        }

        /// <summary>
        /// 文件传输事件
        /// </summary>
        public enum FileTransmitEvent
        {
            ///< 传输成功
            TransmitOk,

            ///< 传输失败：文件不存在
            TransmitFailed_FileNotExist,

            ///< 传输失败：读文件发生错误
            TransmitFailed_ReadFileError,

            ///< 传输失败：连接服务器发生错误
            TransmitFailed_ConnectServerError,

            ///< 传输失败：网络错误
            TransmitFailed_NetError,

            ///< 传输失败：服务器拒绝
            TransmitFailed_ServerRefush,

            ///< 传输失败：用户取消
            TransmitFailed_UserCancle,

            ///< 传输失败：文件大小错误
            TransmitFailed_FileSizeError,

            ///< 传输失败：文件保存失败
            TransmitFailed_SaveFileError
        }

        /// <summary>
        /// Every native callback is static and forwards to this field, so only one instance
        /// receives events; the last object to call Login takes them all, and a callback arriving
        /// before any Login dereferences null.
        /// </summary>
        private static ChatApIInterface this_instance;

        /// <summary>
        /// 初始化接口
        /// </summary>
        private void InitInterface()
        {
            // Callbacks are registered on each Login, so a second Login registers them again with
            // the native library.
            ChatAPI.RegisterOnNetEvent(__OnNetEventCallBack);
            ChatAPI.RegisterOnRecvMsg(__OnRecvMsgCallBack);
            ChatAPI.RegisterOnSendMsgCb(__OnSendMsgCallBack);
            ChatAPI.RegisterOnSendFilePercent(__OnSendFilePercentCallBack);
            ChatAPI.RegisterOnRecvFilePercent(__OnRecvFilePercentCallBack);
            ChatAPI.RegisterOnRecvFileEnd(__OnRecvFileEndCallBack);
            ChatAPI.RegisterOnUpdateOnlineState(__OnUpdateOnlineStateCallBack);
        }

        /// <summary>
        /// c++to c#。 网络事件回调
        /// </summary>
        /// <param name="net_event"></param>
        private static void __OnNetEventCallBack(int net_event)
        {
            // The native int is cast without a range check; a value outside the enum arrives as an
            // unnamed NetEvent rather than failing.
            this_instance.OnNetEventCallBack((NetEvent)net_event);
        }

        /// <summary>
        /// c++to c#。 登陆服务器回调
        /// </summary>
        /// <param name="bok">成功标志，1：成功，0：失败</param>
        /// <param name="des">描述字符串。如果失败，返回失败原因；如果成功，返回角色id,json格式。格式如下：{"uid":12,"frdless":1,"name":"发我","tu":"https://sede"}</param>
        private static void __OnLoginCallBack(int bok, IntPtr des)
        {
            // The cast relies on the native flag being 0 or 1, matching LoginFailed = 0 and
            // LoginSuccess = 1.
            this_instance.OnLoginCallBack((LoginResult)bok, Marshal.PtrToStringAnsi(des));
        }

        /// <summary>
        /// c++to c#, 从服务器收到消息
        /// </summary>
        /// <param name="des">接收到的消息的描述字符串，格式如下：{"from":12,"to":2,"msg":"我的学校四道口","msgtype":"text","time":"2021-02-22 11:23:34"}</param>
        private static void __OnRecvMsgCallBack(IntPtr des)
        {
            this_instance.OnRecvMsgCallBack(Marshal.PtrToStringAnsi(des));
        }

        /// <summary>
        /// c++to c#,  消息发送回调,发送消息后，服务器应答
        /// </summary>
        /// <param name="is_send_ok">0表示服务器拒绝，发送数据失败；1表示发送成功</param>
        private static void __OnSendMsgCallBack(IntPtr to_id, IntPtr msg_type, int is_send_ok, int msg_id, IntPtr send_time)
        {
            this_instance.OnSendMsgCallBack(Marshal.PtrToStringAnsi(to_id), Marshal.PtrToStringAnsi(msg_type),
                is_send_ok, msg_id, Marshal.PtrToStringAnsi(send_time));
        }

        /// <summary>
        /// c++to c#,  文件发送过程中，通知发送百分比
        /// </summary>
        /// <param name="percent">发送进度百分比</param>
        private static void __OnSendFilePercentCallBack(double percent, int msg_id)
        {
            this_instance.OnSendFilePercentCallBack(percent, msg_id);
        }

        /// <summary>
        /// c++to c#, 文件接收过程中，文件接收百分比回调
        /// </summary>
        /// <param name="percent">接收进度百分比</param>
        /// <param name="file_id">文件ID,根据ID显示某某文件下载进度</param>
        private static void __OnRecvFilePercentCallBack(double percent, IntPtr file_id)
        {
            this_instance.OnRecvFilePercentCallBack(percent, Marshal.PtrToStringAnsi(file_id));
        }

        /// <summary>
        /// c++to c#, 文件下载回调，告诉对方某文件下载成功响应
        /// </summary>
        private static void __OnRecvFileEndCallBack(IntPtr file_id, int result_code)
        {
            // The result code maps by position onto FileTransmitEvent, so reordering that enum
            // changes the meaning of every code received.
            this_instance.OnRecvFileEndCallBack(Marshal.PtrToStringAnsi(file_id), (FileTransmitEvent)result_code);
        }

        /// <summary>
        /// c++to c#, 在线状态信息回调
        /// </summary>
        /// <param name="des">在线状态信息字符串，格式如下：{"2":0,"3":0,"4":1,"6":1,"7":0,"10000":1}</param>
        private static void __OnUpdateOnlineStateCallBack(IntPtr des)
        {
            this_instance.OnUpdateOnlineState(Marshal.PtrToStringAnsi(des));
        }

        /// <summary>
        /// 登陆聊天服务器
        /// </summary>
        /// <param name="id">角色ID</param>
        public void Login(string id)
        {
            // The instance is set before InitInterface and before the login call, so callbacks
            // raised during login already find a target.
            this_instance = this;
            InitInterface();
            // The login callback is passed here rather than registered in InitInterface. The
            // native side copies the id during the call, so its unmanaged copy is freed after it.
            IntPtr p_id = Marshal.StringToHGlobalAnsi(id);
            ChatAPI.LoginToChatServer(p_id, __OnLoginCallBack);
            Marshal.FreeHGlobal(p_id);
        }

        /// <summary>
        /// 界面上初始化用户信息
        /// </summary>
        /// <param name="infos">用户id字符串，格式如下："id1,id2,id3"</param>
        public void InitUsersForOnlineState(string infos)
        {
            // The ids are one comma-separated ANSI string, for example "2,3,4,5"; the results come
            // back through OnUpdateOnlineState.
            IntPtr p_infos = Marshal.StringToHGlobalAnsi(infos);
            ChatAPI.IniUserInfosForOnlineState(p_infos);
            Marshal.FreeHGlobal(p_infos);
        }
        /// <summary>
        /// 发送文本消息
        /// </summary>
        /// <param name="msg_content"> 消息内容</param>
        /// <param name="to_id">接收者id</param>
        /// <param name="msg_id"> 消息ID</param>

        public void SendMsg(string msg_content, string to_id, int msg_id)
        {
            // Both strings are converted with the ANSI code page, so characters outside it do not
            // reach the native side as typed.
            IntPtr p_content = Marshal.StringToHGlobalAnsi(msg_content), p_to = Marshal.StringToHGlobalAnsi(to_id);
            ChatAPI.SendMsg(p_content, p_to, msg_id);
            Marshal.FreeHGlobal(p_content); Marshal.FreeHGlobal(p_to);
        }

        /// <summary>
        /// 发送抖动消息
        /// </summary>
        /// <param name="to_id">发送对象ID</param>
        /// <param name="msg_id">消息标识ID</param>
        public void SendQuiver(string to_id, int msg_id)
        {
            IntPtr p_to = Marshal.StringToHGlobalAnsi(to_id);
            ChatAPI.SendQuiver(p_to, msg_id);
            Marshal.FreeHGlobal(p_to);
        }
        /// <summary>
        /// 发送文件
        /// </summary>
        /// <param name="local_path">文件路径</param>
        /// <param name="to_id">发送对象ID</param>
        /// <param name="msg_id">消息标识ID</param>
        public void SendFile(string local_path, string to_id, int msg_id)
        {
            // The result of the send is reported through OnSendFilePercentCallBack under the same
            // msg_id.
            IntPtr p_path = Marshal.StringToHGlobalAnsi(local_path), p_to = Marshal.StringToHGlobalAnsi(to_id);
            ChatAPI.SendFile(p_path, p_to, msg_id);
            Marshal.FreeHGlobal(p_path); Marshal.FreeHGlobal(p_to);
        }
        /// <summary>
        /// 接收文件
        /// </summary>
        /// <param name="local_dir">文件路径</param>
        /// <param name="server_json_str"> 服务器返回的文件结点信息，格式为：{"filetype":"图片","filesize":1104812,"from":"3","servername":"FSCFile_EA3E2C145BD6F6F1_3_2021-01-20-15","sourcename":"加入游戏.jpeg","type":"file"}</param>
        /// <param name="file_id">本地存储的服务器返回的文件结点信息ID，发送这条消息时会发送此ID、根据此ID接收文件</param>
        public void RecvFile(string local_dir, string server_json_str, string file_id)
        {
            // Progress and the outcome are reported later through OnRecvFilePercentCallBack and
            // OnRecvFileEndCallBack, keyed by file_id.
            IntPtr p_dir = Marshal.StringToHGlobalAnsi(local_dir), p_json = Marshal.StringToHGlobalAnsi(server_json_str), p_id = Marshal.StringToHGlobalAnsi(file_id);
            ChatAPI.RecvFile(p_dir, p_json, p_id);
            Marshal.FreeHGlobal(p_dir); Marshal.FreeHGlobal(p_json); Marshal.FreeHGlobal(p_id);
        }

        /// <summary>
        /// The virtual handlers below are empty defaults; a subclass overrides only those it needs.
        /// They are called on whatever thread the native library uses for callbacks.
        /// </summary>
        public virtual void OnNetEventCallBack(NetEvent net_event)
        {

        }

        public virtual void OnUpdateOnlineState(string states_str)
        {

        }


        public virtual void OnLoginCallBack(LoginResult ls, string des)
        {

        }

        public virtual void OnRecvMsgCallBack(string des)
        {

        }

        /// <summary>
        /// is_send_ok is 1 when the server accepted the message and 0 when it refused; msg_id
        /// matches the value given to SendMsg.
        /// </summary>
        public virtual void OnSendMsgCallBack(string to_id, string msg_type, int is_send_ok, int msg_id, string send_time)
        {

        }

        public virtual void OnSendFilePercentCallBack(double percent, int msg_id)
        {

        }

        public virtual void OnRecvFilePercentCallBack(double percent, string file_id)
        {

        }

        public virtual void OnRecvFileEndCallBack(string file_id, FileTransmitEvent result_code)
        {

        }

    }


}
