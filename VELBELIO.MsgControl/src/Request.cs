/*
 * Requests are sent through one static Word transport and their outcomes are routed back by
 * connection key and package number. Each Request links to an address, registers itself in a
 * static map under the key Link returns, and sends serialized Information packets, each with its
 * own package number. A MsgControlModle record per package holds the callback, the optional IPro
 * sink and the flags that the static Word event handlers read. The handlers update progress, hand
 * deserialized results to the callback, and remove the record. Timed-out packet data is saved in a
 * shared bag so that SendTimeOutBag can resend it and RemoveRequest can discard it.
 */
using System;
using System.Collections.Generic;
using VELBELIO.GARVEVAN;
using System.Net;
using VELBELIO.Msg;

namespace VELBELIO.MsgControl
{
    public class Request : IRequest
    {
        /// <summary>
        /// One Word instance is shared by every Request, and every connection is made through it.
        /// Its events carry the connection key, which the handlers use to find the owning Request.
        /// </summary>
        static Word wd = new Word("0.0.0.0", 0, false);
        /// <summary>
        /// The handlers index this map directly with servers[key], so an event for a key that was
        /// never registered throws KeyNotFoundException. Entries are added only in the constructor.
        /// </summary>
        private static Dictionary<uint, Request> servers = new Dictionary<uint, Request>();
        /// <summary>
        /// Per-package records, keyed by package number, for this connection only.
        /// </summary>
        private MsgControls mcs = new MsgControls();

        /// <summary>
        /// Holds the raw bytes of timed-out packets, keyed by connection key and then by package
        /// number. Every access locks the dictionary itself.
        /// </summary>
        private static Dictionary<uint, Dictionary<uint, byte[]>> timeOutBag = new Dictionary<uint, Dictionary<uint, byte[]>>();

        /// <summary>
        /// 其他消息处理
        /// </summary>
        public event RequestOtherEvent OtherRequest;

        public uint key;

        /// <summary>
        /// Next package number. It is read and incremented under lock(this), so concurrent senders
        /// get distinct numbers; as a uint it wraps to 0 after 4294967295.
        /// </summary>
        private uint bagnum = 0;

        /// <summary>
        /// Copied into each record when ToServer creates it. A later change does not affect
        /// packages already sent.
        /// </summary>
        public bool TimeOutInvoke = false;

        private static int num = 0;

        /// <summary>
        /// Runs once, before the first use of Request, so the handlers are attached a single time
        /// for all connections.
        /// </summary>
        static Request()
        {
            Request.wd.ReceiveEnd += new WordEvent(Request.wd_ReceiveEnd);
            Request.wd.ReceiveIng += new WordInEvent(Request.wd_ReceiveIng);
            Request.wd.SendIng += new WordEvent(Request.wd_SendIng);
            Request.wd.SendEnd += new WordEvent(Request.wd_SendEnd);
            Request.wd.SendTimeOut += new WordEvent(Request.wd_SendTimeOut);
            Request.wd.LinkErrorEvent += new WordLinkEvent(Request.wd_LinkErrorEvent);
            Request.wd.ReceiveTimeOut += new WordEvent(Request.wd_ReceiveTimeOut);
        }

        /// <summary>
        /// The body is empty, so link events have no effect here.
        /// </summary>
        private static void wd_LinkErrorEvent(uint key, bool link, IPEndPoint RIP)
        {
        }

        public uint GetKey()
        {
            return this.key;
        }

        /// <summary>
        /// A key of 0 is treated as a failed link and throws. If Link returns an existing key, the
        /// new instance replaces the old one in servers.
        /// </summary>
        public Request(string ip, int port)
        {
            this.key = Request.wd.Link(ip, port);
            if (this.key == 0)
            {
                throw new Exception("连接失败");
            }
            else
            {
                Request.servers[this.key] = this;
                if (this.key == 1)
                    Request.num++;
            }
        }

        #region IRequest 成员

        /// <summary>
        /// For a void request, the record is removed at SendEnd and the callback gets the
        /// deserialized data that the SendEnd event reports; no response is awaited.
        /// </summary>
        public override void VoidToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack, IPro pro, string Title)
        {
            this.ToServer(Fname, Param, CallBack, pro, Title, true);
        }

        /// <summary>
        /// The record and progress item are created before Send so that any handler fired during or
        /// after sending finds them. Example: with bagnum at 5, this call uses package 5, leaves
        /// bagnum at 6, and the progress item starts at value 1.
        /// </summary>
        private void ToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack, IPro pro, string Title, bool isvoid)
        {
            //分配包号
            uint bagn = 0;
            lock (this)
            {
                bagn = this.bagnum;
                this.bagnum++;
            }
            // Must be stored before Send, because the handlers look the package up by the number
            // used here.
            this.mcs[bagn] = new MsgControlModle(CallBack);
            this.mcs[bagn].pro = pro;
            this.mcs[bagn].isVoid = isvoid;
            this.mcs[bagn].TimeOutInvoke = this.TimeOutInvoke;


            //更改进度条
            if (pro != null)
                this.mcs[bagn].pro.AddProItem(this.key, bagn, Title, "正在发送数据。。。", 1);
            //构造数据包
            Information inf = new Information(Fname);
            inf.Params = Param;
            //序列化数据包
            byte[] data=null;
            try
            {

                data = Serialized.Serialize(inf);
            }
            catch
            {
                // When serialization fails, the exception message lists the runtime type of each
                // parameter, one per line.
                string st= "";
                foreach (object obj in Param)
                {
                    st += "\r\n" + obj.GetType();
                }
                throw new Exception("数据序列化失败:"+st);
            }
            //发送过去
            Request.wd.Send(data, this.key, !isvoid, true, DataBuffEnum.File, bagn);
        }

        /// <summary>
        /// 可能抛出异常
        /// </summary>
        public override void InvokeToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack, IPro pro, string Title)
        {
            // Non-void: SendEnd only sets the progress to 0, and the callback runs on ReceiveEnd
            // with the server's reply.
            this.ToServer(Fname, Param, CallBack, pro, Title,false);
        }

        /// <summary>
        /// A number is allocated but no record is stored in mcs, so no progress sink or callback is
        /// tied to this package.
        /// </summary>
        public override void InvokeToServer(MessageEnum Fname, List<object> Param)
        {
            //分配包号
            uint bagn = 0;
            lock (this)
            {
                bagn = this.bagnum;
                this.bagnum++;
            }
            
            //构造数据包
            Information inf = new Information(Fname);
            inf.Params = Param;
            //序列化数据包
            byte[] data;
            try
            {

                data = Serialized.Serialize(inf);
            }
            catch
            {

                throw new Exception("数据序列化失败");
            }
            //发送过去
            Request.wd.Send(data, this.key, false, true, DataBuffEnum.File, bagn);
        }

        /// <summary>
        /// Nothing happens unless a record with a progress sink exists; without a sink the method
        /// returns before saving the data, so SendTimeOutBag has nothing to resend. The sink
        /// receives the deserialized packet, or null if deserialization failed, and the record
        /// stays in mcs.
        /// </summary>
        private static void wd_SendTimeOut(uint key, uint bnum, byte[] data, DataBuffEnum dbf)
        {
            MsgControlModle msc = servers[key].mcs.Get(bnum);
            if (msc != null)
            {

                #region 进度条
                if (msc.pro != null)
                {
                    object obj = null;
                    try
                    {
                        obj = Serialized.Deserialize(data);
                    }
                    catch
                    {

                        if (msc.pro != null)
                        {
                            try
                            {
                                msc.pro.ShowMsg("数据反序列化失败");
                            }
                            catch
                            {
                            }
                        }

                    }

                    msc.pro.TimeOutProItem(key, bnum, "发送失败。。。", obj, true);
                }
                else
                {
                    return;
                }
                #endregion
                lock (Request.timeOutBag)
                {
                    if (!Request.timeOutBag.ContainsKey(key))
                    {
                        Request.timeOutBag.Add(key, new Dictionary<uint, byte[]>());
                    }
                    Request.timeOutBag[key][bnum] = data;
                }
            }
        }
        /// <summary>
        /// The outer catch swallows every failure, including a deserialization error and exceptions
        /// from the sink or callback. In those cases the void callback is never called, while the
        /// record is already removed.
        /// </summary>
        private static void wd_SendEnd(uint key, uint bnum, byte[] data, DataBuffEnum dbf)
        {
            MsgControlModle msc = servers[key].mcs.Get(bnum);
            if (msc != null)
            {
                try
                {
                    if (!msc.isVoid)
                    {
                        #region 进度条
                        if (msc.pro != null)
                        {
                            msc.pro.SetProItem(key, bnum, "等待服务器响应。。。", 0);
                        }
                        #endregion
                    }
                    else
                    {
                        servers[key].mcs.Remove(bnum);

                        if (msc.pro != null)
                        {
                            msc.pro.SetProItem(key, bnum, "发送完毕。。。", 100);
                            msc.pro.DelProItem(key, bnum);
                        }
                        object obj = null;
                        try
                        {

                            obj = Serialized.Deserialize(data);
                        }
                        catch
                        {

                            throw new Exception("数据反序列化失败");
                        }

                        if (msc.dg != null)
                            msc.dg(obj);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// A fixed progress value of 50 is shown; exceptions from the sink are ignored.
        /// </summary>
        private static void wd_SendIng(uint key, uint bnum, byte[] data, DataBuffEnum dbf)
        {
            MsgControlModle msc = servers[key].mcs.Get(bnum);
            if (msc != null)
            {
                #region 进度条 
                if (msc.pro != null)
                {
                    try
                    {
                        msc.pro.SetProItem(key, bnum, "正在发送请求。。。", 50);
                    }
                    catch { }
                }
                #endregion
            }
        }

        /// <summary>
        /// The Pro value from Word is passed to the sink unchanged.
        /// </summary>
        private static void wd_ReceiveIng(uint key, uint bnum, byte[] data, DataBuffEnum dbf, int Pro)
        {
            MsgControlModle msc = servers[key].mcs.Get(bnum);
            if (msc != null)
            {
                #region 进度条
                if (msc.pro != null)
                {
                    try
                    {
                        msc.pro.SetProItem(key, bnum, "接收数据中。。。", Pro);
                    }
                    catch  { }
                }
                #endregion
            }
        }

        /// <summary>
        /// File buffers are replies to a request. String buffers are unsolicited messages, passed
        /// to OtherRequest with the event's package number.
        /// </summary>
        private static void wd_ReceiveEnd(uint key, uint bnum, byte[] data, DataBuffEnum dbf)
        {
            MsgControlModle msc = servers[key].mcs.Get(bnum);
            // The record is removed even when it is null or has no sink, so a reply completes its
            // package only once.
            if (dbf == DataBuffEnum.File)
                servers[key].mcs.Remove(bnum);
            if (msc != null && dbf == DataBuffEnum.File)
            {

                #region 进度条
                if (msc.pro != null)
                {
                    try
                    {
                        msc.pro.SetProItem(key, bnum, "接收完毕。。。", 100);
                        msc.pro.DelProItem(key, bnum);
                    }
                    catch{ }
                }
                #endregion

                // If deserialization fails, obj stays null; null is neither SysError nor DataNULL,
                // so the callback still runs with null.
                object obj = null;
                try
                {

                    obj = Serialized.Deserialize(data);
                }
                catch
                {

                    if (msc.pro != null)
                    {
                        try
                        {
                            msc.pro.ShowMsg("数据反序列化失败");
                        }
                        catch
                        {
                        }
                    }
                }

                // A SysError is shown on the sink and still passed to the callback. A DataNULL
                // ends processing without calling the callback.
                if (obj is SysError)
                {
                    if (msc.pro != null)
                    {
                        try
                        {
                            msc.pro.ShowMsg("系统异常");
                        }
                        catch
                        {
                        }
                    }
                }
                else if (obj is DataNULL)
                {
                    return;
                }

                if (msc.dg != null)
                    msc.dg(obj);
            }
            else if (dbf == DataBuffEnum.String)
            {
                // A deserialization failure here throws out of the handler into Word, and
                // OtherRequest is not raised.
                if (Request.servers[key].OtherRequest != null)
                {
                    object obj = null;
                    try
                    {
                        obj = Serialized.Deserialize(data);
                    }
                    catch
                    {
                        throw new Exception("数据反序列化失败");
                    }

                    Request.servers[key].OtherRequest(key, bnum, obj);
                }
            }
        }

        /// <summary>
        /// The data is saved before the record is checked, so even a package without a record can
        /// later be resent.
        /// </summary>
        private static void wd_ReceiveTimeOut(uint key, uint bnum, byte[] data, DataBuffEnum dbf)
        {
            MsgControlModle msc = servers[key].mcs.Get(bnum);

            #region TimeOut 保存起来
            lock (Request.timeOutBag)
            {
                if (!Request.timeOutBag.ContainsKey(key))
                {
                    Request.timeOutBag.Add(key, new Dictionary<uint, byte[]>());
                }
                Request.timeOutBag[key][bnum] = data;
            }

            #endregion

            // With a sink, the sink alone handles the timeout and the record stays. Without a sink
            // and with TimeOutInvoke set, the callback gets DataNULL and the package is removed
            // completely.
            if (msc != null)
            {
                #region 进度条
                if (msc.pro != null)
                {
                    try
                    {
                        object obj = null;
                        try
                        {
                            obj = Serialized.Deserialize(data);
                        }
                        catch
                        {

                            if (msc.pro != null)
                            {
                                try
                                {
                                    msc.pro.ShowMsg("数据反序列化失败");
                                }
                                catch
                                {
                                }
                            }
                        }
                        // Unlike a send timeout, notsendto is false here, and any exception from
                        // the sink is swallowed.
                        msc.pro.TimeOutProItem(key, bnum, "服务器繁忙。。。", obj, false);

                    }
                    catch
                    {
                    }
                }
                #endregion

                else if (msc.TimeOutInvoke)
                {
                    if (msc.dg != null)
                        msc.dg(new DataNULL());
                    Request.RemoveRequest((long)key, bnum);
                }
            }
        }

        /// <summary>
        /// The bytes are read under the lock and sent outside it, with the original package number,
        /// so the handlers match the record again if it is still in mcs. The saved copy stays in
        /// the bag; false means nothing was saved.
        /// </summary>
        public override bool SendTimeOutBag(uint key, uint num)
        {
            byte[] data = null;
            bool isok = false;
            lock (Request.timeOutBag)
            {
                if (Request.timeOutBag.ContainsKey(key))
                {
                    if (Request.timeOutBag[key].ContainsKey(num))
                    {
                        data = Request.timeOutBag[key][num];
                        isok = true;
                    }
                }
            }
            if (isok)
                Request.wd.Send(data, key, true, true, DataBuffEnum.File, num);
            return isok;
        }

        public override void RemoveRequest(uint key, uint bnum)
        {
            // The cast to long selects the static overload below instead of calling this method
            // again.
            Request.RemoveRequest((long)key, bnum);
        }

        /// <summary>
        /// A missing key or a failure in CloseMySend is swallowed, and the saved timeout data is
        /// removed in every case.
        /// </summary>
        private static void RemoveRequest(long Key, uint bnum)
        {
            uint key = (uint)Key;
            try
            {
                servers[key].mcs.Remove(bnum);
                Request.wd.CloseMySend(key, bnum);
            }
            catch
            {
            }
            lock (Request.timeOutBag)
            {
                if (Request.timeOutBag.ContainsKey(key))
                {
                    Request.timeOutBag[key].Remove(bnum);
                }
            }
        }

        #endregion

    }
}
