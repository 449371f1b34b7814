/*
 * Encrypts and decrypts strings with AES (Rijndael with its default 128-bit block, CBC mode and
 * PKCS7 padding). The key is the first 32 characters of a key string, the IV is the fixed 16-byte
 * Keys array, and ciphertext travels as Base64, so Decode reverses Encode when given the same key
 * string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace UpFile
{
    /// <summary>
    /// Both methods need a key string of at least 32 characters. ASCII characters give a 32-byte
    /// key; characters that take several UTF-8 bytes give an invalid key length and an exception.
    /// </summary>
    public class AES
    {
        //密钥
        private static byte[] Keys = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10 };
        //加密
        public static string Encode(string encryptString, string encryptKey)
        {
            //实例化加密用的类
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            //设置key
            rijndaelManaged.Key = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 32));
            //设置加密的向量
            rijndaelManaged.IV = Keys;
            //加密
            ICryptoTransform trancfm = rijndaelManaged.CreateEncryptor();
            //输出
            byte[] source = Encoding.UTF8.GetBytes(encryptString);
            byte[] target = trancfm.TransformFinalBlock(source, 0, source.Length);
            return Convert.ToBase64String(target);
        }
        //解密
        public static string Decode(string decryptString, string decryptKey)
        {
            try
            {
                //实例化解密用的类
                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                //设置Key
                rijndaelManaged.Key = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 32));
                //设置解密的向量
                rijndaelManaged.IV = Keys;
                //解密
                ICryptoTransform trancfm = rijndaelManaged.CreateDecryptor();
                //输出
                byte[] source = Convert.FromBase64String(decryptString);
                byte[] target = trancfm.TransformFinalBlock(source, 0, source.Length);
                return Encoding.UTF8.GetString(target);
            }
            catch
            {
                // Any failure ends here as an empty string: a short key, bad Base64, or a wrong
                // key that fails the padding check.
                return "";
            }
        }
    }
}
