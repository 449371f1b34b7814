/*
 * Decides whether an update is due and keeps the installed version in the registry. Is_update
 * fetches an XML document over HTTP through SendUrl, trying one address and falling back to a
 * second. It wraps the document in UpdateXml and compares its Versions with the value
 * GetRegistData reads from the LanraNor subkey under the Uninstall key in HKEY_LOCAL_MACHINE. The
 * other helpers create, read, test and delete entries under that Uninstall key, and Exists probes
 * a URL for content.
 */
using System;
using System.Text;
using System.Xml;
using System.Net;
using Microsoft.Win32;
using System.IO;
namespace UpFile
{
    public class before
    {

        public static bool Is_update()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // SendUrl returns null on failure and an empty string for an empty body, and both
            // cases fall through to the second address.
            string xmlstr = SendUrl(UPStart.Inserurl);
            if (!String.IsNullOrEmpty(xmlstr))
            {
                doc.LoadXml(xmlstr);
            }
            else
            {
                xmlstr = SendUrl(UPStart.url);
                if (!String.IsNullOrEmpty(xmlstr))
                {
                    doc.LoadXml(xmlstr);
                }
                else
                {
                    return false;
                }
            }
            UpdateXml dxml = new UpdateXml(doc);
            comversions = before.GetRegistData("Versions");
            if (comversions == null)
            {
                VeRegedit("Versions", "1.0.0.0");
                return true;
            }
            else
            {
                if (!dxml.Versions.Equals(comversions))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Reads the response as UTF-8 in 256-character chunks, appends each chunk to the result,
        /// then trims surrounding whitespace. Any exception yields null, and the finally block
        /// closes the response on every path.
        /// </summary>
        public static string SendUrl(string path)
        {
            string result = "";
            WebResponse myResponse=null;
            try
            {
                WebRequest myWebRequest = WebRequest.Create(path);
                myResponse = myWebRequest.GetResponse();
                Stream ReceiveStream = myResponse.GetResponseStream();
                Encoding encode = System.Text.Encoding.GetEncoding("UTF-8");
                StreamReader readStream = new StreamReader(ReceiveStream, encode);
                Char[] read = new Char[256];
                int count = readStream.Read(read, 0, 256);
                while (count > 0)
                {
                    String str = new String(read, 0, count);
                    result = result + str;
                    count = readStream.Read(read, 0, 256);
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if(myResponse!=null)
                    myResponse.Close();
            }
            return result.Trim();
        }
        /// <summary>
        /// True only when the named subkey exists under Uninstall; the key is opened for writing
        /// and then closed at once.
        /// </summary>
        public static bool Is_Regist(string Key)
        {
            RegistryKey Regkey = Registry.LocalMachine;
            RegistryKey Software = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Key+"\\", true);
            if (Software == null)
            {
                return false;
            }
            else
            {
                Software.Close();
                return true;
            }
        }
        /// <summary>
        /// Any failure, such as a missing subkey, is swallowed, so the caller gets no signal when
        /// nothing was deleted.
        /// </summary>
        public static void DeleteRegist(string NodeName)
        {
            try
            {
                RegistryKey Regkey = Registry.LocalMachine;
                RegistryKey Software = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", true);
                Software.DeleteSubKey(NodeName);
            }
            catch { }
        }
        /// <summary>
        /// Creates the LanraNor subkey under Uninstall the first time a value is written.
        /// </summary>
        public static void WTRegedit(string name,string tovalue)
        {
            RegistryKey Regkey = Registry.LocalMachine;
            RegistryKey Software = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LanraNor\\", true);
            if (Software == null)
            {
                Software = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", true).CreateSubKey("LanraNor");
            }
            Software.SetValue(name,tovalue);
        }
        /// <summary>
        /// Returns null when the LanraNor subkey or the named value is missing, and otherwise
        /// returns the value as text.
        /// </summary>
        public static string GetRegistData(string name)
        {
            string registData="";
            RegistryKey Regkey = Registry.LocalMachine;
            RegistryKey forpath = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LanraNor\\", true);
            if (forpath == null) return null;
            registData=forpath.GetValue(name)==null?null:forpath.GetValue(name).ToString();
            return registData;
        }
        /// <summary>
        /// Takes the same steps as WTRegedit; Is_update uses it to seed the stored version.
        /// </summary>
        public static void VeRegedit(string name, string tovalue)
        {
            RegistryKey Regkey = Registry.LocalMachine;
            RegistryKey Software = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LanraNor\\", true);
            if (Software == null)
            {
                Software = Regkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", true).CreateSubKey("LanraNor");
            }
            Software.SetValue(name, tovalue);
        }
        /// <summary>
        /// True only when the server answers and reports a positive ContentLength. An error, a zero
        /// length or an unknown length (-1) gives false.
        /// </summary>
        public static bool Exists(string url)
        {
            bool result = false;
            WebResponse myResponse=null;
            try
            {
                WebRequest myWebRequest = WebRequest.Create(url);
                myResponse = myWebRequest.GetResponse();
                result = myResponse.ContentLength > 0 ? true : false;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if(myResponse!=null)
                    myResponse.Close();
            }
            return result;
        }
        /// <summary>
        /// Holds the last version read by Is_update: null when none was stored, otherwise the
        /// stored text.
        /// </summary>
        public static string comversions="";
    }
}
