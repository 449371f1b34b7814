using System;

namespace VELBELIO.GARVEVAN
{
    /// <summary>
    /// One packet, either decoded or waiting to be encoded. Every field is set once in the
    /// constructor and exposed read-only.
    /// </summary>
    public class DataBag
    {
        /// <summary>
        /// 命令
        /// </summary>
        private CommandEnum _comm;

        /// <summary>
        /// 区分当前包是发送包还是接收包（给一个id标识  收到就用这个id，发送就用另一个）
        /// </summary>
        private DataBuffEnum _sendorresive;

        /// <summary>
        /// 包排序
        /// </summary>
        private uint _index = 0;

        /// <summary>
        /// 用于校验
        /// </summary>
        private uint _key = 0;

        /// <summary>
        /// 每一次发送的首个包序号，用于通过他来找到其他包的归属
        /// </summary>
        private uint _bagnum = 0;

        /// <summary>
        /// 数据实体
        /// </summary>
        private byte[] _data = null;

        /// <summary>
        /// 创建包
        /// </summary>
        /// <param name="comm">命令</param>
        /// <param name="sendorresive"></param>
        /// <param name="index">包排序</param>
        /// <param name="key">校验</param>
        /// <param name="bagnum">分批发送的依据</param>
        /// <param name="data">数据</param>
        public DataBag(CommandEnum comm, DataBuffEnum sendorresive, uint index, uint key, uint bagnum, byte[] data)
        {
            _comm = comm;
            _sendorresive = sendorresive;
            _index = index;
            _key = key;
            _bagnum = bagnum;
            // The array is stored as given, not copied, so later changes by the caller show
            // through Data.
            _data = data;
        }

        /// <summary>
        /// 指令
        /// </summary>
        public CommandEnum Comm
        {
            get { return _comm; }
        }

        /// <summary>
        /// 区分当前包是发送包还是接收包（给一个id标识  收到就用这个id，发送就用另一个）
        /// </summary>
        public DataBuffEnum SendOrResive
        {
            get { return _sendorresive; }
        }

        /// <summary>
        /// 包排序
        /// </summary>
        public uint Index
        {
            // Only meaningful for DataInfo packets, since Analysis leaves it 0 for other commands.
            get { return _index; }
        }

        /// <summary>
        /// 用于校验
        /// </summary>
        public uint Key
        {
            get { return _key; }
        }

        /// <summary>
        /// 用于识别到底是第几批的
        /// </summary>
        public uint Bagnum
        {
            get { return _bagnum; }
        }

        /// <summary>
        /// 数据实体
        /// </summary>
        public byte[] Data
        {
            // Null when the packet carries only a header.
            get { return _data; }
        }
    }
}
