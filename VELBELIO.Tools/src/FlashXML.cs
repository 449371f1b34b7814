using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace VELBELIO.Tools
{
    /// <summary>
    /// 处理AS的CALL方法里的XML格式的字符串
    /// </summary>
    public class FlashXML
    {
        /// <summary>
        /// 取得函数名
        /// </summary>
        /// <param name="request">XML字符串</param>
        /// <returns>函数名</returns>
        public static string FlashCallComand(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(request);

            // Only a root element named invoke matches; any other root makes the cast null, so
            // GetAttribute throws NullReferenceException. A missing name attribute gives an empty
            // string.
            string call = (doc.SelectSingleNode("invoke") as XmlElement).GetAttribute("name");
            return call;
        }

        /// <summary>
        /// 取得参数列表XmlNodeList
        /// </summary>
        /// <param name="request">整个XML字符串</param>
        /// <returns>参数列表</returns>
        public static XmlNodeList FlshCallXmlNodeList(string request)
        {
            // Prepends an XML declaration, so request must not already start with its own
            // declaration, or LoadXml throws.
            string mydocpath = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>  " + request;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(mydocpath);
            XmlNode xn = doc.SelectSingleNode("invoke");
            XmlNodeList xnl = xn.ChildNodes;
            // Takes the first child of invoke, which in EncodeInvoke's output is <arguments>, so
            // the returned list holds its <string> elements; that child must be an element or the
            // cast throws.
            XmlElement xe = (XmlElement)xnl[0];
            return xe.ChildNodes;
        }

        /// <summary>
        /// flash调用服务器端函数
        /// </summary>
        /// <param name="Fname">函数名</param>
        /// <param name="arg">参数</param>
        /// <returns>XML字符</returns>
        public static string EncodeInvoke(string Fname, string arg)
        {
            StringBuilder sb = new StringBuilder();

            XmlTextWriter xtw = new XmlTextWriter(new StringWriter(sb));
            xtw.WriteStartElement("invoke");
            xtw.WriteAttributeString("name", Fname);
            xtw.WriteAttributeString("returntype", "xml");
            xtw.WriteStartElement("arguments");
            // An empty arg leaves <arguments> with no children; the writer escapes the text, so
            // characters such as < become entities.
            if (arg != string.Empty)
            {
                xtw.WriteStartElement("string");
                xtw.WriteString(arg);
                xtw.WriteEndElement();
            }
            xtw.WriteEndElement();
            xtw.WriteEndElement();
            // Flush so the buffered output reaches sb before it is read; no XML declaration is
            // written because WriteStartDocument is never called.
            xtw.Flush();
            xtw.Close();

            return sb.ToString();
        }

        //多个参数
        /// <summary>
        /// Flash调用服务器端函数
        /// </summary>
        /// <param name="Fname">函数名</param>
        /// <param name="arg">参数列表</param>
        /// <returns>XML字符</returns>
        public static string EncodeInvoke(string Fname, List<string> arg)
        {
            StringBuilder sb = new StringBuilder();

            XmlTextWriter xtw = new XmlTextWriter(new StringWriter(sb));
            xtw.WriteStartElement("invoke");
            xtw.WriteAttributeString("name", Fname);
            xtw.WriteAttributeString("returntype", "xml");
            xtw.WriteStartElement("arguments");
            // One <string> element per item, in list order; an empty list gives an empty
            // <arguments>, and a null list throws.
            foreach (string str in arg)
            {
                xtw.WriteStartElement("string");
                xtw.WriteString(str);
                xtw.WriteEndElement();
            }
            xtw.WriteEndElement();
            xtw.WriteEndElement();
            xtw.Flush();
            xtw.Close();

            return sb.ToString();
        }

        /// <summary>
        /// 把字节流写入文件临时文件
        /// </summary>
        /// <param name="by">字节流</param>
        /// <returns>临时文件路径</returns>
        public static string StreamToFile(byte[] by)
        {
            // The file name is fixed and FileMode.Create overwrites, so each call replaces the
            // previous file at the same path.
            string path = System.IO.Path.GetTempPath() + "mediapalyer.swf";
            FileStream fs = new FileStream(path, FileMode.Create);
            BinaryWriter bw = new BinaryWriter(fs);
            bw.Write(by);
            bw.Close();
            fs.Close();
            return path;
        }
    }
}
