/*
 * Turns an object into GZip-compressed BinaryFormatter bytes and back, using ZipHelp's GZip
 * methods for the compression step.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace VELBELIO.Tools
{
    /// <summary>
    /// 字符串序列化操作类
    /// </summary>
    public class Serialized
    {
        /// <summary>
        /// 序列化参数
        /// </summary>
        /// <param name="obj">参数</param>
        /// <returns>序列化参数后的字节数组</returns>
        public static byte[] Serialize(object obj)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(1024 * 10);

            formatter.Serialize(ms, obj);
            // Serialize leaves the position at the end, so the stream is rewound before copying;
            // the 10 KB capacity is only a starting size.
            ms.Seek(0, SeekOrigin.Begin);

            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, buffer.Length);

            ms.Close();
            return ZipHelp.CompressByte(buffer);
        }

        /// <summary>
        /// 反序列化
        /// </summary>
        /// <param name="buffer">字节数组</param>
        /// <returns>反序列化之前的参数</returns>
        public static object Deserialize(byte[] buffer)
        {
            // The input must be GZip output such as Serialize produces; the raw Deflate bytes from
            // ZipHelp.CompressionObject do not decompress here.
            buffer = ZipHelp.DecompressByte(buffer);
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(buffer, 0, buffer.Length, false);

            object obj = formatter.Deserialize(ms);
            ms.Close();

            return obj;
        }
    }

}
