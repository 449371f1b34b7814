/*
 * Wraps a Connect object to give keyed, event-driven messaging between a server and its clients.
 * Every incoming packet arrives in conn_OnReceive. Packets that come without a known connection
 * run a Guid-keyed handshake (Conn, ConnAgree, ConnNotKey, ConnTest, ConnTestOK) that moves a
 * pending link into conn's keyed table. Packets on a linked connection are routed by command into
 * per-connection buffers and raise the public progress, completion and timeout events. Send and
 * Link start background workers that poll shared buffer state and the stop flag. A client calls
 * Link to get a key, then Send with that key; Dispose sets stop so every loop ends at its next
 * check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VELBELIO.GARVEVAN
{
    /// <summary>
    /// 通信核心
    /// </summary>
    public class Word : IDisposable
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        string IP = "";
        /// <summary>
        /// 连接
        /// </summary>
        public Connect conn = null;
        /// <summary>
        /// 已释放
        /// </summary>
        bool stop = false;
        /// <summary>
        /// 是服务端
        /// </summary>
        bool isserver = false;
        /// <summary>
        /// 构造通信核心
        /// </summary>
        /// <param name="ip">服务器ip</param>
        /// <param name="port">服务器端口</param>
        /// <param name="isserver">是否是服务器</param>
        public Word(string ip, int port, bool isserver)
        {
            // Kept so the handshake can pass it to conn.Link as the local address when the server
            // creates a link back to a client.
            IP = ip;
            this.isserver = isserver;
            conn = new Connect(ip, port, isserver);
            // conn_OnReceive is the only entry point for received packets; the handshake and all
            // data handling run inside it.
            conn.OnReceive += new ConnectBaseEvent(conn_OnReceive);
            // Maintenance thread: it calls StopClear at once and then every 1800000 ms (30
            // minutes) until stop is set. StopClear only clears during hour 3, so wake-ups at
            // 02:50 and 03:20 give one clear, while wake-ups at 03:00 and 03:30 give two.
            new Thread(new ThreadStart(delegate()
            {
                while (!stop)
                {
                    StopClear(null);
                    Thread.Sleep(1800000);
                }
            })) { Priority = ThreadPriority.Highest, IsBackground = true }.Start();
            
        }
        //垃圾清理
        private void StopClear(object obj)
        {
            // Log and console failures are swallowed, so a locked or missing log file cannot end
            // the maintenance thread.
            try
            {
                System.IO.File.AppendAllText("ServerLog.text", "\r\n" + DateTime.Now.ToString() + "(" + DateTime.Now.Hour + ")垃圾清理\r\n");
                Console.WriteLine("\r\n垃圾清理\r\n");
            }
            catch { }
            // Acts only when the local clock reads 03:00 to 03:59. At any other hour a call only
            // writes the log line above.
            if (DateTime.Now.Hour == 3)
            {
                try
                {
                    System.IO.File.AppendAllText("ServerLog.text", "\r\n" + DateTime.Now.ToString() + "垃圾清理开始\r\n");
                    Console.WriteLine("\r\n垃圾清理开始\r\n");
                }
                catch { }
                // conn.stop is raised while the clear runs and lowered afterwards. What it gates
                // is handled inside Connect.
                conn.stop = true;
                try
                {
                    // Locks the collection itself, so any other code that uses linkconns must lock
                    // the same object to stay consistent with this Clear.
                    lock (conn.linkconns)
                    {
                        conn.linkconns.Clear();
                    }
                    GC.Collect();
                }
                catch { }
                // Runs even if Clear or GC.Collect threw, because the catch above swallows the
                // error, so conn.stop is never left raised.
                conn.stop = false;
                try
                {
                    System.IO.File.AppendAllText("ServerLog.text", "\r\n" + DateTime.Now.ToString() + "垃圾清理完毕\r\n");
                    Console.WriteLine("\r\n垃圾清理完毕\r\n");
                }
                catch { }
            }
        }
        /// <summary>
        /// 接收到了数据事件
        /// 所有动作均在这里完成，完成数据跳转并处理，数据接收
        /// </summary>
        /// <param name="ci">发送人</param>
        /// <param name="db">包</param>
        /// <param name="RIP">发送人IP</param>
        void conn_OnReceive(ConnectControl ci, DataBag db, IPEndPoint RIP)
        {            
            // Any exception while handling a packet goes to DebugControl.ThrowException with a
            // fixed tag and does not leave the receive handler.
            try
            {
                if (Config.IsShowComm) DebugControl.ShowTestMsg("key:" + db.Key + "包号：" + db.Bagnum + "：" + Enum.GetName(typeof(CommandEnum), db.Comm));
                // With no ConnectControl given, only handshake commands are handled, and the
                // method always returns after the switch. Handshake order: the client sends Conn
                // with a new Guid; the server answers ConnAgree with a key; the client replies
                // ConnTest, or ConnNotKey to get another key; the server confirms with ConnTestOK.
                if (ci == null)
                {
                    Guid LinkKey = Guid.Empty;
                    uint k = 0;
                    switch (db.Comm)
                    {
                        case CommandEnum.Conn:
                            if (Config.IsShowTest) Console.WriteLine("第一步");
                            // Only the server accepts a Conn request; a client ignores it.
                            if (!isserver) break; //--------------------------------不是服务端，不可执行此分析。此解析帮助服务端建立连接
                            if (Config.IsShowTest) Console.WriteLine("第二步");
                            // The payload must be exactly 16 bytes for the Guid constructor. Any
                            // other length throws and the outer catch reports it.
                            LinkKey = new Guid(db.Data);
                            if (Config.IsShowTest) Console.WriteLine("第三步");
                            // The check and the insert share one lock, so two Conn packets with
                            // the same Guid arriving at once cannot both get past. The second is
                            // dropped, and break leaves the switch after the lock is released.
                            lock (linkinkeylock)
                            {
                                if (Config.IsShowTest) Console.WriteLine("第四步");
                                if (LinkInKey.ContainsKey(LinkKey))
                                {
                                    if (Config.IsShowTest) Console.WriteLine("第五步");
                                    break;
                                }
                                LinkInKey[LinkKey] = 1;
                            }
                            if (Config.IsShowTest) Console.WriteLine("第六步");
                            // The new connection's key comes from conn; the client checks it later
                            // in its ConnAgree handling.
                            k = conn.GetKeyLoop();
                            if (Config.IsShowTest) Console.WriteLine("第七步" + k);
                            // The link back uses the sender's observed address and port, with this
                            // side's stored IP and port 0.
                            ConnectControl newci = conn.Link(IP, 0, RIP.Address.ToString(), RIP.Port, LinkKey);
                            newci.LinkErrorEvent += new WordLinkEvent(newci_LinkErrorEvent);
                            newci.Key = k;
                            newci.UpLastLinkTime();
                            // Registered under the Guid in the pending table, where the later
                            // ConnNotKey and ConnTest packets look it up.
                            conn.SetLinks(LinkKey, newci);
                            if (Config.IsShowTest) Console.WriteLine("第八步");
                            // Resends ConnAgree until the client's ConnTest marks newci linked. It
                            // makes STimeOutCount*5 tries spaced Schecktime/5 apart, so the total
                            // wait is about STimeOutCount*Schecktime. For example, 3 and 1000 give
                            // 15 tries 200 ms apart, about 3 s.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object nobj)
                            {
                                int num = Config.STimeOutCount * 5;
                                int tm = Config.Schecktime / 5;
                                while (num > 0)
                                {
                                    if (newci.Link) break;
                                    newci.SendConnAgree();
                                    Thread.Sleep(tm);
                                    num--;
                                }
                            }));
                            break;
                        // The client rejected the offered key. The request is honoured only if the
                        // pending link matches the Guid, the old key and the stored LinkKey. Then
                        // a fresh key from conn replaces the old one.
                        case CommandEnum.ConnNotKey:
                            if (!isserver) break;
                            LinkKey = new Guid(db.Data);
                            k = db.Key;
                            ci = conn.GetLinks(LinkKey);
                            if (ci == null || ci.Key != db.Key || ci.LinkKey != LinkKey)
                            {
                                break;
                            }
                            ci.Key = conn.GetKeyLoop();
                            ci.UpLastLinkTime();
                            break;
                        case CommandEnum.Unknown:
                            break;
                        // Runs on both sides, with no server check. It acts only on a pending link
                        // that is not yet linked and matches the Guid.
                        case CommandEnum.ConnAgree:
                            LinkKey = new Guid(db.Data);
                            k = db.Key;
                            ci = conn.GetLinks(LinkKey);
                            if (ci != null && !ci.Link && ci.LinkKey == LinkKey)
                            {
                                ci.UpLastLinkTime();
                                // If conn.GetKeyLoop(k) gives back k, the offered key is accepted
                                // here and a ConnTest goes out. Otherwise the key is still stored,
                                // and SendNotKey asks the server for another.
                                if (k == conn.GetKeyLoop(k))
                                {
                                    ci.Key = k;
                                    ci.SendTest();
                                }
                                else
                                {
                                    ci.Key = k;
                                    ci.SendNotKey();
                                }
                            }
                            break;
                        // Server only. If the Guid is no longer pending, the lookup falls back to
                        // the keyed table, so a repeated ConnTest is still matched and answered
                        // after the first one moved the link.
                        case CommandEnum.ConnTest:
                            if (!isserver) break;
                            LinkKey = new Guid(db.Data);
                            k = db.Key;
                            ci = conn.GetLinks(LinkKey);
                            if (ci == null)
                            {
                                ci = conn[k];
                            }
                            // All three must match: a link exists, its key equals the packet key,
                            // and its Guid equals the payload Guid. Anything else is dropped.
                            if (ci == null || ci.Key != db.Key || ci.LinkKey != LinkKey)
                            {
                                break;
                            }
                            // Stored under its key before the pending entry is removed, so a
                            // lookup by key or by Guid finds the link at every point in between.
                            conn[k] = ci;
                            conn.RemoveLinks(LinkKey);
                            ci.UpLastLinkTime();
                            // After LinkOK the ConnAgree retry loop sees Link as true and stops.
                            ci.LinkOK();
                            ci.SendTestOK();
                            // ConnLink is raised here, on the server, once the handshake
                            // completes. The client's Link call learns of success through ci.Link
                            // instead.
                            if (ConnLink != null) ConnLink(ci.Key, ci.Link, ci.RhostIP);
                            break;
                        // Client side, last step: the same three-way check as ConnTest, then the
                        // pending link moves into the keyed table and is marked linked, which ends
                        // Link's wait.
                        case CommandEnum.ConnTestOK:
                            LinkKey = new Guid(db.Data);
                            k = db.Key;
                            ci = conn.GetLinks(LinkKey);
                            if (ci == null || ci.Key != db.Key || ci.LinkKey != LinkKey)
                            {
                                break;
                            }
                            ci.UpLastLinkTime();
                            conn[k] = ci;
                            conn.RemoveLinks(LinkKey);
                            ci.LinkOK();
                            break;
                        case CommandEnum.ConnError:
                            break;
                        case CommandEnum.Online:
                            break;
                    }
                    return;
                }
                // On an established connection the packet key must equal the connection's key. A
                // mismatched packet is logged as a broken connection and dropped.
                if (ci == null || ci.Key != db.Key)
                {
                    if (Config.IsShowSteps) DebugControl.ShowTestMsg("连接中断" + db.Bagnum + "：" + Enum.GetName(typeof(CommandEnum), db.Comm));
                    return;
                }
                // A heartbeat only refreshes the last-link time; it creates no buffer and raises
                // no event.
                if (db.Comm == CommandEnum.Online)
                {
                    ci.UpLastLinkTime();
                    if (Config.IsShowOnline) DebugControl.ShowTestMsg("心跳");
                    return;
                }
                // Only these five commands may create a buffer. Any other command needs an
                // existing buffer for its bag number, or it is dropped below.
                bool iscreate = false;
                if (db.Comm == CommandEnum.Top || db.Comm == CommandEnum.DataInfo || db.Comm == CommandEnum.OnlyOne || db.Comm == CommandEnum.OnlyOneWait || db.Comm == CommandEnum.SendOver)
                {
                    iscreate = true;
                    if (Config.IsShowSteps) DebugControl.ShowTestMsg("创建缓存" + db.Bagnum + "：" + Enum.GetName(typeof(CommandEnum), db.Comm));
                }
                // Buffers are looked up by bag number and by direction (SendOrResive), so one bag
                // number can exist in each direction.
                DataBuffer buf = ci.GetBuffer(db.Bagnum, db.SendOrResive, iscreate);
                if (buf == null)
                {
                    if (Config.IsShowSteps) DebugControl.ShowTestMsg("无法获取缓存" + db.Bagnum + "：" + Enum.GetName(typeof(CommandEnum), db.Comm));
                    return;
                }
                byte[] bagdata = null;
                // The number given to events defaults to buf.BagNum. For Send-direction buffers
                // each branch swaps in buf.OutBagnum, so Send results are reported under the
                // number the sender got from InitiativeSend.
                uint no = buf.BagNum;
                if (Config.IsShowSteps) DebugControl.ShowTestMsg("开始处理" + db.Bagnum + "：" + Enum.GetName(typeof(CommandEnum), db.Comm));
                switch (db.Comm)
                {
                    case CommandEnum.Top:
                        // AddBagTop returns the full data only when the bag is complete and null
                        // before that. The buffer is closed with ReceiveEnd before ReceiveEnd
                        // subscribers are called.
                        bagdata = ci.AddBagTop(buf, db);
                        if (bagdata != null)
                        {
                            ci.ReceiveEnd(db.Bagnum, db.SendOrResive);
                            if (ReceiveEnd != null)
                            {
                                if (db.SendOrResive == DataBuffEnum.Send)
                                    no = buf.OutBagnum;
                                ReceiveEnd(ci.Key, no, bagdata, db.SendOrResive);
                            }
                        }
                        break;
                    case CommandEnum.OnlyOne:
                        // Same flow as Top. The only difference between OnlyOne and OnlyOneWait is
                        // the last flag passed to ReceiveOnlyOne.
                        bagdata = ci.ReceiveOnlyOne(buf, db, false);
                        if (bagdata != null)
                        {
                            ci.ReceiveEnd(db.Bagnum, db.SendOrResive);
                            if (ReceiveEnd != null)
                            {
                                if (db.SendOrResive == DataBuffEnum.Send)
                                    no = buf.OutBagnum;
                                ReceiveEnd(ci.Key, no, bagdata, db.SendOrResive);
                            }
                        }
                        break;
                    case CommandEnum.OnlyOneWait:
                        bagdata = ci.ReceiveOnlyOne(buf, db, true);
                        if (bagdata != null)
                        {
                            ci.ReceiveEnd(db.Bagnum, db.SendOrResive);
                            if (ReceiveEnd != null)
                            {
                                if (db.SendOrResive == DataBuffEnum.Send)
                                    no = buf.OutBagnum;
                                ReceiveEnd(ci.Key, no, bagdata, db.SendOrResive);
                            }
                        }
                        break;
                    case CommandEnum.SendOver:
                        // The peer's SendOver inform, sent by Send's timeout loop, is answered
                        // with RequestReply on the matching buffer.
                        ci.RequestReply(buf, db.SendOrResive);
                        break;
                    case CommandEnum.ReviceInfo:
                        string text = "";
                        try
                        {
                            // The text is the deserialized payload's ToString(). If deserializing
                            // fails, an empty string is passed to SendNotBag.
                            text = (Serialized.Deserialize(db.Data)).ToString();
                        }
                        catch { }
                        ci.SendNotBag(buf, text, db.SendOrResive);
                        break;
                    case CommandEnum.ReviceOver:
                        // SendData is read before SendEnd is called, and that value is handed to
                        // SendEnd subscribers. db.Key is used for the key; it equals ci.Key after
                        // the check above.
                        bagdata = buf.SendData;
                        ci.SendEnd(db.Bagnum, db.SendOrResive);
                        if (SendEnd != null)
                        {
                            if (db.SendOrResive == DataBuffEnum.Send)
                                no = buf.OutBagnum;
                            SendEnd(db.Key, no, bagdata, db.SendOrResive);
                        }
                        break;
                    case CommandEnum.DataInfo:
                        // InData returns the full data once the bag is complete. Until then,
                        // ReceiveIng reports progress from buf.GetPro() with null data, but only
                        // while buf.ReceviesBag is false.
                        bagdata = ci.InData(buf, db);
                        if (bagdata != null)
                        {
                            ci.ReceiveEnd(db.Bagnum, db.SendOrResive);
                            if (ReceiveEnd != null)
                            {
                                if (db.SendOrResive == DataBuffEnum.Send)
                                    no = buf.OutBagnum;
                                ReceiveEnd(ci.Key, no, bagdata, db.SendOrResive);
                            }
                        }
                        else
                        {
                            if (ReceiveIng != null && !buf.ReceviesBag)
                            {
                                if (db.SendOrResive == DataBuffEnum.Send)
                                    no = buf.OutBagnum;
                                ReceiveIng(ci.Key, no, bagdata, db.SendOrResive, buf.GetPro());
                            }
                        }
                        break;
                    case CommandEnum.Unknown:
                        break;
                    case CommandEnum.ResviceTimeOut:
                        break;
                    case CommandEnum.Conn:
                        break;
                }
                if (Config.IsShowSteps) DebugControl.ShowTestMsg("处理完毕" + db.Bagnum + "：" + Enum.GetName(typeof(CommandEnum), db.Comm));
            }
            catch (Exception ex)
            {
                // Errors from any command branch, including bad Guid payloads, end up here.
                DebugControl.ThrowException(ex, "连接异常366");
            }
            

        }
        //------------------------------------外部可访问的事件-------------------------------------

        /// <summary>
        /// 实时接受数据事件
        /// </summary>
        public event WordInEvent ReceiveIng;
        /// <summary>
        /// 接收完成事件
        /// </summary>
        public event WordEvent ReceiveEnd;
        /// <summary>
        /// 实时发送事件
        /// </summary>
        public event WordEvent SendIng;
        /// <summary>
        /// 数据包被对端接收成功事件
        /// </summary>
        public event WordEvent SendEnd;
        /// <summary>
        /// 发送超时事件
        /// </summary>
        public event WordEvent SendTimeOut;
        /// <summary>
        /// 接收超时事件
        /// </summary>
        public event WordEvent ReceiveTimeOut;
        /// <summary>
        /// 连接成功事件
        /// </summary>
        public event WordLinkEvent ConnLink;
        /// <summary>
        /// 连接错误事件
        /// </summary>
        public event WordLinkEvent LinkErrorEvent;

        //------------------------------------发送相关----------------------------------
        /// <summary>
        /// 关闭发送的数据，告知对方停止接收
        /// </summary>
        /// <param name="key">发送连接编号</param>
        /// <param name="bnum">包号</param>
        public void CloseMySend(uint key,uint bnum)
        {
            // Closes this side's Send-direction buffer for the bag number. A missing key or any
            // other error is silently ignored.
            try
            {
                conn[key].ReceiveEnd(bnum, DataBuffEnum.Send);
            }
            catch { }
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="key">连接编号</param>
        /// <param name="isWaitReply">是否需要等待对方回复</param>
        /// <param name="TimeOutCheck">是否需要超时检查</param>
        /// <param name="dbf">缓存类型</param>
        /// <param name="bagnum">包号</param>
        public void Send(byte[] data, uint key, bool isWaitReply,bool TimeOutCheck,DataBuffEnum dbf,uint bagnum)
        {

            // Only the disposed check throws to the caller. All other failures, including an
            // unknown key, happen inside the worker and are swallowed, so the caller gets no
            // error.
            if (stop)
            {
                throw new Exception("连接已被释放");
            }
            try
            {
                // Both branches run the same send-then-watch logic. The server uses a thread-pool
                // work item; a client gets a dedicated high-priority background thread that also
                // prints console traces.
                if (isserver)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object obj)
                    {
                        try
                        {
                            // The connection is looked up when the worker runs, not when Send is
                            // called.
                            ConnectControl ci = conn[key];
                            if (ci == null)
                            {
                                throw new Exception("连接不存在，或者连接超时");
                            }
                            DataBuffer buf = null;
                            // Send direction creates a new outgoing buffer through InitiativeSend.
                            // Resive direction answers an existing received bag, found by bagnum
                            // in ReceiveData.
                            if (dbf == DataBuffEnum.Send)
                            {
                                buf = ci.InitiativeSend(data, isWaitReply, bagnum);
                                if (SendIng != null) SendIng(key, buf.OutBagnum, data, dbf);
                            }
                            else if (dbf == DataBuffEnum.Resive)
                            {
                                buf = ci.ReceiveData[bagnum];
                                ci.ReceiveSend(data, buf.BagNum);
                                if (SendIng != null) SendIng(key, buf.BagNum, data, dbf);
                            }
                            
                            bool forcount = false;
                            /////////////////////////////////////////////////////////////发送超时//////////////////////
                            if (TimeOutCheck)
                            {
                                // Send-timeout phase: after ScheckStart, a non-null SendData means
                                // delivery is still pending. It then sends up to STimeOutCount
                                // SendOverInform calls, Schecktime apart, and stops as soon as
                                // SendData becomes null.
                                forcount = true;
                                Thread.Sleep(Config.ScheckStart);
                                try
                                {
                                    // An exception while reading the buffer counts as finished,
                                    // the same as SendData being null.
                                    if (buf.SendData == null)
                                    {
                                        forcount = false;
                                    }
                                }
                                catch (Exception) { forcount = false; }
                                if (forcount)
                                {
                                    int num = Config.STimeOutCount;
                                    while (num > 0)
                                    {
                                        if (stop)
                                        {
                                            return;
                                        }
                                        try
                                        {
                                            if (buf.SendData == null)
                                            {
                                                forcount = false;
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            forcount = false;
                                            break;
                                        }
                                        if (forcount)
                                        {
                                            ci.SendOverInform(buf.BagNum, dbf);
                                        }
                                        num--;
                                        Thread.Sleep(Config.Schecktime);
                                    }
                                }
                                // Still pending after every round: SendTimeOut is raised, and the
                                // reply-wait phase is skipped. For example, ScheckStart 500,
                                // Schecktime 1000 and 3 rounds send informs near 0.5, 1.5 and 2.5
                                // s, with the timeout near 3.5 s.
                                if (forcount)
                                {
                                    if (SendTimeOut != null)
                                    {
                                        uint no = buf.BagNum;
                                        if (dbf == DataBuffEnum.Send)
                                            no = buf.OutBagnum;
                                        SendTimeOut(key, no, data, dbf);
                                    }
                                    return;
                                }
                            }
                            ////////////////////////////////////////////接收超时///////////////
                            if (isWaitReply)
                            {
                                // Reply-wait phase, only when isWaitReply is set. After
                                // RcheckStart, buf.ReceviesBag true means the reply arrived.
                                // Otherwise RequestReply is repeated up to RTimeOutCount times,
                                // Rchecktime apart.
                                forcount = true;
                                Thread.Sleep(Config.RcheckStart);
                                try
                                {
                                    if (buf.ReceviesBag)
                                    {
                                        forcount = false;
                                    }
                                }
                                catch (Exception) { forcount = false; }
                                if (forcount)
                                {
                                    int num = Config.RTimeOutCount;
                                    while (num > 0)
                                    {
                                        if (stop)
                                        {
                                            return;
                                        }
                                        try
                                        {
                                            if (buf.ReceviesBag)
                                            {
                                                forcount = false;
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            forcount = false;
                                            break;
                                        }
                                        if (forcount)
                                        {
                                            ci.RequestReply(buf, dbf);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                        num--;
                                        Thread.Sleep(Config.Rchecktime);
                                    }
                                }
                                // If no reply came within the rounds, ReceiveTimeOut is raised
                                // with the same numbering rule as the other events.
                                if (forcount)
                                {
                                    if (ReceiveTimeOut != null)
                                    {
                                        uint no = buf.BagNum;
                                        if (dbf == DataBuffEnum.Send)
                                            no = buf.OutBagnum;
                                        ReceiveTimeOut(key, no, data, dbf);
                                    }
                                    return;
                                }
                            }
                            ///////////////////////////////////////
                            Console.WriteLine("发送完成");
                        }
                        catch (Exception) { }
                    }));
                }
                else
                {
                    Thread th = null;
                    // th is declared before it is assigned so the delegate can refer to its own
                    // thread.
                    th = new Thread(new ThreadStart(delegate()
                    {
                        try
                        {
                            ConnectControl ci = conn[key];
                            if (ci == null)
                            {
                                throw new Exception("连接不存在，或者连接超时");
                            }
                            DataBuffer buf = null;
                            if (dbf == DataBuffEnum.Send)
                            {
                                buf = ci.InitiativeSend(data, isWaitReply, bagnum);
                                if (SendIng != null) SendIng(key, buf.OutBagnum, data, dbf);
                            }
                            else if (dbf == DataBuffEnum.Resive)
                            {
                                buf = ci.ReceiveData[bagnum];
                                ci.ReceiveSend(data, buf.BagNum);
                                if (SendIng != null) SendIng(key, buf.BagNum, data, dbf);
                            }

                            bool forcount = false;
                            /////////////////////////////////////////////////////////////发送超时//////////////////////
                            if (TimeOutCheck)
                            {
                                forcount = true;
                                // The client branch mirrors the server branch from here: the same
                                // waits, counters and events, plus console traces each round.
                                Thread.Sleep(Config.ScheckStart);
                                try
                                {
                                    if (buf.SendData == null)
                                    {
                                        forcount = false;
                                    }
                                }
                                catch (Exception) { forcount = false; }
                                if (forcount)
                                {
                                    int num = Config.STimeOutCount;
                                    while (num > 0)
                                    {
                                        // Printed once per send-timeout round.
                                        Console.WriteLine("\r\n发送超时检查\r\n");
                                        if (stop)
                                        {
                                            th.Abort();
                                            return;
                                        }
                                        try
                                        {
                                            if (buf.SendData == null)
                                            {
                                                forcount = false;
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            forcount = false;
                                            break;
                                        }
                                        if (forcount)
                                        {
                                            ci.SendOverInform(buf.BagNum, dbf);
                                        }
                                        num--;
                                        Thread.Sleep(Config.Schecktime);
                                    }
                                }
                                if (forcount)
                                {
                                    if (SendTimeOut != null)
                                    {
                                        uint no = buf.BagNum;
                                        if (dbf == DataBuffEnum.Send)
                                            no = buf.OutBagnum;
                                        SendTimeOut(key, no, data, dbf);
                                    }
                                    th.Abort();
                                    return;
                                }
                            }
                            ////////////////////////////////////////////接收超时///////////////
                            if (isWaitReply)
                            {
                                forcount = true;
                                Thread.Sleep(Config.RcheckStart);
                                try
                                {
                                    if (buf.ReceviesBag)
                                    {
                                        forcount = false;
                                    }
                                }
                                catch (Exception) { forcount = false; }
                                if (forcount)
                                {
                                    int num = Config.RTimeOutCount;
                                    while (num > 0)
                                    {
                                        // Printed once per reply-wait round.
                                        Console.WriteLine("\r\n接收超时检查\r\n");
                                        if (stop)
                                        {
                                            th.Abort();
                                            return;
                                        }
                                        try
                                        {
                                            if (buf.ReceviesBag)
                                            {
                                                forcount = false;
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            forcount = false;
                                            break;
                                        }
                                        if (forcount)
                                        {
                                            ci.RequestReply(buf, dbf);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                        num--;
                                        Thread.Sleep(Config.Rchecktime);
                                    }
                                }
                                if (forcount)
                                {
                                    if (ReceiveTimeOut != null)
                                    {
                                        uint no = buf.BagNum;
                                        if (dbf == DataBuffEnum.Send)
                                            no = buf.OutBagnum;
                                        ReceiveTimeOut(key, no, data, dbf);
                                    }
                                    th.Abort();
                                    return;
                                }
                            }
                            ///////////////////////////////////////
                            th.Abort();
                        }
                        catch (Exception) { }
                    }));
                    // As a background thread it does not keep the process alive at exit.
                    th.IsBackground = true;
                    th.Priority = ThreadPriority.Highest;
                    th.Start();
                }
            }
            catch (Exception) { }
        }

        //--------------------------------------连接相关-------------------------------------

        /// <summary>
        /// 连接服务端
        /// </summary>
        /// <param name="ip">服务器地址</param>
        /// <param name="port">服务器端口</param>
        /// <returns>连接密钥</returns>
        public uint Link(string ip, int port)
        {
            // Link is client-only and refused once disposed.
            if (stop)
            {
                throw new Exception("连接已被释放");
            }
            if (isserver)
            {
                throw new Exception("服务端不可向外发起链接");
            }
            // The calling thread holds lockobj from here until Monitor.Wait releases it. The
            // worker's Pulse needs the same lock, so it cannot fire before the caller is waiting,
            // and the signal is not lost.
            object lockobj = new object();
            lock (lockobj)
            {
                // A new Guid identifies this attempt. The server's handshake uses it to match
                // ConnAgree, ConnTest and ConnTestOK to this link.
                ConnectControl ci = conn.Link(IP, 0, ip, port, Guid.NewGuid());
                ci.LinkErrorEvent += new WordLinkEvent(newci_LinkErrorEvent);
                ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object obj)
                {
                    // The worker tries up to LinkTimeOutCount times, LinkTimeOut apart. It stops
                    // early on dispose, on success, or when SendLink fails while Sendtest is
                    // false.
                    int num = Config.LinkTimeOutCount;
                    while (num > 0)
                    {
                        if (stop) break;
                        if (!ci.SendLink() && !ci.Sendtest) break;
                        if (ci.Link) break;
                        Thread.Sleep(Config.LinkTimeOut);
                        num--;
                    }
                    lock (lockobj)
                    {
                        // Wakes the waiting caller once the worker loop ends, whether or not the
                        // link succeeded.
                        Monitor.Pulse(lockobj);
                    }
                    Console.WriteLine("链接完成");
                }));
                // Waits in 5-second slices and leaves early if the ConnTestOK handling has already
                // marked the link.
                while (!Monitor.Wait(lockobj, 5000))
                {
                    if (ci.Link) break;
                }
                // Success returns the key given in the handshake and starts heartbeats. Failure
                // returns 0, so callers must treat 0 as failure.
                if (ci.Link)
                {
                    if(!isserver) Online(ci.Key);
                    return ci.Key;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// 发送心跳包，同时监测对方是否还来自于
        /// </summary>
        /// <param name="key"></param>
        public void Online(uint key)
        {
            // The heartbeat loop runs until dispose. Each round, every Ochecktime, it sends Online
            // and refreshes this side's last-link time. Errors such as a missing key are
            // swallowed, and the loop keeps going.
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object obj)
            {
                while (true)
                {
                    try
                    {
                        if (stop) return;
                        conn[key].SendOnline();
                        conn[key].UpLastLinkTime();
                    }
                    catch (Exception) { }
                    Thread.Sleep(Config.Ochecktime);
                }
            }));
        }
        /// <summary>
        /// 释放对象
        /// </summary>
        public void Dispose()
        {
            // Setting stop first lets the worker loops see it at their next check. Later Send and
            // Link calls then throw.
            stop = true;
            conn.Dispose();
        }


        /// <summary>
        /// Guards LinkInKey between concurrent Conn packets.
        /// </summary>
        object linkinkeylock = new object();
        /// <summary>
        /// Holds every handshake Guid that reached the server's Conn step, so a resent Conn does
        /// not create a second link. Only the keys matter; the stored value is always 1.
        /// </summary>
        Dictionary<Guid,object> LinkInKey = new Dictionary<Guid,object>();

        /// <summary>
        /// 连接出错
        /// </summary>
        /// <param name="key"></param>
        /// <param name="link"></param>
        /// <param name="RIP"></param>
        public void newci_LinkErrorEvent(uint key, bool link, IPEndPoint RIP)
        {
            // Subscribed for every ConnectControl made in the handshake or in Link. It forwards
            // link errors to the public LinkErrorEvent when anyone subscribes.
            if (LinkErrorEvent != null)
            {
                LinkErrorEvent(key, link, RIP);
            }
        }
    }
}
