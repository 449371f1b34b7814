/*
 * MD5 helpers that produce a Base64 hash of a string and uppercase hex hashes of a file or byte
 * array. DownLoad compares the file hash with the expected value and stores Encrypt(expected +
 * file hash) in its check file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UpFile
{
    /// <summary>
    /// Inside namespace UpFile this class hides System.Security.Cryptography.MD5, which is why
    /// GetMD5HashFromFile names that type in full.
    /// </summary>
    public static class MD5
    {
        public static string Encrypt(string str)   //加密
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Hashes the Encoding.Default bytes, so non-ASCII text depends on the system code
            // page. The result is 24 Base64 characters rather than hex.
            md5.ComputeHash(Encoding.Default.GetBytes(str));
            return Convert.ToBase64String(md5.Hash);
        }

        public static string GetMd5Hash(string pathName)//本地获取文件MD5码
        {
            string strResult = "";
            string strHashData = "";

            byte[] arrbytHashValue;
            FileStream oFileStream = null;

            System.Security.Cryptography.MD5CryptoServiceProvider oMD5Hasher =
            new System.Security.Cryptography.MD5CryptoServiceProvider();

            try
            {
                // FileShare.ReadWrite lets a file be hashed while another stream still has it open
                // for writing.
                oFileStream = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                arrbytHashValue = oMD5Hasher.ComputeHash(oFileStream);
                oFileStream.Close();

                strHashData = System.BitConverter.ToString(arrbytHashValue);

                // BitConverter gives uppercase pairs separated by dashes; removing the dashes
                // yields the same 32-character form as GetMD5HashFromFile.
                strHashData = strHashData.Replace("-", "");
                strResult = strHashData;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (oFileStream != null) oFileStream.Close();
            }
            return strResult;
        }

        public static string GetMd5Hash(byte[] datas)//获取数据MD5码
        {
            string strResult = "";
            string strHashData = "";

            byte[] arrbytHashValue;

            System.Security.Cryptography.MD5CryptoServiceProvider oMD5Hasher =
            new System.Security.Cryptography.MD5CryptoServiceProvider();

            try
            {
                arrbytHashValue = oMD5Hasher.ComputeHash(datas);
                strHashData = System.BitConverter.ToString(arrbytHashValue);

                strHashData = strHashData.Replace("-", "");
                strResult = strHashData;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return strResult;
        }

        public static string GetMD5HashFromFile(string filePath)
        {
            string strMd5 = "";

            byte[] retVal;
            FileStream file = null;
            try
            {
                file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider();
                retVal = md5.ComputeHash(file);
                file.Close();

                for (int i = 0; i < retVal.Length; i++)
                {
                    strMd5 += retVal[i].ToString("x2");
                }

                // Lowercase x2 digits are uppercased here so that the result matches the format of
                // both GetMd5Hash overloads.
                return strMd5.ToUpper();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (file != null) file.Close();
            }
        }

    }
}
