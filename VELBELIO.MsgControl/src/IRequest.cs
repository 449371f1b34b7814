using System.Collections.Generic;
using VELBELIO.Msg;

namespace VELBELIO.MsgControl
{
    public delegate void RequestEvent(object obj);
    /// <summary>
    /// Handlers receive a key and packet number, the same pair that SendTimeOutBag and
    /// RemoveRequest take to address one request.
    /// </summary>
    public delegate void RequestOtherEvent(uint key,uint bnum, object obj);
    public abstract class IRequest
    {
        /// <summary>
        /// 一部消息回调
        /// </summary>
        public event RequestOtherEvent OtherRequest;
        /// <summary>
        /// 发送无返回值方法
        /// </summary>
        /// <param name="Fname">方法名</param>
        /// <param name="Param">参数</param>
        /// <param name="CallBack">回调函数</param>
        /// <param name="pro">进度提示接口</param>
        /// <param name="Title">消息队列title 队列用来标示队列所属进度条</param>
        public abstract void VoidToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack,IPro pro,string Title);
        /// <summary>
        /// 发送有返回值的方法
        /// </summary>
        /// <param name="Fname">方法名</param>
        /// <param name="Param">参数</param>
        /// <param name="CallBack">回调函数</param>
        /// <param name="pro">进度提示接口</param>
        /// <param name="Title">消息队列隶属进度条信息</param>
        public abstract void InvokeToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack,IPro pro,string Title);

        /// <summary>
        /// This overload takes no callback, progress interface or title, so no result or progress
        /// is reported to the caller.
        /// </summary>
        public abstract void InvokeToServer(MessageEnum Fname, List<object> Param);

        /// <summary>
        /// Starts at 0, and the base GetKey also returns 0 whatever this field holds.
        /// </summary>
        public uint key = 0;

        /// <summary>
        /// 获取KEY
        /// </summary>
        public virtual uint GetKey() { return 0; }

        public bool TimeOutInvoke = false;

        public abstract bool SendTimeOutBag(uint key, uint num);
        public abstract void RemoveRequest(uint key, uint bnum);
    }
}
