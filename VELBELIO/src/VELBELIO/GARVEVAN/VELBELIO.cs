/*
 * Runs a UDP endpoint on one bound datagram socket: it keeps a single asynchronous receive
 * pending, copies each datagram out, parses it into a DataBag on the thread pool and raises
 * OnReceive. Config holds static tuning values, and its static constructor works out the header
 * size and the key and bag-count limits from fixed bit widths. Connect keeps two maps: conns,
 * keyed by numeric key, and linkconns, keyed by Guid. Every ConnectControl made by Link shares the
 * one socket. GetKeyLoop hands out free numeric keys and reclaims timed-out ones, save writes the
 * live keys to conndb.dll, and the server constructor reads that file back to rebuild the entries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using VELBELIO;
using System.Security.Cryptography;



namespace VELBELIO.GARVEVAN
{
    public class Config
    {
        #region 调试显示信息
        /// <summary>
        /// In the code shown, only IsShowConnTest is read: it makes OnReceiveCompletion print each
        /// sender's address and port.
        /// </summary>
        public static bool IsShowConnTest = false;
        public static bool IsShowComm = false;
        public static bool IsShowSteps = false;
        public static bool IsShowOnline = false;
        public static bool IsShowTest = false;
        #endregion

        #region 服务器端配置

        #region
        /// <summary>
        /// Sets the range 1..MaxLinkCount that GetKeyLoop and save scan. It is also the starting
        /// capacity of both maps, which is read when a Connect is built, so a later SetMaxLinkCount
        /// changes the scan range but not existing capacities.
        /// </summary>
        private static int maxlinkcount = 20000;

        /// <summary>
        /// 最大同时请求连接数
        /// <para></para>
        /// 此值不得大于"包索引"最大值与"KEY"最大值的乘积
        /// </summary>
        public static int MaxLinkCount { get { return maxlinkcount; } }

        /// <summary>
        /// 设置最大同时请求连接数
        /// <para></para>
        /// 此值不得大于"包索引"最大值与"KEY"最大值的乘积
        /// </summary>
        public static void SetMaxLinkCount(int count) { maxlinkcount = count; }
        #endregion

        #region 线程配置
        /// <summary>
        /// 处理线程数
        /// </summary>
        public static int RThreadNum = 5000;

        /// <summary>
        /// 服务器端 发送  线程轮休时间
        /// <para></para>
        /// 毫秒
        /// </summary>
        public static readonly int Schecktime = 3000;

        /// <summary>
        /// 服务器端 发送  线程轮休时间超时次数
        /// <para></para>
        /// 指超过此时间无接收到数据的次数
        /// <para></para>
        /// 此值必须大于等于"服务器端轮休起始次数"
        /// </summary>
        public static readonly int STimeOutCount = 100;

        /// <summary>
        /// 服务器端 接收  线程轮休起始时间
        /// <para></para>
        /// 毫秒
        /// </summary>
        public static readonly int ScheckStart = 3000;

        /// <summary>
        /// 服务器端 接收  线程轮休时间
        /// <para></para>
        /// 毫秒
        /// </summary>
        public static readonly int Rchecktime = 3000;

        /// <summary>
        /// 服务器端 接收 线程轮休时间超时次数
        /// <para></para>
        /// 指超过此时间无接收到数据的次数
        /// <para></para>
        /// 此值必须大于等于"服务器端轮休起始次数"
        /// </summary>
        public static readonly int RTimeOutCount = 100;

        /// <summary>
        /// 服务器端 接收  线程轮休起始时间
        /// <para></para>
        /// 毫秒
        /// </summary>
        public static readonly int RcheckStart = 5000;
        #endregion

        #endregion

        #region 数据包大小
        public static readonly uint bagsize = 400;
        #endregion

        #region 发包控制(服务器端)

        #region 发包控制
        public static int SendSpeed = 1400;
        #endregion

        #region 发送控制(客户端)
        /// <summary>
        /// 发送控制数据包间隔(毫秒)
        /// <para></para>
        /// 编程测试用,实际使用此值必须<=0
        /// <para></para>
        /// 此值大于0时发送过程开启,开启发送过程命令时开启发送过程,设置发送间隔
        /// <para></para>
        /// 直到发送完成或自动超时后自动停止发送过程,重置为初始态
        /// </summary>
        public static int SendingSpeed = 10;
        #endregion

        #endregion

        #region 断线控制(服务器端)

        #region 连接超时控制
        /// <summary>
        /// 连接测试超时时间(毫秒)
        /// </summary>
        public static int LinkTimeOut = 3000;

        /// <summary>
        /// 连接测试超时累计次数
        /// <para></para>
        /// 超过这个值则自动释放
        /// </summary>
        public static int LinkTimeOutCount = 20;

        /// <summary>
        /// 检测超时线程轮训时间(毫秒)
        /// </summary>
        public static int Ochecktime = 10000;

        /// <summary>
        /// 发送线程无连接时轮休周,毫秒
        /// </summary>
        public static int SendErrorCount = 50;
        #endregion

        #region 缓存时间控制
        /// <summary>
        /// 自动清理未释放的连接存储资源
        /// </summary>
        private DateTime StopClearStartTime = DateTime.Now;
        /// <summary>
        /// 3600000 milliseconds is one hour; unlike the rest of Config these two are instance
        /// fields.
        /// </summary>
        private int StopClearTime = 3600000;
        #endregion

        #endregion

        /// <summary>
        /// Works out the header byte count by rounding the total bit width up to whole bytes. For
        /// example, 20 + 15 + 11 = 46 bits and 46 % 8 = 6, so the result is 46 / 8 + 1 = 6 bytes.
        /// </summary>
        static Config()
        {
            #region 声明包头长度
            int i = (_bagindexSize + _keySize + _bagnumSize) % 8;
            if (i > 0)
            {
                _hreadsizeSize = (_bagindexSize + _keySize + _bagnumSize) / 8 + 1;
            }
            else
            {
                _hreadsizeSize = (_bagindexSize + _keySize + _bagnumSize) / 8;
            }
            #endregion

            // 2^11 - 1 = 2047 bags and 2^15 - 1 = 32767 keys; Math.Pow gives an exact double for
            // these powers, so the uint cast loses nothing.
            MaxBagNum = (uint)Math.Pow(2, _bagnumSize) - 1;
            MaxKey = (uint)Math.Pow(2, _keySize) - 1;
        }

        public Config()
        {
        }

        /*--以下不可改--*/
        #region 数据包相关

        #region 大小
        /// <summary>
        /// 数据包绝对索引长度,位
        /// </summary>
        internal readonly static int _bagindexSize = 20;

        /// <summary>
        /// 设备KEY值长度,全协议包括子设备KEY,位
        /// </summary>
        internal readonly static int _keySize = 15;

        /// <summary>
        /// 数据包总数长度,位
        /// </summary>
        internal readonly static int _bagnumSize = 11;

        /// <summary>
        /// 发送和接受标志 1为发送 2为接受
        /// <para></para>
        /// 此处为通用协议中"成功"或"失败"的位置,包大小与发送接受标志
        /// </summary>
        internal readonly static int _sendorresive = 1;

        /// <summary>
        /// 包头长度
        /// </summary>
        internal readonly static int _hreadsizeSize;
        #endregion

        #region 基本

        /// <summary>
        /// 数据包最大个数
        /// <para></para>
        /// 根据"数据包个数长度"计算
        /// </summary>
        public readonly static uint MaxBagNum;

        /// <summary>
        /// 设备KEY值允许的最大值
        /// <para></para>
        /// 为计算方便,此处KEY和子设备KEY一起考虑
        /// <para></para>
        /// 根据"KEY值长度"计算
        /// </summary>
        public readonly static uint MaxKey;
        #endregion

        #endregion
    }
}


namespace VELBELIO.GARVEVAN
{
    public class Connect : IDisposable
    {
        #region Event
        /// <summary>
        /// Raised on a thread-pool thread with the connection found for the bag's key (or null),
        /// the parsed bag, and the sender's endpoint.
        /// </summary>
        public event ConnectBaseEvent OnReceive;
        #endregion

        #region 管理连接线程

        /// <summary>
        /// Holds lockkeyloop so it cannot run at the same time as key allocation. It walks keys
        /// 1..MaxLinkCount and disposes and nulls entries whose link has timed out. The keys still
        /// live are written comma-separated, e.g. keys 3 and 7 give "3,7", and no live keys give an
        /// empty file.
        /// </summary>
        public void save()
        {
            StringBuilder names;
            uint keyloop;
            lock (lockkeyloop)
            {
                names = new StringBuilder();
                keyloop = 1;
                while (keyloop <= Config.MaxLinkCount)
                {
                    if (this[keyloop] != null)
                    {
                        if (this[keyloop].CheckLinkTimeOut())
                        {
                            this[keyloop].Dispose(); this[keyloop] = null;
                        }
                        else
                        {
                            names.Append(keyloop); names.Append(",");
                        }
                    }
                    keyloop++;
                }
                // Drops the trailing comma left by the last Append.
                if (names.Length > 0)
                {
                    names.Remove(names.Length - 1, 1);
                }
                // Overwrites the file on each call; the relative name resolves against the
                // process's current directory.
                File.WriteAllText("conndb.dll", names.ToString());
            }
        }
        #endregion

        #region 成员

        #region 发送端

        #region 自动处理已释放连接存储

        /// <summary>
        /// 用于储存地址仓库
        /// </summary>
        Dictionary<uint, ConnectControl> conns = new Dictionary<uint, ConnectControl>(Config.MaxLinkCount);

        /// <summary>
        /// 已经连接到的仓库
        /// </summary>
        public Dictionary<Guid, ConnectControl> linkconns = new Dictionary<Guid, ConnectControl>(Config.MaxLinkCount);

        /// <summary>
        /// Guards keyloop and the scan in save and GetKeyLoop. The conns indexer takes lock(conns)
        /// inside it, so the lock order is always lockkeyloop first, then conns.
        /// </summary>
        object lockkeyloop = new object();

        /// <summary>
        /// 给出设备Key值计数器
        /// </summary>
        uint keyloop = 1;

        /// <summary>
        /// Set by Dispose. While true, a completed receive ignores its data, and the re-arm loop
        /// gives up instead of retrying after an exception.
        /// </summary>
        public bool stop = false;
        #endregion

        #endregion
        #region 接收端

        #region OnReceive

        /// <summary>
        /// When true, the constructor changes the process-wide thread pool limits.
        /// </summary>
        bool isserver = false;

        /// <summary>
        /// One args object is reused for every receive, so only one receive is pending at a time.
        /// Its buffer and RemoteEndPoint must be copied before the next ReceiveFromAsync.
        /// </summary>
        SocketAsyncEventArgs sae = new SocketAsyncEventArgs();

        #endregion

        #endregion

        #endregion



        #region 方法
        #endregion)
        #region 生成Key
        /// <summary>
        /// Moves the search start to key and then runs the normal search. Monitor locks are
        /// re-entrant, so the nested lock in GetKeyLoop() does not block.
        /// </summary>
        public uint GetKeyLoop(uint key)
        {
            lock (lockkeyloop)
            {
                keyloop = key;
                return GetKeyLoop();
            }
        }
        /// <summary>
        /// 按类递增产生KEY值
        /// <para></para>
        /// 如果没有可用"Key",会自动产生",Key"为0
        /// </summary>
        public uint GetKeyLoop()
        {
            lock (lockkeyloop)
            {
                // A leftover value past the range, e.g. after the previous call returned
                // MaxLinkCount and incremented, restarts the search at 1. Key 0 is never handed
                // out as a real key: it is the control connection and the "no key" result.
                if (keyloop > Config.MaxLinkCount) { keyloop = 1; }
                // Counts wraps. Running past the end a second time means every slot
                // 1..MaxLinkCount is held by a live link, and 0 is returned.
                int wrapped = 0;
                while (true)
                {//从上一次停止位置开始检索
                    // A missing key and a key mapped to null both count as free, since the indexer
                    // returns null for both.
                    if (this[keyloop] == null)
                    {
                        break;
                    }
                    else if (this[keyloop].CheckLinkTimeOut())
                    {
                        this[keyloop].Dispose();
                        this[keyloop] = null;
                        break;
                    }
                    else
                    {
                        keyloop++;
                        if (keyloop > Config.MaxLinkCount)
                        {
                            if (wrapped == 1)
                            {
                                //没有可用的Key值
                                return 0;
                            }
                            else
                            {
                                keyloop = 1; wrapped = 1;
                            }
                        }
                    }
                }
                // Returns the free key and advances past it. For example, with 1 and 2 live and 3
                // free, it returns 3 and the next search starts at 4. The slot is not filled here;
                // the caller stores the connection through the indexer.
                return keyloop++;
            }
        }

        #endregion

        #region 构造

        /// <summary>
        /// ip格式:127.0.0.1:6900----Lip=127.0.0.1 Lport=6900 
        /// </summary>
        /// <param name="ip">本机的IP</param>
        /// <param name="port">本机端口</param>
        public Connect(string ip, int port, bool isserver) : this(ip, port, "127.0.0.1", 0,isserver)
        {
#region 获取保存的连接
            
            // Runs after the chained constructor has bound the socket. Any failure, including a
            // missing conndb.dll on first start, is swallowed silently, and the startup message is
            // then not printed.
            try
            {
                if (isserver)
                {
                    string st = File.ReadAllText("conndb.dll");
                    if (!string.IsNullOrEmpty(st))
                    {
                        string[] est = st.Split(new char[] { ',' },
                            StringSplitOptions.RemoveEmptyEntries);
                        uint key = 0;
                        foreach (string es in est)
                        {
                            key = 0;
                            // An unparsable entry leaves key at 0 and is skipped, so key 0 is
                            // never overwritten from the file.
                            uint.TryParse(es, out key);
                            if (key != 0)
                                this[key] = Link(ip, 0, "127.0.0.1", 0, Guid.Empty);
                        }
                    }

                    Console.WriteLine("正常启动");
                }
            }
            catch
            {

            }
#endregion
        }

        /// <summary>
        /// 以通信方式创建一个CP执行端连接
        /// </summary>
        /// <param name="Lip">本机IP</param>
        /// <param name="Lport">本就端口号</param>
        /// <param name="Rip">远程连接IP</param>
        /// <param name="Rport">远程连接端口号</param>
        public Connect(string Lip, int Lport, string Rip, int Rport,bool isserver)
        {
            this.isserver = isserver;
            if (this.isserver)
            {
                // These limits apply to the whole process, not just this instance.
                ThreadPool.SetMinThreads(5, 5);
                ThreadPool.SetMaxThreads(Config.RThreadNum, Config.RThreadNum);
            }
            Socket Sockets = null;
            try
            {
                Sockets = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }
            catch (System.Exception e)
            {
                // Rethrows, so a failed socket creation reaches the caller.
                throw e;
            }
            Sockets.SendBufferSize = 100000000;
            Sockets.ReceiveBufferSize = 100000000;
            // 255 is the largest value the one-byte IPv4 TTL field holds.
            Sockets.Ttl = 255;
            // This control entry gets a fresh Guid and is stored under key 0. Its socket becomes
            // ConnSK, which every later ConnectControl shares.
            ConnectControl connInfo = new ConnectControl(Guid.NewGuid());
            Sockets.Bind(new IPEndPoint(IPAddress.Parse(Lip), Lport));
            connInfo.RhostIP = new IPEndPoint(IPAddress.Parse(Rip), Rport);
            // The handler must be attached before the first ReceiveFromAsync, or an asynchronous
            // completion would go unhandled.
            sae.Completed += OnReceiveCompletion;
            connInfo.Key = 0;
            ConnSK = connInfo.ConnSK = Sockets;
            conns[connInfo.Key] = connInfo;
            // ReceiveFromAsync requires RemoteEndPoint to be set; Any:0 accepts datagrams from any
            // sender.
            sae.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            sae.SetBuffer(new byte[5000], 0, 5000);
            // A false return means the receive finished synchronously and Completed will not fire,
            // so the handler is called directly.
            if (!Sockets.ReceiveFromAsync(sae)) OnReceiveCompletion(Sockets, sae);
        }
        #endregion
        #region 连接

        /// <summary>
        /// 以UDP客户端方式连接到一个远程机器,不接收数据,只能发送数据
        /// </summary>
        /// <param name="Lip">本机IP</param>
        /// <param name="Lport">本就端口号</param>
        /// <param name="Rip">远程连接IP</param>
        /// <param name="Rport">远程连接端口号</param>
        public ConnectControl Link(string Lip, int Lport, string Rip, int Rport,Guid linkkey)
        {
            // Stores the new link under its LinkKey; a second Link with the same Guid replaces the
            // earlier entry.
            ConnectControl link = CreateConnectInfo(Lip, Lport, Rip, Rport,linkkey);
            linkconns[link.LinkKey] = link;
            return link;
        }




        #endregion
        #region 连接信息处理

        /// <summary>
        /// 根据Key值获取连接信息
        /// </summary>
        /// <param name="key">连接唯一KEY值</param>
        /// <returns>返回连接信息</returns>
        public ConnectControl this[uint key]
        {
            // A missing key yields null rather than an exception, which GetKeyLoop and save rely
            // on.
            get
            {
                try
                {
                    lock (conns)
                    {
                        return conns.ContainsKey(key) ? conns[key] : null;
                    }
                }
                catch
                {
                    return null;
                }
            }
            // Assigning null keeps the key in the map with a null value; readers treat that the
            // same as absent.
            set
            {
                lock (conns) { conns[key] = value; }
            }
        }

        public ConnectControl GetLinks(Guid key)
        {
            lock (linkconns)
            {
                try
                {
                    return linkconns.ContainsKey(key) ? linkconns[key] : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public void SetLinks(Guid key, ConnectControl value)
        {
            lock (linkconns) { linkconns[key] = value; }

        }
        public void RemoveLinks(Guid key)
        {
            lock (linkconns) { linkconns.Remove(key); }
        }

        /// <summary>
        /// 储存调用的连接信息
        /// </summary>
        /// <param name="Laddress">本机IP</param>
        /// <param name="Lport">本机端口</param>
        /// <param name="Raddress">远程连接IP</param>
        /// <param name="Rport">远程连接端口</param>
        /// <returns>返回连接信息</returns>
        ConnectControl CreateConnectInfo(string Laddress, int Lport, string Raddress, int Rport,Guid linkkey)
        {
            // The Key field is not set here; only the Guid, the remote endpoint and the shared
            // socket are.
            ConnectControl connInfo = new ConnectControl(linkkey);
            connInfo.RhostIP = new IPEndPoint(IPAddress.Parse(Raddress), Rport);
            connInfo.ConnSK = ConnSK;
            return connInfo;
        }
        #endregion

        #region 监听端口
        public Socket ConnSK;

        /// <summary>
        /// Reads the datagram out of the shared args first, then re-arms the receive, then hands
        /// parsing to the thread pool. This order frees the single buffer for the next datagram as
        /// soon as possible.
        /// </summary>
        void OnReceiveCompletion(object src, SocketAsyncEventArgs saex)
        {
            // Only ReceiveFrom completions are handled; any other operation is ignored.
            if (sae.LastOperation == SocketAsyncOperation.ReceiveFrom)
            {
                IPEndPoint RhostIP = null;
                byte[] datas = null;
                if (!stop)
                {
                    RhostIP = (IPEndPoint)sae.RemoteEndPoint;
                    if (Config.IsShowConnTest) DebugControl.ShowTestMsg(RhostIP.Address + ":" + RhostIP.Port);
                    // An empty datagram leaves datas null, so nothing is parsed or raised for it.
                    if (sae.BytesTransferred != 0)
                    {
                        datas = new byte[sae.BytesTransferred];
                        Array.Copy(sae.Buffer, sae.Offset, datas, 0, datas.Length);
                    }
                }
                // Retries re-arming until it succeeds. Once Dispose has set stop and closed the
                // socket, the exception ends the loop instead.
                while (true)
                {
                    try
                    {
                        //同步完成时数据已在sae中，交给线程池按完成处理
                        if (!ConnSK.ReceiveFromAsync(sae)) ThreadPool.QueueUserWorkItem((o) => OnReceiveCompletion(ConnSK, sae));
                    }
                    catch (System.Exception e)
                    {
                        if (stop) break;
                        DebugControl.ThrowException(e, "");
                        continue;
                    }
                    break;
                }
                // datas and RhostIP are locals of this call, so the next receive, which reuses
                // sae, does not change what this work item parses.
                if (datas != null)
                {
                    ThreadPool.QueueUserWorkItem((obj) =>
                    {
                        DataBag bag = DataAnalysis.Analysis(datas);
                        if (OnReceive != null) {
                            ConnectControl conn = null;
                            try
                            {
                                //控制链接不返回
                                if (bag.Key != 0 && bag.Comm != CommandEnum.ConnAgree  && bag.Comm != CommandEnum.ConnTestOK)
                                {
                                    conn = this[bag.Key];
                                    conn.RhostIP = RhostIP;
                                }
                            }
                            catch (Exception) { 
                                //不处理
                            }
                            OnReceive(conn, bag, RhostIP);
                        }
                    });
                }
            }
        }
        #endregion

        #region 读取动态IP和端口


        /// <summary>
        /// stop is set before Close so the re-arm loop exits rather than retries. Both maps are
        /// cleared without disposing the ConnectControls they held.
        /// </summary>
        public void Dispose()
        {
            stop = true;
            lock (linkconns) { this.linkconns.Clear(); }
            lock (conns) { this.conns.Clear(); }
            ConnSK.Close();
        }

        #endregion)
    }
}
