/*
 * Downloads one HTTP resource to a local file with resume support, either as one chain of
 * asynchronous reads (Start) or as fixed-size byte ranges fetched by several threads
 * (ThreadStrat). Both paths first run Checking, which opens the destination and uses a side check
 * file to decide whether existing bytes may be kept, then request the remaining range. Progress
 * goes out through DownLoading. Every ending goes through Unexpectedlyterminated, which stops
 * work, closes streams and raises DownEnd; success means the finished file's MD5 equals the
 * expected hash.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net;

namespace UpFile
{
    public class DownLoad : IDisposable
    {
        /// <summary>
        /// Retry budget: GetResponse allows this many retries per request, and isContinue lets the
        /// shared errornum counter reach it before giving up.
        /// </summary>
        private const int errorconst = 20;

        HttpWebResponse webhrp = null;
        Stream sfilestream = null;
        /// <summary>
        /// Size in bytes of the single-stream read buffer and of each range fetched by the threaded
        /// path (400 KiB).
        /// </summary>
        int filedatasize = 409600;
        byte[] filedata = null;
        FileStream dfilestream = null;
        /// <summary>
        /// Expected final length: the bytes already on disk plus the ContentLength of the remaining
        /// range.
        /// </summary>
        long filesize = 0;
        /// <summary>
        /// Bytes already in the destination when a download starts. The single-stream path advances
        /// it after each write; the threaded path keeps it fixed as the offset of chunk 0.
        /// </summary>
        long nowfilesize = 0;
        string sourcefile;
        string destinationfile;
        string destinationcheckfile;
        /// <summary>
        /// Expected MD5 of the complete file. It is compared case-sensitively with the uppercase
        /// hex string from MD5.GetMD5HashFromFile.
        /// </summary>
        string Scheckstr = "";
        /// <summary>
        /// Contents of the check file, which WriteCheck fills with MD5.Encrypt(Scheckstr + hash of
        /// the partial file).
        /// </summary>
        string Dcheckstr = "";
        int errornum = 0;
        bool isStop = false;

        object lockobj =new object();

        public DownLoad(string Sourcefile, string Destinationfile, string Scheckstr, string Destinationcheckfile)
        {
            filedata = new byte[filedatasize];

            this.sourcefile = Sourcefile;
            this.destinationfile = Destinationfile;
            this.Scheckstr = Scheckstr;
            this.destinationcheckfile = Destinationcheckfile;
            // ServicePointManager is process-wide, so this callback covers every HttpWebRequest in
            // the application domain. It accepts a certificate only when SSL policy reports no
            // errors.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
        }

        private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// 检查更新情况
        /// </summary>
        private void Checking()
        {
            // A missing or unreadable check file leaves Dcheckstr empty, which cannot equal the
            // Base64 value computed below, so existing bytes are then discarded.
            if (!File.Exists(destinationcheckfile))
            {
                //创建校验
                Dcheckstr = "";

            }
            else
            {
                try
                {
                    Dcheckstr = File.ReadAllText(destinationcheckfile);
                }
                catch (Exception)
                {

                    Dcheckstr = "";
                }
            }

            //  写入数据流
            if (!File.Exists(destinationfile))
            {
                try
                {
                    if (!Directory.Exists(Path.GetDirectoryName(destinationfile)))
                    { Directory.CreateDirectory(Path.GetDirectoryName(destinationfile)); }
                    dfilestream = new FileStream(destinationfile, FileMode.Create, FileAccess.Write, FileShare.Read);
                }
                catch
                {
                    Unexpectedlyterminated("创建文件失败", false);
                    return;
                }

            }
            else
            {
                try
                {
                    FileInfo f = new FileInfo(destinationfile);
                    dfilestream = new FileStream(destinationfile, FileMode.Append, FileAccess.Write, FileShare.Read);
                    // Appending resumes at the existing length; the version check below may still
                    // reset it to zero.
                    nowfilesize = f.Length;
                }
                catch
                {
                    try
                    {
                        dfilestream = new FileStream(destinationfile, FileMode.Create, FileAccess.Write, FileShare.Read);
                    }
                    catch
                    {
                        Unexpectedlyterminated("文件无法写入", false);
                        return;
                    }

                }

            }


            try
            {
                // Hashing works while dfilestream is open for writing, because the hash opens the
                // file with FileShare.ReadWrite and this stream shares Read.
                string md5str = MD5.GetMD5HashFromFile(destinationfile);
                // A destination that already hashes to the expected value needs no download. isok
                // is set first so that DownEnd reports success.
                if (md5str.Equals(Scheckstr))//判断原始下载文件是否已经完成了
                {
                    isok = true;
                    Unexpectedlyterminated("下载完成", false);
                    return;
                }

                // Existing bytes are kept only if the check file was written for this same
                // expected hash and this exact partial content.
                if (!Dcheckstr.Equals(MD5.Encrypt(Scheckstr + md5str)))//查看是否是同一个版本
                {

                    try
                    {
                        // FileMode.Create truncates the file, so the request that follows starts
                        // from byte 0.
                        nowfilesize = 0; //清除数据流，重新下载
                        dfilestream.Close();
                        dfilestream.Dispose();

                        dfilestream = new FileStream(destinationfile, FileMode.Create, FileAccess.Write, FileShare.Read);
                    }
                    catch
                    {

                        Unexpectedlyterminated("磁盘读写失败", false);
                        return;
                    }

                }

            }
            catch
            {
                Unexpectedlyterminated("磁盘读写失败", false);
                return;
            }




        }

        /// <summary>
        /// 开始下载
        /// </summary>
        public void Start()
        {
            isStop = false;
            long fsize = 0;
            //检查
            Checking();
            // Checking may already have ended the download, either with a failure or because the
            // file was already complete.
            if (isStop) { return; } //是否停止下载
            //获取流
            webhrp = GetResponse(sourcefile, this.nowfilesize, 0);
            if (webhrp == null)
                return;
            fsize = webhrp.ContentLength;//流长度
            filesize = fsize + nowfilesize;//文件长度
            // ContentLength is -1 when the server sends no length. Each retry reruns the whole
            // Start sequence and spends one isContinue attempt, so at most 20 retries happen in
            // total.
            if (fsize < 0)//判断文件长度
            {
                webhrp.Close();
                if (isContinue)//判断连接是否允许继续开始下载
                {
                    Start();
                    return;
                }
                else
                {
                    Unexpectedlyterminated("资源加载异常", false);
                    return;
                }
            }
            else if (fsize == 0)
            {
                // An empty remaining range is reported as success without comparing the file's
                // hash.
                isok = true;
                Unexpectedlyterminated("下载完成", false);
                return;
            }
            //下载数据
            if (DownLoading != null)
            { this.DownLoading.Invoke(this, new DownLoadEventAges(this.nowfilesize + fsize, this.nowfilesize)); }
            try
            {
                //获取流
                sfilestream = webhrp.GetResponseStream();
            }
            catch
            {
                Unexpectedlyterminated("资源加载失败", false);
                return;
            }
            // Reads are chained: each DataRead callback writes its bytes and issues the next
            // BeginRead, so only one read uses filedata at a time.
            sfilestream.ReadTimeout = 5000;


            //读取数据,读取缓存文件
            sfilestream.BeginRead(this.filedata, 0, this.filedata.Length, DataRead, null);//读取数据


        }

        /// <summary>
        /// Each read increments errornum, so calling this property has a side effect. errornum is
        /// shared by Start's restarts and DataRead's retries, and nothing in this class resets it.
        /// </summary>
        private bool isContinue
        {
            get
            {
                errornum++;
                if (errorconst < errornum)
                { return false; }
                else { return true; }
            }
        }

        private void DataRead(IAsyncResult ia)
        {
            if (ia.IsCompleted)//判断异步读取数据的状态
            {

                try
                {
                    if (isStop) { return; }
                    int readlen = sfilestream.EndRead(ia);
                    // EndRead returning 0 means the server closed the stream before filesize bytes
                    // arrived.
                    if (readlen == 0)//连接在数据收全前关闭
                    {
                        Unexpectedlyterminated("网络异常", false);
                        return;
                    }
                    this.dfilestream.Write(this.filedata, 0, readlen);
                    nowfilesize += readlen;
                    // More bytes than ContentLength promised means the stream does not match the
                    // requested range.
                    if (nowfilesize > filesize)
                    {
                        Unexpectedlyterminated("文件错误", false);
                        return;
                    }
                    if (nowfilesize == filesize)
                    {
                        // Close flushes and closes the file and writes the check file before
                        // hashing, so the hash covers every written byte.
                        Close();
                        string md5str = MD5.GetMD5HashFromFile(destinationfile);
                        if (Scheckstr.Equals(md5str))
                        {
                            isok = true;
                            Unexpectedlyterminated("下载完成", false);
                            return;
                        }
                        else
                        {
                            Unexpectedlyterminated("文件已损坏", false);
                            return;
                        }
                    }

                    //下载数据
                    if (isStop) { return; }
                    // Progress reports the running total against filesize; both numbers include
                    // the bytes that were on disk before this run.
                    if (DownLoading != null)
                    { this.DownLoading.Invoke(this, new DownLoadEventAges(this.filesize, this.nowfilesize)); }
                    sfilestream.BeginRead(this.filedata, 0, this.filedata.Length, DataRead, null);//继续异步读取数据
                }
                catch
                {
                    // A failed EndRead or write is retried by issuing a new BeginRead on the same
                    // stream, spending one isContinue attempt per try until the shared budget runs
                    // out.
                    while (true)
                    {
                        if (isStop) { return; }
                        if (!isContinue)
                        {
                            Unexpectedlyterminated("网络异常", false);
                            return;
                        }
                        try
                        {
                            sfilestream.BeginRead(this.filedata, 0, this.filedata.Length, DataRead, null);//继续异步读取数据
                            break;
                        }
                        catch
                        { }
                    }
                }

            }

        }

        private int webtimeout = 20000;
        private long slength = 0;
        long thdatacount = 0;                //线程下载数据块数量
        int nowindex = 0;       //当前index
        List<Thread> ths = new List<Thread>();
        Dictionary<int, byte[]> thdatas = null;              //存储线程下载数据存储写入文件
        object locknowindex = new object();
        /// <summary>
        /// Starts a ranged download split across thcount threads. After the same checks as Start,
        /// the first response is used only for its ContentLength and then closed. The remaining
        /// length is cut into filedatasize chunks numbered from 0, which worker threads claim in
        /// order and fetch with their own range requests.
        /// </summary>
        public void ThreadStrat(int thcount)
        {
            isStop = false;
            //检查
            Checking();
            if (isStop) { return; } //是否停止下载
            //获取流
            webhrp = GetResponse(sourcefile, nowfilesize, 0);
            if (webhrp == null)
                return;
            slength = webhrp.ContentLength;
            filesize = slength + nowfilesize;//文件长度
            webhrp.Close();//关闭流
            if (slength < 0)//判断文件长度
            {

                if (isContinue)//判断连接是否允许继续开始下载
                {
                    ThreadStrat(thcount);
                    return;
                }
                else
                {
                    Unexpectedlyterminated("资源加载异常", false);
                    return;
                }
            }
            else if (slength == 0)
            {
                isok = true;
                Unexpectedlyterminated("下载完成", false);
                return;
            }


            //下载数据
            if (DownLoading != null)
            { this.DownLoading.Invoke(this, new DownLoadEventAges(this.nowfilesize + slength, this.nowfilesize)); }

            //创建线程下载数据
            thdatacount = slength % filedatasize;
            // The chunk count is the ceiling of slength / filedatasize. For slength 1,000,000 the
            // remainder 180,800 is above zero, so 1,000,000 / 409,600 = 2, plus 1, gives 3 chunks.
            if (thdatacount > 0)
            { thdatacount = slength / filedatasize + 1; }               //计算需要下载的数据块数量
            else
            { thdatacount = slength / filedatasize; }
            this.downingfilesize = this.nowfilesize;                                  //当前正在下载的数据长度 从已经下载的长度算起
            thdatas = new Dictionary<int, byte[]>(Convert.ToInt32(thdatacount));           //初始容器大小
            // Threads are kept in ths so that Unexpectedlyterminated can abort them. Background
            // threads do not keep the process alive.
            for (int i = 0; i < thcount; i++)
            {
                Thread th = new Thread(DataRead);
                th.IsBackground = true;
                ths.Add(th);//暂存线程
                th.Start();

            }


        }

        /// <summary>
        /// Attempt limit per chunk for each worker: after 99 failed tries on one chunk, the next
        /// pass ends the whole download.
        /// </summary>
        int therrorcount = 100;
        private long downingfilesize = 0;      //thread正在下载的数量
        /// <summary>
        /// Index of the next chunk to append to the file; chunks are written strictly in index
        /// order.
        /// </summary>
        int writeindex = 0;            //写入文件判断  0
        object thwritelock = new object();
        private void DataRead()
        {


            while (true)
            {
                // These locals shadow the fields of the same name: the retry count is per chunk,
                // and the index is this thread's claimed chunk.
                int errornum = 0;
                int nowindex = 0;
                //获取index
                if (isStop) { return; }                       //返回
                lock (locknowindex)
                {
                    nowindex = this.nowindex;
                    this.nowindex++;
                }

                if (nowindex > thdatacount - 1)             //判断是否已经下载结束
                { return; }

                while (true)
                {
                    errornum++;
                    bool retry = false;

                    if (errornum >= therrorcount)
                    {
                        //下载异常 要停止全部的线程
                        Unexpectedlyterminated("网络异常", false);
                        return;
                    }

                    long nowdatalength = 0;          //当前下载数据长度
                    long thispartlength = filedatasize;  //每次读取partdatasize
                    if (nowindex == thdatacount - 1)
                    {
                        // The last chunk takes the remainder; in the example above, 1,000,000 - 2
                        // * 409,600 = 180,800 bytes.
                        thispartlength = slength - (thdatacount - 1) * filedatasize;
                    }
                    try
                    {
                        // Chunk i covers thispartlength bytes starting at nowfilesize + i *
                        // filedatasize. A null response or a failed request throws, and the outer
                        // catch retries it.
                        using (HttpWebResponse MyHttpWebResponse = GetResponse(sourcefile, this.nowfilesize + nowindex * filedatasize, Convert.ToInt32(thispartlength)))//获取互联网文件http响应
                        {
                            using (Stream MyStream = MyHttpWebResponse.GetResponseStream())//将响应转换成流 
                            {
                                MyStream.ReadTimeout = webtimeout;
                                // Each chunk gets its own buffer because it may wait in thdatas
                                // until earlier chunks finish.
                                byte[] data = new byte[thispartlength];
                                while (true)
                                {
                                    try
                                    {
                                        if (isStop) { return; }
                                        int readlen = MyStream.Read(data, Convert.ToInt32(nowdatalength), Convert.ToInt32(thispartlength - nowdatalength));   //从数据流读取数据写入本地文件

                                        // A connection that closes before the chunk is full
                                        // restarts the whole chunk from offset 0 with a new
                                        // request.
                                        if (readlen == 0) //连接提前关闭，重试此部分
                                        {
                                            retry = true;
                                            break;
                                        }
                                        nowdatalength += readlen;

                                        if (nowdatalength > thispartlength) //指针不对
                                        {
                                            retry = true;
                                            break;
                                        }
                                        if (nowdatalength == thispartlength)//已经完成此部分数据下载
                                        {
                                            // Interlocked keeps the shared progress total correct
                                            // when several threads finish chunks at once. The
                                            // event is raised on this worker thread.
                                            Interlocked.Add(ref downingfilesize, thispartlength);//计算已经交给线程的数量

                                            if (DownLoading != null)
                                            { this.DownLoading.Invoke(this, new DownLoadEventAges(this.filesize, this.downingfilesize)); }

                                            lock (thwritelock)      //线程等待  并加入下载字典
                                            {
                                                thdatas[nowindex] = data;             //加入下载数据字典

                                                // Chunks can finish out of order, so this writes the
                                                // unbroken run that starts at writeindex. If chunks
                                                // 1 and 2 are stored while 0 is still pending,
                                                // nothing is written; when 0 arrives, 0, 1 and 2 go
                                                // out in one pass.
                                                for (int i = writeindex; i < thdatacount; i++)   //判断字典中是否存在该数据，如果有就写入
                                                {
                                                    if (thdatas.ContainsKey(i))
                                                    {
                                                        dfilestream.Write(thdatas[i], 0, thdatas[i].Length);
                                                        writeindex++;

                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }

                                                }
                                                // Only the thread that writes the last chunk reaches
                                                // this, and it does so inside the lock, so the final
                                                // hash and termination run once.
                                                if (writeindex == thdatacount)      //所有数据都已经下载
                                                {
                                                    Close();
                                                    string md5str = MD5.GetMD5HashFromFile(destinationfile);
                                                    if (Scheckstr.Equals(md5str))
                                                    {
                                                        isok = true;
                                                        Unexpectedlyterminated("下载完成", false);
                                                        return;
                                                    }
                                                    else
                                                    {
                                                        Unexpectedlyterminated("文件已损坏", false);
                                                        return;
                                                    }

                                                }


                                            }


                                            break;
                                        }

                                    }
                                    catch
                                    {
                                        if (isStop)
                                        {
                                            return;
                                        }
                                        retry = true;
                                        break;
                                    }
                                }



                            }
                        }
                    }
                    catch
                    { continue; }
                    // retry restarts the chunk with a fresh request. Reaching here without it
                    // means the chunk was stored, so the thread goes on to claim the next index.
                    if (retry)
                    { continue; }
                    break;
                }
            }
        }

        /// <summary>
        /// 关闭流
        /// </summary>
        private void Close()
        {
            // Each resource closes in its own try, so one failure does not leave the others open.
            // Close runs again inside Unexpectedlyterminated after the final chunk or read, and
            // each run rewrites the check file.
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
                    webhrp.Close();
                }
            }
            catch { }
            try
            {
                if (dfilestream != null)
                {
                    dfilestream.Close();
                    dfilestream.Dispose();
                }
            }
            catch { }

            if (thdatas != null)
                thdatas.Clear();
            //写入校验文件
            WriteCheck();
        }

        /// <summary>
        /// 写入校验文件
        /// </summary>
        private void WriteCheck()
        {
            // Records the expected version together with the current file hash; Checking
            // recomputes the same value to decide whether a resume is allowed.
            try
            {
                string md5str = MD5.GetMD5HashFromFile(destinationfile);
                File.WriteAllText(destinationcheckfile, MD5.Encrypt(Scheckstr + md5str));
            }
            catch { }
        }

        private void WriteCheck(byte[] datas)
        {
            try
            {
                // GetMd5Hash on bytes gives the same uppercase hex form as GetMD5HashFromFile, so
                // the stored value stays comparable.
                string md5str = MD5.GetMd5Hash(datas);
                File.WriteAllText(destinationcheckfile, MD5.Encrypt(Scheckstr + md5str));
            }
            catch { }
        }

        /// <summary>
        /// 结束下载
        /// </summary>
        /// <param name="str"></param>
        public void Unexpectedlyterminated(string str, bool isdeletedf)
        {
            // isStop is set before anything else, so callbacks and worker threads stop issuing
            // reads while the streams close.
            isStop = true;
            Close();
            if (this.DownEnd != null)
            { this.DownEnd.Invoke(this, str, isok); }
            // After success the check file is deleted right after Close rewrote it, since a
            // complete file needs no resume data.
            if (isok)
            {
                File.Delete(destinationcheckfile);
            }
            // Only GetResponse passes true, which removes the partial file when the source cannot
            // be reached.
            if (isdeletedf)
            {
                File.Delete(destinationfile);
            }

            for (int i = 0; i < ths.Count; i++)
            {
                try
                {
                    ths[i].Abort();
                }
                catch { }
            }
        }

        /// <summary>
        /// Set to true only on a matching hash or an empty remaining range.
        /// </summary>
        private bool isok = false;//是否成功
        /// <summary>
        /// 是否结束
        /// </summary>
        public bool IsOK
        {
            get { return isok; }
        }

        /// <summary>
        /// 获取http流
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private HttpWebResponse GetResponse(string url, long index, int length)
        {
            HttpWebRequest webRequest = null;
            HttpWebResponse response = null;
            int tries = 0;//本次请求自己的重试计数，不清零下载的异常计数
            while (true)
            {

                try
                {
                    webRequest = (HttpWebRequest)WebRequest.Create(url);
                    // A length of 0 asks for everything from index onward. Otherwise it asks for
                    // the inclusive range index to index + length - 1; for example, index 409,600
                    // with length 409,600 requests bytes 409,600 to 819,199.
                    if (length == 0)
                        webRequest.AddRange(index);
                    else
                        webRequest.AddRange(index, index + length - 1);
                    webRequest.ReadWriteTimeout = webtimeout;
                    response = (HttpWebResponse)webRequest.GetResponse();
                }
                catch (System.Net.WebException)
                {
                    try
                    {
                        if (response != null)
                            response.Close();
                    }
                    catch
                    {
                    }
                    // Only WebException is retried here, up to errorconst retries (21 attempts in
                    // all). Other exceptions reach the caller.
                    if (++tries <= errorconst)//判断连接是否允许继续开始下载
                    {
                        continue;
                    }
                    else
                    {
                        Unexpectedlyterminated("资源无法访问", true);
                        return null;
                    }
                }
                break;
            }



            return response;

        }

        #region 下载开始和下载错误事件

        /// <summary>
        /// 下载开始事件
        /// </summary>
        public event DownLoadEvent DownLoading;
        /// <summary>
        /// 下载结束事件
        /// </summary>
        public event DownLoadErrorEvent DownEnd;
        #endregion

        #region IDisposable 成员

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            //写入校验文件 清空变量
            Close();

        }

        #endregion
    }
}
