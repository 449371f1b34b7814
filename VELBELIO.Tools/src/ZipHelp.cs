/*
 * Offers two separate compression schemes and a hex codec. CompressByte and DecompressByte wrap
 * raw bytes in GZip through SharpZipLib. CompressionObject and DecompressionObject serialize an
 * object with BinaryFormatter into raw Deflate, and on the way back a nested binder limits which
 * types can be rebuilt. The output of one pair cannot be read by the other pair. Bytes2Hex writes
 * lowercase hex, and Hex2Bytes accepts either case.
 */
using ICSharpCode.SharpZipLib.GZip;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;

namespace VELBELIO.Tools
{
    /// <summary>
    /// 压缩解压帮助类
    /// </summary>
    public class ZipHelp
    {
        /// <summary>
        /// 使用SharpZip压缩字节组
        /// </summary>
        /// <param name="inBytes"></param>
        /// <returns></returns>
        public static byte[] CompressByte(byte[] inBytes)
        {

            MemoryStream ms = new MemoryStream();
            //创建压缩对象
            Stream s = new GZipOutputStream(ms);
            //压缩文件
            s.Write(inBytes, 0, inBytes.Length);
            // Closing the GZip stream writes the final block and trailer before ms is read;
            // MemoryStream.ToArray still works on a closed stream.
            s.Close();
            //转换成字节数据
            byte[] bt = ms.ToArray();
            ms.Close();
            //返回字节数据
            return bt;


        }
        /// <summary>
        /// 解压缩字节组
        /// </summary>
        /// <param name="inBytes"></param>
        /// <returns></returns>
        public static byte[] DecompressByte(byte[] inBytes)
        {
            //字节缓存大小
            byte[] writeData = new byte[2048];
            //内存数据流
            MemoryStream ms = new MemoryStream(inBytes);
            //字节压缩解压对象
            Stream s = new GZipInputStream(ms);
            //内存数据对象
            MemoryStream outBytes = new MemoryStream();

            // Reads in 2048-byte chunks until Read returns 0, so output of any size accumulates in
            // outBytes.
            while (true)
            {
                //源字符串压缩尺寸
                int size = s.Read(writeData, 0, writeData.Length);
                if (size > 0)
                {
                    //把解压的数据写入，内存数据对象
                    outBytes.Write(writeData, 0, size);
                }
                else
                {
                    break;
                }
            }
            ms.Close();
            s.Close();
            //转换成字节组形式
            byte[] bt = outBytes.ToArray();
            //关闭内存数据流
            outBytes.Close();
            //返回值
            return bt;
        }

        /// <summary>
        /// 压缩一个对象至byte
        /// </summary>
        /// <param name="DataOriginal"></param>
        /// <returns></returns>
        public static byte[] CompressionObject(Object DataOriginal)
        {
            // Null in gives null out, matching how DecompressionObject handles null.
            if (DataOriginal == null)
                return null;
            byte[] bt;
            BinaryFormatter binF = new BinaryFormatter();
            //压缩前的数据流
            System.IO.MemoryStream mstOriginal = new System.IO.MemoryStream();
            binF.Serialize(mstOriginal, DataOriginal);
            bt = mstOriginal.ToArray();
            //压缩后的数据流
            System.IO.MemoryStream mstCompression = new System.IO.MemoryStream();
            System.IO.Compression.DeflateStream gzs = new System.IO.Compression.DeflateStream(mstCompression, System.IO.Compression.CompressionMode.Compress);
            gzs.Write(bt, 0, bt.Length);
            gzs.Flush();
            // Close must come before ToArray, because the Deflate stream writes its final block
            // only when closed; Flush alone does not finish it.
            gzs.Close();
            return mstCompression.ToArray();
        }

        /// <summary>
        /// 将压缩的byte[]解压缩
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static object DecompressionObject(byte[] bytes)
        {
            if (bytes == null)
                return null;
            System.IO.MemoryStream mstCompression = new System.IO.MemoryStream(bytes);
            mstCompression.Seek(0, SeekOrigin.Begin);
            // leaveOpen is true, so disposing the Deflate stream leaves mstCompression open.
            using (System.IO.Compression.DeflateStream gzs = new System.IO.Compression.DeflateStream(mstCompression, System.IO.Compression.CompressionMode.Decompress, true))
            {
                //还原
                object objReduction = null;
                BinaryFormatter gzB = new BinaryFormatter();
                // Types in the data go through the binder, and any type it rejects makes
                // Deserialize fail with SerializationException.
                gzB.Binder = new KnownTypesBinder();
                objReduction = gzB.Deserialize(gzs);
                return objReduction;
            }
        }

        /// <summary>
        /// 只还原基本类型、mscorlib 的集合与 VELBELIO 程序集的类型
        /// </summary>
        private sealed class KnownTypesBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Resolves the assembly-qualified name and strips array layers to test the element
            /// type. Core-library types pass only if they are primitive, enum, string, decimal,
            /// DateTime, TimeSpan or Guid, or are in System.Collections or
            /// System.Collections.Generic; other types pass only if their assembly name starts with
            /// VELBELIO. For int[][], the check sees int and returns int[][]. An unresolvable name
            /// leaves t null and is rejected.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                Type t = type;
                while (t != null && t.IsArray) t = t.GetElementType();
                if (t != null && (t.Assembly == typeof(object).Assembly
                    ? t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid) || t.Namespace == "System.Collections" || t.Namespace == "System.Collections.Generic"
                    : t.Assembly.GetName().Name.StartsWith("VELBELIO")))
                    return type;
                throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
            }
        }

        /// <summary>
        /// Bytes至16进制
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string Bytes2Hex(byte[] bytes)
        {
            char[] cs = new char[bytes.Length * 2];
            byte b;
            for (int y = 0, x = 0; y < bytes.Length; ++y, ++x)
            {
                b = ((byte)(bytes[y] >> 4));
                // b + 0x37 + 0x20 maps 10..15 to 'a'..'f', and b + 0x30 maps 0..9 to '0'..'9'; for
                // example, byte 0x3C gives '3' then 'c'. x advances twice per byte, so the output
                // is twice as long as the input.
                cs[x] = (char)(b > 9 ? b + 0x37 + 0x20 : b + 0x30);
                b = ((byte)(bytes[y] & 0xF));
                cs[++x] = (char)(b > 9 ? b + 0x37 + 0x20 : b + 0x30);
            }
            return new string(cs);
        }

        /// <summary>
        /// 16进制至Bytes
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] Hex2Bytes(string str)
        {

            // Empty or odd-length input returns an empty array instead of throwing.
            if (str.Length == 0 || str.Length % 2 != 0)
            {
                return new byte[0];
            }
            byte[] bytes = new byte[str.Length / 2];
            char c;
            for (int y = 0, x = 0; y < bytes.Length; ++y, ++x)
            {
                c = str[x];
                // A character above '9' is a letter, read as lowercase if above 'Z' and as
                // uppercase otherwise; for example, "3c" gives 0x30 | 0x0C = 0x3C, reversing
                // Bytes2Hex.
                bytes[y] = (byte)((c > '9' ? (c > 'Z' ? (c - 'a' + 10) : (c - 'A' + 10)) : (c - '0')) << 4);
                c = str[++x];
                bytes[y] |= (byte)(c > '9' ? (c > 'Z' ? (c - 'a' + 10) : (c - 'A' + 10)) : (c - '0'));
            }
            return bytes;
        }
    }
}
