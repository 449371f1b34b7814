/*
 * The Top packet's payload holds the number of chunks and whether the sender waits for a reply;
 * [Serializable] is required for Serialized's BinaryFormatter.
 */
using System;

namespace VELBELIO.GARVEVAN
{
    [Serializable]
    public class TopBag
    {
        private uint _count;
        private bool _iswait;

        public bool IsWait
        {
            get { return _iswait; }
        }

        public uint Count
        {
            get { return _count; }
        }

        public TopBag(uint count, bool iswait)
        {
            _count = count;
            _iswait = iswait;
        }
    }
}
