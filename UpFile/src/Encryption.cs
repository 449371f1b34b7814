/*
 * Static helpers for DES string encryption with Base64 output, MD5 hashing to uppercase hex, and
 * random eight-character codes drawn from a shared cryptographic generator. The DES methods use
 * CBC with a fixed IV and take the key from the first 8 characters of a key string. They return
 * null on any failure, and the one-argument overloads supply a built-in key.
 */
#region Using

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace UpFile
{
    /// <summary>
    ///     加密程序
    /// </summary>
    public class Encryption
    {
        /// <summary>
        ///     使用缺省密钥字符串加密string
        /// </summary>
        public static string DesEncrypt(string input)
        {
            return DesEncrypt(input, "abcdefgh");
        }

        /// <summary>
        ///     使用给定密钥字符串加密string
        /// </summary>
        /// <param name="inputString">原始字符串</param>
        /// <param name="encryptKey">密钥字符串</param>
        public static string DesEncrypt(string inputString, string encryptKey)
        {
            byte[] rgbKey = null;
            byte[] rgbIV = {0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef};
            byte[] inputByteArray;
            try
            {
                rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                var dCSP = new DESCryptoServiceProvider();
                inputByteArray = Encoding.UTF8.GetBytes(inputString);
                var mStream = new MemoryStream();
                var cStream = new CryptoStream(
                    mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch (Exception)
            {
                // Failure is signalled by null, not by an empty string as in the DES class;
                // examples are a key shorter than 8 characters or a null input.
                return null;
            }
        }

        /// <summary>
        ///     使用缺省密钥字符串解密string
        /// </summary>
        public static string DesDecrypt(string input)
        {
            return DesDecrypt(input, "abcdefgh");
        }

        /// <summary>
        ///     使用给定密钥字符串解密string
        /// </summary>
        /// <param name="inputString">原始为未解密字符串</param>
        /// <param name="decryptKey">密钥字符串</param>
        public static string DesDecrypt(string inputString, string decryptKey)
        {
            byte[] rgbKey = null;
            byte[] rgbIV = {0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef};
            // inputString must not be null: its Length is read before the try, so null throws
            // instead of returning null.
            byte[] inputByteArray = new byte[inputString.Length];
            try
            {
                rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                var DCSP = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(inputString);
                var mStream = new MemoryStream();
                var cStream = new CryptoStream(mStream,
                    DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);

                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                Encoding encoding = new UTF8Encoding();
                return encoding.GetString(mStream.ToArray());
            }
            catch (Exception)
            {
                // Bad Base64, a wrong key that fails the padding check, or a short key all return
                // null.
                return null;
            }
        }

        /// <summary>
        ///     md5加密
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string Encrypt(string input)
        {
            var md5 = String.Empty;
            var md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            // On .NET Framework, Encoding.Default is the active ANSI code page, so text outside
            // ASCII can hash differently on machines with other settings.
            var bytes = md5CryptoServiceProvider.ComputeHash(Encoding.Default.GetBytes(input));
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < bytes.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, which makes 32 characters for the
                // 16-byte hash.
                stringBuilder.Append(bytes[i].ToString("X2"));
            }
            md5 = stringBuilder.ToString();

            return md5;
        }

        /// <summary>
        ///     随机生成一个8位数
        /// </summary>
        /// <returns></returns>
        public static string RandomNumber()
        {
            // Returns eight characters, each independently a digit 0-9 or an uppercase letter A-Z.
            var builder = new StringBuilder(8);
            for (var i = 0; i < 8; i++)
            {
                builder.Append(Char.ConvertFromUtf32(RandomString()));
            }
            return builder.ToString();
        }

        private static readonly RandomNumberGenerator randomGenerator = RandomNumberGenerator.Create();

        /// <summary>
        ///     在 [min, max) 范围内取一个随机数
        /// </summary>
        private static int NextRandom(int min, int max)
        {
            var bytes = new byte[4];
            // All callers share one generator instance, so access to it is serialized.
            lock (randomGenerator)
            {
                randomGenerator.GetBytes(bytes);
            }
            // Maps a random 32-bit value into [min, max) by remainder. For NextRandom(48, 58), a
            // value of 1,000,003 gives 1,000,003 % 10 = 3, so the result is 51. max must exceed
            // min, since equal bounds divide by zero.
            return min + (int)(BitConverter.ToUInt32(bytes, 0) % (uint)(max - min));
        }

        /// <summary>
        ///     随机产生一个int类型数
        /// </summary>
        /// <returns></returns>
        private static int RandomString()
        {
            var randomNumber = 48;
            // The group is picked first, so each digit has a 1/20 chance and each letter 1/52,
            // rather than all 36 being equally likely.
            switch (NextRandom(0, 2))
            {
                case 0:
                    //数字
                    randomNumber = NextRandom(48, 58);
                    break;
                case 1:
                    //字母
                    randomNumber = NextRandom(65, 91);
                    break;
            }
            return randomNumber;
        }
    }
}
