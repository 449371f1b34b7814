/*
 * Encrypts and decrypts strings with DES in CBC mode, using the first 8 characters of a key string
 * as the key and the fixed 8-byte Keys array as the IV. Both methods push the bytes through a
 * CryptoStream into a MemoryStream, and ciphertext travels as Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UpFile
{
    public class DES
    {
        //密钥
        private static byte[] Keys = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        //加密
        public static string Encode(string encryptString, string encryptKey)
        {
            // The key string needs at least 8 characters, or Substring throws; Encode does not
            // catch that exception.
            byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
            byte[] rgbIV = Keys;
            byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
            DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
            MemoryStream mStream = new MemoryStream();
            CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
            cStream.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock pads and writes the last block. Reading mStream before it would drop
            // that final block.
            cStream.FlushFinalBlock();
            return Convert.ToBase64String(mStream.ToArray());
        }
        //解密
        public static string Decode(string decryptString, string decryptKey)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                // Short keys, bad Base64 and a wrong key that fails the padding check all end here
                // as an empty string.
                return "";
            }
        }
    }
}
