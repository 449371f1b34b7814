/*
 * Encrypts and decrypts strings with DES, carrying ciphertext as Base64, and also hashes text with
 * MD5 into uppercase hex and builds 8-character random codes of digits and uppercase letters. The
 * one-argument DES methods delegate to the keyed overloads with a built-in default key. Both
 * directions use the same fixed IV, so ciphertext decrypts only with the matching key. The keyed
 * DES methods turn exceptions raised inside their try blocks into a null result. RandomNumber
 * draws each character through RandomString and NextRandom, which share one static generator.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security;

namespace VELBELIO.Tools
{
    public class Encryption
    {
        /// <summary>
        /// Shared by every NextRandom call, which locks on it around each draw.
        /// </summary>
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();

        /// <summary>
        /// use the default key to encrypt the input.
        /// </summary>
        /// <param name="input">encrypte string</param>
        /// <returns>encrypted string, NULL when Exception</returns>
        public static string DesEncrypt(string input)
        {
            return DesEncrypt(input, "DES_KEY_PLACEHOLDER");
        }
        
        /// <summary>
        /// Des encrypt.
        /// </summary>
        /// <param name="inputString">input string</param>
        /// <param name="encryptKey">encrypt key</param>
        /// <returns>encrypted string, NULL when Exception</returns>
        public static string DesEncrypt(string inputString, string encryptKey)
        {
            byte[] key = null;
            byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
            try
            {
                // Only the first 8 key characters are used, and DES needs exactly 8 key bytes: a
                // shorter key makes Substring throw, and non-ASCII characters encode to more than
                // 8 UTF-8 bytes so CreateEncryptor throws; both cases return null.
                key = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(inputString);
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock pads and writes the last block, so the output is a multiple of 8
                // bytes: 5 input bytes give 8 cipher bytes, which is 12 Base64 characters.
                cs.FlushFinalBlock();

                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// decrypt the input with the default key
        /// </summary>
        /// <param name="input">decrypted string</param>
        /// <returns>old string, NULL when Exception</returns>
        public static string DesDecrypt(string input)
        {
            return DesDecrypt(input, "DES_KEY_PLACEHOLDER");
        }

        /// <summary>
        /// decrypt the string with a special key.
        /// </summary>
        /// <param name="inputString">decrypt input</param>
        /// <param name="decryptKey">decrypt key</param>
        /// <returns>old string, NULL when Exception</returns>
        public static string DesDecrypt(string inputString, string decryptKey)
        {
            byte[] key = null;
            byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
            // This line is outside the try, so a null inputString throws NullReferenceException
            // instead of returning null.
            byte[] inputByteArrary = new byte[inputString.Length];
            try
            {
                key = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                inputByteArrary = Convert.FromBase64String(inputString);
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArrary, 0, inputByteArrary.Length);
                // The padding is checked here, so a wrong key usually fails at this point and the
                // method returns null.
                cs.FlushFinalBlock();
                Encoding encoding = new UTF8Encoding();

                return encoding.GetString(ms.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// MD5加密字符串
        /// </summary>
        /// <param name="input">需要加密的字符串</param>
        /// <returns>加密后的字符串</returns>
        public static string Encrypt(string input)
        {
            string strPwd = string.Empty;
            MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
            byte[] hashedDataBytes;
            // Encoding.Default depends on the platform, so non-ASCII input may hash differently on
            // different machines.
            hashedDataBytes = MD5.ComputeHash(Encoding.Default.GetBytes(input));
            StringBuilder tmp = new StringBuilder();
            foreach (byte i in hashedDataBytes)
            {
                // X2 gives two uppercase hex digits per byte, turning the 16-byte digest into 32
                // characters.
                tmp.Append(i.ToString("X2"));
            }
            strPwd = tmp.ToString();
            return strPwd;
        }

        /// <summary>
        /// 生成随机数
        /// </summary>
        /// <returns></returns>
        public static string RandomNumber()
        {
            StringBuilder str = new StringBuilder(8);
            for (int i = 0; i < 8; i++)
            {
                str.Append(char.ConvertFromUtf32(RandomString()));
            }
            return str.ToString();
        }
        /// <summary>
        /// 生成随机数
        /// </summary>
        /// <returns></returns>
        private static int RandomString()
        {
            int number = 0x30;
            // A result of 0 yields 0x30 plus 0..9, which is '0'..'9'; a result of 1 yields 0x41
            // plus 0..25, which is 'A'..'Z'.
            switch (NextRandom(2))
            {
                case 0:
                    number = 0x30 + NextRandom(0x3a - 0x30);
                    break;

                case 1:
                    number = 0x41 + NextRandom(0x5b - 0x41);
                    break;
            }
            return number;
        }

        private static int NextRandom(int max)
        {
            byte[] buffer = new byte[4];
            lock (Rng)
            {
                Rng.GetBytes(buffer);
            }
            // Four random bytes form an unsigned value that is reduced modulo max, giving
            // 0..max-1; max must be positive.
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)max);
        }
    }
}
