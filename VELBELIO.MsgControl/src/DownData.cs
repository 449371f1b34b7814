/*
 * Fetches a server reply over HTTP. DownLoad POSTs a fixed body to one URL, reads the response
 * asynchronously in chunks of up to 409600 bytes into an in-memory list, and reports through two
 * events. Start sends the request and begins the read chain. Each DataRead callback appends a
 * chunk, raises DownLoading with a DownLoadEventAges snapshot, and queues the next read until the
 * byte count matches the expected length. Every ending, whether it succeeds or fails, goes through
 * Unexpectedlyterminated, which sets the stop flag, releases the response and raises DownEnd with
 * a DownEnum reason; GetData then decodes the collected bytes. A single retry counter is shared by
 * request failures, unknown lengths and read errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using VELBELIO.Msg;

namespace VELBELIO.MsgControl
{
    /// <summary>
    /// 新文件下载类
    /// </summary>
    public class DownData
    {
        /// <summary>
        /// Reason carried by the DownEnd event; only the DownEnd value means the reply body was
        /// fully received.
        /// </summary>
        public enum DownEnum
        {
            DownError=1,
            DownEnd=2,
            DownTimtOut=3
        }
        /// <summary>
        /// 下载事件
        /// </summary>
        public delegate void DownLoadEvent(object sender, DownLoadEventAges e, uint ddnum);
        /// <summary>
        /// Completion callback: isok is true only after a full or empty body arrived, ddnum is the
        /// number given to the DownLoad constructor, and msg is a readable reason that includes
        /// exception text for failures.
        /// </summary>
        public delegate void DownLoadErrorEvent(object sender, DownEnum de,bool isok,uint ddnum,string msg);
        /// <summary>
        /// Progress snapshot holding the total bytes expected and the bytes received so far; both
        /// are fixed at construction.
        /// </summary>
        public class DownLoadEventAges : EventArgs
        {
            private long filesize;

            private long nowfilesize;

            public DownLoadEventAges(long filesize, long nowfilesize)
            {
                this.filesize = filesize;
                this.nowfilesize = nowfilesize;
            }

            public long FileSize
            {
                get { return filesize; }
            }

            public long NowFileSize
            {
                get { return nowfilesize; }
            }
            /// <summary>
            /// Formats the percentage with no decimals and caps it at 100% when more bytes arrived
            /// than expected. For example, 204800 of 409600 gives 50%.
            /// </summary>
            public override string ToString()
            {
                if (NowFileSize > FileSize)
                {
                    return "100%";
                }
                else
                {
                    return ((float)NowFileSize / (float)FileSize * 100f).ToString("F0")+"%";
                }
            }
            /// <summary>
            /// Rounded percentage for progress bars; unlike ToString it is not capped.
            /// </summary>
            public int Value
            {
                get {
                    return Convert.ToInt32((float)NowFileSize / (float)FileSize * 100f);
                }
            }
        }

        /// <summary>
        /// One transfer per instance. The retry counter, received byte count, buffer and collected
        /// data stay on the instance, and Start requests from offset nowfilesize, so re-entering
        /// Start continues from the bytes already counted.
        /// </summary>
        public class DownLoad : IDisposable
        {
            /// <summary>
            /// 远程链接路径
            /// </summary>
            private string sourcefile;
            /// <summary>
            /// 下载进度  事件
            /// </summary>
            public event DownLoadEvent DownLoading;
            /// <summary>
            /// 下载完毕 事件
            /// </summary>
            public event DownLoadErrorEvent DownEnd;
            /// <summary>
            /// Web响应
            /// </summary>

            private HttpWebResponse webhrp = null;
            /// <summary>
            /// 响应数据流
            /// </summary>

            private Stream sfilestream = null;
            /// <summary>
            /// 每次加载数据量 
            /// <remarks>下载速度</remarks>
            /// </summary>

            private int filedatasize = 1024*400;
            /// <summary>
            /// 每次加载数据流
            /// </summary>

            private byte[] filedata = null;
            /// <summary>
            /// 文件总大小
            /// </summary>

            private long filesize = 0;
            /// <summary>
            /// 文件下载大小
            /// </summary>

            private long nowfilesize = 0;
            /// <summary>
            /// 网络异常计数器
            /// </summary>

            private int errornum = 0;
            /// <summary>
            /// 网络异常次数上限
            /// </summary>

            private const int errorconst = 20;
             /// <summary>
            /// 是否中断操作
            /// </summary>

            private bool isStop = false;
            /// <summary>
            /// 线程锁
            /// </summary>
            private Object lockobj = new object();
            //下载是否进行
            private bool isok = false;
            /// <summary>
            /// 发送的数据
            /// </summary>
            public byte[] Senddata = null;
            /// <summary>
            /// 下载编号
            /// </summary>
            private uint ddnum = 0;
            private Stream stm = null;
            /// <summary>
            /// 远程断计数器
            /// </summary>
            private bool isContinue
            {
                // Every read of this property uses up one attempt. The counter rises first, so
                // calls 1 through 20 return true and the 21st and later calls return false.
                // Nothing in this class resets it, so the 20 retries cover the whole transfer.
                get
                {
                    errornum++;
                    if (!(errorconst < errornum))
                    {
                        return true;
                    }
                    return false;
                }
            }
            /// <summary>
            /// True once the transfer ended with a complete or empty body; failures leave it false.
            /// </summary>
            public bool IsOK
            {
                get { return isok; }
            }
            //uint num 下载编号
            public DownLoad(string Sourcefile, byte[] data,uint num)
            {
                ddnum = num;
                // The buffer is allocated once and reused by every BeginRead, so each chunk must
                // be copied out before the next read is queued.
                filedata = new Byte[filedatasize];
                sourcefile = Sourcefile;
                // This static property replaces the certificate callback for every HTTPS
                // connection in the process, not just this download. The callback accepts a
                // certificate only when the SSL policy checks reported no errors.
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);

                Senddata = data;
            }

            private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

            }

            /// <summary>
            /// Read/write timeout in milliseconds for the request and response streams, i.e. 20
            /// seconds.
            /// </summary>
            private int webtimeout = 20000;
            /// <summary>
            /// Creates a new POST on each attempt. When length is 0 it asks for bytes from index to
            /// the end; otherwise it asks for index through index+length-1, e.g. index 100 and
            /// length 50 request bytes 100-149. Only WebException is retried, and only while the
            /// shared counter allows; after that DownTimtOut is raised and null is returned, so
            /// callers must check for null. Other exceptions propagate to the caller.
            /// </summary>
            private HttpWebResponse GetResponse(string url, int index, int length, byte[] data)
            {
                HttpWebResponse hwrs=null;

                while (true)
                {
                    try
                    {

                        hrq = (HttpWebRequest)WebRequest.Create(url);

                        hrq.Method = "POST";
                        hrq.ContentType = "application/x-www-form-urlencoded";
                        hrq.ReadWriteTimeout = webtimeout;
                        if (length == 0)
                            hrq.AddRange(index);
                        else
                            hrq.AddRange(index, index + length - 1);
                        using (Stream reqStream = hrq.GetRequestStream())
                        {
                            reqStream.Write(data, 0, data.Length);
                        }
                        hwrs= (HttpWebResponse)hrq.GetResponse();
                    }
                    catch (WebException we)
                    {
                        if (hwrs != null) {
                            try
                            {
                                hwrs.Close();
                            }
                            catch { }
                        }
                        // An error response holds its connection until closed, so each failed
                        // attempt releases it before the next try.
                        if (we.Response != null)
                            we.Response.Close();
                        if (isContinue)
                        {
                            continue;
                        }
                        Unexpectedlyterminated(DownEnum.DownTimtOut,"无法连接远程服务器"+we.Message+"——"+we.StackTrace);
                        return null;
                    }
                    break;
                }
                return hwrs;
            }

            /// <summary>
            /// Last request created by GetResponse; Start and Close abort it when tearing down.
            /// </summary>
            private HttpWebRequest hrq = null;
            public void Start()
            {
                isStop = false;
                long remotefilesize = 0;
                if (isStop)
                {
                    return;
                }
                webhrp = GetResponse(sourcefile,(int)nowfilesize,0, Senddata);
                if (webhrp == null)
                    return;
                // ContentLength is -1 when the server sends no length. The expected total is the
                // remaining body plus the bytes already held, e.g. 300 held and 700 announced
                // gives 1000.
                remotefilesize = webhrp.ContentLength;
                filesize = remotefilesize + nowfilesize;
                // Without a length the end of the body cannot be detected. The response is
                // therefore dropped and Start is re-entered recursively while retries remain.
                if (remotefilesize < 0)
                {
                    hrq.Abort();
                    if (stm != null)
                        stm.Dispose();
                    webhrp.Close();
                    if (isContinue)
                    {
                        Start();
                        return;
                    }
                    else
                    {
                        Unexpectedlyterminated(DownEnum.DownError, "获取数据不完整");
                        return;
                    }

                }
                else if (remotefilesize == 0)
                {
                    // An empty body counts as success: DownEnd is raised with isok true and the
                    // collected data stays empty.
                    isok = true;
                    Unexpectedlyterminated(DownEnum.DownEnd, "加载完毕空数据");                    
                    //触发完毕事件来回传空数据
                    return;
                }
                //触发初始化进度事件
                if (DownLoading != null)
                {
                    // Reports the starting point before any chunk has been read.
                    DownLoading(this, new DownLoadEventAges(nowfilesize + remotefilesize, nowfilesize), ddnum);
                }
                try
                {
                    sfilestream = webhrp.GetResponseStream();
                }
                catch (Exception ex)
                {
                    Unexpectedlyterminated(DownEnum.DownError,"获取数据流失败"+ex.Message+"——"+ex.StackTrace);
                    return;
                }
                sfilestream.ReadTimeout = 5000;
                // Start returns right after queuing the first read. All later progress and
                // completion events come from DataRead on I/O callback threads.
                sfilestream.BeginRead(filedata, 0, filedata.Length, new AsyncCallback(DataRead), null);
            }

            /// <summary>
            /// Reads the collected bytes as UTF-8 text holding Base64 and decodes them, so the
            /// result is meaningful only after DownEnd. A body that is not valid Base64 makes
            /// Convert.FromBase64String throw FormatException.
            /// </summary>
            public byte[] GetData()
            {
                return Convert.FromBase64String(Encoding.UTF8.GetString(dataLs.ToArray()));
            }
            /// <summary>
            /// Holds every received chunk and is never cleared, so a second Start on the same
            /// instance appends to the earlier data.
            /// </summary>
            List<byte> dataLs = new List<byte>();
            /// <summary>
            /// Completion callback for each BeginRead. It ends the read, appends the valid bytes,
            /// then chooses between error, completion and queuing the next read. For example, with
            /// 1,000,000 bytes expected and full reads, chunks of 409600, 409600 and 180800 bring
            /// the count to exactly 1,000,000, which takes the completed path.
            /// </summary>
            private void DataRead(IAsyncResult ia)
            {
                if (ia.IsCompleted)
                {
                    try
                    {
                        // A stop requested through Unexpectedlyterminated ends the chain here, and
                        // no further read is queued.
                        if (isStop)
                            return;
                        //============================开始数据处理
                        int m = sfilestream.EndRead(ia);//读取此数据块已下载字节数
                        // Zero bytes means the server closed the stream while the count was still
                        // below the expected total.
                        if (m == 0)//连接在数据收全前关闭
                        {
                            Unexpectedlyterminated(DownEnum.DownError, "获取数据不完整");
                            return;
                        }
                        // Only the first m bytes of the shared buffer are valid for this read, and
                        // the next read will overwrite them.
                        byte[] bt0 = new byte[m];
                        Array.Copy(filedata, bt0, m);//有效数据
                        dataLs.AddRange(bt0);
                        nowfilesize = nowfilesize + m;//整个文件写入的字节长度
                        //加载 了多余的数据量
                        if (nowfilesize > filesize)
                        {
                            Unexpectedlyterminated(DownEnum.DownError,"数据错误");
                            return;
                        }
                        //当文件大小 跟远程数据量大小一样时 文件已下载完毕
                        else if (nowfilesize == filesize)
                        {
                            // The response is released before isok is set and DownEnd is raised.
                            // The second Close inside Unexpectedlyterminated finds the stream
                            // already closed, and any error there is swallowed.
                            Close();
                            isok = true;
                            Unexpectedlyterminated(DownEnum.DownEnd, "加载完毕");
                            
                            //触发完毕事件 来回传数据
                            return;
                        }

                        // Unexpectedlyterminated is public, so another thread may have stopped the
                        // transfer while this chunk was processed.
                        if (isStop)
                            return;
                        //触发进度事件
                        if (DownLoading != null)
                        {
                            DownLoading(this, new DownLoadEventAges(filesize, nowfilesize), ddnum);
                        }

                        sfilestream.BeginRead(filedata, 0, filedata.Length, new AsyncCallback(DataRead), null);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A read error is retried by queuing a new read on the same stream. If
                        // BeginRead itself throws, the loop tries again, each pass using up one
                        // attempt from the shared counter. When attempts run out, DownTimtOut is
                        // raised with the exception text.
                        while (true)
                        {
                            if (isStop)
                                return;
                            if (isContinue)
                            {
                                try
                                {
                                    sfilestream.BeginRead(filedata, 0, filedata.Length, new AsyncCallback(DataRead), null);

                                    return;
                                }
                                catch { }
                            }
                            else
                            {
                                break;
                            }
                        }
                        Unexpectedlyterminated(DownEnum.DownTimtOut,"数据流加载异常"+ex.Message+"——"+ex.StackTrace);
                    }

                }
            }
            /// <summary>
            /// 关闭下载的所有与此操作有关的东西
            /// </summary>
            private void Close()
            {
                // Each resource is released in its own try block, so a failure closing the stream
                // does not stop the response from being closed. All errors are swallowed, which
                // lets Close run more than once.
                try
                {
                    if (sfilestream != null)
                    {
                        sfilestream.Close();
                        sfilestream.Dispose();
                    }
                }
                catch { }
                try
                {
                    if (webhrp != null)
                    {
                        hrq.Abort();
                        if (stm != null)
                            stm.Dispose();
                        webhrp.Close();

                    }
                }
                catch { }
                
            }
            //退出信息
            public void Unexpectedlyterminated(DownEnum de,string msg)
            {
                try
                {
                    // Setting isStop first makes any pending DataRead callback return without
                    // queuing another read. Handler exceptions are swallowed, so they cannot
                    // escape into the I/O callback.
                    isStop = true;
                    Close();
                    if (DownEnd != null)
                    {
                        DownEnd(this, de,isok, ddnum, msg);
                    }
                }
                catch { }
            }
            /// <summary>
            /// 控件关闭时的操作
            /// </summary>
            public void Dispose()
            {
                // Only releases the network resources; it neither sets isStop nor raises DownEnd.
                Close();
            }
        }
    }
}
