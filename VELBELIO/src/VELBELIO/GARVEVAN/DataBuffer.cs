/*
 * Holds the state of one transfer in either direction: the outgoing payload kept for resends,
 * incoming chunks keyed by index, the expected chunk count, and a completion flag. It also carries
 * the wait-for-reply flag and a Sending flag that lets only one transmission of the same buffer
 * run at a time. AddReceiveData assembles and returns the payload once every index below RCount is
 * present, and GetNotReceiveNum reports the gaps for a resend request.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VELBELIO.GARVEVAN
{
    public class DataBuffer: IDisposable
    {
        /// <summary>
        /// 是否需要发送回复
        /// </summary>
        private bool _sendandreceive = true;

        /// <summary>
        /// 是否全部接收完毕
        /// </summary>
        private bool _receviesbag = false;

        /// <summary>
        /// volatile because SendNotBag polls this flag while another thread may be changing it.
        /// </summary>
        private volatile bool sending = false;

        public bool Sending 
        { 
            get { return this.sending; }
            set
            {
                this.sending = value;
            }
        }


        /// <summary>
        /// 是否需要发送回复
        /// </summary>
        public bool SendAndReceive
        {
            get { return _sendandreceive; }
        }

        public void SetSendAndReceive(bool sendandreceive)
        {
            _sendandreceive = sendandreceive;
        }
        /// <summary>
        /// 包序号
        /// </summary>
        private uint _bagnum;

        /// <summary>
        /// 包序号
        /// </summary>
        public uint BagNum
        {
            get { return _bagnum; }
            set { _bagnum = value; }
        }

        /// <summary>
        /// 是否全部接收完毕
        /// </summary>
        public bool ReceviesBag
        {
            get { return _receviesbag; }
        }
        /// <summary>
        /// 总包数量
        /// </summary>
        private uint _rcount = 0;
        /// <summary>
        /// 总包数量
        /// </summary>
        public uint RCount
        {
            get { return _rcount; }
            set { _rcount = value; }
        }
        private Dictionary<uint, byte[]> _receivedata = new Dictionary<uint, byte[]>();

        private object _receivedatalock = new object();

        /// <summary>
        /// Percentage of chunks received: 3 of 4 gives 75. Before RCount is known it returns the
        /// number of chunks stored so far, capped at 99.
        /// </summary>
        public int GetPro()
        {
            if (RCount == 0)
            {
                if (fakePro >= 100)
                    return 99;
                return fakePro;
            }
            else
            {
                return (int)((float)_receivedata.Count / (float)RCount * 100);
            }
        }

        private int fakePro = 0;
        /// <summary>
        /// A caller-chosen id passed in through InitiativeSend, kept beside the internal bag
        /// number.
        /// </summary>
        public uint OutBagnum = 0;

        public DataBuffer(uint bagnum, bool sendandreceive)
        {
            BagNum = bagnum;
            this._sendandreceive = sendandreceive;
        }
        public DataBuffer(uint bagnum, bool sendandreceive, uint outbagnum)
        {
            OutBagnum = outbagnum;
            BagNum = bagnum;
            this._sendandreceive = sendandreceive;
        }

        /// <summary>
        /// 发送时候的数据
        /// </summary>
        private byte[] _senddata;

        /// <summary>
        /// 发送时候的数据
        /// </summary>
        public byte[] SendData
        {
            get { return _senddata; }
            set { _senddata = value; }
        }

        /// <summary>
        /// 添加数据
        /// </summary>
        /// <param name="index">包排序</param>
        /// <param name="bt">数据</param>
        /// <param name="istop">是否为包头</param>
        /// <returns></returns>
        public byte[] AddReceiveData(uint index, byte[] bt, bool istop)
        {
            // Once the payload has been assembled, every later call returns null, so it is handed
            // out only once. A duplicate index keeps the first copy. The header call (istop)
            // stores nothing but still runs the completion check.
            lock (_receivedatalock)
            {
                if (_receviesbag)
                {
                    return null;
                }
                if (!istop && !_receivedata.ContainsKey(index))
                {
                    fakePro++;
                    _receivedata[index] = bt;
                }
                // Completion needs exactly RCount stored chunks with keys 0 to RCount - 1; if a
                // key is missing, for example 3 entries {0, 1, 5} with RCount 3, the lookup throws
                // and null is returned.
                if (_receivedata.Count == RCount)
                {
                    List<byte> list = new List<byte>();
                    for (uint i = 0; i < RCount; i++)
                    {
                        try
                        {
                            list.AddRange(_receivedata[i]);
                        }
                        catch
                        {
                            list.Clear();
                            return null;
                        }
                    }
                    _receviesbag = true;
                    return list.ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// While RCount is 0 the header has not arrived, and "-1," asks for it. Otherwise it lists
        /// the missing indices, such as "1,3," for RCount 4 with 0 and 2 held, and returns null
        /// when nothing is missing.
        /// </summary>
        public string GetNotReceiveNum()
        {
            if (RCount == 0)
            {
                return "-1,";

            }
            else
            {
                StringBuilder sb = new StringBuilder();
                lock (_receivedatalock)
                for (uint i = 0; i < RCount; i++)
                {
                    if (!_receivedata.ContainsKey(i))
                    {
                        sb.Append(i);
                        sb.Append(",");
                    }
                }
                if (sb.Length > 0)
                    return sb.ToString();
                return null;
            }
        }

        public void Dispose()
        {
            _receivedata.Clear();
            SendData = null;
        }
    }
}
