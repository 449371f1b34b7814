/*
 * Parses an update manifest XmlDocument into plain fields and lists. Root attributes give the
 * version and two flags, and each Uptitle becomes a dictionary entry keyed by its id. Every
 * Fileitem under Files and HTFiles becomes a Fileitem object, and its Titleid refers to a key in
 * Uptitles. Uptitle.enabled and Fileitem.isOk are not set by this parsing, so they start false.
 */
using System.Collections.Generic;
using System.Xml;

namespace UpFile
{
    /// <summary>
    /// 更新列表，读自：
    /// &lt;UpdateXml Versions="1.0.1" checkisMust="false" checkisBackground="false"&gt;
    ///   &lt;Uptitles&gt;&lt;Uptitle id="1" title="..."/&gt;&lt;/Uptitles&gt;
    ///   &lt;Files&gt;&lt;Fileitem FileSAddress="http://..." FileDAddress="/a.dll" Scheckstr="MD5" checkisMust="false" Titleid="1"/&gt;&lt;/Files&gt;
    ///   &lt;HTFiles&gt;...&lt;/HTFiles&gt;
    /// &lt;/UpdateXml&gt;
    /// </summary>
    public class UpdateXml
    {
        public List<Fileitem> Files = new List<Fileitem>();
        public List<Fileitem> HTFiles = new List<Fileitem>();
        public Dictionary<string, Uptitle> Uptitles = new Dictionary<string, Uptitle>();
        public string Versions;
        public bool checkisMust;
        public bool checkisBackground;
        public string UpTitle = "";

        public UpdateXml(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            // GetAttribute returns an empty string rather than null when an attribute is missing,
            // so Versions is never null.
            Versions = root.GetAttribute("Versions");
            // Only the exact lowercase string "true" sets a flag. "True", "1" or a missing
            // attribute all give false.
            checkisMust = root.GetAttribute("checkisMust") == "true";
            checkisBackground = root.GetAttribute("checkisBackground") == "true";
            // The indexer is used rather than Add, so a repeated id overwrites the earlier title
            // instead of throwing.
            foreach (XmlElement e in root.SelectNodes("Uptitles/Uptitle"))
                Uptitles[e.GetAttribute("id")] = new Uptitle { title = e.GetAttribute("title") };
            // The XPath is relative to the root element, so only Fileitem children of a direct
            // Files child are read. A missing section yields an empty list.
            foreach (XmlElement e in root.SelectNodes("Files/Fileitem"))
                Files.Add(new Fileitem(e));
            foreach (XmlElement e in root.SelectNodes("HTFiles/Fileitem"))
                HTFiles.Add(new Fileitem(e));
        }
    }

    /// <summary>
    /// 更新说明
    /// </summary>
    public class Uptitle
    {
        public string title;
        public bool enabled;
    }

    /// <summary>
    /// 更新文件
    /// </summary>
    public class Fileitem
    {
        /// <summary>下载地址</summary>
        public string FileSAddress;
        /// <summary>程序目录下的路径，以"/"开头</summary>
        public string FileDAddress;
        /// <summary>MD5（大写十六进制）</summary>
        public string Scheckstr;
        public bool checkisMust;
        public string Titleid;
        public bool isOk;

        public Fileitem(XmlElement e)
        {
            FileSAddress = e.GetAttribute("FileSAddress");
            FileDAddress = e.GetAttribute("FileDAddress");
            // Upper-cases the digest so that it matches the upper-case hex form documented for
            // this field. A missing attribute gives an empty string.
            Scheckstr = e.GetAttribute("Scheckstr").ToUpper();
            checkisMust = e.GetAttribute("checkisMust") == "true";
            Titleid = e.GetAttribute("Titleid");
        }
    }
}
