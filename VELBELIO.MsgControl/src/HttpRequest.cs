/*
 * Client side of a request/reply protocol. Each call serializes an Information message, numbers
 * it, and posts it as a form field to the server's Default.aspx through a DownData.DownLoad
 * running on a thread-pool thread. The packet number is also the download number, so progress and
 * completion events find the caller's MsgControlModle in mcs. Replies go to ReceiveEnd and
 * failures go to ReceiveTimeOut, which parks the raw serialized packet in the static timeOutBag,
 * keyed by account key and packet number, until SendTimeOutBag resends it or RemoveRequest
 * discards it. The constructor blocks until a Conn handshake answers.
 */
using System;
using System.Collections.Generic;
using System.Text;

using VELBELIO.Msg;
using VELBELIO.GARVEVAN;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Threading;

namespace VELBELIO.MsgControl
{
    /// <summary>
    /// HTTP请求类
    /// </summary>
    public class HttpRequest : IRequest
    {
        /// <summary>
        /// 超时包的收容所 保存命令包
        /// </summary>
        static Dictionary<uint, Dictionary<uint, byte[]>> timeOutBag = new Dictionary<uint, Dictionary<uint, byte[]>>();

        public event RequestOtherEvent OtherRequest;
        public static event RequestOtherEvent ErrorMsg;//程序异常消息
        /// <summary>
        /// 账户ID
        /// </summary>
        public uint key = 0;

        /// <summary>
        /// HTTP请求类的构造函数
        /// </summary>
        /// <param name="url">Http请求地址</param>
        /// <param name="key">连接的唯一HTSSKEY</param>
        public HttpRequest(string url,uint key)
        {
            // Entering the monitor before sending makes the callback's lock on lockobj wait until
            // Monitor.Wait releases it, so the Pulse cannot fire before the constructor is
            // waiting.
            object lockobj = new object();
            bool link = false;
            Monitor.Enter(lockobj);

            serverurl = "http://" + url + "/Default.aspx";

            this.key = key;
            link = false;
            // The Conn request is registered with TimeOutInvoke true, so a failed handshake still
            // calls back with DataNULL and wakes the constructor. The callback clears the flag, so
            // later requests are registered with it false unless a caller sets it again.
            TimeOutInvoke = true;

            ToServer(MessageEnum.Conn, new List<object>(), new RequestEvent((o) =>
            {
                TimeOutInvoke = false;
                if (o is bool)
                {
                    // Only a bool reply counts; DataNULL or any other object leaves link false and
                    // the constructor throws.
                    link = Convert.ToBoolean(o);

                }
                lock (lockobj)
                {
                    Monitor.Pulse(lockobj); //通知处于等待state的线程继续运行
                }
            }),null,"",false);
            //最多等待100秒（HttpWebRequest的默认超时）
            int waits = 0;
            // Wait returns true when pulsed. Otherwise the counter rises once per second, so the
            // loop gives up after 100 timed-out waits, about 100 seconds.
            while (!Monitor.Wait(lockobj, 1000) && ++waits < 100)
            {
            }
            Monitor.Exit(lockobj);
            if (!link)
            {
                throw new Exception("连接失败");
            }

        }


        private static int num = 0;
        public uint GetKey()
        {
            return key;
        }

        /// <summary>
        /// Pending requests by packet number; entries are added by ToServer and removed on success
        /// or by RemoveRequest.
        /// </summary>
        MsgControls mcs = new MsgControls();

        /// <summary>
        /// Next packet number, shared by all overloads and incremented under lock(this) so
        /// concurrent calls get distinct numbers.
        /// </summary>
        uint bagnum = 0;

        //=========================================有关包数以及队列啊 超时=============================
        public override void VoidToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack,IPro pro,string Title)
        {
            ToServer(Fname, Param, CallBack, pro,Title, true);
        }
        /// <summary>
        /// Copied into each request's model when it is registered; later changes do not affect
        /// requests already sent.
        /// </summary>
        public bool TimeOutInvoke = false;

        /// <summary>
        /// The model is stored before Send, so completion events, which can arrive on another
        /// thread at any moment afterwards, can find it. isvoid marks requests whose reply is
        /// ignored and whose callback receives null.
        /// </summary>
        private void ToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack, IPro pro,string Title,bool isvoid)
        {
            uint bnum = 0;
            lock (this)
            {
                bnum = bagnum;
                bagnum++;
            }
            mcs[bnum] = new MsgControlModle(CallBack);
            mcs[bnum].pro = pro;
            mcs[bnum].isVoid = isvoid;

            mcs[bnum].TimeOutInvoke = TimeOutInvoke;

            // The progress entry starts at 1 and is then advanced by download progress.
            if (pro != null)
                mcs[bnum].pro.AddProItem(key, bnum, Title, "正在发送数据。。。", 1);

            Information info = new Information(Fname);
            info.Params = Param;

            byte[] senddata = null;
            try
            {
                senddata = Serialized.Serialize(info);

               
            }
            catch
            {
                // A serialization failure throws on the caller's thread and lists each parameter's
                // type on its own line; an int and a string, for example, produce System.Int32 and
                // System.String.
                string par = "";
                foreach (object o in Param)
                {
                    par += "\r\n" + o.GetType();
                }
                throw new Exception("数据序列化失败:" + par);
            }
            Send(senddata, bnum);
        }

        /// <summary>
        /// Runs the whole transfer on a thread-pool thread, so every callback comes from a
        /// background thread. The body is ZNParams= followed by the URL-encoded Base64 of the
        /// packet, sent as ASCII. URL encoding is needed because Base64 uses + / and =, which carry
        /// meaning in form data.
        /// </summary>
        private void Send(byte[] data, uint num)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    //数据base64编码
                    string sendData = ("ZNParams=" + getencoding(Convert.ToBase64String(data)));

                    // The packet number becomes the download number so dd_DownLoading and
                    // dd_DownEnd can look the request up.
                    DownData.DownLoad dd = new DownData.DownLoad(serverurl, Encoding.ASCII.GetBytes(sendData), num);
                    dd.DownEnd += new DownData.DownLoadErrorEvent(dd_DownEnd);
                    dd.DownLoading += new DownData.DownLoadEvent(dd_DownLoading);
                    dd.Start();
                }
                catch (Exception ex)
                {
                    //工作线程中不可抛出，按发送失败处理
                    if (ErrorMsg != null) ErrorMsg(0, 0, ex.Message);
                    // The raw serialized packet is stored here, the same form getdecoding recovers
                    // after a failed download. timeOutBag therefore holds packets ready to pass
                    // straight back to Send.
                    ReceiveTimeOut(num, data);
                }
            });
        }

        string serverurl = "";

        //=================================数据请求方法================
        private string getencoding(string str)
        {
            return HttpUtility.UrlEncode(str);
        }
        //还原发送的数据包（去掉ZNParams表单编码）
        private byte[] getdecoding(byte[] form)
        {
            // Reverses Send's encoding: it strips the ZNParams= prefix, then URL-decodes and
            // Base64-decodes back to the serialized packet.
            return Convert.FromBase64String(HttpUtility.UrlDecode(Encoding.ASCII.GetString(form).Substring("ZNParams=".Length)));
        }
        //加载进度
        /// <summary>
        /// 进度
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dd_DownLoading(object sender, DownData.DownLoadEventAges e, uint ddnum)
        {
            //ddnum是下载的线程编号 bnum是消息包编号
            MsgControlModle mcm = mcs.Get(ddnum);
            if (mcm != null)
            {
                if (mcm.pro != null)
                {
                    try
                    {
                        // e.Value is the rounded percentage of the reply body received so far.
                        mcm.pro.SetProItem(key, ddnum, "接收数据中。。。",e.Value);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 结束的方法  里面区分回收成功的数据和回收失败的数据
        /// </summary>
        private void dd_DownEnd(object sender, DownData.DownEnum de, bool isok, uint ddnum, string msg)
        {
            // Every DownEnd carries a message, including the completion texts, so ErrorMsg
            // subscribers see successful finishes as well as failures.
            if (!string.IsNullOrEmpty(msg))
            {
                if (ErrorMsg != null)
                {
                    ErrorMsg(0,0, msg);
                }
            }
            switch (de)
            {
                // Both failure reasons are handled alike: the request is recovered from the
                // sender's form body and parked for resend.
                case DownData.DownEnum.DownError://数据发送错误
                    //原数据 加入timeout
                    ReceiveTimeOut(ddnum, getdecoding(((DownData.DownLoad)sender).Senddata));
                    break;
                case DownData.DownEnum.DownEnd://加载ok
                    byte[] rdata = null;
                    // A body that is not Base64 leaves rdata null, and ReceiveEnd then handles it
                    // as a failed deserialization.
                    try { rdata = ((DownData.DownLoad)sender).GetData(); } catch { }//非base64数据按反序列化失败处理
                    ReceiveEnd(ddnum, rdata);
                    break;
                case DownData.DownEnum.DownTimtOut:
                    //原数据 加入timeout
                    ReceiveTimeOut(ddnum, getdecoding(((DownData.DownLoad)sender).Senddata));
                    break;
            }
        }
        /// <summary>
        /// 收到数据错误 保存超时包
        /// </summary>
        /// <param name="bnum">数据包编号</param>
        private void ReceiveTimeOut(uint bnum, byte[] data)
        {
            // The model is looked up but left in mcs, so a later SendTimeOutBag with the same
            // number reuses its callback and progress entry.
            MsgControlModle mcm = mcs.Get(bnum);
            lock (timeOutBag)
            {
                if (!timeOutBag.ContainsKey(key)) {
                    timeOutBag.Add(key, new Dictionary<uint, byte[]>());
                }
                // A second failure of the same packet overwrites its stored bytes.
                timeOutBag[key][bnum] = data;
            }


            if (mcm != null)
            {
                if (mcm.pro != null)
                {
                    try
                    {


                        // The failed request is deserialized and handed to the progress sink; obj
                        // stays null if deserialization fails.
                        object obj = null;
                        try
                        {
                            obj = Serialized.Deserialize(data);
                        }
                        catch
                        {
                            if (mcm.pro != null)
                            {
                                try
                                {
                                    mcm.pro.ShowMsg("数据反序列化失败");
                                }
                                catch { }
                            }
                        }
                        mcm.pro.TimeOutProItem(key, bnum, "服务器繁忙。。。", obj, false);
                    }
                    catch { }

                }//有进度处理
                else if (mcm.TimeOutInvoke)
                {
                    // With no progress sink and TimeOutInvoke set, the caller receives DataNULL
                    // immediately and the request is dropped. Otherwise it stays parked with no
                    // notification.
                    if (mcm.dg != null)
                        mcm.dg(new DataNULL());

                    RemoveRequest(key, bnum);
                }
            }
            
            
        }
        /// <summary>
        /// 加载完毕消息处理
        /// </summary>
        /// <param name="bnum">数据包编号</param>
        /// <param name="data">收到的消息</param>
        private void ReceiveEnd(uint bnum, byte[] data)
        {
            MsgControlModle mcm = mcs.Get(bnum);
            // The model is removed before any callback runs, so a duplicate completion for the
            // same number finds nothing and does nothing.
            mcs.Remove(bnum);
            if (mcm != null)//有进度的
            {
                if (mcm.pro != null)
                {
                    try
                    {
                        mcm.pro.SetProItem(key,bnum, "接收完毕。。。", 100);
                        mcm.pro.DelProItem(key, bnum);
                    }
                    catch { }
                }
                // Void requests ignore the reply body and call back with null.
                if (mcm.isVoid)
                {
                    if (mcm.pro != null)
                    {
                        mcm.pro.SetProItem(key, bnum, "发送完毕。。。", 100);
                        mcm.pro.DelProItem(key, bnum);
                    }
                    if (mcm.dg != null)
                        mcm.dg(null);
                }else{

                // A failed deserialization leaves obj null, and the callback then receives null.
                object obj = null;
                try
                {
                    obj = Serialized.Deserialize(data);
                }
                catch
                {
                    if (mcm.pro != null)
                    {
                        try
                            {
                                mcm.pro.ShowMsg("数据反序列化失败");
                            }
                            catch { }
                    }
                }

                // SysError is shown as a message and still passed to the callback. DataNULL
                // suppresses the callback entirely, and RetDataNULL is turned into a null result.
                if (obj is SysError)
                {
                    if (mcm.pro != null)
                    {
                        try
                        {
                            mcm.pro.ShowMsg("系统异常");
                        }
                        catch
                        { }
                    }
                }
                else if (obj is DataNULL)
                {
                    return;
                }else if(obj is RetDataNULL){//空请求
                    obj=null;
                    
                }
                if (mcm.dg != null)
                    mcm.dg(obj);
                }
            }
        }

        /// <summary>
        /// 正在进行发送请求数据
        /// </summary>
        /// <param name="bnum">请求数据唯一ID</param>
        private void SendIng(uint bnum)
        {

            MsgControlModle mcm = mcs.Get(bnum);
            if (mcm != null)
            {
                if (mcm.pro != null) {
                    try
                    {
                        mcm.pro.SetProItem(key, bnum, "正在发送请求。。。", 50);
                    }
                    catch { }
                }
            }
        }

        public override void InvokeToServer(MessageEnum Fname, List<object> Param, RequestEvent CallBack, IPro pro,string Title)
        {
            ToServer(Fname, Param, CallBack, pro, Title, false);
           
        }

        /// <summary>
        /// No model is registered, so ReceiveEnd finds nothing and the reply is dropped. A failed
        /// send is still parked in timeOutBag under this number.
        /// </summary>
        public override void InvokeToServer(MessageEnum Fname, List<object> Param)
        {
            uint bnum = 0;
            lock (this)
            {
                bnum = bagnum;
                bagnum++;
            }
            
            Information info = new Information(Fname);
            info.Params = Param;

            byte[] senddata = null;
            try
            {
                senddata = Serialized.Serialize(info);
            }
            catch
            {
                throw new Exception("数据序列化失败");
            }
            Send(senddata, bnum);
        }

        /// <summary>
        /// Reads the parked packet under the lock but sends it outside the lock. The entry stays in
        /// timeOutBag until RemoveRequest, so a packet can be resent more than once. Returns false
        /// when nothing is parked for that key and number.
        /// </summary>
        public override bool SendTimeOutBag(uint key,uint num)
        {
            byte[] nbag = null;
            bool isok = false;
            lock (timeOutBag) {
                if (timeOutBag.ContainsKey(key))
                {
                    if (timeOutBag[key].ContainsKey(num))
                    {
                        nbag = timeOutBag[key][num];
                        isok = true;
                    }
                }
            }
            if (isok)
                Send(nbag, num);
            return isok;
        }

        /// <summary>
        /// Forgets a request completely, both its callback model and any parked packet; other
        /// packets under the same key are kept.
        /// </summary>
        public override void RemoveRequest(uint key,uint bnum)
        {
            mcs.Remove(bnum);
            lock (timeOutBag)
            {
                if (timeOutBag.ContainsKey(key))
                {
                    timeOutBag[key].Remove(bnum);
                }
            }
        }
    }
}
