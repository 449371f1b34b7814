/*
 * Turns an object into bytes with BinaryFormatter and compresses the result with ZipHelp;
 * Deserialize undoes both steps in reverse order, so only bytes made by Serialize can be read
 * back. It carries TopBag headers and the lists of missing chunk indices.
 */
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace VELBELIO.GARVEVAN
{
    public class Serialized
    {
        public static byte[] Serialize(object obj)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(10240);
            formatter.Serialize(ms, obj);
            // The stream is rewound after writing so Read copies from the start.
            ms.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, buffer.Length);
            ms.Close();
            return ZipHelp.CompressByte(buffer);
        }

        public static object Deserialize(byte[] buffer)
        {
            buffer = ZipHelp.DecompressByte(buffer);
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(buffer, 0, buffer.Length, false);
            object obj = formatter.Deserialize(ms);
            ms.Close();
            return obj;
        }

    }
}
