/*
 * Keeps the sending and receiving state for one remote peer and moves byte payloads over a socket
 * as headered packets. A payload that fits in EveryOneBagSize goes out as one OnlyOne or
 * OnlyOneWait packet. A larger payload goes out as a Top packet holding a serialized TopBag (chunk
 * count and wait flag), followed by DataInfo packets numbered from 0. Outgoing and incoming
 * transfers are kept as DataBuffer objects keyed by bag number in two dictionaries, guarded by
 * locksend and lockreceive. A receiver lists its missing chunks through RequestReply, the sender
 * re-sends them through SendNotBag, and SendEnd and ReceiveEnd release the buffers. RhostIP,
 * ConnSK and Key must be set before any send, because every packet carries Key and goes to RhostIP
 * through ConnSK.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VELBELIO.GARVEVAN
{
    /// <summary>
    /// Each instance serves one peer; the handshake packets (Conn, ConnTest, ConnAgree, ConnTestOK,
    /// ConnNotKey, Online) all carry LinkKey's 16 bytes as payload.
    /// </summary>
    public class ConnectControl: IDisposable
    {
        /// <summary>
        /// 连接对方的key
        /// </summary>
        public readonly Guid LinkKey;

        /// <summary>
        /// 对方的key
        /// </summary>
        private uint _checkkey = 0;

        /// <summary>
        /// 对方的地址
        /// </summary>
        public IPEndPoint RhostIP;

        /// <summary>
        /// 连接对方的Socket
        /// </summary>
        public Socket ConnSK;

        /// <summary>
        /// 连接失败事件
        /// </summary>
        public event WordLinkEvent LinkErrorEvent;

        /// <summary>
        /// 上次联系时间
        /// </summary>
        private DateTime _lastlinktime;

        /// <summary>
        /// 发送数据区
        /// </summary>
        private Dictionary<uint, DataBuffer> _senddata = new Dictionary<uint, DataBuffer>((int)Config.MaxBagNum);
        /// <summary>
        /// 收到的数据
        /// </summary>
        private Dictionary<uint, DataBuffer> _receivedata = new Dictionary<uint, DataBuffer>((int)Config.MaxBagNum);

        /// <summary>
        /// 保存已经收到的Key包使为发送回复以达成数据传输的连贯性
        /// </summary>
        private List<uint> _receivedataend = new List<uint>();
        /// <summary>
        /// 每个包大小
        /// </summary>
        private uint _everyonebagsize = Config.bagsize;

        /// <summary>
        /// 连接状态
        /// </summary>
        private bool _link = false;

        /// <summary>
        /// 连接错误
        /// </summary>
        private bool _linkerror = false;

        /// <summary>
        /// 错误连接次数
        /// </summary>
        private int senderrorcount = 0;
        /// <summary>
        /// 锁发送
        /// </summary>
        private object locksend = new object();

        /// <summary>
        /// 锁接收
        /// </summary>
        private object lockreceive = new object();
        /// <summary>
        /// 包序号
        /// </summary>
        private uint _bagnum = 0;

        /// <summary>
        /// 尝试发送连接
        /// </summary>
        private bool _sendtest = false;
        /// <summary>
        /// 连接对方，通过对方的连接大写key
        /// </summary>
        /// <param name="linkkey">对方Connkey</param>
        public ConnectControl(Guid linkkey)
        {
            // Only LinkKey is fixed here; the endpoint, socket and Key are assigned later through
            // their public members.
            LinkKey = linkkey;
            
        }



        /// <summary>
        /// 检查超时
        /// </summary>
        /// <returns>超过五分钟  返回真</returns>
        public bool CheckLinkTimeOut()
        {
            // If the last contact was at 10:00 and it is now 10:05, TotalMinutes is 5.0 and the
            // check returns true; if UpLastLinkTime was never called, LastLinkTime is DateTime's
            // default value and the check is true at once.
            if ((DateTime.Now - LastLinkTime).TotalMinutes >= 5)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 上次联系时间
        /// </summary>
        public void UpLastLinkTime()
        {
            LastLinkTime = DateTime.Now;
        }

        /// <summary>
        /// 上次联系时间
        /// </summary>
        public DateTime LastLinkTime
        {
            get { return _lastlinktime; }
            set { _lastlinktime = value; }
        }

        /// <summary>
        /// 连接状态
        /// </summary>
        public bool LinkError
        {
            get { return _linkerror; }
            set { _linkerror = value; }
        }

        /// <summary>
        /// 连接状态
        /// </summary>
        public bool Link
        {
            get { return _link; }
        }

        /// <summary>
        /// 设为已连接
        /// </summary>
        public void LinkOK()
        {
            // The only place _link becomes true; nothing in this class sets it back.
            _link = true;
        }

        /// <summary>
        /// 每包大小
        /// </summary>
        public uint EveryOneBagSize
        {
            get { return _everyonebagsize; }
        }

        /// <summary>
        /// 用于发送数据设定的key
        /// </summary>
        public uint Key
        {
            get { return _checkkey; }
            set { _checkkey = value; }
        }

        /// <summary>
        /// 发送等待回复的数据
        /// </summary>
        public Dictionary<uint, DataBuffer> SendData
        {
            // Hands out the same dictionary instance that InitiativeSend, SendEnd and ReceiveEnd
            // change under locksend.
            get { return this._senddata; }
        }

        /// <summary>
        /// 已经收到的数据
        /// </summary>
        public Dictionary<uint, DataBuffer> ReceiveData
        {
            get { return this._receivedata; }
        }
        /// <summary>
        /// 主动发送
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="isWaitReply">需要等待回复</param>
        /// <param name="outbagnum">外部指定id</param>
        /// <returns></returns>
        public DataBuffer InitiativeSend(byte[] data, bool isWaitReply, uint outbagnum)
        {
            DataBuffer dbi = null;
            uint sendbagnum;
            lock (locksend)
            {
                // Slot search: probe at most Config.MaxBagNum + 1 numbers from _bagnum, wrapping
                // from MaxBagNum back to 0, and take the first one with no pending buffer; for
                // example, with _bagnum 3 and slots 3 and 4 taken, slot 5 is chosen.
                if (_bagnum > Config.MaxBagNum)
                    _bagnum = 0;
                for (uint id = _bagnum, n = 0; n <= Config.MaxBagNum; id = id < Config.MaxBagNum ? id + 1 : 0, n++)
                {
                    if (!_senddata.ContainsKey(id))
                    {
                        _bagnum = id;
                        break;
                    }
                }
                
                // The buffer is registered before the data leaves, so a resend request or reply
                // for this number can already find it.
                _senddata[_bagnum] = dbi = new DataBuffer(_bagnum, isWaitReply, outbagnum);
                dbi.SendData = data;
                // The post-increment keeps the chosen number for this send and moves the next
                // search one slot past it.
                sendbagnum = _bagnum++;
            }

            // Sending is raised outside the lock so other callers can claim slots meanwhile;
            // SendNotBag waits while it is true, so a resend does not interleave with the first
            // transmission.
            dbi.Sending = true;
            Send(data, sendbagnum, DataBuffEnum.Send, isWaitReply);
            dbi.Sending = false;
            return dbi;
        }

        /// <summary>
        /// 回复数据
        /// </summary>
        /// <param name="data">数据</param>
        public void ReceiveSend(byte[] data, uint bnum)
        {
            try
            {
                // A reply goes out under the incoming transfer's bag number and is marked Resive;
                // if that buffer does not exist, the KeyNotFoundException is caught and nothing is
                // sent.
                _receivedata[bnum].SendData = data;
                _receivedata[bnum].Sending = true;
                Send(data, bnum, DataBuffEnum.Resive, false);
                _receivedata[bnum].Sending = false;
            }
            catch { }



        }

        /// <summary>
        /// Splits and transmits one payload; any exception is caught, so the caller learns nothing
        /// about failures except through LinkErrorEvent raised in BeginSendTo.
        /// </summary>
        private void Send(byte[] data, uint bnum, DataBuffEnum dbe, bool isWaitReply)
        {
            try
            {
                if (data.Length <= EveryOneBagSize)
                {
                    DataBag sendbag;
                    byte[] by;
                    if (isWaitReply)
                    {
                        sendbag = new DataBag(CommandEnum.OnlyOneWait, dbe, 0, Key, bnum, data);
                        by = DataAnalysis.CreateHread(sendbag);
                        BeginSendTo(by);
                    }
                    else
                    {
                        sendbag = new DataBag(CommandEnum.OnlyOne, dbe, 0, Key, bnum, data);
                        by = DataAnalysis.CreateHread(sendbag);
                        BeginSendTo(by);
                    }
                }
                else
                {
                    // Chunk count rounds up: 2500 bytes with a size of 1000 gives lop 2 and rmo
                    // 500, so 3 chunks of 1000, 1000 and 500 bytes, announced first by TopBag(3,
                    // isWaitReply).
                    uint lop = (uint)data.Length / this.EveryOneBagSize;
                    uint rmo = (uint)data.Length % EveryOneBagSize;
                    lop = rmo > 0 ? lop + 1 : lop;
                    TopBag tb = new TopBag(lop, isWaitReply);
                    DataBag sendbag = new DataBag(CommandEnum.Top, dbe, 0, Key, bnum, Serialized.Serialize(tb));
                    DataBag sendbag2;

                    byte[] by = DataAnalysis.CreateHread(sendbag);
                    BeginSendTo(by);

                    int sendbagsize = (int)EveryOneBagSize;
                    if (sendbagsize > data.Length)
                        sendbagsize = data.Length;
                    byte[] btm = new byte[sendbagsize];

                    int bagnum = 0;

                    for (int i = 0; i < data.Length; i += sendbagsize)
                    {
                        // Only the last chunk can be shorter; it gets its own array with exactly
                        // the remaining length.
                        if (i + sendbagsize > data.Length)
                        {
                            sendbagsize = data.Length - i;
                            btm = new byte[sendbagsize];
                        }
                        // Reusing btm across iterations works because CreateHread copies the data
                        // into a new array before the next chunk overwrites it.
                        Array.Copy(data, i, btm, 0, sendbagsize);
                        sendbag2 = new DataBag(CommandEnum.DataInfo, dbe, (uint)bagnum, Key, bnum, btm);
                        bagnum++;
                        by = DataAnalysis.CreateHread(sendbag2);

                        BeginSendTo(by);
                        // i moves in whole chunks, so the 1 ms pause comes whenever a chunk's
                        // offset is a multiple of Config.SendSpeed, always including offset 0.
                        if (i % Config.SendSpeed == 0)
                            Thread.Sleep(1);


                    }
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Starts an asynchronous send to RhostIP and finishes it in EndSend; each successful start
        /// resets the failure counter. After more than Config.SendErrorCount failed starts in a
        /// row, LinkErrorEvent fires with Key, false and RhostIP, and it fires again on each
        /// further failure because the counter is not reset there.
        /// </summary>
        private void BeginSendTo(byte[] data)
        {
            try
            {
                ConnSK.BeginSendTo(data, 0, data.Length, SocketFlags.None, RhostIP, this.EndSend, null);
                senderrorcount = 0;
            }
            catch (Exception)
            {

                senderrorcount++;
                if (senderrorcount > Config.SendErrorCount)
                {
                    if (LinkErrorEvent != null)
                        LinkErrorEvent(this.Key, false, RhostIP);
                    return;
                }
            }
        }

        /// <summary>
        /// Sends a header-only SendOver packet, since a null Data makes CreateHread emit just the
        /// header.
        /// </summary>
        public void SendOverInform(uint bagnum, DataBuffEnum dbf)
        {
            DataBag sendbag = new DataBag(CommandEnum.SendOver, dbf, 0, Key, bagnum, null);
            
            byte[] by = DataAnalysis.CreateHread(sendbag);
            BeginSendTo(by);
        }

        /// <summary>
        /// Asks the peer to re-send what this side is still missing. GetNotReceiveNum gives "-1,"
        /// while the chunk count is unknown, a comma list of missing indices otherwise, and null
        /// once all chunks are in. The list is sent as serialized strings of up to 500 characters,
        /// each in its own ReviceInfo packet.
        /// </summary>
        public void RequestReply(DataBuffer databuffer, DataBuffEnum dbf)
        {
            try
            {
                string txt = databuffer.GetNotReceiveNum();

                // No text means every chunk is present, so the transfer is closed with ReceiveEnd
                // instead of asking again.
                if (txt == string.Empty || txt == null)
                {
                    ReceiveEnd(databuffer.BagNum, dbf);
                    DebugControl.Log("未发生异常");
                    return;
                }
                Console.WriteLine("请求回复未收完的包：" + txt);
                while (txt.Length > 0)
                {
                    string send = "";
                    if (txt.Length > 500)
                    {
                        send = txt.Substring(0, 500);
                        txt = txt.Remove(0, 500);
                    }
                    else
                    {
                        send = txt;
                        txt = "";
                    }
                    DataBag send1 = new DataBag(CommandEnum.ReviceInfo, dbf, 0, Key, databuffer.BagNum, Serialized.Serialize(send));

                    byte[] by = DataAnalysis.CreateHread(send1);
                    BeginSendTo(by);
                }
            }
            catch (Exception ex)
            {
                
                // Even after an error the transfer is ended, so the peer still gets ReviceOver.
                DebugControl.Log("发生异常");
                DebugControl.ThrowException(ex, "");
                ReceiveEnd(databuffer.BagNum, dbf);
            }
        }

        /// <summary>
        /// A single-packet payload is made to look like a one-chunk transfer: a Top with count 1
        /// sets RCount and the wait flag through AddBagTop. The chunk is then stored at db.Index,
        /// which Analysis leaves at 0 for non-DataInfo commands, so the payload comes straight back
        /// unless this buffer has already completed.
        /// </summary>
        public byte[] ReceiveOnlyOne(DataBuffer databuffer, DataBag db, bool iswait)
        {
            TopBag tb1 = new TopBag(1, iswait);

            AddBagTop(databuffer, new DataBag(CommandEnum.Top, db.SendOrResive, 0, db.Key, db.Bagnum, Serialized.Serialize(tb1)));

            databuffer.RCount = 1;
            return databuffer.AddReceiveData(db.Index, db.Data, false);
        }


        /// <summary>
        /// Returns the whole payload when this chunk is the last one missing, and null otherwise.
        /// </summary>
        public byte[] InData(DataBuffer databuffer, DataBag db)
        {
            return databuffer.AddReceiveData(db.Index, db.Data, false);
        }

        /// <summary>
        /// Re-sends the chunks listed in NotBag, the comma string built by GetNotReceiveNum on the
        /// other side. It first polls every Config.SendingSpeed ms until no other send on this
        /// buffer is running, and holds Sending for its own duration.
        /// </summary>
        public void SendNotBag(DataBuffer databuffer, string NotBag, DataBuffEnum dbe)
        {
            while (databuffer.Sending)
            {
                Thread.Sleep(Config.SendingSpeed);
            }
            databuffer.Sending = true;
            try
            {
               
                if (string.IsNullOrEmpty(NotBag))
                {
                    databuffer.Sending = false;
                    return;
                }
                if (databuffer.SendData == null)
                {
                    databuffer.Sending = false;
                    return;
                }
                bool iswait = false;

                // The wait flag is only re-sent for outgoing transfers that were started with
                // isWaitReply.
                if (dbe == DataBuffEnum.Send && databuffer.SendAndReceive)
                    iswait = true;
                if (databuffer.SendData.Length <= EveryOneBagSize)
                {
                    DataBag sendbag;
                    byte[] by;
                    if (iswait)
                    {
                        sendbag = new DataBag(CommandEnum.OnlyOneWait, dbe, 0, Key, databuffer.BagNum, databuffer.SendData);
                        by = DataAnalysis.CreateHread(sendbag);
                        BeginSendTo(by);
                    }
                    else
                    {
                        sendbag = new DataBag(CommandEnum.OnlyOne, dbe, 0, Key, databuffer.BagNum, databuffer.SendData);
                        by = DataAnalysis.CreateHread(sendbag);
                        BeginSendTo(by);
                    }

                }
                else
                {
                    uint lop = (uint)databuffer.SendData.Length / this.EveryOneBagSize;
                    uint rmo = (uint)databuffer.SendData.Length % EveryOneBagSize;
                    lop = rmo > 0 ? lop + 1 : lop;

                    DataBag sendbag = null;
                    byte[] by = null;

                    // A "-1" entry means the peer never got the Top packet, so the header is
                    // re-sent; removing "-1" leaves a bare comma that RemoveEmptyEntries drops, so
                    // "-1," alone re-sends only the header.
                    if (NotBag.IndexOf("-1") >= 0)
                    {
                        TopBag tb = new TopBag(lop, iswait);
                        sendbag = new DataBag(CommandEnum.Top, dbe, 0, Key, databuffer.BagNum, Serialized.Serialize(tb));
                        by = DataAnalysis.CreateHread(sendbag);
                        BeginSendTo(by);
                        NotBag = NotBag.Replace("-1", "");
                    }

                    string[] SplitNOtBag = NotBag.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                    byte[] btm = null;
                    for (int i = 0; i < SplitNOtBag.Length; i++)
                    {
                        // Checked again for every chunk because SendEnd or ReceiveEnd may clear
                        // SendData or remove the buffer on another thread while this loop runs.
                        if (dbe == DataBuffEnum.Send)
                        {
                            if (databuffer.SendData == null)
                            {
                                databuffer.Sending = false;
                                return;
                            }
                        }
                        else
                        {
                            if (!_receivedata.ContainsKey(databuffer.BagNum))
                            {
                                databuffer.Sending = false;
                                return;
                            }

                        }
                        uint sendbagsize = EveryOneBagSize;
                        // A non-numeric entry makes Convert throw; the catch below only clears
                        // Sending.
                        uint becount = Convert.ToUInt32(SplitNOtBag[i]);
                        // With 2500 bytes, a size of 1000 and lop 3, entry "2" is the last chunk:
                        // 2500 - 2 * 1000 = 500 bytes copied from offset 2000.
                        if (becount == lop - 1)
                        {
                            sendbagsize = (uint)databuffer.SendData.Length - (lop - 1) * EveryOneBagSize;

                        }
                        btm = new byte[sendbagsize];
                        Array.Copy(databuffer.SendData, (int)(becount * EveryOneBagSize), btm, 0, sendbagsize);
                        sendbag = new DataBag(CommandEnum.DataInfo, dbe, becount, Key, databuffer.BagNum, btm);
                        by = DataAnalysis.CreateHread(sendbag);

                        BeginSendTo(by);
                    }
                }
            }
            catch (Exception)
            {
                if (databuffer.SendData == null)
                {
                    databuffer.Sending = false;
                }
                else
                {
                    databuffer.Sending = false;
                }
            }
        
            // Cleared on every path that reaches the end, including after the catch.
            databuffer.Sending = false;
        }
        /// <summary>
        /// 发送数据接收完毕
        /// </summary>
        /// <param name="bagnum">包序号</param>
        /// <param name="dbf">发送还是接收</param>
        public void SendEnd(uint bagnum, DataBuffEnum dbf)
        {
            // Errors such as an unknown bag number are caught and ignored, so the call just
            // returns.
            try
            {
                if (dbf == DataBuffEnum.Send)
                {
                    // The lock covers only the block that follows the range check.
                    if ((bagnum >= 0 && bagnum <= Config.MaxBagNum))
                    lock (locksend)
                    {
                        if (_senddata[bagnum].SendAndReceive)//如果需要等待回复则不删除不然有可能产生回复关联异常
                        {
                            _senddata[bagnum].SendData = null;
                        }
                        else
                        {
                            _senddata[bagnum].SendData = null;
                            _senddata.Remove(bagnum);
                        }
                    }
                }
                else if (dbf == DataBuffEnum.Resive)
                {
                    if ((bagnum >= 0 && bagnum <= Config.MaxBagNum))
                    {
                        // A finished incoming transfer is also recorded in _receivedataend, which
                        // stops GetBuffer from reopening it.
                        lock (lockreceive)
                        {
                            _receivedata[bagnum].SendData = null;
                            _receivedata.Remove(bagnum);

                            _receivedataend.Add(bagnum);
                        }
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Removes the transfer's buffer and tells the peer with ReviceOver. An incoming buffer
        /// whose sender waits for a reply stays, because ReceiveSend later answers under the same
        /// number.
        /// </summary>
        public void ReceiveEnd(uint bagnum, DataBuffEnum dbf)
        {

            try
            {
                if (dbf == DataBuffEnum.Send)
                lock (locksend)
                {
                    _senddata[bagnum].SendData = null;
                    _senddata.Remove(bagnum);
                }
                else
                {
                    if (!_receivedata[bagnum].SendAndReceive)
                    {
                        lock (lockreceive)
                        {
                            _receivedata.Remove(bagnum);

                            _receivedataend.Add(bagnum);
                        }
                    }
                }
            }
            catch { }
            
                // The ReviceOver notice goes out five times even when the buffer lookup above
                // failed.
                DataBag send2 = new DataBag(CommandEnum.ReviceOver, dbf, 0, Key, bagnum, null);
                byte[] by1 = DataAnalysis.CreateHread(send2);

                for (int i = 0; i < 5; i++)
                    BeginSendTo(by1);
            
        }

        public void SendConnAgree()
        {
            DataBag sendbag1 = new DataBag(CommandEnum.ConnAgree, DataBuffEnum.Send, 0, Key, 0, LinkKey.ToByteArray());
            byte[] by1 = DataAnalysis.CreateHread(sendbag1);
            for (int i = 0; i < 5; i++)
                BeginSendTo(by1);

        }

        /// <summary>
        /// Completes the asynchronous send; errors are written by DebugControl.ThrowException to
        /// the console and debug.txt and are not rethrown.
        /// </summary>
        private void EndSend(IAsyncResult ia)
        {
            try
            {
                if (ia.IsCompleted)
                {
                    ConnSK.EndSendTo(ia);
                }
            }
            catch (Exception ex)
            {
                DebugControl.ThrowException(ex, "");
            }
        }

        /// <summary>
        /// 添加Bag头
        /// </summary>
        /// <param name="dbf"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public byte[] AddBagTop(DataBuffer dbf, DataBag db)
        {
            if (db.Comm != CommandEnum.Top)
                throw new Exception("错误操作");
            try
            {
                TopBag tb = (TopBag)Serialized.Deserialize(db.Data);
                dbf.RCount = tb.Count;
                if (db.SendOrResive == DataBuffEnum.Resive)//接收到发送方的数据
                    dbf.SetSendAndReceive(tb.IsWait);

                return dbf.AddReceiveData(0, null, true);
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// 发送连接请求
        /// </summary>
        public bool SendLink()
        {
            // Nothing is sent once LinkError is set, and false tells the caller so.
            if (LinkError)
            {
                return false;
            }
            DataBag sendbag1;
            byte[] by1;
            // Either message goes out in five copies; ConnTest is used once SendTest has been
            // called.
            if (_sendtest)
            {
                sendbag1 = new DataBag(CommandEnum.ConnTest, DataBuffEnum.Send, 0, Key, 0, LinkKey.ToByteArray());
                by1 = DataAnalysis.CreateHread(sendbag1);
                for (int i = 0; i < 5; i++)
                    BeginSendTo(by1);
            }
            else
            {
                sendbag1 = new DataBag(CommandEnum.Conn, DataBuffEnum.Send, 0, Key, 0, LinkKey.ToByteArray());
                by1 = DataAnalysis.CreateHread(sendbag1);
                for (int i = 0; i < 5; i++)
                    BeginSendTo(by1);
            }
            return true;
        }
        /// <summary>
        /// 是否正在尝试发送连接
        /// </summary>
        public bool Sendtest
        {
            get { return _sendtest; }
        }

        /// <summary>
        /// 发送测试
        /// </summary>
        public void SendTest()
        {
            _sendtest = true;
        }
        /// <summary>
        /// 发送连接密钥不对
        /// </summary>
        public void SendNotKey()
        {
            // Unlike the other handshake packets, this one is sent only once.
            DataBag sendbag1 = new DataBag(CommandEnum.ConnNotKey, DataBuffEnum.Send, 0, Key, 0, LinkKey.ToByteArray());
            byte[] by1 = DataAnalysis.CreateHread(sendbag1);
            BeginSendTo(by1);
        }
        /// <summary>
        /// 发送连接测试成功
        /// </summary>
        public void SendTestOK()
        {
            DataBag sendbag1 = new DataBag(CommandEnum.ConnTestOK, DataBuffEnum.Send, 0, Key, 0, LinkKey.ToByteArray());
            byte[] by1 = DataAnalysis.CreateHread(sendbag1);
            for (int i = 0; i < 5; i++)
                BeginSendTo(by1);
        }
        /// <summary>
        /// 发送连接成功
        /// </summary>
        public void SendOnline()
        {
            DataBag sendbag1 = new DataBag(CommandEnum.Online, DataBuffEnum.Send, 0, Key, 0, LinkKey.ToByteArray());
            byte[] by1 = DataAnalysis.CreateHread(sendbag1);
            // Online goes out in two copies.
            for (int i = 0; i < 2; i++)
                BeginSendTo(by1);
        }

        /// <summary>
        /// 获取缓冲区
        /// </summary>
        /// <param name="bagnum">包序</param>
        /// <param name="dbe">类型</param>
        /// <returns></returns>
        public DataBuffer GetBuffer(uint bagnum, DataBuffEnum dbe, bool iscreate)
        {
            // Outgoing buffers are only looked up, never created here; incoming ones are created
            // when iscreate is true and the number is not in _receivedataend.
            DataBuffer dbi = null;
            if (dbe == DataBuffEnum.Send)
            lock (locksend)
            {
                if (_senddata.ContainsKey(bagnum))
                {
                    try
                    {
                        dbi = _senddata[bagnum];
                    }
                    catch { }
                }
            }
            else
            lock (lockreceive)
            {
                if (_receivedata.ContainsKey(bagnum))
                {
                    try
                    {
                        dbi = _receivedata[bagnum];
                    }
                    catch { }
                }
                else if (iscreate)//对于接收用的，如果不存在且要创建才创建
                {
                    // Monitor locks are re-entrant, so taking lockreceive again on the same thread
                    // does not block.
                    lock (lockreceive)
                    {
                        if (_receivedata.ContainsKey(bagnum))
                        {
                            dbi = _receivedata[bagnum];
                        }
                        else if (iscreate)//对于接收用的，如果不存在且要创建才创建
                        {

                            // A finished number is forgotten once more than 500 later completions
                            // follow its last entry: with 600 entries and number 7 last at index
                            // 50, 600 - 50 = 550, so the first 50 entries go, then the 7 now at
                            // the front, and a new buffer is created.
                            if (_receivedataend.Contains(bagnum) && _receivedataend.Count - _receivedataend.LastIndexOf(bagnum) > 500)
                            {
                                _receivedataend.RemoveRange(0, _receivedataend.LastIndexOf(bagnum));
                                _receivedataend.Remove(bagnum);
                            }
                            if (!_receivedataend.Contains(bagnum))
                            {
                                // New incoming buffers start with SendAndReceive false until a Top
                                // packet sets the peer's wait flag.
                                _receivedata[bagnum] = dbi = new DataBuffer(bagnum, false);
                            }
                        }
                    }
                }
            }
            return dbi;
        }
  
        /// <summary>
        /// Only the two buffer dictionaries are emptied; ConnSK is left open and _receivedataend is
        /// kept.
        /// </summary>
        public void Dispose()
        {
            _senddata.Clear();
            _receivedata.Clear();
        }
    }
}
