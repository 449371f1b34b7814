/*
 * Converts between DataBag objects and wire bytes. A header of Config._hreadsizeSize bytes is
 * taken from the high-order end of a 64-bit value, followed by the payload. The fields are packed
 * from bit 63 downward: command or chunk index, key, bag number, then direction. CreateHread
 * writes them in that order and Analysis reads them back in the same order, so the two must keep
 * matching field sizes.
 */
using System;
using System.Text;

namespace VELBELIO.GARVEVAN
{
    public class DataAnalysis
    {
        /// <summary>
        /// 解析数据包为DataBag
        /// </summary>
        /// <param name="bts">数据</param>
        /// <returns>DataBag</returns>
        public static DataBag Analysis(byte[] bts)
        {
            CommandEnum cmd = CommandEnum.Unknown;
            uint index = 0;
            uint key = 0;
            uint num = 0;
            DataBuffEnum sor = DataBuffEnum.Resive;
            byte[] data = null;
            if (bts.Length < Config._hreadsizeSize)
            {
                // Input shorter than a header yields an Unknown bag with no data instead of an
                // exception.
                return new DataBag(CommandEnum.Unknown, DataBuffEnum.Resive, 0, 0, 0, null);
            }
            int startindex = 0;
            byte[] linkbyte = new byte[8];
            // The header bytes go into the top of an 8-byte buffer, mirroring how CreateHread cut
            // them out, so on little-endian hosts the 64-bit value is rebuilt with its fields in
            // place.
            Array.Copy(bts, 0, linkbyte, 8 - Config._hreadsizeSize, Config._hreadsizeSize);

            ulong hread = BitConverter.ToUInt64(linkbyte, 0);
            uint comm = ToUInt32(hread, ref startindex, Config._bagindexSize);

            // Command values of 100 and above encode a DataInfo chunk index: 103 reads back as
            // DataInfo with index 3.
            if (comm >= 100)
            {
                cmd = CommandEnum.DataInfo;
                index = comm - 100;
            }
            else
                cmd = (CommandEnum)comm;

            key = ToUInt32(hread, ref startindex, Config._keySize);

            num = ToUInt32(hread, ref startindex, Config._bagnumSize);

            sor = (DataBuffEnum)ToUInt32(hread, ref startindex, Config._sendorresive);
            // The direction is flipped, so a packet the peer marked Send is matched against this
            // side's receive buffers, and a reply to one of our sends is matched against our send
            // buffers.
            if (sor == DataBuffEnum.Send)
                sor = DataBuffEnum.Resive;
            else
                sor = DataBuffEnum.Send;
            if (bts.Length > Config._hreadsizeSize)
            {
                data = new byte[bts.Length - Config._hreadsizeSize];
                Array.Copy(bts, Config._hreadsizeSize, data, 0, data.Length);
            }
            return new DataBag(cmd, sor, index, key, num, data);


        }


        /// <summary>
        /// 创建包头
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static byte[] CreateHread(DataBag db)
        {
            ulong bagsize = 0;
            // Each field is shifted so it starts right below the previous one; the bag's own
            // direction is written as is, and the receiving Analysis does the flip.
            int startindex = 64 - Config._bagindexSize;
            if (db.Comm == CommandEnum.DataInfo)
            {
                bagsize |= ((ulong)db.Index + 100) << startindex;
            }
            else
                bagsize |= (ulong)db.Comm << startindex;

            startindex -= Config._keySize;

            bagsize |= (ulong)db.Key << startindex;

            startindex -= Config._bagnumSize;

            bagsize |= (ulong)db.Bagnum << startindex;

            startindex -= Config._sendorresive;

            bagsize |= (ulong)db.SendOrResive << startindex;

            byte[] bt;
            if (db.Data != null)
            {
                bt = new byte[db.Data.Length + Config._hreadsizeSize];
                // On little-endian hosts the last Config._hreadsizeSize bytes of GetBytes are the
                // most significant ones, which hold all the packed fields.
                Array.Copy(BitConverter.GetBytes(bagsize), 8 - Config._hreadsizeSize, bt, 0, Config._hreadsizeSize);
                Array.Copy(db.Data, 0, bt, Config._hreadsizeSize, db.Data.Length);
                return bt;
            }
            else
            {
                bt = new byte[Config._hreadsizeSize];
                Array.Copy(BitConverter.GetBytes(bagsize), 8 - Config._hreadsizeSize, bt, 0, Config._hreadsizeSize);
                return bt;
            }
        }

        unsafe private static byte[] ToByteArray(uint num, int length)
        {
            byte[] by = new byte[length];
            fixed (byte* b = by)
            {
                *(int*)(b) = (int)num;
            }
            return by;
        }



        /// <summary>
        /// Reads length bits that begin startindex bits below the top and advances startindex past
        /// them: with startindex 0 and length 8 the mask 0xFF is shifted by 56, the top byte is
        /// returned, and startindex becomes 8.
        /// </summary>
        private static uint ToUInt32(ulong source, ref int startindex, int length)
        {
            ulong bg = (ulong)(Math.Pow(2, length) - 1);
            int offset = 64 - startindex - length;
            bg <<= offset;
            bg &= source;

            startindex += length;
            return (uint)(bg >> offset);
        }
    }

}
