/*
 * Compresses and restores byte arrays and serialized objects, and converts bytes to and from hex
 * text. CompressByte and DecompressByte form a GZip pair through SharpZipLib. CompressionObject
 * and DecompressionObject form a separate pair that runs BinaryFormatter through a Deflate stream,
 * so output from one pair cannot be read by the other. DecompressionObject restores only the types
 * its nested binder accepts. Bytes2Hex writes lowercase hex, and Hex2Bytes reads either case.
 */
using System;
using System.IO;

namespace VELBELIO.GARVEVAN
{
    public class ZipHelp
    {
        /// <summary> 
        /// 字节数组压缩 
        /// </summary> 
        /// <param name="inBytes"></param> 
        /// <returns></returns> 
        public static byte[] CompressByte(byte[] inBytes)
        {
            byte[] outBytes = null;
            using ( MemoryStream ms = new MemoryStream ())
            {
                // The gzip stream is disposed before ms.ToArray so that its buffered data and
                // trailer have reached ms, and ToArray still works on a closed MemoryStream.
                using ( Stream zipStream = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream ( ms ) )                 
                {
                    zipStream.Write ( inBytes , 0 , inBytes.Length );
                }
                outBytes = ms.ToArray ();
            }
            return outBytes;
        }
        /// <summary> 
        /// 字节数组解压 
        /// </summary> 
        /// <param name="inBytes"></param> 
        /// <returns></returns> 
        public static byte[] DecompressByte(byte[] inBytes)
        {
            // Output is read in 2048-byte chunks and appended to outms until Read returns 0, so
            // the result is not limited to the buffer size.
            byte[] rBytes = new byte[2048];
            MemoryStream ms = new MemoryStream ( inBytes );
            System.IO.Stream zStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream ( ms );
            MemoryStream outms = new MemoryStream ();
            int readbyte;
            try
            {
                while (true)
                {
                    readbyte = zStream.Read ( rBytes , 0 , rBytes.Length );
                    if ( readbyte > 0 )
                    {
                        outms.Write ( rBytes , 0 , readbyte );
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch ( Exception ex )
            {
                // Any exception from the reporting call is swallowed, so the exception rethrown
                // after the streams are closed is the original one.
                try
                {
                    DebugControl.ThrowException ( ex , "" );
                }
                catch
                {
                    
                }
                
                ms.Close ();
                zStream.Close ();
                outms.Close ();
                throw ex;
            }
            ms.Close ();
            zStream.Close ();
            byte[] OutBytes = outms.ToArray ();
            outms.Close ();
            return OutBytes;
        }
        /// <summary>
        /// 压缩 Object
        /// </summary>
        /// <param name="DataOriginal"></param>
        /// <returns></returns>
        public static byte[] CompressionObject(object DataOriginal)
        {
            // Null input yields null rather than an empty array.
            if ( DataOriginal == null )
                return null;
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter Bf
                = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter ();
            MemoryStream _MmoryStream = new MemoryStream ();
            Bf.Serialize ( _MmoryStream , DataOriginal );
            byte[] bytes = _MmoryStream.ToArray ();
            MemoryStream memoryData = new MemoryStream ();
            //2011-09-28 修改：压缩方式，原先是GZipStream 现在改为 DeflateStream. 
            //原因:当回包数据流太小时,使用GZipStream 压缩解压缩后的数据是 80byte.该数 据设置 DataSet时总会报错. 
            using ( System.IO.Compression.DeflateStream gZipCompressionStream
                = new System.IO.Compression.DeflateStream ( memoryData , System.IO.Compression.CompressionMode.Compress ) )
            {
                gZipCompressionStream.Write ( bytes , 0 , bytes.Length );
                gZipCompressionStream.Flush ();
                gZipCompressionStream.Close ();
            }
            // memoryData is read only after the Deflate stream is closed, so the final compressed
            // block is included.
            return memoryData.ToArray ();
        }
        /// <summary>
        /// 解压缩 Object
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static object DecompressionObject(byte[] bytes)
        {
            if ( bytes == null )
                return null;
            //以下的解压缩的方法，是使用 .Net 的 Stream 类实现的 
            MemoryStream memoryData = new MemoryStream ( bytes );
            memoryData.Seek ( 0 , SeekOrigin.Begin );
            using (System.IO.Compression.DeflateStream gZipCompressionStream
                = new System.IO.Compression.DeflateStream ( memoryData , System.IO.Compression.CompressionMode.Decompress , true ))
            {
                object objRetn = null;

                //还原压缩前的二进制形式 
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter Bf
                    = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter ();
                // The binder checks each type named in the stream before it is created, and a
                // disallowed or unresolvable type makes Deserialize throw SerializationException.
                Bf.Binder = new KnownTypesBinder ();
                objRetn = Bf.Deserialize ( gZipCompressionStream );
                return objRetn;
            }
        }

        /// <summary>
        /// 只还原基本类型、mscorlib 的集合与 VELBELIO 程序集的类型
        /// </summary>
        private sealed class KnownTypesBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null when the name cannot be resolved, and a null type
                // falls through to the throw.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                // Arrays, nested ones included, are judged by their innermost element type, so
                // int[][] is checked as int.
                Type t = type;
                while (t != null && t.IsArray) t = t.GetElementType();
                // A core-library type must be a primitive, an enum, one of the listed types, or a
                // type in System.Collections or System.Collections.Generic. A type from any other
                // assembly passes only if that assembly's simple name starts with VELBELIO.
                if (t != null && (t.Assembly == typeof(object).Assembly
                    ? t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid) || t.Namespace == "System.Collections" || t.Namespace == "System.Collections.Generic"
                    : t.Assembly.GetName().Name.StartsWith("VELBELIO")))
                    return type;
                throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
            }
        }
        /// <summary>
        /// bye 转 string 
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string Bytes2Hex(byte[] bytes)
        {
            // Each byte becomes two characters, high nibble first.
            char[] temp = new char[bytes.Length * 2];
            byte b;

            for ( int i = 0 , j = 0 ; i < bytes.Length ; i++ , j++ )
            {

                b = ( byte ) ( bytes [ i ] >> 4 );
                // Values 10 to 15 add 0x57 to give 'a' to 'f', and values 0 to 9 add 0x30 to give
                // '0' to '9'; for 0xAB the output is "ab".
                temp [ j ] = ( char ) ( b > 9 ? b + 0x37 + 0x20 : b + 0x30 );

                b = ( byte ) ( bytes [ i ] & 0x0F );
                temp [ ++j ] = ( char ) ( b > 9 ? b + 0x37 + 0x20 : b + 0x30 );

            }

            return new string ( temp );
        }


        public static byte[] Hex2Bytes(string str)
        {
            // Empty or odd-length input returns an empty array instead of throwing.
            if ( str.Length == 0 || ( str.Length % 2 != 0 ) )
                return new byte[0];

            byte[] buffer = new byte[str.Length / 2];
            char c;
            for ( int bx = 0 , sx = 0 ; bx < buffer.Length ; bx++ , sx++ )
            {
                // Characters above 'Z' are taken as lowercase hex digits and other characters
                // above '9' as uppercase; for "1F", 1 shifts to 0x10 and F adds 15, giving 0x1F.
                c = str [ sx ]; buffer [ bx ] = ( byte ) ( ( c > '9' ? ( c > 'Z' ? ( c - 'a' + 10 ) : ( c - 'A' + 10 ) ) : ( c - '0' ) ) << 4 );
                c = str [ ++sx ]; buffer [ bx ] |= ( byte ) ( c > '9' ? ( c > 'Z' ? ( c - 'a' + 10 ) : ( c - 'A' + 10 ) ) : ( c - '0' ) );
            }
            return buffer;
        }
    }
}
