/*
 * Keeps pending request models by packet number behind a single lock, so the sending thread and
 * the download callback threads can share them.
 */
using System;
using System.Collections.Generic;

using VELBELIO.Msg;

namespace VELBELIO.MsgControl
{
    /// <summary>
    /// 接收阵列体
    /// </summary>
    public class MsgControls
    {
        /// <summary>
        /// Returns null for an unknown number, unlike the indexer getter, which throws
        /// KeyNotFoundException.
        /// </summary>
        public MsgControlModle Get(uint num)
        {
            lock (lockmcm)
            {
                if (mcms.ContainsKey(num))
                {
                    return mcms[num];
                }
                return null;
            }
        }

        public void Set(uint num, MsgControlModle mcm)
        {
            lock (lockmcm)
            {
                mcms[num] = mcm;
            }
        }

        public void Remove(uint num)
        {
            lock (lockmcm)
            {
                mcms.Remove(num);
            }
        }


        public  MsgControlModle this[uint key]
        {
            get
            {
                lock (lockmcm) { return mcms[key]; }
            }
            set
            {
                lock (lockmcm) { mcms[key] = value; }
            }
        }

        Dictionary<uint, MsgControlModle> mcms = new Dictionary<uint, MsgControlModle>();
        private Object lockmcm = new Object();
    }
    


    /// <summary>
    /// Per-request state. dg is the caller's callback and pro the optional progress sink. isVoid
    /// marks requests whose reply is ignored, and TimeOutInvoke makes a failure call back with
    /// DataNULL when there is no progress sink.
    /// </summary>
    public class MsgControlModle
    {
        public RequestEvent dg;

        public IPro pro;
        public bool isVoid;//判断函数是否有返回    无返回的时候发完就算
        public bool TimeOutInvoke = false;//远程超时发送

        public MsgControlModle(RequestEvent dg)
        {
            this.dg = dg;
        }
    }
}
